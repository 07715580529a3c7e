/*
 * Checks a change log's stored data for consistency and reports each mismatch as a message or
 * CheckError. CheckChangeLogAsync compares four values: the document's committed sequence, the
 * change rows' highest sequence and content id, the content rows' highest content id, and the
 * database sequence entry named after the change log. CheckChangeLogChangesAsync replays changes
 * in query order against a caller-owned ChangeLogEntities state. It yields validation, reference
 * and duplicate-key errors, applies only changes that passed every check, and fills pending
 * snapshots in the optional dictionary keyed by sequence. The state and snapshots change only as
 * the stream is enumerated, so the caller must enumerate it to the end to see them complete.
 */
using System.Runtime.CompilerServices;
using CyveTor.Db.Cli.Commands.Check;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.DocumentDb;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace CyveTor.Db.Cli.Commands;

public static class CheckChangeLogExtensions
{
    public static async Task<ChangeLogCheckResult> CheckChangeLogAsync(
        this DbQueryable queryable, ChangeLog changeLog, CancellationToken cancellationToken = default)
    {
        var changelogKey = changeLog.ChangeLogKey;
        // This is null when the document has no committed range; a null here only matches a null
        // change-row sequence, because the nullable comparison below treats two nulls as equal.
        var changeLogCommitedToSequence = changeLog.CommitedRange?.To.Sequence;
        var (changeRowsMaxSequence, changeRowsContentId) =
            await queryable.GetChangeRowsMaxLastSequenceWithChangeIdAsync(changeLog.ChangeLogKey, cancellationToken)
                .ConfigureAwait(false);

        var errors = new List<string>();
        if (changeRowsMaxSequence != changeLogCommitedToSequence)
        {
            errors.Add($"Cl_Ch_{changelogKey} LastSequence: {changeRowsMaxSequence} != " +
                       $"Document committed range to: {changeLogCommitedToSequence}");
        }

        var contentRowsContentId = await queryable.GetContentMaxContentIdAsync(changelogKey, cancellationToken)
            .ConfigureAwait(false);

        // All sequence entries are read into memory, and the first whose name contains the key as
        // a substring is used; this is null when there is none.
        var contentIdFromChangeLogKeySequenceId =
            (await queryable.GetDatabaseSequenceEntriesAsync(cancellationToken).ToArrayAsync(cancellationToken)
                .ConfigureAwait(false))
            .FirstOrDefault(y => y.Name.Contains(changelogKey))
            ?.Value;
        // The check is skipped when there are no content rows; Convert.ToInt32 turns a missing
        // sequence value into 0, so a missing entry compares as 0.
        if (contentRowsContentId is not null && Convert.ToInt32(contentIdFromChangeLogKeySequenceId) !=
            contentRowsContentId)
        {
            errors.Add($"Cl_Co_{changelogKey} ContentId: {contentRowsContentId} != " +
                       $"Timeline/Content/{changelogKey}/Id value: {contentIdFromChangeLogKeySequenceId}");
        }

        // This is a nullable comparison, so both sides being null counts as equal and produces no
        // error.
        if (changeRowsContentId != contentRowsContentId)
        {
            errors.Add($"Cl_Ch_{changelogKey} ContentId: {changeRowsContentId} != " +
                       $"Cl_Co_{changelogKey} ContentId: {contentRowsContentId}");
        }

        // Missing values are reported as 0 in the result, even though the checks above told null
        // apart from 0.
        return new ChangeLogCheckResult(
            errors,
            changeRowsContentId ?? 0,
            contentRowsContentId ?? 0,
            changeRowsMaxSequence ?? 0,
            Convert.ToInt32(contentIdFromChangeLogKeySequenceId),
            changeLogCommitedToSequence ?? 0);
    }
    
    public static async IAsyncEnumerable<CheckError> CheckChangeLogChangesAsync(
        this DbQueryable queryable, CheckContext context, ChangeQuery query, ChangeLogEntities entities,
        Dictionary<int, ChangeLogEntities>? entitySnapshotBySequence, ChangeLogSchema schema,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Stamping the key once here makes every error yielded below carry it.
        context = context with { ChangeLogKey = query.ChangeLogKey };

        await foreach (var change in queryable.GetChangesAsync(query, cancellationToken).ConfigureAwait(false))
        {
            // This is the entity's state before this change, or null if it does not currently
            // exist in the replayed state.
            var previous = entities.GetExisting(change.EntityId);
            var changeErrors = CheckChangeErrors(context, change, previous);
            if (changeErrors is not null)
            {
                yield return changeErrors;
            }

            // isValid decides whether the change is applied; reference or duplicate-key errors
            // also keep it from being applied, so the state holds only accepted changes.
            var isValid = changeErrors is null;
            if (isValid)
            {
                // The schema lookup happens only after the basic checks pass, because an unknown
                // change type has already been reported by then.
                var entityType = schema.EntityTypes[change.EntityType];
                foreach (var e in CheckReferencedEntities(context, change, entities, entityType, schema))
                {
                    isValid = false;
                    yield return e;
                }

                foreach (var e in CheckDuplicateKeys(context, change, entities, entityType))
                {
                    isValid = false;
                    yield return e;
                }
            }

            // A pending snapshot (null value) whose key is below this change's sequence is
            // captured before this change is applied. For example, with key 10 pending and the
            // next change at sequence 12, the snapshot holds the state through the changes before
            // 12.
            if (entitySnapshotBySequence is not null)
            {
                foreach (var i in entitySnapshotBySequence.Where(kv => kv.Value is null).Select(kv => kv.Key))
                {
                    if (change.ChangeId.Sequence > i)
                    {
                        entitySnapshotBySequence[i] = new(entities);
                    }
                }
            }

            // Changes that failed any check are not applied, so later changes are checked against
            // the state without them.
            if (isValid)
            {
                switch (change.ChangeType)
                {
                    case ChangeType.Insert:
                        entities.Add(change);
                        break;
                    case ChangeType.Update:
                        entities.Update(change);
                        break;
                    case ChangeType.Delete:
                        entities.Delete(change);
                        break;
                    default:
                        break;
                }
            }

            // After the change is applied, a pending snapshot whose key equals its sequence is
            // captured, so key 12 includes the change at sequence 12.
            if (entitySnapshotBySequence is not null)
            {
                foreach (var i in entitySnapshotBySequence.Where(kv => kv.Value is null).Select(kv => kv.Key))
                {
                    if (change.ChangeId.Sequence == i)
                    {
                        entitySnapshotBySequence[i] = new(entities);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Inserts and updates must reference existing entities of the expected set. A delete is
    /// reported once for every current entity whose values still point at the deleted id, which
    /// scans all entities each time.
    /// </summary>
    private static IEnumerable<CheckError> CheckReferencedEntities(
        CheckContext context, Change change, ChangeLogEntities entities, ChangeLogEntityType entityType, ChangeLogSchema schema)
    {
        context = context with { Change = CheckChange.Create(change) };

        if (change.ChangeType is ChangeType.Insert or ChangeType.Update)
        {
            foreach (var (entitySetName, entityId) in entityType.GetReferencedEntities(change.NewValues))
            {
                var otherChange = entities.GetExisting(entityId);
                if (otherChange is null)
                {
                    yield return context.Error($"Referenced {entitySetName} {entityId} not found");
                    // Checking stops at the first missing reference, so later references of the
                    // same change are not reported.
                    yield break;
                }

                if (otherChange.EntityType != entitySetName)
                {
                    // The reassigned context carries over to later iterations until it is
                    // overwritten.
                    context = context with { OtherChange = CheckChange.Create(otherChange) };
                    yield return context.Error($"Referenced entity has wrong type");
                }
            }
        }

        if (change.ChangeType is ChangeType.Delete)
        {
            foreach (var otherChange in entities.GetAll()
                         .Where(e => schema.EntityTypes[e.EntityType].GetReferencedEntities(e.NewValues).Any(re => re.Item2 == change.EntityId)))
            {
                context = context with { OtherChange = CheckChange.Create(otherChange) };
                yield return context.Error("Deleted entity is referenced");
            }
        }
    }

    /// <summary>
    /// Duplicate keys are checked only for inserts, and for updates that change the key field. The
    /// new key value is compared with the key of every other entity of the same type in the state
    /// before this change is applied.
    /// </summary>
    private static IEnumerable<CheckError> CheckDuplicateKeys(
        CheckContext context, Change change, ChangeLogEntities entities, ChangeLogEntityType entityType)
    {
        context = context with { Change = CheckChange.Create(change) };

        if (change.ChangeType is ChangeType.Delete)
        {
            yield break;
        }

        var keyFieldName = entityType.KeyFieldName;
        if (keyFieldName is null)
        {
            yield break;
        }

        var keyValue = change.NewValues[keyFieldName];
        if (keyValue is null)
        {
            yield break;
        }

        // OldValues holds only the changed fields, so an update without the key field in it leaves
        // the key unchanged and needs no check.
        if (change.ChangeType is ChangeType.Update && !change.OldValues.ContainsKey(keyFieldName))
        {
            yield break;
        }

        foreach (var otherChange in entities.GetAll(entityType.Name)
                     .Where(e => e.EntityId != change.EntityId && keyValue.Equals(e.NewValues[keyFieldName])))
        {
            context = context with { OtherChange = CheckChange.Create(otherChange) };
            yield return context.Error($"Duplicate key '{keyValue}'");
        }
    }

    /// <summary>
    /// Only the first problem found is returned; null means the change is consistent with the
    /// entity's previous state.
    /// </summary>
    private static CheckError? CheckChangeErrors(CheckContext context, Change current, Change? previous)
    {
        context = context with { Change = CheckChange.Create(current), OtherChange = CheckChange.Create(previous) };

        if (current.ChangeType is ChangeType.Insert)
        {
            if (previous is not null)
                return context.Error("Duplicate id");
            return null;
        }

        switch (current.ChangeType)
        {
            case ChangeType.Update:
                if (previous is null)
                    return context.Error("Missing previous change");
                if (current.OldValues.IsEmpty)
                    return context.Error($"Update should have old values");
                // The previous values are rebuilt by overlaying OldValues onto NewValues and
                // dropping nulls. For example, new {Name: B, Size: 1} with old {Name: A} gives
                // {Name: A, Size: 1}, which must equal the previous NewValues.
                if (!EntityValues.ValuesEqual(
                        current.NewValues.AddOrReplaceWith(current.OldValues).RemoveNullValues(), previous.NewValues))
                    return context.Error($"Update should have same old values as previous");
                break;

            case ChangeType.Delete:
                if (previous is null)
                    return context.Error("Missing previous change");
                if (!current.OldValues.IsEmpty)
                    return context.Error($"Delete should not have old values");
                // A delete carries the entity's final values in NewValues, so they must match the
                // last known state exactly.
                if (!EntityValues.ValuesEqual(current.NewValues, previous.NewValues))
                    return context.Error($"Delete should have same new values as previous");
                break;

            default:
                return context.Error("Unknown change type");
        }

        // This is reached only by updates and deletes, whose previous change was already checked
        // to be non-null.
        if (current.EntityType != previous.EntityType)
            return context.Error("Different entity type from previous change");

        return null;
    }
}
