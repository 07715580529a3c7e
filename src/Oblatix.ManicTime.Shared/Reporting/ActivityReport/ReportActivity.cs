/*
 * An activity as reports store it, together with the common key that joins groups or group lists
 * of different timelines. CreateActivity copies the entity id, the timeline keys and the change
 * id, then reads name, local times, group id and group-list id from the entity's camel-case
 * fields. The common group ids are not set here.
 */
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

public class ReportActivity
{
    public int ActivityId { get; set; }
    public string TimelineKey { get; set; } = "";
    public string TimelinePublishKey { get; set; } = "";
    public RandomSequence? ChangeId { get; set; }
    public string? Name { get; set; }
    public string? StartLocalTime { get; set; }
    public string? EndLocalTime { get; set; }
    public int? GroupId { get; set; }
    public int? GroupListId { get; set; }
    public int? CommonGroupId { get; set; }
    public int? CommonGroupListId { get; set; }
}

public static class ActivityReportEntityTranslator
{
    public static ReportActivity CreateActivity(RandomSequence changeId, int entityId, EntityValues values, string timelineKey, string timelinePublishKey) => new()
    {
        ActivityId = entityId,
        TimelineKey = timelineKey,
        TimelinePublishKey = timelinePublishKey,
        ChangeId = changeId,
        Name = values.GetValueOrDefault<string>("name"),
        StartLocalTime = values.GetValueOrDefault<string>("startLocalTime"),
        EndLocalTime = values.GetValueOrDefault<string>("endLocalTime"),
        GroupId = values.GetValueOrDefault<int?>("groupId"),
        GroupListId = values.GetValueOrDefault<int?>("groupListId"),
    };
}

/// <summary>What makes groups (or group lists) of different timelines one common group: their type and key, without case.</summary>
public record ActivityReportCommonKey(string GroupType, string? Key)
{
    /// <summary>
    /// The key is upper-cased invariantly and the group type is kept as it is, so "Chrome" and
    /// "CHROME" of one type give equal records. A null key stays null.
    /// </summary>
    public static ActivityReportCommonKey Create(ReportGroup group) => new(group.GroupType, group.Key?.ToUpperInvariant());

    public static ActivityReportCommonKey Create(ReportGroupList groupList) => new(groupList.GroupType, groupList.Key?.ToUpperInvariant());
}
