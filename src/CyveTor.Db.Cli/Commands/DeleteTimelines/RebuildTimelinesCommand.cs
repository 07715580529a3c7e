/*
 * Rewrites the public change log of chosen timelines. Each timeline's committed changes are read
 * and collapsed to the latest surviving state of every entity, then renumbered from scratch with
 * new change and entity IDs and written back after the log is cleared. ExecuteAsync opens one
 * connection and one transaction, picks timelines through GetTimelinesToRebuildAsync and hands
 * each to RebuildTimelineAsync, committing only after every timeline is done. RebuildTimelineAsync
 * reads entities with GetEntitiesAsync and has CreateNewChanges emit folders, groups, group lists
 * and activities so that containers come before the activities that use them. It then clears the
 * log and appends the new changes. Activities with no valid time, exact repeats, or references
 * that cannot be resolved are dropped and reported.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.DocumentDb;
using CyveTor.Db.SharedDb;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CyveTor.Db.Cli.Commands.DeleteTimelines;

[Help(
  "[-a] (all timelines)",
  "[-tk <timeline key>]",
  "[-fs <from sequence>]",
  "[-ts <to sequence>]",
  "-tt <comma-separated timeline types>")]
public class RebuildTimelinesCommand : ICommand
{
  /// <summary>
  /// Any exception, such as a failed int.Parse of a sequence argument or a missing change log,
  /// leaves CommitAsync unreached, so no timeline's rebuild is committed.
  /// </summary>
  public async Task ExecuteAsync(
    string[] arguments,
    CancellationToken cancellationToken)
  {
    var parameters = new RebuildTimelinesCommandParameters(arguments);
    DbConnection connection =
      await parameters.ConnectionProvider.OpenAsync(
        cancellationToken).ConfigureAwait(false);
    await using (connection)
    {
      DbTransaction transaction =
        await connection.BeginTransactionAsync(
          cancellationToken).ConfigureAwait(false);
      await using (transaction)
      {
        DbQueryable queryable = transaction.AsQueryable();
        // Sequence bounds are optional; an absent bound is resolved per timeline in
        // RebuildTimelineAsync to that timeline's first or last committed sequence.
        int? fromSequence = parameters.FromSequence == null ?
          null : int.Parse(parameters.FromSequence);
        int? toSequence = parameters.ToSequence == null ?
          null : int.Parse(parameters.ToSequence);
        // Only checked when both bounds are given; for example -fs 30 -ts 10 throws before any
        // timeline is read.
        if (fromSequence != null && toSequence != null &&
          fromSequence > toSequence)
        {
          throw new InvalidOperationException(
            "From sequence must be less than or " +
            "equal to to sequence.");
        }
        // Materialised before the loop so the total count is known for the progress line.
        TimelineDto[] timelines =
          await GetTimelinesToRebuildAsync(
            queryable, parameters, cancellationToken)
              .ToArrayAsync(cancellationToken)
              .ConfigureAwait(false);
        var timelineNo = 0;
        foreach (TimelineDto timeline in timelines)
        {
          timelineNo++;
          ConsoleWriter.Info(
            $"Checking timeline [{timelineNo}/{timelines.Length}] " +
            $"'{timeline.Schema.Type.Name}', " +
            $"'{timeline.EnvironmentId}', " +
            $"{timeline.TimelineKey}",
            ConsoleLineEnding.End);
          await RebuildTimelineAsync(
            queryable,
            timeline,
            fromSequence,
            toSequence,
            cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken)
          .ConfigureAwait(false);
      }
    }
  }

  /// <summary>
  /// Timelines without a public change log are never returned. The key and type filters each apply
  /// only when given, so with neither, every Timeline document that has a public log is rebuilt.
  /// Type matching compares the schema type name exactly.
  /// </summary>
  private IAsyncEnumerable<TimelineDto> GetTimelinesToRebuildAsync(
    DbQueryable queryable,
    RebuildTimelinesCommandParameters parameters,
    CancellationToken cancellationToken)
  {
    return queryable.GetDocumentsAsync(
      DocumentQuery.Create("Timeline"),
      cancellationToken)
        .Select(d => d.ToDto<TimelineDto>())
        .Where(t => t.PublicChangeLog != null &&
          (parameters.TimelineKey == null ||
            t.TimelineKey == parameters.TimelineKey) &&
          (parameters.TimelineTypes == null ||
            parameters.TimelineTypes.Contains(t.Schema.Type.Name)));
  }

  private async Task RebuildTimelineAsync(
    DbQueryable queryable, TimelineDto timeline,
    int? fromSequence, int? toSequence,
    CancellationToken cancellationToken)
  {
    // The base type decides how activities link to their container: Group through groupId,
    // GroupList through groupListId. Any other base type is skipped with a warning rather than
    // failing the run.
    TimelineBaseSchema baseSchema;
    if (timeline.Schema.Type.BaseType?.Name == "ManicTime/Generic/Group")
    {
      baseSchema = TimelineBaseSchema.Group;
    }
    else if (timeline.Schema.Type.BaseType?.Name ==
      "ManicTime/Generic/GroupList")
    {
      baseSchema = TimelineBaseSchema.GroupList;
    }
    else
    {
      ConsoleWriter.Warning(
        $"Timeline has unsupported base schema " +
        $"'{timeline.Schema.Type.BaseType?.Name}'. " +
        $"It will not be rebuilt.",
        ConsoleLineEnding.End);
      return;
    }

    // Only ComputerUsage timelines get their leading contiguous groups emitted up front in
    // CreateNewChanges.
    TimelineSchema schema =
      timeline.Schema.Type.Name == "ManicTime/ComputerUsage" ?
        TimelineSchema.ComputerUsage : TimelineSchema.Other;

    // Timelines with a private change log are left untouched.
    if (timeline.PrivateChangeLog != null)
    {
      ConsoleWriter.Warning(
        "Timeline has private change log. " +
        "It will not be rebuilt.",
        ConsoleLineEnding.End);
      return;
    }

    ChangeLogDto? publicChangeLog =
      await queryable.GetChangeLogAsync(
        timeline.PublicChangeLog.MustNotBeNull()
          .ChangeLogKey,
        cancellationToken).ConfigureAwait(false);
    // A missing public log throws, which ends the whole command and leaves its transaction
    // uncommitted, not just this timeline.
    if (publicChangeLog == null)
      throw new InvalidOperationException(
        $"Public change log " +
        $"'{timeline.PublicChangeLog.ChangeLogKey}' not found.");

    if (publicChangeLog.CommitedRange == null)
    {
      Console.WriteLine("Timeline has no changes.");
      return;
    }

    RandomSequence firstChangeId =
      RandomSequence.Parse(
        publicChangeLog.CommitedRange.From);
    RandomSequence lastChangeId =
      RandomSequence.Parse(
        publicChangeLog.CommitedRange.To);

    // The count is the sequence span: a committed range from sequence 5 to 12 reports 8 changes.
    Console.WriteLine(
      $"Timeline has {lastChangeId.Sequence - firstChangeId.Sequence + 1} changes.");

    // The filters are clamped to the committed range. With range 10..50 and only -fs 20, the
    // result is 20..50; with -fs 60 the from value exceeds 50 and nothing is rebuilt.
    var revisedFromSequence =
      Math.Max(firstChangeId.Sequence, fromSequence.GetValueOrDefault(firstChangeId.Sequence));
    var revisedToSequence =
      Math.Min(lastChangeId.Sequence, toSequence.GetValueOrDefault(lastChangeId.Sequence));

    if (revisedFromSequence > revisedToSequence)
    {
      Console.WriteLine($"No changes to import due to sequence filters.");
      return;
    }

    Console.WriteLine(
      $"Reading {revisedToSequence - revisedFromSequence + 1} changes " +
      $"from sequence {revisedFromSequence} to {revisedToSequence}.");

    OldEntities oldEntities =
      await GetEntitiesAsync(
        queryable, timeline, revisedFromSequence, revisedToSequence,
        cancellationToken)
          .ConfigureAwait(false);
    // ToArray runs the lazy iterator once, before the log is cleared, so its warnings print and
    // Length is known for the final message.
    var newChanges =
      CreateNewChanges(oldEntities, baseSchema, schema)
          .ToArray();
    await queryable.ClearChangeLogAsync(
      publicChangeLog.ChangeLogKey,
      cancellationToken);
    // The log is read again after clearing so the new changes are appended against its cleared
    // state as returned by CreateChangeLog.
    ChangeLogDto? afterClear =
      await queryable.GetChangeLogAsync(
        timeline.PublicChangeLog.ChangeLogKey,
        cancellationToken).ConfigureAwait(false);
    if (afterClear == null)
      throw new InvalidOperationException(
        $"Cleared public change log " +
        $"'{timeline.PublicChangeLog.ChangeLogKey}' not found.");

    SqlChangeLog clearedChangeLog = afterClear.CreateChangeLog();
    await queryable.AddChangesAsync(
      clearedChangeLog.ChangeLog,
      clearedChangeLog.ContentSize,
      newChanges,
      cancellationToken).ConfigureAwait(false);

    Console.WriteLine($"{newChanges.Length} changes created.");
  }

  /// <summary>
  /// Change IDs restart from null and entity IDs from 0, and every emitted change takes the next of
  /// each, so entities are numbered 1, 2, 3 in emission order. A container is yielded before the
  /// first activity that points to it, and the old-to-new dictionaries keep each from being emitted
  /// twice. For example, two folders become entities 1 and 2; the first activity with groupId 7
  /// then yields group 7 as entity 3 and itself as entity 4.
  /// </summary>
  private IEnumerable<Change> CreateNewChanges(
    OldEntities oldEntities,
    TimelineBaseSchema baseSchema,
    TimelineSchema schema)
  {
    var newFolderByOldId = new Dictionary<int, Change>();
    var newGroupListByOldId = new Dictionary<int, Change>();
    var newGroupByOldId = new Dictionary<int, Change>();
    RandomSequence? changeId = null;
    var entityId = 0;
    // Folders are only carried over for Group-based timelines; for GroupList timelines the folder
    // map stays empty, so CreateNewGroup removes every folderId.
    if (baseSchema == TimelineBaseSchema.Group)
    {
      foreach (Change oldFolder in
               oldEntities.Folders.Values.OrderBy(c => c.EntityId))
      {
        changeId = changeId.Next();
        var newFolder = Change.CreateNew(
          changeId,
          oldFolder.EntityType,
          ++entityId,
          oldFolder.NewValues,
          null);
        newFolderByOldId.Add(oldFolder.EntityId, newFolder);
        yield return newFolder;
      }
    }

    if (schema == TimelineSchema.ComputerUsage)
    {
      // Only groups whose old IDs run 1, 2, 3 without a gap are emitted here. Old IDs 1, 2, 3, 5
      // emit 1 to 3 and stop at 5, leaving 5 to be created when an activity needs it. These groups
      // keep their stored values unchanged.
      foreach (Change oldGroup in
               oldEntities.Groups.Values
                 .OrderBy(c => c.EntityId)
                 .TakeWhile((c, i) => c.EntityId == i + 1))
      {
        changeId = changeId.Next();
        var newGroup = Change.CreateNew(
          changeId,
          oldGroup.EntityType,
          ++entityId,
          oldGroup.NewValues,
          null);
        newGroupByOldId.Add(oldGroup.EntityId, newGroup);
        yield return newGroup;
      }
    }

    Console.WriteLine(
      $"Found {oldEntities.Activities.Count} activities.");

    // Activities without a readable time interval are dropped; the rest are sorted by start and
    // then end, so identical entries end up next to each other.
    Change[] oldActivities =
      oldEntities.Activities.Values
        .Select(c => (Change: c,
          TimeInterval: ActivityTimeInterval.GetOrNull(
            c.NewValues)))
        .Where(x => x.TimeInterval != null)
        .OrderBy(x => x.TimeInterval!.StartLocal)
        .ThenBy(x => x.TimeInterval!.EndLocal)
        .Select(x => x.Change)
        .ToArray();
    var activityCountWithInvalidTime = oldEntities.Activities.Count -
      oldActivities.Length;

    EntityValues? lastActivityValues = null;
    var duplicateActivitiesRemoved = 0;
    var activitiesWithUnknownGroupsOrGroupListsRemoved = 0;

    foreach (Change oldActivity in oldActivities)
    {
      // Compares only with the previous non-duplicate, so an activity is dropped when all its
      // values match the one just before it in sort order. lastActivityValues is updated even if
      // that activity is later dropped for an unknown group.
      if (lastActivityValues != null &&
        oldActivity.NewValues.GetDiffFrom(
          lastActivityValues).IsEmpty)
      {
        duplicateActivitiesRemoved++;
        continue;
      }

      lastActivityValues = oldActivity.NewValues;

      Change? newGroup;
      EntityValues? newActivityValues;
      if (baseSchema == TimelineBaseSchema.Group)
      {
        // An activity with no groupId, or one naming a group absent from the read range, ends with
        // null values and is dropped below.
        int? groupId =
          oldActivity.NewValues
            .GetValueOrDefault<int?>("groupId");
        if (groupId == null)
        {
          newGroup = null;
        }
        else if (!newGroupByOldId
                   .TryGetValue(groupId.Value, out newGroup))
        {
          if (oldEntities.Groups.TryGetValue(
                groupId.Value, out Change? oldGroup))
          {
            changeId = changeId.Next();
            newGroup = CreateNewGroup(
              oldGroup,
              changeId,
              ++entityId,
              newFolderByOldId);
            newGroupByOldId.Add(
              groupId.Value, newGroup);
            yield return newGroup;
          }
          else
          {
            newGroup = null;
          }
        }

        newActivityValues = newGroup == null ? null :
          oldActivity.NewValues
            .AddOrReplaceWith("groupId", newGroup.EntityId);
      }
      else
      {
        int? groupListId =
          oldActivity.NewValues
            .GetValueOrDefault<int?>("groupListId");
        if (groupListId == null)
        {
          newGroup = null;
        }
        else if (!newGroupListByOldId
                   .TryGetValue(
                     groupListId.Value, out newGroup))
        {
          if (!oldEntities.GroupLists.TryGetValue(
                groupListId.Value,
                out Change? oldGroupList))
          {
            newGroup = null;
          }
          else
          {
            // Duplicate IDs are removed, so the new group list holds each group once, in
            // first-seen order.
            int[]? oldGroupIds =
              oldGroupList.NewValues
                .GetArrayOrDefault<int>("groupIds")
                ?.Distinct()
                .ToArray();
            if (oldGroupIds == null ||
              oldGroupIds.Length == 0)
            {
              newGroup = null;
            }
            else
            {
              var newGroupListNewGroups = new List<Change>();
              // Groups needed for this list are built against provisional counters. If any group
              // is missing, the counters are discarded, so a rejected group list uses no change or
              // entity IDs and yields nothing.
              RandomSequence? newChangeId = changeId;
              var newEntityId = entityId;
              foreach (var oldGroupId in oldGroupIds)
              {
                if (!newGroupByOldId.TryGetValue(
                      oldGroupId, out Change? changeGroup))
                {
                  changeGroup = oldEntities.Groups.TryGetValue(
                    oldGroupId, out Change? oldGroup) ?
                      CreateNewGroup(
                        oldGroup,
                        newChangeId = newChangeId.Next(),
                        ++newEntityId,
                        newFolderByOldId) : null;
                }

                // Stops at the first unresolved group, which makes the count check below fail.
                if (changeGroup == null)
                  break;

                newGroupListNewGroups.Add(changeGroup);
              }

              if (newGroupListNewGroups.Count != oldGroupIds.Length)
              {
                newGroup = null;
              }
              else
              {
                // The provisional change ID moves only when at least one group was created in this
                // pass; reused groups were already yielded and have lower sequences.
                if (!Equals(newChangeId, changeId))
                {
                  for (var i = 0; i < oldGroupIds.Length; i++)
                  {
                    int oldGroupId = oldGroupIds[i];
                    Change newGroupListGroup =
                      newGroupListNewGroups[i];
                    // Yield only groups which were not yielded.
                    if (changeId == null || newGroupListGroup.ChangeId.Sequence >
                        changeId.Sequence)
                    {
                      newGroupByOldId.Add(oldGroupId, newGroupListGroup);
                      yield return newGroupListGroup;
                    }
                  }

                  // The counters are committed only after the loop, which keeps numbering
                  // contiguous with what was yielded.
                  changeId = newChangeId;
                  entityId = newEntityId;
                }

                changeId = changeId.Next();
                // groupIds is rewritten to the new entity IDs, in the same order as the distinct
                // old IDs.
                newGroup =
                  Change.CreateNew(
                    changeId,
                    oldGroupList.EntityType,
                    ++entityId,
                    oldGroupList.NewValues.AddOrReplaceWith(
                      "groupIds",
                      newGroupListNewGroups.Select(c =>
                        c.EntityId).ToArray()),
                    null);
                newGroupListByOldId.Add(
                  groupListId.Value, newGroup);
                yield return newGroup;
              }
            }
          }
        }

        newActivityValues = newGroup == null ? null :
          oldActivity.NewValues
            .AddOrReplaceWith(
              "groupListId", newGroup.EntityId);
      }

      if (newActivityValues == null)
      {
        activitiesWithUnknownGroupsOrGroupListsRemoved++;
        continue;
      }

      // Each kept activity gets its own new change and entity ID, after any container it caused to
      // be created.
      changeId = changeId.Next();
      yield return Change.CreateNew(
        changeId,
        oldActivity.EntityType,
        ++entityId,
        newActivityValues,
        null);
    }

    // These summaries print only once the iterator has been fully enumerated.
    if (activityCountWithInvalidTime > 0)
    {
      ConsoleWriter.Warning(
        $"Removed {activityCountWithInvalidTime} activities " +
        $"with invalid time.",
        ConsoleLineEnding.End);
    }

    if (duplicateActivitiesRemoved > 0)
    {
      ConsoleWriter.Warning(
        $"Removed {duplicateActivitiesRemoved} " +
        $"duplicate activities.",
        ConsoleLineEnding.End);
    }

    if (activitiesWithUnknownGroupsOrGroupListsRemoved > 0)
    {
      ConsoleWriter.Warning(
        $"Removed {activitiesWithUnknownGroupsOrGroupListsRemoved} " +
        $"activities with unknown groups or group lists.",
        ConsoleLineEnding.End);
    }
  }

  /// <summary>
  /// folderId is remapped to the re-created folder's entity ID, left as is when that ID is
  /// unchanged, and removed when no re-created folder exists for it. Groups without a folderId are
  /// copied as they are.
  /// </summary>
  private Change CreateNewGroup(
    Change oldGroup,
    RandomSequence newChangeId,
    int newEntityId,
    Dictionary<int, Change> newFolderByOldId)
  {
    var newGroupValues = oldGroup.NewValues;
    int? folderId =
      oldGroup.NewValues
        .GetValueOrDefault<int?>("folderId");
    if (folderId != null)
    {
      if (newFolderByOldId
            .TryGetValue(folderId.Value, out Change? newFolder))
      {
        if (newFolder.EntityId != folderId.Value)
        {
          newGroupValues = newGroupValues.AddOrReplaceWith(
            "folderId", newFolder.EntityId);
        }
      }
      else
      {
        newGroupValues = newGroupValues.Remove("folderId");
      }
    }

    return Change.CreateNew(
      newChangeId,
      oldGroup.EntityType,
      newEntityId,
      newGroupValues,
      null);
  }

  /// <summary>
  /// Replays the changes in the given sequence range and keeps, per entity type, the latest
  /// non-delete change for each entity ID. Deletion is tracked by entity ID alone across all types,
  /// and any later change for a deleted ID is skipped with a warning. Entity types that never
  /// appear yield empty dictionaries.
  /// </summary>
  private async Task<OldEntities> GetEntitiesAsync(
    DbQueryable queryable,
    TimelineDto timeline,
    int fromSequence,
    int toSequence,
    CancellationToken cancellationToken)
  {
    ChangeQuery changeQuery =
      ChangeQuery.Create(
        timeline.PublicChangeLog.MustNotBeNull().ChangeLogKey) with
      {
        FromSequence = fromSequence,
        ToSequence = toSequence,
      };

    var entitiesToKeep =
      new Dictionary<string, Dictionary<int, Change>>();
    HashSet<int> deletedEntities = [];
    await foreach (Change change in
                   queryable.GetChangesAsync(
                       changeQuery, cancellationToken)
                     .ConfigureAwait(false))
    {
      if (deletedEntities.Contains(change.EntityId))
      {
        ConsoleWriter.Warning(
          $"Change {change.ChangeId} ({change.EntityType}) " +
          $"for deleted entity {change.EntityId} will be ignored.",
          ConsoleLineEnding.End);
        continue;
      }
      if (!entitiesToKeep.TryGetValue(
            change.EntityType, out Dictionary<int, Change>? entities))
      {
        entities = [];
        entitiesToKeep.Add(change.EntityType, entities);
      }

      if (change.ChangeType == ChangeType.Delete)
      {
        deletedEntities.Add(change.EntityId);
        entities.Remove(change.EntityId);
      }
      else
      {
        entities[change.EntityId] = change;
      }
    }

    return new OldEntities(
      entitiesToKeep
        .GetValueOrDefault(EntityTypes.Activity) ??
          [],
      entitiesToKeep
        .GetValueOrDefault(EntityTypes.GroupList) ??
          [],
      entitiesToKeep
        .GetValueOrDefault(EntityTypes.Group) ??
          [],
      entitiesToKeep
        .GetValueOrDefault(EntityTypes.Folder) ??
          []);
  }

  /// <summary>
  /// Latest surviving change per old entity ID, split by entity type.
  /// </summary>
  private record OldEntities(
    IReadOnlyDictionary<int, Change> Activities,
    IReadOnlyDictionary<int, Change> GroupLists,
    IReadOnlyDictionary<int, Change> Groups,
    IReadOnlyDictionary<int, Change> Folders);

  /// <summary>
  /// Selects whether CreateNewChanges emits the contiguous groups before any activity.
  /// </summary>
  private enum TimelineSchema
  {
    ComputerUsage,
    Other,
  }

  /// <summary>
  /// Selects whether activities are relinked through groupId or through groupListId.
  /// </summary>
  private enum TimelineBaseSchema
  {
    Group,
    GroupList,
  }
}
