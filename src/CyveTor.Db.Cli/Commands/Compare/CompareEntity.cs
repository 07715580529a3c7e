/*
 * Reduces a change to its entity id, its entity type and a base64 hash of its new values
 * serialized as JSON, so entities can be compared by one short value; a null change gives null.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Newtonsoft.Json;

namespace CyveTor.Db.Cli.Commands.Compare;

public record CompareEntity(int EntityId, string EntityType, string ValueHash)
{
    [return: NotNullIfNotNull(nameof(change))]
    public static CompareEntity? Create(Change? change)
    {
        return change is null
            ? null
            : new CompareEntity(change.EntityId, change.EntityType, HashHelper.GetHashAsBase64String(JsonConvert.SerializeObject(change.NewValues, ValueSerializerSettings.Json)));
    }
}
