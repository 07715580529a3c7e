/*
 * Replays a sequence of change-log entries into the latest state of each activity, group and
 * folder, keyed by entity id, and skips entries of other entity types. Activities are then ordered
 * by local start and end time for sequential reading. Groups and folders are kept for lookup by
 * id. The input is enumerated once, inside the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using CyveTor.Db.Cli.ConsoleWriting;

namespace CyveTor.Db.Cli.Commands.ImportTimelines;

public class SourceChanges
{
    /// <summary>
    /// Surviving activity changes, sorted by local start, then by local end.
    /// </summary>
    private readonly IReadOnlyList<Change> _activities;
    private readonly IReadOnlyDictionary<int, Change> _groupById;
    private readonly IReadOnlyDictionary<int, Change> _folderById;

    public SourceChanges(IEnumerable<Change> sourceChanges)
    {
        var activityById = new Dictionary<int, Change>();
        var groupById = new Dictionary<int, Change>();
        var folderById = new Dictionary<int, Change>();

        var sourceChangeCount = 0;
        foreach (var sourceChange in sourceChanges)
        {
            // Every entry is counted, including those of other entity types, for the summary line.
            ++sourceChangeCount;
            if (sourceChange.EntityType == EntityTypes.Activity)
            {
                AddChange(activityById, sourceChange);
            }
            else if (sourceChange.EntityType == EntityTypes.Group)
            {
                AddChange(groupById, sourceChange);
            }
            else if (sourceChange.EntityType == EntityTypes.Folder)
            {
                AddChange(folderById, sourceChange);
            }
        }

        ConsoleWriter.Info($"{sourceChangeCount} changes found. {activityById.Count} activities, {groupById.Count} groups, {folderById.Count} folders");

        // Ties on start are broken by end, e.g. two activities starting at 9:00 and ending at
        // 10:00 and 9:30 come out as 9:30 first.
        _activities = activityById.Values.Select(c => (Change: c, TimeInterval: c.NewValues.GetActivityTimeInterval()))
            .OrderBy(x => x.TimeInterval.StartLocal)
            .ThenBy(x => x.TimeInterval.EndLocal)
            .Select(x => x.Change)
            .ToArray();

        _groupById = groupById;
        _folderById = folderById;
    }

    public int ActivityCount => _activities.Count;

    public IEnumerable<Change> GetActivities()
    {
        return _activities;
    }

    public Change GetGroup(int groupId)
    {
        // Throws KeyNotFoundException when the group was deleted or never appeared in the input.
        return _groupById[groupId];
    }

    public Change? GetFolder(int? folderId)
    {
        if (folderId == null)
        {
            return null;
        }

        // Throws KeyNotFoundException for a non-null id with no surviving folder.
        return _folderById[folderId.Value];
    }

    private static void AddChange(Dictionary<int, Change> changes, Change change)
    {
        // Entries apply in order, so update, delete, update for one id leaves the final update
        // stored, and a delete for an unknown id is a no-op.
        if (change.ChangeType == ChangeType.Delete)
        {
            changes.Remove(change.EntityId);
            return;
        }

        changes[change.EntityId] = change;
    }
}
