/*
 * Deletes timeline documents, and the documents tied to them, inside one database transaction.
 * ExecuteAsync parses the options, opens a connection and a transaction, and gathers every
 * matching timeline before any delete runs. GetTimelinesToDeleteAsync loads all Timeline and
 * TimelineLastUpdate documents and filters the timelines by key and by last update time.
 * DeleteTimelinesAsync then removes the related documents of several types in batches. The
 * transaction is committed only after every batch has run.
 */
using CyveTor.Db.Cli.CommandLineParsing;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.DocumentDb;
using CyveTor.Db.SharedDb;


namespace CyveTor.Db.Cli.Commands.DeleteTimelines;

/// <summary>
/// Every option is optional here, but the parameters class throws when none of them is given.
/// </summary>
[Help(
    "[-a] (all timelines)",
    "[-tk <timeline key>]",
    "[-lumaxtime <last update max time>]",
    "[-luminage <last update min age in days>]"
)]
public class DeleteTimelinesCommand : ICommand
{
    public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
    {
        var parameters = new DeleteTimelinesCommandParameters(arguments);
        
        await using var connection = await parameters.ConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        
        var queryable = transaction.AsQueryable();
        
        // ToArrayAsync builds the whole list first, so the count can be logged and the deletes
        // never interleave with the document enumeration on the same transaction.
        var timelines = await GetTimelinesToDeleteAsync(queryable, parameters, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        ConsoleWriter.Info($"{timelines.Length} timelines will be deleted");
        
        await DeleteTimelinesAsync(queryable, timelines, cancellationToken).ConfigureAwait(false);
        
        // Commit is reached only after every batch has been deleted; an exception before this
        // point leaves the transaction uncommitted.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async IAsyncEnumerable<TimelineDto> GetTimelinesToDeleteAsync(
        DbQueryable queryable, 
        DeleteTimelinesCommandParameters parameters,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        List<TimelineDto> timelines = [];
        Dictionary<string, TimelineLastUpdateDto> lastUpdates = [];
        var documentQuery = DocumentQuery.All with { DocumentTypes = ["Timeline", "TimelineLastUpdate"] };
        
        await foreach (var document in queryable.GetDocumentsAsync(documentQuery, cancellationToken).ConfigureAwait(false))
        {
            if (document.DocumentType == "Timeline")
            {
                timelines.Add(document.ToDto<TimelineDto>());
            }
            else if (document.DocumentType == "TimelineLastUpdate")
            {
                // Keyed by document Id, which the loop below looks up by timeline key; Add throws
                // if two last-update documents share an Id.
                lastUpdates.Add(document.Id, document.ToDto<TimelineLastUpdateDto>());
            }
        }
        
        ConsoleWriter.Info($"Found {timelines.Count} timelines");
        
        // The cutoff is the earlier of "now minus -luminage days" and the -lumaxtime value
        // converted to UTC, so when both are given the stricter one wins; it is null when neither
        // is set.
        var lastUpdateMinTime = 
            GetMinTime(
                parameters.LastUpdateMinAge, 
                parameters.LastUpdateMaxLocalTime?.ToUniversalTime()
            );
        
        foreach (var timeline in timelines)
        {
            var lastUpdate = lastUpdates.GetValueOrDefault(timeline.TimelineKey);
            if (parameters.TimelineKey != null && parameters.TimelineKey != timeline.TimelineKey)
            {
                continue;
            }
            
            // With a cutoff, a timeline is skipped when it has no last-update document or was
            // updated at or after the cutoff, so only timelines last updated strictly before it
            // are deleted. With only -a, every timeline passes both checks.
            if (lastUpdateMinTime.HasValue && (lastUpdate == null || lastUpdate.UpdatedUtcTime >= lastUpdateMinTime.Value))
            {
                continue;
            }
            
            yield return timeline;
        }
    }

    private async Task DeleteTimelinesAsync(DbQueryable queryable, TimelineDto[] timelines, CancellationToken cancellationToken)
    {
        var timelinesDeleted = 0;
        
        // Batches of 1000 keys limit the number of SQL parameters per statement; the names
        // TimelineKey0, TimelineKey1 and so on restart in each batch.
        foreach (var timelineChunk in timelines.Chunk(1000))
        {
            var timelineKeyParameters = timelineChunk
                .Select((t, i) =>
                    DbQueryParameter.Create($"TimelineKey{i}", t.TimelineKey, System.Data.ParameterDirection.Input))
                .ToArray();
            
            //Delete timelines
            var deleteTimelineQuery = "delete from Document where DocumentType in ('Timeline', 'TimelineLastUpdate', 'DeviceUpdateState') and Id in (" +
                                      string.Join(",", timelineKeyParameters.Select(p => "@" + p.Name)) +
                                      ")";
            // Removes the timeline together with its last-update and device-update-state
            // documents, all of which are stored with the timeline key as Id.
            await queryable.ExecuteNonQueryAsync(deleteTimelineQuery, timelineKeyParameters, cancellationToken).ConfigureAwait(false);
            
            //Delete timeline properties
            var timelinePropertyKeyParameters = timelineChunk
                .Select((t, i) => DbQueryParameter.Create($"TimelineKey{i}", t.TimelineKey + "%", System.Data.ParameterDirection.Input))
                .ToArray();
            var deleteTimelinePropertiesQuery = "delete from Document where DocumentType = 'TimelineProperty' and (" + string.Join(" or ", timelinePropertyKeyParameters.Select(p => "Id like @" + p.Name)) + ")";
            await queryable.ExecuteNonQueryAsync(deleteTimelinePropertiesQuery, timelinePropertyKeyParameters, cancellationToken).ConfigureAwait(false);
            
            //Delete view timelines
            var deleteViewTimelineQuery = "delete from Document where DocumentType = 'ViewTimeline' and " + queryable.EscapeName("key") + " in (" +
                                          string.Join(",", timelineKeyParameters.Select(p => "@" + p.Name)) +
                                          ")";
            // Reuses the exact-key parameters, but matches view timelines by their escaped key
            // column instead of by Id.
            await queryable.ExecuteNonQueryAsync(deleteViewTimelineQuery, timelineKeyParameters, cancellationToken).ConfigureAwait(false);
            
            //Delete change logs
            var deleteChangeLogParameters = timelineChunk
                .SelectMany(t => t.GetChangeLogs())
                .Select((cl, i) => DbQueryParameter.Create($"ChangeLogKey{i}", cl.ChangeLogKey, System.Data.ParameterDirection.Input))
                .ToArray();
            var deleteChangeLogQuery = "delete from Document where DocumentType = 'ChangeLog' and Id in (" +
                                       string.Join(",", deleteChangeLogParameters.Select(p => "@" + p.Name)) +
                                       ")";
            await queryable.ExecuteNonQueryAsync(deleteChangeLogQuery, deleteChangeLogParameters, cancellationToken).ConfigureAwait(false);
            
            timelinesDeleted += timelineChunk.Length;
            ConsoleWriter.Info($"Deleted {timelinesDeleted}/{timelines.Length} timelines");
        }
    }
    
    /// <summary>
    /// Converts an age in days to a UTC time (age 7 gives now minus 7 days) before comparing; a
    /// null age stays null.
    /// </summary>
    private DateTime? GetMinTime(int? age, DateTime? time)
    {
        return GetMinTime(age != null ? DateTime.UtcNow.AddDays(-age.Value) : (DateTime?) null, time);
    }

    private DateTime? GetMinTime(DateTime? time1, DateTime? time2)
    {
        // Returns the earlier non-null time. When time1 is null, the lifted comparison time1 <=
        // time2 is false, so time2 is returned; when both are null, the result is null. Example:
        // time1 = now-30d and time2 = now-60d returns time2.
        if (time2 != null && !(time1 <= time2))
        {
            return time2;
        }
        
        return time1;
    }
}
