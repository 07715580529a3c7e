/*
 * Builds an in-memory timeline from a timeline record and a lookup of changelog records keyed by
 * changelog key. The constructor resolves the public, private and undo changelog keys against that
 * lookup. It also parses each named snapshot's from and to strings into a sequence range. Callers
 * then read the changelogs, fetch snapshots by name or ask for the last committed change id.
 */
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

using CyveTor.Db;

namespace Oblatix.ManicTime.Shared.Timelines;

public record TimelineSnapshot(RandomSequenceRange Range);

/// <summary>A timeline with its changelogs (null where the ChangeLog document is missing).</summary>
public class Timeline
{
    private readonly IReadOnlyDictionary<string, TimelineSnapshot> _snapshots;

    public string TimelineKey { get; }
    public string PublishKey { get; }
    public ChangeLogSchema Schema { get; }
    public ChangeLog? PublicChangeLog { get; }
    public ChangeLog? PrivateChangeLog { get; }
    public IReadOnlyList<ChangeLog> UndoChangeLogs { get; }
    public string? PublicChangeLogKey { get; }
    public string? PrivateChangeLogKey { get; }

    public Timeline(TimelineDto timeline, IReadOnlyDictionary<string, ChangeLogDto> changeLogs)
    {
        TimelineKey = timeline.TimelineKey;
        PublishKey = timeline.PublishKey;
        Schema = timeline.Schema;
        PublicChangeLogKey = timeline.PublicChangeLog?.ChangeLogKey;
        PrivateChangeLogKey = timeline.PrivateChangeLog?.ChangeLogKey;
        PublicChangeLog = GetChangeLog(PublicChangeLogKey);
        PrivateChangeLog = GetChangeLog(PrivateChangeLogKey);
        // Undo keys missing from the lookup are dropped, not kept as nulls, so this list can be
        // shorter than the record's list; a null list gives an empty array.
        UndoChangeLogs = (timeline.UndoChangeLogs ?? []).Select(cl => GetChangeLog(cl.ChangeLogKey)).WhereNotNull().ToArray();
        _snapshots = (timeline.Snapshots ?? []).ToDictionary(
            kv => kv.Key,
            kv => new TimelineSnapshot(new RandomSequenceRange(RandomSequence.Parse(kv.Value.Range.From), RandomSequence.Parse(kv.Value.Range.To))));

        // Gives null for a null key or one absent from the lookup; otherwise builds the changelog
        // from the found record.
        ChangeLog? GetChangeLog(string? key) => key != null && changeLogs.TryGetValue(key, out var dto) ? dto.CreateChangeLog().ChangeLog : null;
    }

    /// <summary>
    /// Returns null for an unknown snapshot name.
    /// </summary>
    public TimelineSnapshot? GetSnapshot(string name) => _snapshots.GetValueOrDefault(name);

    /// <summary>The last change of the timeline: of its private changelog, else of its public one.</summary>
    public RandomSequence? GetLastChangeId() => PrivateChangeLog?.CommitedRange?.To ?? PublicChangeLog?.CommitedRange?.To;
}
