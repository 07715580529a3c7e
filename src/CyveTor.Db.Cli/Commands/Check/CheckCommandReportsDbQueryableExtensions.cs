/*
 * Checks that a timeline's report in the reports database matches the core change-log snapshot at
 * the timeline's last change. CheckTimelineReportAsync first confirms that the report exists and
 * that its subscription position equals the last change ID. It then loads the report's folders,
 * groups and group lists, plus the shared common groups and common group lists, into dictionaries.
 * Each report entity is compared against one rebuilt from the snapshot by serializing both to
 * JSON. The order matters: groups are rebuilt using folders, group lists using folders and groups,
 * and activities take common ids from the loaded groups and group lists.
 */
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.Generator;
using Oblatix.ManicTime.Shared.Reporting.Sql;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.ReportsDb;

namespace CyveTor.Db.Cli.Commands.Check;

public static class CheckCommandReportsDbQueryableExtensions
{
    /// <summary>
    /// Streams findings lazily, and each failed precondition ends the stream after a single
    /// message. A timeline with no last change ID yields nothing, since there is nothing to compare
    /// against.
    /// </summary>
    public static async IAsyncEnumerable<CheckError> CheckTimelineReportAsync(
        this DbQueryable reportsQueryable,
        CheckContext context,
        Timeline timeline,
        IReadOnlyDictionary<int, SqlReport> reportById,
        IReadOnlyDictionary<string, ReportsDbTimeline> reportTimelineByPublishKey,
        Dictionary<string, Dictionary<int, ChangeLogEntities>> snapshotByChangeLogKeyAndSequence,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var lastChangeId = timeline.GetLastChangeId();
        if (lastChangeId == null)
        {
            yield break;
        }

        // A missing report timeline or report is an error, not a warning, because the timeline has
        // changes that should have been published.
        var reportTimeline = reportTimelineByPublishKey
            .GetValueOrDefault(timeline.PublishKey);
        if (reportTimeline == null)
        {
            yield return context.Error("Report timeline not found.");
            yield break;
        }
        var report = reportById.GetValueOrDefault(reportTimeline.ReportId);
        if (report == null)
        {
            yield return context.Error("Report not found.");
            yield break;
        }

        // A missing position, or one whose sequence is behind, means the report is only lagging,
        // so it is reported as a warning. For example, a last change at sequence 10 with the
        // report at 8 gives a warning and no further checks.
        if (report.Report.SubscriptionPosition == null
            || report.Report.SubscriptionPosition.Sequence < lastChangeId.Sequence)
        {
            yield return context.Warning(
                $"Report is not up-to-date. " +
                $"Expected: {lastChangeId}, " +
                $"Actual: {report.Report.SubscriptionPosition}");
            yield break;
        }

        // Reached only when the report's sequence is at or past the last change's sequence. Any
        // remaining difference from lastChangeId is an error, such as a report at sequence 12 when
        // the timeline ends at 10.
        if (report.Report.SubscriptionPosition != lastChangeId)
        {
            yield return context.Error(
                $"Report has wrong subscription position. " +
                $"Expected: {lastChangeId}, " +
                $"Actual: {report.Report.SubscriptionPosition}");
            yield break;
        }

        // The private change log is used once it has a committed range; otherwise the public
        // change log is used.
        var changeLogKey = timeline.PrivateChangeLog?.CommitedRange == null
            ? timeline.PublicChangeLogKey.MustNotBeNull()
            : timeline.PrivateChangeLogKey.MustNotBeNull();
        // The snapshot is looked up first by change-log key and then by the last change's
        // sequence. A miss at either level gives null, which is caught just below.
        var coreEntities = snapshotByChangeLogKeyAndSequence
            .GetValueOrDefault(changeLogKey)
            ?.GetValueOrDefault(timeline.GetLastChangeId().MustNotBeNull().Sequence);
        if (coreEntities == null)
        {
            yield return context.Error("Change log entities for last change ID not found.");
            yield break;
        }

        // Folders are loaded before groups and group lists, because the group type of both is
        // worked out through this folder lookup. Repeated folder ids overwrite earlier ones.
        var reportFolderById = new Dictionary<int, ReportFolder>();
        await foreach (var folder in reportsQueryable.GetReportFoldersAsync(report.ReportId, report.Report.TimelineKey, null, cancellationToken)
                           .WithCancellation(cancellationToken))
        {
            reportFolderById[folder.FolderId] = folder;
        }

        foreach (var error in CheckFolders(reportFolderById, context, coreEntities, report))
        {
            yield return error;
        }

        // Common groups are loaded without a report filter and keyed by their common key.
        // CheckGroups uses them to fill CommonId on each rebuilt group before comparing.
        var reportCommonGroupByKey = new Dictionary<ActivityReportCommonKey, ReportsDbCommonGroup>();
        await foreach (var commonGroup in reportsQueryable.GetCommonGroupsAsync(cancellationToken)
                           .WithCancellation(cancellationToken))
        {
            reportCommonGroupByKey[commonGroup.CommonKey] = commonGroup;
        }

        // Report groups must be loaded before group lists and activities, because both resolve
        // group ids through this dictionary.
        var reportGroupById = new Dictionary<int, ReportGroup>();
        await foreach (var reportGroup in reportsQueryable.GetReportGroupsAsync(report.ReportId, report.Report.TimelineKey, null, cancellationToken)
                           .WithCancellation(cancellationToken))
        {
            reportGroupById[reportGroup.GroupId] = reportGroup;
        }
        foreach (var error in CheckGroups(reportGroupById, context, timeline, coreEntities, reportCommonGroupByKey, reportFolderById, report))
        {
            yield return error;
        }

        // Common group lists play the same role for group lists that common groups play for
        // groups.
        var reportCommonGroupListByKey = new Dictionary<ActivityReportCommonKey, ReportsDbCommonGroupList>();
        await foreach (var commonGroupList in reportsQueryable.GetCommonGroupListsAsync(cancellationToken)
                           .WithCancellation(cancellationToken))
        {
            reportCommonGroupListByKey[commonGroupList.CommonKey] = commonGroupList;
        }

        var reportGroupListById = new Dictionary<int, ReportGroupList>();
        await foreach (var reportGroupList in reportsQueryable.GetReportGroupListsAsync(report.ReportId, report.Report.TimelineKey, null, cancellationToken)
                           .WithCancellation(cancellationToken))
        {
            reportGroupListById[reportGroupList.GroupListId] = reportGroupList;
        }

        foreach (var error in CheckGroupLists(reportGroupListById, context, timeline, coreEntities, reportCommonGroupListByKey, reportGroupById, reportFolderById, report))
        {
            yield return error;
        }

        // Activities are compared while they stream from the database rather than being buffered
        // first; only the core side is held in memory.
        await foreach (var error in reportsQueryable.CheckActivitiesAsync(context, coreEntities, reportGroupById, reportGroupListById, report, cancellationToken))
        {
            yield return error;
        }
    }

    /// <summary>
    /// Core folders are indexed by entity id; ToDictionary throws if the snapshot holds the same id
    /// twice. Each report folder, taken in ascending id order, removes its core match, so whatever
    /// is left in the dictionary afterwards exists only in core.
    /// </summary>
    private static IEnumerable<CheckError> CheckFolders(IReadOnlyDictionary<int, ReportFolder> reportFolderById, CheckContext context, ChangeLogEntities coreEntities, SqlReport report)
    {
        var coreFolderById = coreEntities.GetAll(EntityTypes.Folder)
            .ToDictionary(e => e.EntityId);
        foreach (var reportFolder in reportFolderById.Values.OrderBy(f => f.FolderId))
        {
            if (coreFolderById.Remove(reportFolder.FolderId, out var coreFolderChange))
            {
                // The core folder is rebuilt in the same shape as a report folder, with the
                // report's timeline key, so the two JSON forms can be compared directly.
                var coreFolder = ReportEntityTranslator.CreateFolder(coreFolderChange.EntityId, coreFolderChange.ChangeId, coreFolderChange.NewValues, report.Report.TimelineKey);
                // Any field difference, including the change ID, makes the serialized strings
                // differ and counts as invalid values.
                if (coreFolder.ToJson() != reportFolder.ToJson())
                {
                    yield return context.Error($"Report folder {reportFolder.FolderId} has invalid values");
                }
            }
            else
            {
                yield return context.Error($"Report folder {reportFolder.FolderId} not found in core.");
            }
        }

        // Entries still present were never matched by a report folder.
        foreach (var key in coreFolderById.Keys)
        {
            yield return context.Error($"Core folder {key} not found in report.");
        }
    }

    /// <summary>
    /// Follows the same match-remove-leftover pattern as CheckFolders. In addition, it supplies the
    /// report's common id to the rebuilt group so that this id does not cause a false mismatch.
    /// </summary>
    private static IEnumerable<CheckError> CheckGroups(IReadOnlyDictionary<int, ReportGroup> reportGroupById, CheckContext context, Timeline timeline, ChangeLogEntities coreEntities, IReadOnlyDictionary<ActivityReportCommonKey, ReportsDbCommonGroup> commonGroupByKey, IReadOnlyDictionary<int, ReportFolder> reportFolderById, SqlReport report)
    {
        var coreGroupById = coreEntities.GetAll(EntityTypes.Group)
            .ToDictionary(e => e.EntityId);
        foreach (var reportGroup in reportGroupById.Values.OrderBy(f => f.GroupId))
        {
            if (coreGroupById.Remove(reportGroup.GroupId, out var coreGroupChange))
            {
                // The group type comes from the timeline and the group's values, with folder ids
                // resolved against the report's folders; an unknown folder id resolves to null.
                var coreGroup = ReportEntityTranslator.CreateGroup(coreGroupChange.EntityId, coreGroupChange.ChangeId, ReportGeneratorHelper.GetReportGroupType(timeline, coreGroupChange.NewValues, id => reportFolderById.GetValueOrDefault(id)), coreGroupChange.NewValues, report.Report.TimelineKey);
                // ComputerUsage timelines skip the common-group lookup, so the rebuilt group keeps
                // whatever CommonId the translator gave it.
                if (timeline.Schema.Type.Name != "ManicTime/ComputerUsage")
                {
                    if (commonGroupByKey.TryGetValue(ActivityReportCommonKey.Create(coreGroup), out var commonGroup))
                    {
                        coreGroup.CommonId = commonGroup.CommonId;
                    }
                    else
                    {
                        // The JSON comparison below still runs, so a single group can produce both
                        // this error and an invalid-values error.
                        yield return context.Error($"Report group {reportGroup.GroupId} has invalid common id.");
                    }
                }

                if (coreGroup.ToJson() != reportGroup.ToJson())
                {
                    yield return context.Error($"Report group {reportGroup.GroupId} has invalid values");
                }
            }
            else
            {
                yield return context.Error($"Report group {reportGroup.GroupId} not found in core.");
            }
        }

        foreach (var key in coreGroupById.Keys)
        {
            yield return context.Error($"Core group {key} not found in report.");
        }
    }

    /// <summary>
    /// Rebuilds each core group list using report folders for its type and report groups for its
    /// member groups, then fills in the common id before comparing.
    /// </summary>
    private static IEnumerable<CheckError> CheckGroupLists(IReadOnlyDictionary<int, ReportGroupList> reportGroupListById, CheckContext context, Timeline timeline, ChangeLogEntities coreEntities, IReadOnlyDictionary<ActivityReportCommonKey, ReportsDbCommonGroupList> commonGroupListByKey, IReadOnlyDictionary<int, ReportGroup> reportGroupById, IReadOnlyDictionary<int, ReportFolder> reportFolderById, SqlReport report)
    {
        var coreGroupListById = coreEntities.GetAll(EntityTypes.GroupList)
            .ToDictionary(e => e.EntityId);
        foreach (var reportGroupList in reportGroupListById.Values.OrderBy(f => f.GroupListId))
        {
            if (coreGroupListById.Remove(reportGroupList.GroupListId, out var coreGroupListChange))
            {
                var coreGroupList = ReportEntityTranslator.CreateGroupList(coreGroupListChange.EntityId, coreGroupListChange.ChangeId, ReportGeneratorHelper.GetReportGroupType(timeline, coreGroupListChange.NewValues, id => reportFolderById.GetValueOrDefault(id)), coreGroupListChange.NewValues, groupId => reportGroupById.GetValueOrDefault(groupId), report.Report.TimelineKey);

                // Unlike groups, group lists look up a common id on every timeline type.
                if (commonGroupListByKey.TryGetValue(ActivityReportCommonKey.Create(coreGroupList), out var commonGroup))
                {
                    coreGroupList.CommonId = commonGroup.CommonId;
                }
                else
                {
                    yield return context.Error($"Report group list {coreGroupList.GroupListId} has invalid common id.");
                }

                if (coreGroupList.ToJson() != reportGroupList.ToJson())
                {
                    yield return context.Error($"Report group list {reportGroupList.GroupListId} has invalid values");
                }
            }
            else
            {
                yield return context.Error($"Report group list {reportGroupList.GroupListId} not found in core.");
            }
        }
        // Leftover keys are group lists present in core but absent from the report.
        foreach (var key in coreGroupListById.Keys)
        {
            yield return context.Error($"Core group list {key} not found in report.");
        }
    }

    /// <summary>
    /// Only the activities belong to this report and its timeline. Each matched activity takes
    /// CommonGroupId and CommonGroupListId from the report's own group and group list before the
    /// JSON comparison, since those ids are not in the core values.
    /// </summary>
    private static async IAsyncEnumerable<CheckError> CheckActivitiesAsync(this DbQueryable reportsQueryable, CheckContext context, ChangeLogEntities coreEntities,
        IReadOnlyDictionary<int, ReportGroup> reportGroupById, IReadOnlyDictionary<int, ReportGroupList> reportGroupListById, SqlReport report,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var coreActivityById = coreEntities.GetAll(EntityTypes.Activity)
            .ToDictionary(e => e.EntityId);
        await foreach (var reportActivity in reportsQueryable.GetReportActivitiesAsync(report.ReportId, report.Report.TimelineKey, report.Report.TimelinePublishKey, null, cancellationToken))
        {
            if (coreActivityById.Remove(reportActivity.ActivityId, out var coreActivityChange))
            {
                var coreActivity = ActivityReportEntityTranslator.CreateActivity(coreActivityChange.ChangeId, coreActivityChange.EntityId, coreActivityChange.NewValues, report.Report.TimelineKey, report.Report.TimelinePublishKey);
                // Activities without a group id skip this step and leave CommonGroupId unset.
                if (coreActivity.GroupId is int groupId)
                {
                    if (reportGroupById.TryGetValue(groupId, out var reportGroup))
                    {
                        coreActivity.CommonGroupId = reportGroup.CommonId;
                    }
                    else
                    {
                        // When the group is unknown, CommonGroupId stays unset and the comparison
                        // still runs, so the values check may report the same activity again.
                        yield return context.Error($"Report activity {reportActivity.ActivityId} has invalid group id.");
                    }
                }

                // Group list ids are handled the same way as group ids, using the report's
                // group-list dictionary.
                if (coreActivity.GroupListId is int groupListId)
                {
                    if (reportGroupListById.TryGetValue(groupListId, out var reportGroupList))
                    {
                        coreActivity.CommonGroupListId = reportGroupList.CommonId;
                    }
                    else
                    {
                        yield return context.Error($"Report activity {reportActivity.ActivityId} has invalid group list id.");
                    }
                }

                if (coreActivity.ToJson() != reportActivity.ToJson())
                {
                    yield return context.Error($"Report activity {reportActivity.ActivityId} has invalid values");
                }
            }
            else
            {
                yield return context.Error($"Report activity {reportActivity.ActivityId} not found in core.");
            }
        }

        // Every activity removed above had a report counterpart, so the remaining keys are
        // core-only activities.
        foreach (var key in coreActivityById.Keys)
        {
            yield return context.Error($"Core activity {key} not found in report.");
        }
    }
}
