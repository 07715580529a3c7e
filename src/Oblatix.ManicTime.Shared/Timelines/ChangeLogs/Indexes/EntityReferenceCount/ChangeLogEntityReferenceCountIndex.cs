namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes.EntityReferenceCount;

/// <summary>Index of how many existing entities reference each existing entity (table Cl_Erc_{changeLogKey}).</summary>
public static class ChangeLogEntityReferenceCountIndex
{
    public const string Name = "Erc";
}

public record ChangeLogEntityReferenceCount(int EntityId, int ReferenceCount);
