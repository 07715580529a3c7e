/*
 * Validates a timeline database and streams the problems it finds as errors and warnings. The
 * public entry point first loads the timelines, all changelog documents and the changelog index
 * records. When a reports database is given, it also loads reports and report timelines. It then
 * walks each timeline in turn: its changelogs, a replay of their changes into entity snapshots,
 * its three index kinds and, if present, its reports. Snapshots pass between steps through one
 * dictionary keyed by changelog key and then sequence, and the index and report checks get it only
 * after the replay has filled it. A CheckContext record travels down the calls, and each level
 * copies it with its own timeline, changelog or index details so errors say where they were found.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;
using Oblatix.ManicTime.Shared.Reporting.Sql;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes.EntityKey;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes.EntityReferenceCount;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.DocumentDb;
using CyveTor.Db.ReportsDb;
using CyveTor.Db.SharedDb;

namespace CyveTor.Db.Cli.Commands.Check;

/// <summary>
/// Extension methods on DbQueryable. Only CheckAsync is public; every other method here is a
/// private step that it drives.
/// </summary>
public static class CheckCommandDbQueryableExtensions
{
    /// <summary>
    /// Yields problems lazily as the caller enumerates, so no query runs until enumeration starts.
    /// EnumeratorCancellation lets a token given to WithCancellation reach every nested query. A
    /// null timelineKey checks every timeline and also sweeps for changelogs that no timeline
    /// references. A null indexNamesToCheck checks all three index kinds. When reportsQueryable is
    /// null, report checks are skipped.
    /// </summary>
    public static async IAsyncEnumerable<CheckError> CheckAsync(
        this DbQueryable queryable,
        DbQueryable? reportsQueryable,
        string? timelineKey,
        IEnumerable<string>? indexNamesToCheck = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default
    )
    {
        var context = CheckContext.Empty;

        // The key filter runs client-side over every timeline returned. An unknown key yields no
        // timelines, so the per-timeline loop produces no errors.
        var timelines = await queryable
            .GetTimelinesAsync(cancellationToken)
            .Where(t => timelineKey == null || t.TimelineKey == timelineKey)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        var changeLogs = new Dictionary<string, ChangeLogDto>();

        // Every changelog document is kept, not only those of the selected timelines, so the final
        // sweep can find unowned ones. A repeated ChangeLogKey keeps the last document read.
        await foreach (var document in queryable.GetDocumentsAsync(DocumentQuery.Create("ChangeLog", null), cancellationToken)
            .Select(d => d.ToDto<ChangeLogDto>())
            .WithCancellation(cancellationToken))
        {
            changeLogs[document.ChangeLogKey] = document;
        }

        IReadOnlyDictionary<int, SqlReport> reportByReportId;
        IReadOnlyDictionary<string, ReportsDbTimeline> reportTimelineByPublishKey;

        // Without a reports database the lookups are empty, and nothing reads them because the
        // report check below is skipped as well.
        if (reportsQueryable is null)
        {
            reportByReportId = ReadOnlyDictionary<int, SqlReport>.Empty;
            reportTimelineByPublishKey = ReadOnlyDictionary<string, ReportsDbTimeline>.Empty;
        }
        else
        {
            var reportById = new Dictionary<int, SqlReport>();

            await foreach (var report in reportsQueryable.GetReportsAsync(cancellationToken).WithCancellation(cancellationToken))
            {
                // A duplicate ReportId keeps the last report seen.
                reportById[report.ReportId] = report;
            }

            reportByReportId = reportById;

            var timelineByPublishKey = new Dictionary<string, ReportsDbTimeline>();

            await foreach (var timeline in reportsQueryable.GetReportTimelinesAsync(cancellationToken).WithCancellation(cancellationToken))
            {
                // A duplicate PublishKey keeps the last report timeline seen.
                timelineByPublishKey[timeline.Timeline.PublishKey] = timeline;
            }

            reportTimelineByPublishKey = timelineByPublishKey;
        }

        // InvariantCulture comparison is case-sensitive, so index names must match exactly. A null
        // filter keeps every index, while an empty list keeps none.
        var indexNameFilter = indexNamesToCheck?.ToHashSet(StringComparer.InvariantCulture);
        // Two-level lookup from changelog key, then index name, to one index record. Example:
        // records (A, X), (A, Y) and (B, X) give {A: {X, Y}, B: {X}}. A repeated pair keeps the
        // last record.
        var indexByChangeLogKeyAndIndexName = new Dictionary<string, Dictionary<string, ChangeLogIndex>>();

        await foreach (var index in queryable.GetChangeLogIndexesAsync(cancellationToken)
            .Where(cli => indexNameFilter == null || indexNameFilter.Contains(cli.IndexName))
            .WithCancellation(cancellationToken))
        {
            if (!indexByChangeLogKeyAndIndexName.TryGetValue(index.ChangeLogKey, out var indexByIndexName))
            {
                indexByIndexName = new Dictionary<string, ChangeLogIndex>();
                indexByChangeLogKeyAndIndexName[index.ChangeLogKey] = indexByIndexName;
            }

            indexByIndexName[index.IndexName] = index;
        }

        // Collects every changelog key reached through a timeline, so the sweep at the end can
        // tell which changelogs have no owner.
        var checkedChangeLogs = new HashSet<string>();

        foreach (var timeline in timelines)
        {
            // Each timeline replaces only the Timeline part of the context; the sub-checks add
            // their own changelog and index details to their copies.
            context = context with { Timeline = CheckTimeline.Create(timeline) };

            ConsoleWriter.Info($"Checking timeline '{timeline.TimelineKey}' ({timeline.Schema})...");

            // Matches on the schema type's short Name only, and SingleOrDefault throws if two
            // known schemas share that name. An unknown schema is reported, but the rest of the
            // timeline is still checked.
            if (ChangeLogSchemas.All.SingleOrDefault(s => s.Type.Name == timeline.Schema.Type.Name) == null)
            {
                yield return context.Error("Unknown schema");
            }

            if (timeline.PublicChangeLog != null)
            {
                await foreach (var error in queryable
                                   .CheckChangeLogAsync(context, timeline.PublicChangeLog.ChangeLogKey, timeline.PublicChangeLog, "public", cancellationToken)
                                   .ConfigureAwait(false))
                {
                    yield return error;
                }

                // The key is marked as checked even when its check reported errors, so it is never
                // also flagged as unknown.
                checkedChangeLogs.Add(timeline.PublicChangeLog.ChangeLogKey);
            }

            if (timeline.PrivateChangeLog != null)
            {
                await foreach (var error in queryable
                                   .CheckChangeLogAsync(context, timeline.PrivateChangeLog.ChangeLogKey, timeline.PrivateChangeLog, "private", cancellationToken)
                                   .ConfigureAwait(false))
                {
                    yield return error;
                }

                checkedChangeLogs.Add(timeline.PrivateChangeLog.ChangeLogKey);
            }

            { // Undo changelogs
                // Undo changelogs get the structural check only; they take no part in snapshot
                // replay or the index checks.
                foreach (var undoChangeLog in timeline.UndoChangeLogs)
                {
                    await foreach (var error in queryable
                                       .CheckChangeLogAsync(context, undoChangeLog.ChangeLogKey, undoChangeLog, "undo", cancellationToken)
                                       .ConfigureAwait(false))
                    {
                        yield return error;
                    }

                    checkedChangeLogs.Add(undoChangeLog.ChangeLogKey);
                }
            }

            // Creates the snapshot slots to fill, only for the public and private changelogs. Each
            // changelog gets one slot per distinct sequence at which any of its indexes stopped,
            // and every slot starts as null. Example: indexes that last indexed sequences 10, 10
            // and 8 give {10: null, 8: null}. A changelog without index records gets no entry
            // here.
            var snapshotByChangeLogKeyAndSequence = indexByChangeLogKeyAndIndexName
                .Where(kv => kv.Key == timeline.PublicChangeLogKey || kv.Key == timeline.PrivateChangeLogKey)
                .ToDictionary(
                    kv => kv.Key,
                    kv => kv.Value
                        .Select(kv1 => kv1.Value.LastIndexedChangeId.Sequence)
                        .Distinct()
                        .ToDictionary(s => s, _ => (ChangeLogEntities?)null));

            // Adds a slot at the committed end of the private changelog. It uses the public
            // changelog's end only when the private one has no committed range. Slots that already
            // exist are left as they are.
            if (timeline.PrivateChangeLog?.CommitedRange is not null)
            {
                FillIndexSnapshot(timeline.PrivateChangeLogKey!.MustNotBeNull("timeline.PrivateChangeLogKey"),
                    timeline.PrivateChangeLog.CommitedRange.To.Sequence, ref snapshotByChangeLogKeyAndSequence);
            }
            else if (timeline.PublicChangeLog?.CommitedRange is not null)
            {
                FillIndexSnapshot(timeline.PublicChangeLogKey!.MustNotBeNull("timeline.PublicChangeLogKey"),
                    timeline.PublicChangeLog.CommitedRange.To.Sequence, ref snapshotByChangeLogKeyAndSequence);
            }

            // Replays the changes and writes entity snapshots into the slots. It must run before
            // the index and report checks, which read those slots.
            await foreach (var error in queryable
                               .CheckChangesAsync(context, timeline, snapshotByChangeLogKeyAndSequence, cancellationToken)
                               .ConfigureAwait(false))
            {
                yield return error;
            }

            // Each index is compared against the snapshot taken at the sequence it last indexed.
            await foreach (var error in queryable
                               .CheckChangeLogIndexesAsync(
                                   context,
                                   timeline,
                                   indexNameFilter,
                                   indexByChangeLogKeyAndIndexName, snapshotByChangeLogKeyAndSequence,
                                   cancellationToken)
                               .ConfigureAwait(false))
            {
                yield return error;
            }

            if (reportsQueryable is not null)
            {
                // The report check receives the same filled snapshots and the lookups loaded
                // before the loop.
                await foreach (var error in reportsQueryable
                                   .CheckTimelineReportAsync(context, timeline, reportByReportId,
                                       reportTimelineByPublishKey, snapshotByChangeLogKeyAndSequence, cancellationToken)
                                   .ConfigureAwait(false))
                {
                    yield return error;
                }
            }
        }

        // The sweep runs only for a full check. With a timeline filter, the changelogs of every
        // other timeline would be missing from checkedChangeLogs and would all be reported as
        // unknown.
        if (timelineKey is null)
        {
            foreach (var changeLog in changeLogs.Values
                .Where(cl => !checkedChangeLogs.Contains(cl.ChangeLogKey)))
            {
                // The changelog key is replaced for each unowned changelog, so its errors name it.
                context = context with { ChangeLogKey = changeLog.ChangeLogKey };

                yield return context.Error("Unknown changelog");

                // The stored DTO is turned back into a ChangeLog, so the same structural check
                // used for owned changelogs runs on it.
                await foreach (var error in queryable
                                   .CheckChangeLogAsync(context, changeLog.ChangeLogKey, changeLog.CreateChangeLog().ChangeLog, "unknown", cancellationToken)
                                   .ConfigureAwait(false))
                {
                    yield return error;
                }
            }
        }
    }

    /// <summary>
    /// Runs the queryable's own changelog check for one changelog and wraps each of its errors in a
    /// CheckError under this changelog's key. The name argument only labels the console message. A
    /// null changelog yields a single not-found error.
    /// </summary>
    static async IAsyncEnumerable<CheckError> CheckChangeLogAsync(this DbQueryable queryable, CheckContext context,
        string changeLogKey, ChangeLog? changeLog, string name, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The key comes from the caller rather than from changeLog, so the error still names the
        // changelog when changeLog is null.
        context = context with { ChangeLogKey = changeLogKey };

        if (changeLog is not null)
        {
            ConsoleWriter.Info($"Checking {name} changelog '{changeLog.ChangeLogKey}'...");

            var result = await queryable.CheckChangeLogAsync(changeLog, cancellationToken)
                .ConfigureAwait(false);

            foreach (var e in result.Errors)
            {
                yield return context.Error(e);
            }
        }
        else
        {
            yield return context.Error("Changelog not found.");
        }
    }

    /// <summary>
    /// Replays the public changelog first, then the private one. Each replay fills local copies of
    /// the slot dictionaries, and the results are written back afterwards. Only sequences already
    /// present in snapshotByChangeLogKeyAndSequence are updated there. A changelog without a
    /// committed range is not replayed, and its slots keep their previous values.
    /// </summary>
    static async IAsyncEnumerable<CheckError> CheckChangesAsync(this DbQueryable queryable, CheckContext context,
        Timeline timeline, Dictionary<string, Dictionary<int, ChangeLogEntities?>> snapshotByChangeLogKeyAndSequence,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // When set, the private changelog starts on top of the public state at this sequence.
        var privateChangeLogContinuesFrom = timeline.PrivateChangeLog?.ContinuesFrom;

        // Declared outside the public branch because the private replay takes its starting state
        // from it.
        var publicChangeLogSnapshots = new Dictionary<int, ChangeLogEntities?>();

        if (timeline.PublicChangeLog?.CommitedRange is not null)
        {
            if (snapshotByChangeLogKeyAndSequence.TryGetValue(timeline.PublicChangeLog.ChangeLogKey, out var publicSnapshots))
            {
                foreach (var sequence in publicSnapshots.Keys)
                {
                    // The slots requested by the indexes are handed to the replay, each starting
                    // as null.
                    publicChangeLogSnapshots.Add(sequence, null);
                }
            }

            var query = ChangeQuery.Create(timeline.PublicChangeLog.ChangeLogKey);

            var entities = new ChangeLogEntities();

            // The continuation sequence gets a slot even if no index stopped there, so the private
            // replay has a base state to start from.
            if (privateChangeLogContinuesFrom is not null)
            {
                publicChangeLogSnapshots[privateChangeLogContinuesFrom.Sequence] = entities;
            }

            await foreach (var error in queryable.CheckChangeLogChangesAsync(context, query, entities, publicChangeLogSnapshots, timeline.Schema,
                               cancellationToken).ConfigureAwait(false))
            {
                yield return error;
            }

            // publicSnapshots is null when the public changelog has no index records; otherwise
            // each requested slot is copied back. The continuation slot is copied back only if an
            // index also requested that sequence.
            if (publicSnapshots is not null)
            {
                foreach (var sequence in publicSnapshots.Keys.ToArray())
                {
                    publicSnapshots[sequence] = publicChangeLogSnapshots[sequence];
                }
            }
        }

        if (timeline.PrivateChangeLog?.CommitedRange is not null)
        {
            // The private replay starts empty, or from a copy of the public state at the
            // continuation sequence. If the public changelog had no committed range, that
            // dictionary is empty and the indexer throws KeyNotFoundException.
            var entities = privateChangeLogContinuesFrom == null
                ? new ChangeLogEntities()
                : new ChangeLogEntities(publicChangeLogSnapshots[privateChangeLogContinuesFrom.Sequence].MustNotBeNull(
                    nameof(publicChangeLogSnapshots) + "[" + nameof(privateChangeLogContinuesFrom) + "." + nameof(privateChangeLogContinuesFrom.Sequence) + "]"));

            // Follows the same pattern as the public branch: local slots seeded from the requested
            // sequences, filled by the replay, then copied back.
            var privateChangeLogSnapshots = new Dictionary<int, ChangeLogEntities?>();

            if (snapshotByChangeLogKeyAndSequence.TryGetValue(timeline.PrivateChangeLog.ChangeLogKey,
                    out var privateSnapshots))
            {
                foreach (var sequence in privateSnapshots.Keys)
                {
                    privateChangeLogSnapshots.Add(sequence, null);
                }
            }

            var query = ChangeQuery.Create(timeline.PrivateChangeLog.ChangeLogKey);

            await foreach (var error in
                           queryable.CheckChangeLogChangesAsync(context, query, entities, privateChangeLogSnapshots, timeline.Schema, cancellationToken)
                               .ConfigureAwait(false))
            {
                yield return error;
            }

            if (privateSnapshots is not null)
            {
                foreach (var sequence in privateSnapshots.Keys.ToArray())
                {
                    privateSnapshots[sequence] = privateChangeLogSnapshots[sequence];
                }
            }
        }
    }

    /// <summary>
    /// Checks the three index kinds of the public and private changelogs, subject to the name
    /// filter. For each index it confirms the index exists and that its last and first indexed
    /// change ids fit the changelog's committed range. It then compares the index rows with the
    /// snapshot at the index's last sequence.
    /// </summary>
    static async IAsyncEnumerable<CheckError> CheckChangeLogIndexesAsync(this DbQueryable queryable, CheckContext context, Timeline timeline,
        IReadOnlySet<string>? indexNameFilter,
        Dictionary<string, Dictionary<string, ChangeLogIndex>> indexByChangeLogKeyAndIndexName,
        Dictionary<string, Dictionary<int, ChangeLogEntities?>> snapshotByChangeLogKeyAndSequence,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Rewrites the captured outer context on every call. Each call sets both ChangeLogKey and
        // IndexName before it yields anything, so earlier calls leave no stale values behind.
        async IAsyncEnumerable<CheckError> CheckChangeLogIndexAsync(ChangeLog changeLog, string indexName, bool isRealTimeIndex)
        {
            // A changelog without a committed range has nothing to index, so it yields no errors.
            if (changeLog?.CommitedRange is null)
            {
                yield break;
            }

            context = context with { ChangeLogKey = changeLog.ChangeLogKey, IndexName = indexName };

            var index = indexByChangeLogKeyAndIndexName.GetValueOrDefault(changeLog.ChangeLogKey)?.GetValueOrDefault(indexName);
            if (index is null)
            {
                // A missing real-time index is an error. A missing non-real-time index, which is
                // only the private reference-count index, is accepted silently.
                if (isRealTimeIndex)
                {
                    yield return context.Error("Index not found.");
                }

                yield break;
            }

            // Snapshot at the sequence the index last reached. It is null when no slot exists or
            // when the replay left the slot empty.
            var snapshot = snapshotByChangeLogKeyAndSequence.GetValueOrDefault(changeLog.ChangeLogKey)?.GetValueOrDefault(index.LastIndexedChangeId.Sequence);
            if (snapshot is null)
            {
                yield return context.Error("Snapshot for index not found.");
                yield break;
            }

            // Decides whether the index's end point must equal the committed end. Real-time
            // indexes always must; other indexes only when they are at or past the end sequence.
            // Example: with the committed end at sequence 50, a non-real-time index at 45 passes
            // here and is checked against the sequence-45 snapshot. One at 50 with a different id
            // fails.
            if ((isRealTimeIndex || index.LastIndexedChangeId.Sequence >= changeLog.CommitedRange.To.Sequence) &&
                index.LastIndexedChangeId != changeLog.CommitedRange.To)
            {
                // An index that stopped exactly where its snapshot ends is consistent but behind,
                // so it only gets a warning. Any other mismatch is an error.
                if (index.LastIndexedChangeId == snapshot.LastChangeId)
                {
                    yield return context.Warning($"Index is not up-to-date. " +
                                                 $"Expected: {changeLog.CommitedRange.To.Format()}, " +
                                                 $"Actual: {index.LastIndexedChangeId.Format()}");
                }
                else
                {
                    yield return context.Error($"Index has wrong last indexed change id. " +
                                               $"Expected: {changeLog.CommitedRange.To.Format()}, " +
                                               $"Actual: {index.LastIndexedChangeId.Format()}");
                }

                yield break;
            }

            // Only the public changelog may start its index at the start of the timeline's
            // CurrentSnapshot range. For the private changelog currentSnapshot is null, so the
            // committed start is the only accepted value.
            var currentSnapshot = changeLog == timeline.PublicChangeLog ? timeline.GetSnapshot("CurrentSnapshot") : null;

            if (index.FirstIndexedChangeId != changeLog.CommitedRange.From &&
                index.FirstIndexedChangeId != currentSnapshot?.Range.From)
            {
                yield return context.Error($"Index has wrong first indexed change id. " +
                                           $"Expected: {changeLog.CommitedRange.From.Format()} or {currentSnapshot?.Range.From}, " +
                                           $"Actual: {index.FirstIndexedChangeId.Format()}");

                yield break;
            }

            // Dispatches on the index name. The callers below pass only the three known names, so
            // the throwing arm is not reached from this method.
            IAsyncEnumerable<CheckError> checkIndexAsync = indexName switch
            {
                ChangeLogEntityChangeByEntityIdIndex.Name =>
                    queryable.CheckEntityChangeByEntityIdIndexAsync(context, changeLog, snapshot, cancellationToken),

                ChangeLogEntityKeyIndex.Name =>
                    queryable.CheckEntityKeyIndexAsync(context, changeLog, timeline.Schema, snapshot, cancellationToken),

                ChangeLogEntityReferenceCountIndex.Name =>
                    queryable.CheckEntityReferenceCountIndexAsync(context, changeLog, timeline.Schema, snapshot, cancellationToken),

                _ => throw new InvalidOperationException("Unknown index '" + indexName + "'.")
            };

            await foreach (var error in checkIndexAsync.WithCancellation(cancellationToken).ConfigureAwait(false))
            {
                yield return error;
            }
        }

        // All public indexes are treated as real-time. On the private changelog, the
        // reference-count index is not real-time.
        if (timeline.PublicChangeLog?.CommitedRange is not null)
        {
            if (indexNameFilter == null || indexNameFilter.Contains(ChangeLogEntityChangeByEntityIdIndex.Name))
            {
                await foreach (var error in CheckChangeLogIndexAsync(timeline.PublicChangeLog, ChangeLogEntityChangeByEntityIdIndex.Name, true).ConfigureAwait(false))
                {
                    yield return error;
                }
            }

            if (indexNameFilter == null || indexNameFilter.Contains(ChangeLogEntityKeyIndex.Name))
            {
                await foreach (var error in CheckChangeLogIndexAsync(timeline.PublicChangeLog, ChangeLogEntityKeyIndex.Name, true).ConfigureAwait(false))
                {
                    yield return error;
                }
            }

            if (indexNameFilter == null || indexNameFilter.Contains(ChangeLogEntityReferenceCountIndex.Name))
            {
                await foreach (var error in CheckChangeLogIndexAsync(timeline.PublicChangeLog, ChangeLogEntityReferenceCountIndex.Name, true).ConfigureAwait(false))
                {
                    yield return error;
                }
            }
        }

        if (timeline.PrivateChangeLog?.CommitedRange is not null)
        {
            if (indexNameFilter == null || indexNameFilter.Contains(ChangeLogEntityChangeByEntityIdIndex.Name))
            {
                await foreach (var error in CheckChangeLogIndexAsync(timeline.PrivateChangeLog, ChangeLogEntityChangeByEntityIdIndex.Name, true).ConfigureAwait(false))
                {
                    yield return error;
                }
            }

            if (indexNameFilter == null || indexNameFilter.Contains(ChangeLogEntityKeyIndex.Name))
            {
                await foreach (var error in CheckChangeLogIndexAsync(timeline.PrivateChangeLog, ChangeLogEntityKeyIndex.Name, true).ConfigureAwait(false))
                {
                    yield return error;
                }
            }

            if (indexNameFilter == null || indexNameFilter.Contains(ChangeLogEntityReferenceCountIndex.Name))
            {
                // Passing false here lets a private reference-count index be absent, or lag behind
                // the committed end, without an error.
                await foreach (var error in CheckChangeLogIndexAsync(timeline.PrivateChangeLog, ChangeLogEntityReferenceCountIndex.Name, false).ConfigureAwait(false))
                {
                    yield return error;
                }
            }
        }
    }

    /// <summary>
    /// Compares the entity-change-by-id index with the snapshot. Every entity id from live
    /// entities, deleted entities and index rows is visited in ascending order, so orphan index
    /// rows are caught too.
    /// </summary>
    static async IAsyncEnumerable<CheckError> CheckEntityChangeByEntityIdIndexAsync(this DbQueryable queryable, CheckContext context,
        ChangeLog changeLog, ChangeLogEntities entitiesSnapshot, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // ToDictionary throws ArgumentException if the snapshot returns the same entity id twice.
        // The same holds for the deleted list below.
        var changeByEntityId = entitiesSnapshot
            .GetAll()
            .ToDictionary(c => c.EntityId);

        var deletedEntities = entitiesSnapshot.GetAllDeleted()
            .ToDictionary(x => x.EntityId, x => x.DeletionSequence);

        var entityChangeByEntityIdIndex = new Dictionary<int, ChangeLogEntityChange>();

        await foreach (var row in queryable.GetEntityChangeByEntityIdIndexRowsAsync(changeLog.ChangeLogKey, cancellationToken)
                           .WithCancellation(cancellationToken))
        {
            entityChangeByEntityIdIndex[row.EntityId] = row;
        }

        foreach (var entityId in changeByEntityId.Keys.Union(entityChangeByEntityIdIndex.Keys).Union(deletedEntities.Keys).Order()) // Also entities from index are getting checked (orphaned entities)
        {
            var entity = changeByEntityId.GetValueOrDefault(entityId);

            // The expected sequence is the live entity's change sequence, else its deletion
            // sequence, else null. Example: entity 7 deleted at sequence 42 expects sequence 42
            // and type Delete. A live entity wins over a deletion record with the same id.
            var expectedCurrentChangeSequence = entity is not null
                ? entity.ChangeId.Sequence
                : deletedEntities.TryGetValue(entityId, out var deletionSequence) ? deletionSequence : (int?)null;

            var expectedChangeType = entity?.ChangeType ?? ChangeType.Delete;

            var index = entityChangeByEntityIdIndex.GetValueOrDefault(entityId);

            // A null expectation can only come from an id present solely in the index rows, which
            // makes it an orphan.
            if (expectedCurrentChangeSequence is null)
            {
                yield return context.Error($"Indexed entity {entityId} not found in change log.");
                continue;
            }

            if (index == null)
            {
                yield return context.Error($"Entity {entityId} not found in index.");
                continue;
            }

            // Checks stop at the first mismatch per entity, so a wrong sequence hides a wrong
            // change type.
            if (index.CurrentChangeSequence != expectedCurrentChangeSequence)
            {
                yield return context.Error($"Invalid sequence for entity {entityId}. " +
                                           $"Expected {expectedCurrentChangeSequence}, " +
                                           $"actual {index.CurrentChangeSequence}.");
                continue;
            }

            if (index.CurrentChangeType != expectedChangeType)
            {
                yield return context.Error($"Invalid change type for entity {entityId}. " +
                                           $"Expected {expectedChangeType}, actual {index.CurrentChangeType}.");
            }
        }
    }

    /// <summary>
    /// Compares the entity-key index with the snapshot. Each live entity whose type has a key field
    /// should have a row with its change sequence, its entity type and a base-32 hash of its key
    /// value. Ids are taken from both sides and visited in ascending order.
    /// </summary>
    static async IAsyncEnumerable<CheckError> CheckEntityKeyIndexAsync(this DbQueryable queryable, CheckContext context,
        ChangeLog changeLog, ChangeLogSchema schema, ChangeLogEntities entitiesSnapshot, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var changeByEntityId = entitiesSnapshot
            .GetAll()
            .ToDictionary(c => c.EntityId);

        var entityKeyByEntityId = new Dictionary<int, EntityKeyItem>();

        await foreach (var row in queryable.GetEntityKeyIndexRowsAsync(changeLog.ChangeLogKey, cancellationToken)
                           .WithCancellation(cancellationToken))
        {
            entityKeyByEntityId[row.EntityId] = row;
        }

        foreach (var entityId in
                 changeByEntityId
                     .Keys
                     .Union(entityKeyByEntityId.Keys)
                     .Order()) // Also entities from index are getting checked (orphaned entities)
        {
            var change = changeByEntityId.GetValueOrDefault(entityId);
            // The key field name comes from the schema entry for the entity's type. Null means the
            // type has no key, and then no hash is expected.
            var key = change == null ? null : schema.EntityTypes[change.EntityType].KeyFieldName;
            // The expected hash is built from the key field's value in NewValues: first a key
            // string, then a base-32 hash of that string.
            var keyHash = change == null || key == null ? null : HashHelper.GetHashAsBase32String(ChangeLogEntityKeyStringFactory.CreateKeyString(change.NewValues[key]!));
            var index = entityKeyByEntityId.GetValueOrDefault(entityId);

            if (change is null)
            {
                yield return context.Error($"Indexed entity {entityId} not found in change log.");
                continue;
            }

            // An entity whose type has no key field is not expected in the index, so a missing row
            // is fine for it.
            if (index == null)
            {
                if (key == null)
                {
                    continue;
                }

                yield return context.Error($"Entity {entityId} not found in index.");
                continue;
            }

            // Checks stop at the first mismatch: sequence first, then entity type, then key hash.
            if (index.CurrentChangeSequence != change.ChangeId.Sequence)
            {
                yield return context.Error($"Invalid sequence for entity {entityId}. " +
                                           $"Expected {change.ChangeId.Sequence}, " +
                                           $"actual {index.CurrentChangeSequence}.");
                continue;
            }

            if (index.EntityType != change.EntityType)
            {
                yield return context.Error($"Invalid entity type for entity {entityId}. " +
                                           $"Expected {change.EntityType}, actual {index.EntityType}.");
                continue;
            }

            // For a keyless type keyHash is null, so an existing row must also carry a null hash.
            if (index.EntityKeyHash != keyHash)
            {
                yield return context.Error($"Invalid key hash for entity {entityId}. " +
                                           $"Expected {keyHash}, actual {index.EntityKeyHash}.");
            }
        }
    }

    /// <summary>
    /// Compares reference counts computed from the snapshot with the index rows, visiting the union
    /// of both id sets in ascending order.
    /// </summary>
    static async IAsyncEnumerable<CheckError> CheckEntityReferenceCountIndexAsync(this DbQueryable queryable, CheckContext context,
        ChangeLog changeLog, ChangeLogSchema schema, ChangeLogEntities entitiesSnapshot, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Counts are stored as int? so that GetValueOrDefault below returns null for a missing id
        // instead of 0. This keeps an absent entity distinct from one with a count of zero.
        var referenceCountsByEntityId = entitiesSnapshot
            .GetReferenceCounts(schema)
            .ToDictionary(c => c.EntityId, c => (int?)c.ReferenceCount);

        var indexReferenceCountByEntityId = new Dictionary<int, int?>();

        await foreach (var item in queryable.GetEntityReferenceCountIndexRowsAsync(changeLog.ChangeLogKey, cancellationToken)
                           .WithCancellation(cancellationToken))
        {
            indexReferenceCountByEntityId[item.EntityId] = item.ReferenceCount;
        }

        foreach (var entityId in
                 referenceCountsByEntityId.Keys
                     .Union(indexReferenceCountByEntityId.Keys)
                     .Order()) // Also entities from index are getting checked (orphaned entities)
        {
            var referenceCount = referenceCountsByEntityId.GetValueOrDefault(entityId);
            var indexReferenceCount = indexReferenceCountByEntityId.GetValueOrDefault(entityId);

            // A null count here means the id appears only in the index.
            if (referenceCount is null)
            {
                yield return context.Error($"Indexed entity {entityId} not found in change log.");
                continue;
            }

            if (indexReferenceCount is null)
            {
                yield return context.Error($"Entity {entityId} not found in index.");
                continue;
            }

            // Example: a snapshot count of 3 and an index count of 2 give "Expected 3, actual 2".
            if (referenceCount != indexReferenceCount)
            {
                yield return context.Error($"Invalid reference count for entity {entityId}. " +
                                           $"Expected {referenceCount}, actual {indexReferenceCount}.");
            }
        }
    }

    /// <summary>
    /// Ensures a slot exists for lastSequence under changeLogKey, creating the inner dictionary if
    /// needed. An existing slot, whether null or filled, is not replaced. A new slot holds an empty
    /// ChangeLogEntities, which the replay step overwrites when it copies results back for this
    /// key.
    /// </summary>
    static void FillIndexSnapshot(string changeLogKey, int lastSequence,
        ref Dictionary<string, Dictionary<int, ChangeLogEntities?>> snapshotByChangeLogKeyAndSequence)
    {
        if (!snapshotByChangeLogKeyAndSequence.TryGetValue(changeLogKey, out var snapshots))
        {
            snapshots = new Dictionary<int, ChangeLogEntities?>();
            snapshotByChangeLogKeyAndSequence.Add(changeLogKey, snapshots);
        }

        if (!snapshots.ContainsKey(lastSequence))
        {
            snapshots.Add(lastSequence, new ChangeLogEntities());
        }
    }
}
