/*
 * Records for the content of a Timeline document: the timeline's keys and owner, its schema,
 * references to its public, private and undo changelogs, and named snapshots with their change-id
 * ranges.
 */
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;

public record ChangeLogReferenceDto(string ChangeLogKey);

public record RangeDto(string From, string To);

public record TimelineSnapshotDto(RangeDto Range);

/// <summary>Content of a Timeline document.</summary>
public record TimelineDto(
    string TimelineKey,
    string PublishKey,
    int OwnerId,
    string? EnvironmentId,
    ChangeLogSchema Schema,
    ChangeLogReferenceDto? PublicChangeLog,
    ChangeLogReferenceDto? PrivateChangeLog,
    ChangeLogReferenceDto[]? UndoChangeLogs,
    Dictionary<string, TimelineSnapshotDto>? Snapshots)
{
    /// <summary>
    /// Yields the public reference, then the private one, then the undo ones; OfType drops the
    /// nulls, so a timeline with only a public changelog yields one item.
    /// </summary>
    public IEnumerable<ChangeLogReferenceDto> GetChangeLogs()
        => new[] { PublicChangeLog, PrivateChangeLog }.Concat(UndoChangeLogs ?? []).OfType<ChangeLogReferenceDto>();
}
