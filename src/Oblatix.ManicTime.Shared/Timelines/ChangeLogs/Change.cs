using CyveTor.Db;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

public enum ChangeType
{
    Insert,
    Update,
    Delete
}

public static class EntityTypes
{
    public const string Folder = "folder";
    public const string Group = "group";
    public const string GroupList = "groupList";
    public const string Activity = "activity";
}

/// <summary>
/// One change of a changelog. NewValues holds the entity's whole values after the change (for a delete, the values it had);
/// OldValues holds, for an update, the former values of the fields it changed.
/// </summary>
public class Change
{
    public RandomSequence ChangeId { get; }
    public ChangeType ChangeType { get; }
    public string EntityType { get; }
    public int EntityId { get; }
    public EntityValues OldValues { get; }
    public EntityValues NewValues { get; }
    public bool IsUndo { get; }
    public DateTime CreatedUtcTime { get; }
    public string? CreatedBy { get; }

    public Change(RandomSequence changeId, ChangeType changeType, string entityType, int entityId, EntityValues? oldValues,
        EntityValues? newValues, bool isUndo, DateTime createdUtcTime, string? createdBy)
    {
        ChangeId = changeId;
        ChangeType = changeType;
        EntityType = entityType;
        EntityId = entityId;
        OldValues = oldValues ?? EntityValues.Empty;
        NewValues = newValues ?? EntityValues.Empty;
        IsUndo = isUndo;
        CreatedUtcTime = createdUtcTime;
        CreatedBy = createdBy;
    }

    public static Change CreateNew(RandomSequence changeId, string entityType, int entityId, EntityValues newValues, string? createdBy = null)
        => new(changeId, ChangeType.Insert, entityType, entityId, EntityValues.Empty, newValues, false, DateTime.UtcNow, createdBy);

    public override string ToString() => this.ToJson();
}
