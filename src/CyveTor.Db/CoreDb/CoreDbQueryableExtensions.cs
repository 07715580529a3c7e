/*
 * Extension methods over DbQueryable and DbTransaction for the core database: registry and
 * sequence entries, changelog and timeline documents, changes and index rows. AddChangesAsync
 * inserts content rows with their Cl_Ch rows, then moves the content sequence and rewrites the
 * changelog document's committed range and entity id. ClearChangeLogAsync resets all four. Reading
 * a timeline builds ChangeQuery filters for its public and private changelogs and streams content
 * rows in ContentId order. Each change is filtered in memory.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using CyveTor.Db.Database;
using CyveTor.Db.DocumentDb;
using CyveTor.Db.SharedDb;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes.EntityKey;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes.EntityReferenceCount;

namespace CyveTor.Db.CoreDb;

/// <summary>
/// Reads and writes of the core database. A changelog's changes are JSON arrays in the rows of Cl_Co_{key}; each content row has
/// a row in Cl_Ch_{key} with the sequence of its last change, and the Sequence entry Timeline/Content/{key}/Id holds the last content id.
/// </summary>
public static class CoreDbQueryableExtensions
{
    /// <summary>
    /// Rows come back ordered by Name; a NULL Value becomes null.
    /// </summary>
    public static IAsyncEnumerable<DatabaseRegistryEntry> GetDatabaseRegistryEntriesAsync(this DbQueryable queryable, CancellationToken cancellationToken = default)
        => queryable.QueryAsync("select Name, Value from Registry order by Name",
            r => new DatabaseRegistryEntry(r.GetString(0), r.IsDBNull(1) ? null : r.GetString(1)), cancellationToken);

    /// <summary>
    /// Value goes through Convert.ToInt64, so the provider may return the column as int, long or
    /// another numeric type.
    /// </summary>
    public static IAsyncEnumerable<DatabaseSequenceEntry> GetDatabaseSequenceEntriesAsync(this DbQueryable queryable, CancellationToken cancellationToken = default)
        => queryable.QueryAsync("select Name, Value from Sequence order by Name",
            r => new DatabaseSequenceEntry(r.GetString(0), Convert.ToInt64(r.GetValue(1))), cancellationToken);

    /// <summary>
    /// Update first and insert only when the update touched no row, so an existing name is
    /// overwritten and a new one is added.
    /// </summary>
    public static async Task SetSequenceAsync(this DbQueryable queryable, string name, long value, CancellationToken cancellationToken)
    {
        DbQueryParameter[] parameters = [DbQueryParameter.Create("name", name), DbQueryParameter.Create("value", value)];
        if (await queryable.ExecuteNonQueryAsync("update Sequence set Value = @value where Name = @name", parameters, cancellationToken).ConfigureAwait(false) == 0)
        {
            await queryable.ExecuteNonQueryAsync("insert into Sequence (Name, Value) values (@name, @value)", parameters, cancellationToken).ConfigureAwait(false);
        }
    }

    public static IAsyncEnumerable<ChangeLogDto> GetChangeLogsAsync(this DbQueryable queryable, CancellationToken cancellationToken = default)
        => queryable.GetDocumentsAsync(DocumentQuery.Create("ChangeLog"), cancellationToken).Select(d => d.ToDto<ChangeLogDto>());

    /// <summary>
    /// First ChangeLog document with this key, or null when there is none.
    /// </summary>
    public static ValueTask<ChangeLogDto?> GetChangeLogAsync(this DbQueryable queryable, string changeLogKey, CancellationToken cancellationToken = default)
        => queryable.GetDocumentsAsync(DocumentQuery.Create("ChangeLog", changeLogKey), cancellationToken)
            .Select(d => (ChangeLogDto?)d.ToDto<ChangeLogDto>())
            .FirstOrDefaultAsync(cancellationToken);

    /// <summary>The changelog key given, else the public changelog of the timeline.</summary>
    public static async Task<string> GetChangeLogKeyAsync(this DbQueryable queryable, string? timelineKey, string? changeLogKey, CancellationToken cancellationToken = default)
    {
        // A non-empty changelog key wins and the timeline is then not read at all.
        if (!string.IsNullOrEmpty(changeLogKey))
        {
            return changeLogKey;
        }

        // Otherwise the first Timeline document for timelineKey is loaded; no match throws
        // InvalidOperationException.
        var timeline = await queryable.GetDocumentsAsync(DocumentQuery.Create("Timeline", timelineKey), cancellationToken)
                           .FirstOrDefaultAsync(cancellationToken).ConfigureAwait(false)
                       ?? throw new InvalidOperationException($"Timeline '{timelineKey}' not found.");
        // A timeline without a public changelog fails here through MustNotBeNull.
        return timeline.ToDto<TimelineDto>().PublicChangeLog.MustNotBeNull("PublicChangeLog").ChangeLogKey;
    }

    public static async IAsyncEnumerable<Timeline> GetTimelinesAsync(this DbQueryable queryable, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // All changelogs are loaded once into a dictionary by key, so each Timeline resolves its
        // changelogs without a query of its own; a duplicate key keeps the last document read.
        var changeLogs = new Dictionary<string, ChangeLogDto>();
        await foreach (var changeLog in queryable.GetChangeLogsAsync(cancellationToken).ConfigureAwait(false))
        {
            changeLogs[changeLog.ChangeLogKey] = changeLog;
        }

        await foreach (var document in queryable.GetDocumentsAsync(DocumentQuery.Create("Timeline"), cancellationToken).ConfigureAwait(false))
        {
            yield return new Timeline(document.ToDto<TimelineDto>(), changeLogs);
        }
    }

    public static async IAsyncEnumerable<Change> GetChangesAsync(this DbQueryable queryable, ChangeQuery query,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Only ContentId is filtered in SQL; every other ChangeQuery filter is applied per change
        // through Matches after the row's JSON is deserialized.
        var sql = $"select ContentId, Content from Cl_Co_{query.ChangeLogKey}"
                  + (query.ContentId == null ? "" : " where ContentId = @contentId")
                  + " order by ContentId";
        await foreach (var (_, changes) in queryable.QueryAsync(sql, ReadContentRow, cancellationToken,
                           query.ContentId == null ? [] : [DbQueryParameter.Create("contentId", query.ContentId)])
                           .ConfigureAwait(false))
        {
            // Changes come out in ContentId order, and within a row in array order.
            foreach (var change in changes.Where(query.Matches))
            {
                yield return change;
            }
        }
    }

    /// <summary>The changes of a timeline: the public ones (up to where the private changelog continues from it), then the private ones.</summary>
    public static async IAsyncEnumerable<Change> GetChangesAsync(this DbQueryable queryable, Timeline timeline,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var publicChangeLog = timeline.PublicChangeLog;
        var privateChangeLog = timeline.PrivateChangeLog;
        var queries = new List<ChangeQuery>();
        // Public changes are read when the public changelog has a committed range and the private
        // one has none or continues from it. A private log with a range but no ContinuesFrom skips
        // the public log entirely. With ContinuesFrom at sequence 40, public sequences up to and
        // including 40 are read, then every private change. Without a private changelog,
        // ToSequence is null and the whole public log is read.
        if (publicChangeLog?.CommitedRange != null && (privateChangeLog?.CommitedRange == null || privateChangeLog.ContinuesFrom != null))
        {
            queries.Add(ChangeQuery.Create(publicChangeLog.ChangeLogKey) with { ToSequence = privateChangeLog?.ContinuesFrom?.Sequence });
        }

        if (privateChangeLog?.CommitedRange != null)
        {
            queries.Add(ChangeQuery.Create(privateChangeLog.ChangeLogKey));
        }

        // Queries run one after another, so all public changes come before any private one.
        foreach (var query in queries)
        {
            await foreach (var change in queryable.GetChangesAsync(query, cancellationToken).ConfigureAwait(false))
            {
                yield return change;
            }
        }
    }

    /// <summary>
    /// Appends the changes in new content rows of at most <paramref name="contentSize"/> changes, and moves the changelog's
    /// committed range, last entity id and content sequence on.
    /// </summary>
    public static async Task<AddChangesResult> AddChangesAsync(this DbQueryable queryable, ChangeLog changeLog, int contentSize,
        IEnumerable<Change> changes, CancellationToken cancellationToken = default)
    {
        var key = changeLog.ChangeLogKey;
        // New rows continue after the highest ContentId in the content table, or from 1 in an
        // empty one; the content sequence is not consulted.
        var contentId = await queryable.GetContentMaxContentIdAsync(key, cancellationToken).ConfigureAwait(false) ?? 0;
        // Starts from the changelog's last entity id, so it can only grow.
        var entityId = changeLog.EntityId;
        RandomSequence? firstChangeId = null;
        RandomSequence? lastChangeId = null;
        var changeCount = 0;
        var contentRowCount = 0;

        // Chunk keeps input order: 25 changes with contentSize 10 give rows of 10, 10 and 5 with
        // ContentIds max+1 to max+3. A contentSize below 1 makes Chunk throw.
        foreach (var chunk in changes.Chunk(contentSize))
        {
            contentId++;
            await queryable.ExecuteNonQueryAsync(
                $"insert into Cl_Co_{key} (ContentId, Content) values (@contentId, @content)",
                [DbQueryParameter.Create("contentId", contentId), DbQueryParameter.Create("content", chunk.ToJson())],
                cancellationToken).ConfigureAwait(false);
            // The Cl_Ch row stores the sequence of the chunk's final change, so changes are
            // expected in ascending sequence order.
            await queryable.InsertChangeLogChangeAsync(key, chunk[^1].ChangeId.Sequence, contentId, cancellationToken).ConfigureAwait(false);

            // The first chunk alone sets firstChangeId; lastChangeId moves on with every chunk.
            firstChangeId ??= chunk[0].ChangeId;
            lastChangeId = chunk[^1].ChangeId;
            entityId = Math.Max(entityId, chunk.Max(c => c.EntityId));
            changeCount += chunk.Length;
            contentRowCount++;
        }

        // Empty input leaves the sequence and document untouched and returns a result of 0 changes
        // and 0 rows.
        if (lastChangeId != null)
        {
            await queryable.SetSequenceAsync(GetContentSequenceName(key), contentId, cancellationToken).ConfigureAwait(false);
            // An existing committed range keeps its From; only a changelog without one takes From
            // from the first added change. To always becomes the last added change.
            await queryable.UpdateChangeLogDocumentAsync(key, new JObject
            {
                ["from"] = (changeLog.CommitedRange?.From ?? firstChangeId!).Format(),
                ["to"] = lastChangeId.Format(),
            }, entityId, cancellationToken).ConfigureAwait(false);
        }

        return new AddChangesResult(changeCount, contentRowCount);
    }

    /// <summary>Removes every change of the changelog, its committed range, last entity id and content sequence.</summary>
    public static async Task ClearChangeLogAsync(this DbQueryable queryable, string changeLogKey, CancellationToken cancellationToken = default)
    {
        // Content and change rows go first; then the sequence is set to 0 and the document gets a
        // null committed range and entity id 0.
        await queryable.ExecuteNonQueryAsync($"delete from Cl_Co_{changeLogKey}", cancellationToken).ConfigureAwait(false);
        await queryable.ExecuteNonQueryAsync($"delete from Cl_Ch_{changeLogKey}", cancellationToken).ConfigureAwait(false);
        await queryable.SetSequenceAsync(GetContentSequenceName(changeLogKey), 0, cancellationToken).ConfigureAwait(false);
        // A missing ChangeLog document throws InvalidOperationException here.
        await queryable.UpdateChangeLogDocumentAsync(changeLogKey, JValue.CreateNull(), 0, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Rewrites one change in its content row; a random value of null matches any.</summary>
    public static async Task<Change> UpdateChangeAsync(this DbTransaction transaction, string changeLogKey, int sequence, int? randomValue,
        Func<Change, Change> update, CancellationToken cancellationToken = default)
    {
        // Scans content rows in ContentId order and stops at the first row holding a match; that
        // row's whole array is serialized and written back.
        var queryable = transaction.AsQueryable();
        await foreach (var (contentId, changes) in queryable.QueryAsync(
                           $"select ContentId, Content from Cl_Co_{changeLogKey} order by ContentId", ReadContentRow, cancellationToken).ConfigureAwait(false))
        {
            // Within a row, only the first matching change is updated.
            var index = Array.FindIndex(changes, c => c.ChangeId.Sequence == sequence && (randomValue == null || c.ChangeId.RandomValue == randomValue));
            if (index < 0)
            {
                continue;
            }

            changes[index] = update(changes[index]);
            await queryable.ExecuteNonQueryAsync(
                $"update Cl_Co_{changeLogKey} set Content = @content where ContentId = @contentId",
                [DbQueryParameter.Create("content", changes.ToJson()), DbQueryParameter.Create("contentId", contentId)],
                cancellationToken).ConfigureAwait(false);
            // Returns the change as the update produced and stored it.
            return changes[index];
        }

        // Reached only when no content row held a matching change.
        throw new InvalidOperationException($"Change {new RandomSequence(sequence, randomValue)} not found in changelog '{changeLogKey}'.");
    }

    public static async Task<(int? MaxLastSequence, int? ContentId)> GetChangeRowsMaxLastSequenceWithChangeIdAsync(this DbQueryable queryable,
        string changeLogKey, CancellationToken cancellationToken = default)
    {
        // One row with the highest LastSequence and the highest ContentId, each null on an empty
        // table; the two maxima are taken separately and need not come from the same row.
        return await queryable.QueryAsync(
                $"select max(LastSequence), max(ContentId) from Cl_Ch_{changeLogKey}",
                r => (r.IsDBNull(0) ? (int?)null : Convert.ToInt32(r.GetValue(0)), r.IsDBNull(1) ? (int?)null : Convert.ToInt32(r.GetValue(1))),
                cancellationToken)
            .FirstAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Highest ContentId in the content table, or null when the scalar read comes back null.
    /// </summary>
    public static async Task<int?> GetContentMaxContentIdAsync(this DbQueryable queryable, string changeLogKey, CancellationToken cancellationToken = default)
    {
        var value = await queryable.ExecuteScalarAsync($"select max(ContentId) from Cl_Co_{changeLogKey}", cancellationToken).ConfigureAwait(false);
        return value == null ? null : Convert.ToInt32(value);
    }

    /// <summary>
    /// ContentIds at or above fromContentId; the query has no order by, so no order is set.
    /// </summary>
    public static IAsyncEnumerable<int> GetContentIdsFromAsync(this DbQueryable queryable, string changeLogKey, int fromContentId, CancellationToken cancellationToken = default)
        => queryable.QueryAsync($"select ContentId from Cl_Co_{changeLogKey} where ContentId >= @fromContentId",
            r => Convert.ToInt32(r.GetValue(0)), cancellationToken, DbQueryParameter.Create("fromContentId", fromContentId));

    /// <summary>
    /// One Cl_Ch row per content row, keyed by ContentId.
    /// </summary>
    public static Task InsertChangeLogChangeAsync(this DbQueryable queryable, string changeLogKey, int lastSequence, int contentId, CancellationToken cancellationToken = default)
        => queryable.ExecuteNonQueryAsync(
            $"insert into Cl_Ch_{changeLogKey} (ContentId, LastSequence) values (@contentId, @lastSequence)",
            [DbQueryParameter.Create("contentId", contentId), DbQueryParameter.Create("lastSequence", lastSequence)],
            cancellationToken);

    /// <summary>
    /// Raw Content text of the ChangeLog document with this id; null when no row matches or the
    /// value is not a string.
    /// </summary>
    public static async Task<string?> GetContentFromDocumentChangeLogForIdAsync(this DbQueryable queryable, string changeLogKey, CancellationToken cancellationToken = default)
        => (await queryable.ExecuteScalarAsync("select Content from Document where DocumentType = 'ChangeLog' and Id = @id", cancellationToken,
            DbQueryParameter.Create("id", changeLogKey)).ConfigureAwait(false)) as string;

    public static Task UpdateDocumentChangeLogForKeyAsync(this DbQueryable queryable, string changeLogKey, string content, CancellationToken cancellationToken = default)
        => queryable.UpdateDocumentContentAsync("ChangeLog", changeLogKey, content, cancellationToken);

    /// <summary>
    /// Deletes every document of the given type.
    /// </summary>
    public static Task DeleteDocumentTypeFromDocument(this DbQueryable queryable, string documentType, CancellationToken cancellationToken = default)
        => queryable.ExecuteNonQueryAsync("delete from Document where DocumentType = @documentType",
            [DbQueryParameter.Create("documentType", documentType)], cancellationToken);

    public static IAsyncEnumerable<ChangeLogIndex> GetChangeLogIndexesAsync(this DbQueryable queryable, CancellationToken cancellationToken = default)
        => queryable.GetDocumentsAsync(DocumentQuery.Create("ChangeLogIndex"), cancellationToken).Select(d => d.ToDto<ChangeLogIndex>());

    /// <summary>
    /// CurrentChangeType is stored as text and parsed by enum name; an unknown name throws.
    /// </summary>
    public static IAsyncEnumerable<ChangeLogEntityChange> GetEntityChangeByEntityIdIndexRowsAsync(this DbQueryable queryable, string changeLogKey,
        CancellationToken cancellationToken = default)
        => queryable.QueryIndexAsync($"Cl_EcId_{changeLogKey}", "EntityId, CurrentChangeSequence, CurrentChangeType",
            r => new ChangeLogEntityChange(Convert.ToInt32(r.GetValue(0)), Convert.ToInt32(r.GetValue(1)), Enum.Parse<ChangeType>(r.GetString(2))),
            cancellationToken);

    /// <summary>
    /// A NULL EntityKeyHash reads as null.
    /// </summary>
    public static IAsyncEnumerable<EntityKeyItem> GetEntityKeyIndexRowsAsync(this DbQueryable queryable, string changeLogKey,
        CancellationToken cancellationToken = default)
        => queryable.QueryIndexAsync($"Cl_Ek_{changeLogKey}", "EntityId, EntityType, EntityKeyHash, CurrentChangeSequence",
            r => new EntityKeyItem(Convert.ToInt32(r.GetValue(0)), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2), Convert.ToInt32(r.GetValue(3))),
            cancellationToken);

    public static IAsyncEnumerable<ChangeLogEntityReferenceCount> GetEntityReferenceCountIndexRowsAsync(this DbQueryable queryable, string changeLogKey,
        CancellationToken cancellationToken = default)
        => queryable.QueryIndexAsync($"Cl_Erc_{changeLogKey}", "EntityId, ReferenceCount",
            r => new ChangeLogEntityReferenceCount(Convert.ToInt32(r.GetValue(0)), Convert.ToInt32(r.GetValue(1))),
            cancellationToken);

    /// <summary>The rows of an index table; none where the table is missing (migrate does not copy indexes: the host rebuilds them).</summary>
    private static async IAsyncEnumerable<T> QueryIndexAsync<T>(this DbQueryable queryable, string table, string columns, Func<DbDataReader, T> read,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // A missing table ends the sequence empty instead of failing the query.
        if (!await queryable.TableExistsAsync(table, cancellationToken).ConfigureAwait(false))
        {
            yield break;
        }

        await foreach (var row in queryable.QueryAsync($"select {columns} from {table}", read, cancellationToken).ConfigureAwait(false))
        {
            yield return row;
        }
    }

    /// <summary>
    /// For a key X this gives Timeline/Content/X/Id.
    /// </summary>
    public static string GetContentSequenceName(string changeLogKey) => $"Timeline/Content/{changeLogKey}/Id";

    /// <summary>
    /// A row whose JSON deserializes to null reads as an empty array of changes.
    /// </summary>
    private static (int ContentId, Change[] Changes) ReadContentRow(DbDataReader reader)
        => (Convert.ToInt32(reader.GetValue(0)), JsonConvert.DeserializeObject<Change[]>(reader.GetString(1), ValueSerializerSettings.Json) ?? []);

    /// <summary>
    /// Reads, edits and writes back the whole document content; only the commitedRange and entityId
    /// keys are replaced.
    /// </summary>
    private static async Task UpdateChangeLogDocumentAsync(this DbQueryable queryable, string changeLogKey, JToken commitedRange, int entityId,
        CancellationToken cancellationToken)
    {
        // A missing document throws InvalidOperationException before anything is written.
        var content = Document.ParseContent(await queryable.GetContentFromDocumentChangeLogForIdAsync(changeLogKey, cancellationToken).ConfigureAwait(false)
                                            ?? throw new InvalidOperationException($"ChangeLog '{changeLogKey}' not found."));
        content["commitedRange"] = commitedRange;
        content["entityId"] = entityId;
        await queryable.UpdateDocumentChangeLogForKeyAsync(changeLogKey, content.ToJson(), cancellationToken).ConfigureAwait(false);
    }
}
