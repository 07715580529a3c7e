using CyveTor.Db;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes.EntityKey;

/// <summary>Index of the key hash of every existing entity whose type has a key field (table Cl_Ek_{changeLogKey}).</summary>
public static class ChangeLogEntityKeyIndex
{
    public const string Name = "Ek";
}

public record EntityKeyItem(int EntityId, string EntityType, string? EntityKeyHash, int CurrentChangeSequence);

public static class ChangeLogEntityKeyStringFactory
{
    /// <summary>Keys are compared without case.</summary>
    public static string CreateKeyString(object? key) => key is string text ? text.ToUpperInvariant() : key.ToJson();
}
