namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;

/// <summary>Index of the current change of every entity, deleted ones included (table Cl_EcId_{changeLogKey}).</summary>
public static class ChangeLogEntityChangeByEntityIdIndex
{
    public const string Name = "EcId";
}

public record ChangeLogEntityChange(int EntityId, int CurrentChangeSequence, ChangeType CurrentChangeType);
