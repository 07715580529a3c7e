using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Reporting;

public class ReportFolder
{
    public int FolderId { get; set; }
    /// <summary>
    /// Defaults to an empty string, never null.
    /// </summary>
    public string TimelineKey { get; set; } = "";
    public RandomSequence? ChangeId { get; set; }
    public string? Key { get; set; }
    public string? Name { get; set; }
}

public class ReportGroup
{
    public int GroupId { get; set; }
    public string TimelineKey { get; set; } = "";
    public RandomSequence? ChangeId { get; set; }
    public string GroupType { get; set; } = "";
    public string? Key { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Null when "folderId" is missing or JSON null.
    /// </summary>
    public int? FolderId { get; set; }
    /// <summary>
    /// The translator never sets this; it stays null until a caller assigns it.
    /// </summary>
    public int? CommonId { get; set; }
}

public class ReportGroupList
{
    public int GroupListId { get; set; }
    public string TimelineKey { get; set; } = "";
    public RandomSequence? ChangeId { get; set; }
    public string GroupType { get; set; } = "";
    public string? Key { get; set; }
    public string? Name { get; set; }
    /// <summary>
    /// Never null: a missing list is an empty array.
    /// </summary>
    public int[] GroupIds { get; set; } = [];
    public int? CommonId { get; set; }
}

/// <summary>Builds the report entities of folders, groups and group lists from their values in the core database.</summary>
public static class ReportEntityTranslator
{
    public static ReportFolder CreateFolder(int entityId, RandomSequence changeId, EntityValues values, string timelineKey) => new()
    {
        FolderId = entityId,
        TimelineKey = timelineKey,
        ChangeId = changeId,
        Key = values.GetValueOrDefault<string>("key"),
        Name = values.GetValueOrDefault<string>("name"),
    };

    public static ReportGroup CreateGroup(int entityId, RandomSequence changeId, string groupType, EntityValues values, string timelineKey) => new()
    {
        GroupId = entityId,
        TimelineKey = timelineKey,
        ChangeId = changeId,
        GroupType = groupType,
        Key = values.GetValueOrDefault<string>("key"),
        Name = values.GetValueOrDefault<string>("name"),
        FolderId = values.GetValueOrDefault<int?>("folderId"),
    };

    public static ReportGroupList CreateGroupList(int entityId, RandomSequence changeId, string groupType, EntityValues values,
        Func<int, ReportGroup?> getGroup, string timelineKey)
    {
        // A missing or JSON-null "groupIds" gives an empty list, so Name becomes "".
        var groupIds = values.GetArrayOrDefault<int>("groupIds") ?? [];
        // The group names are joined in stored order. An unknown group, or one with a null name,
        // leaves an empty slot: ids [3, 7] with 7 unknown give "Design, ".
        return new ReportGroupList
        {
            GroupListId = entityId,
            TimelineKey = timelineKey,
            ChangeId = changeId,
            GroupType = groupType,
            Key = values.GetValueOrDefault<string>("key"),
            Name = string.Join(", ", groupIds.Select(id => getGroup(id)?.Name)),
            GroupIds = groupIds,
        };
    }
}
