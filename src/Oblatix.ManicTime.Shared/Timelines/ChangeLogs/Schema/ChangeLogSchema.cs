/*
 * Describes the timeline schemas: a named type with an optional base type, and for each entity
 * type its key field and the fields that reference other entities. ChangeLogSchema stamps each
 * entity type with its dictionary key as Name. GetReferencedEntities reads the reference fields of
 * one entity's values. ChangeLogSchemas lists four fixed schemas: two with folders, groups and
 * activities, one with groups and activities, and tags, where a group list references many groups.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

public record ChangeLogSchemaType(string Name, ChangeLogSchemaType? BaseType);

/// <summary>An entity type: the field holding its key, and the fields that reference other entities (an id or an array of ids).</summary>
public record ChangeLogEntityType(string? KeyFieldName, IReadOnlyDictionary<string, string>? References)
{
    /// <summary>
    /// Name is left out of the JSON, and the ChangeLogSchema constructor fills it from the
    /// dictionary key.
    /// </summary>
    [JsonIgnore]
    public string Name { get; init; } = "";

    public IEnumerable<(string EntityType, int EntityId)> GetReferencedEntities(EntityValues values)
    {
        foreach (var (fieldName, entityType) in References ?? new Dictionary<string, string>())
        {
            var value = values[fieldName];
            // A JArray gives one id per element, null gives none, and any other value is converted
            // to a single id. For example, groupIds [3, 7] yields (group, 3) and (group, 7).
            foreach (var entityId in value is JArray ids ? ids.Select(t => t.Value<int>()) : value == null ? [] : [Convert.ToInt32(value)])
            {
                yield return (entityType, entityId);
            }
        }
    }
}

public class ChangeLogSchema
{
    public ChangeLogSchemaType Type { get; }

    public IReadOnlyDictionary<string, ChangeLogEntityType> EntityTypes { get; }

    public ChangeLogSchema(ChangeLogSchemaType type, IReadOnlyDictionary<string, ChangeLogEntityType> entityTypes)
    {
        Type = type;
        // The with-expression makes a copy, so entity type instances shared by several schemas are
        // not changed; each schema gets its own copy named by its key.
        EntityTypes = entityTypes.ToDictionary(kv => kv.Key, kv => kv.Value with { Name = kv.Key });
    }

    public override string ToString() => Type.Name;
}

public static class ChangeLogSchemas
{
    private static readonly ChangeLogSchemaType GroupBase = new("ManicTime/Generic/Group", null);
    private static readonly ChangeLogSchemaType GroupListBase = new("ManicTime/Generic/GroupList", null);

    /// <summary>
    /// These instances are shared by several schemas below; each uses "key" as its key field.
    /// </summary>
    private static readonly ChangeLogEntityType Folder = new("key", null);
    private static readonly ChangeLogEntityType FolderGroup = new("key", new Dictionary<string, string> { ["folderId"] = EntityTypes.Folder });
    private static readonly ChangeLogEntityType Group = new("key", null);

    /// <summary>
    /// Activities have no key field and one field that references the given entity type.
    /// </summary>
    private static ChangeLogEntityType Activity(string fieldName, string entityType) => new(null, new Dictionary<string, string> { [fieldName] = entityType });

    public static IReadOnlyList<ChangeLogSchema> All { get; } =
    [
        new(new("ManicTime/Applications", GroupBase), new Dictionary<string, ChangeLogEntityType>
        {
            [EntityTypes.Folder] = Folder, [EntityTypes.Group] = FolderGroup, [EntityTypes.Activity] = Activity("groupId", EntityTypes.Group),
        }),
        new(new("ManicTime/Documents", GroupBase), new Dictionary<string, ChangeLogEntityType>
        {
            [EntityTypes.Folder] = Folder, [EntityTypes.Group] = FolderGroup, [EntityTypes.Activity] = Activity("groupId", EntityTypes.Group),
        }),
        new(new("ManicTime/ComputerUsage", GroupBase), new Dictionary<string, ChangeLogEntityType>
        {
            [EntityTypes.Group] = Group, [EntityTypes.Activity] = Activity("groupId", EntityTypes.Group),
        }),
        new(new("ManicTime/Tags", GroupListBase), new Dictionary<string, ChangeLogEntityType>
        {
            [EntityTypes.Group] = Group,
            [EntityTypes.GroupList] = new("key", new Dictionary<string, string> { ["groupIds"] = EntityTypes.Group }),
            [EntityTypes.Activity] = Activity("groupListId", EntityTypes.GroupList),
        }),
    ];
}
