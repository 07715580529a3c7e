/*
 * Folds a changelog's changes into its current state. Add and Update store the change as the
 * entity's latest and clear any deletion mark. Delete removes the entity and records the deleting
 * change's sequence. All three set LastChangeId. The copy constructor copies both maps, so the
 * copy can change without altering the source. GetReferenceCounts uses a schema to count
 * references between existing entities.
 */
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>The entities of a changelog, as its changes leave them: the last change of each existing entity and the deleted ids.</summary>
public class ChangeLogEntities
{
    private readonly Dictionary<int, Change> _existing;
    private readonly Dictionary<int, int> _deletionSequenceById;

    public RandomSequence? LastChangeId { get; private set; }

    public ChangeLogEntities()
    {
        _existing = new Dictionary<int, Change>();
        _deletionSequenceById = new Dictionary<int, int>();
    }

    public ChangeLogEntities(ChangeLogEntities entities)
    {
        _existing = new Dictionary<int, Change>(entities._existing);
        _deletionSequenceById = new Dictionary<int, int>(entities._deletionSequenceById);
        LastChangeId = entities.LastChangeId;
    }

    public Change? GetExisting(int entityId) => _existing.GetValueOrDefault(entityId);

    public void Add(Change change) => Set(change);

    public void Update(Change change) => Set(change);

    public void Delete(Change change)
    {
        _existing.Remove(change.EntityId);
        _deletionSequenceById[change.EntityId] = change.ChangeId.Sequence;
        LastChangeId = change.ChangeId;
    }

    public IEnumerable<Change> GetAll() => _existing.Values;

    public IEnumerable<Change> GetAll(string entityType) => _existing.Values.Where(c => c.EntityType == entityType);

    public IEnumerable<(int EntityId, int DeletionSequence)> GetAllDeleted()
        => _deletionSequenceById.Select(kv => (kv.Key, kv.Value));

    /// <summary>For every existing entity, how many existing entities reference it.</summary>
    public IEnumerable<(int EntityId, int ReferenceCount)> GetReferenceCounts(ChangeLogSchema schema)
    {
        // Every existing entity starts at 0, so unreferenced entities still appear in the result.
        var counts = _existing.Keys.ToDictionary(id => id, _ => 0);
        foreach (var change in _existing.Values)
        {
            // The change's entity type must be a key of schema.EntityTypes, or the lookup throws.
            foreach (var (entityType, entityId) in schema.EntityTypes[change.EntityType].GetReferencedEntities(change.NewValues))
            {
                // A reference counts only when its target exists and has the type the schema field
                // names. For example, a groupId of 5 is not counted when entity 5 is a folder or
                // has been deleted.
                if (_existing.TryGetValue(entityId, out var referenced) && referenced.EntityType == entityType)
                {
                    counts[entityId]++;
                }
            }
        }

        return counts.Select(kv => (kv.Key, kv.Value));
    }

    private void Set(Change change)
    {
        _existing[change.EntityId] = change;
        // Setting an id that was deleted removes it from the deleted list again.
        _deletionSequenceById.Remove(change.EntityId);
        LastChangeId = change.ChangeId;
    }
}
