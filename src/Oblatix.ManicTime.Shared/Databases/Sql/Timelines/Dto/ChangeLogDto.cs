using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;

/// <summary>Content of a ChangeLog document.</summary>
public record ChangeLogDto(string ChangeLogKey, RangeDto? CommitedRange, string? ContinuesFrom, int EntityId, int ContentSize)
{
    public const int DefaultContentSize = 100;

    public SqlChangeLog CreateChangeLog() => new(
        new ChangeLog(
            ChangeLogKey,
            CommitedRange == null ? null : new RandomSequenceRange(RandomSequence.Parse(CommitedRange.From), RandomSequence.Parse(CommitedRange.To)),
            RandomSequence.Parse(ContinuesFrom),
            EntityId),
        ContentSize > 0 ? ContentSize : DefaultContentSize);
}

/// <summary>Content of a TimelineLastUpdate document.</summary>
public record TimelineLastUpdateDto(DateTime UpdatedUtcTime);

/// <summary>Content of a TimelineSubscription document: how far the reports have read the timeline.</summary>
public record TimelineSubscriptionDto(string TimelineKey, string? SubscriptionPosition);

/// <summary>Content of a ScreenshotEnvironment document.</summary>
public record ScreenshotDocumentDto(string StorageId, string UserId, long Sequence);
