/*
 * Copies activity changes from timelines in a source database into the matching timelines of a
 * target database, picking the timelines by type name. ExecuteAsync checks the arguments and opens
 * a transaction on each side. It then picks exactly one supported source timeline per requested
 * type and pairs each with exactly one target timeline of the same type. Change logs from both
 * sides are loaded once into dictionaries that every per-timeline import reuses. The target
 * transaction is committed only if at least one import reported changes; the source transaction is
 * never committed.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders;
using CyveTor.Db.DocumentDb;
using CyveTor.Db.SharedDb;

namespace CyveTor.Db.Cli.Commands.ImportTimelines;

[Help(
    "[-sdbpr <source database provider>]",
    "[-scs <source connection string>]",
    "[-sdbpa <source database path> (sqlite only)]",
    "-tt <comma-separated timeline types>"
)]
public class ImportTimelinesCommand: ICommand
{
    /// <summary>
    /// Any validation or matching problem is printed as an error and makes the method return early,
    /// before any change is added and without committing the target transaction.
    /// </summary>
    public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
    {
        ImportTimelinesCommandParameters parameters = new(arguments);
        // A source path alone is enough, since both this check and the next are skipped when
        // SourceDbPath is set; otherwise both a provider and a connection string are required.
        if (parameters.SourceDbProvider == null && parameters.SourceDbPath == null)
        {
            throw new ArgumentException("Unspecified source database provider (-sdbpr)");
        }
        if (parameters.SourceDbProviderConnectionString == null && parameters.SourceDbPath == null)
        {
            throw new ArgumentException("Unspecified source connection string (-scs)");
        }
        if (parameters.SourceDbPath == null
            && parameters.SourceDbProvider == null
            && parameters.SourceDbProviderConnectionString == null)
        {
            throw new ArgumentException("Unspecified source path (-sdpa)");
        }

        // The source connection is built from the -sdbpr, -sdbpa and -scs values, while the target
        // comes from the parameters' own ConnectionProvider.
        await using DbConnection sourceConnection = await DbConnectionProvider
            .Get(DatabaseType.Sqlite, null, parameters.SourceDbProvider, parameters.SourceDbPath, null, parameters.SourceDbProviderConnectionString)
            .OpenAsync(cancellationToken)
            .ConfigureAwait(false);
        // The source is only read, and its transaction is disposed without a commit.
        await using DbTransaction sourceTransaction = await sourceConnection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        DbQueryable sourceQueryable = sourceTransaction.AsQueryable();
        await using DbConnection targetConnection = await parameters.ConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false);
        await using DbTransaction targetTransaction = await targetConnection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        DbQueryable targetQueryable = targetTransaction.AsQueryable();

        // Null means the errors have already been printed, so the command simply stops.
        TimelineDto[]? sourceTimelines = await GetSourceTimelinesToImportAsync(sourceQueryable, parameters, cancellationToken).ConfigureAwait(false);
        if (sourceTimelines == null)
        {
            return;
        }

        (TimelineDto, TimelineDto)[]? timelineMatches = await MatchTargetTimelinesAsync(targetQueryable, sourceTimelines, cancellationToken).ConfigureAwait(false);
        // Null means at least one source timeline lacked exactly one target of its type.
        if (timelineMatches == null)
        {
            return;
        }

        // One-time fetches: avoid use of N+1 anti-pattern
        Dictionary<string, ChangeLogDto> sourceChangeLogByChangeLogKey = new();
        // The indexer assignment means a later entry with the same ChangeLogKey replaces an
        // earlier one instead of throwing.
        await foreach (ChangeLogDto changeLog in sourceQueryable.GetChangeLogsAsync(cancellationToken).WithCancellation(cancellationToken))
        {
            sourceChangeLogByChangeLogKey[changeLog.ChangeLogKey] = changeLog;
        }
        Dictionary<string, ChangeLogDto> targetChangeLogByChangeLogKey = new();
        await foreach (ChangeLogDto changeLog in targetQueryable.GetChangeLogsAsync(cancellationToken).WithCancellation(cancellationToken))
        {
            targetChangeLogByChangeLogKey[changeLog.ChangeLogKey] = changeLog;
        }

        bool anyChanges = false;
        // Using |= rather than || keeps every pair imported even after an earlier pair has
        // reported changes.
        foreach ((TimelineDto sourceTimeline, TimelineDto targetTimeline) in timelineMatches)
        {
            ConsoleWriter.EmptyLine();
            anyChanges |= await ImportTimelineAsync(
                sourceQueryable,
                sourceTimeline,
                sourceChangeLogByChangeLogKey,
                targetQueryable,
                targetTimeline,
                targetChangeLogByChangeLogKey,
                cancellationToken
            ).ConfigureAwait(false);
        }

        ConsoleWriter.EmptyLine();
        // When nothing was added, the target transaction is left uncommitted and is only disposed.
        if (anyChanges)
        {
            await targetTransaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            ConsoleWriter.Success("Import completed.");
        }
        else
        {
            ConsoleWriter.Success("Completed. No activities imported.");
        }
    }

    /// <summary>
    /// Returns one source timeline per requested type, or null after printing every problem found;
    /// for example, with -tt A,B, a source holding one A and two B timelines gets an error for B
    /// and returns null.
    /// </summary>
    private async Task<TimelineDto[]?> GetSourceTimelinesToImportAsync(DbQueryable queryable, ImportTimelinesCommandParameters parameters, CancellationToken cancellationToken)
    {
        Dictionary<string, List<TimelineDto>> sourceTimelinesByTypeNameList = new();
        // Only timelines whose type name is among the requested types are grouped; timelines
        // without a public change log are already excluded.
        await foreach (TimelineDto timeline in GetAllTimelinesWithPublicChangeLogAsync(queryable, cancellationToken).Where(t => parameters.TimelineTypes.Contains(t.Schema.Type.Name))
            .WithCancellation(cancellationToken))
        {

            if (!sourceTimelinesByTypeNameList.TryGetValue(timeline.Schema.Type.Name, out List<TimelineDto>? timelines))
            {
                timelines = new List<TimelineDto>();
                sourceTimelinesByTypeNameList[timeline.Schema.Type.Name] = timelines;
            }

            timelines.Add(timeline);
        }
        var sourceTimelinesByTypeName = sourceTimelinesByTypeNameList.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToArray());
        // An empty result gets a single general error here, so the per-type missing checks below
        // never run for it.
        if (sourceTimelinesByTypeName.Any() == false)
        {
            ConsoleWriter.Error("No timelines found to import");
            return null;
        }

        bool anyErrors = false;
        // A requested type with no match is reported but still allows the loop below to report
        // other problems in the same run.
        foreach (string typeName in parameters.TimelineTypes)
        {
            if (sourceTimelinesByTypeName.ContainsKey(typeName) == false)
            {
                ConsoleWriter.Error($"No source timelines found for timeline type '{typeName}'");
                anyErrors = true;
            }
        }
        foreach (KeyValuePair<string, TimelineDto[]> kv in sourceTimelinesByTypeName)
        {
            if (kv.Value.Length > 1)
            {
                ConsoleWriter.Error($"Multiple source timelines found for timeline type '{kv.Key}': {string.Join(",", kv.Value.Select(t => t.TimelineKey))}");
                anyErrors = true;
            }
            else
            {
                TimelineDto timeline = kv.Value.Single();
                // Only timelines whose schema base type is exactly "ManicTime/Generic/Group" are
                // accepted; a null BaseType also fails because ?. yields null.
                if (timeline.Schema.Type.BaseType?.Name != "ManicTime/Generic/Group")
                {
                    ConsoleWriter.Error($"Timeline type '{kv.Key}' not supported. " +
                                        $"Timeline key is '{timeline.TimelineKey}'");
                    anyErrors = true;
                }
            }
        }

        // Each remaining group holds exactly one timeline here, so First picks that only element.
        return anyErrors ? null : sourceTimelinesByTypeName.Select(kv => kv.Value.First()).ToArray();
    }

    /// <summary>
    /// Target timelines are grouped by type name without the requested-type filter, and each source
    /// is paired only when its type has exactly one target timeline.
    /// </summary>
    private async Task<(TimelineDto, TimelineDto)[]?> MatchTargetTimelinesAsync(DbQueryable targetQueryable, TimelineDto[] sourceTimelines, CancellationToken cancellationToken)
    {
        List<(TimelineDto, TimelineDto)> timelineMatches = new();
        Dictionary<string, List<TimelineDto>> allTargetTimelinesList = new();
        await foreach (TimelineDto timeline in GetAllTimelinesWithPublicChangeLogAsync(targetQueryable, cancellationToken).WithCancellation(cancellationToken))
        {
            if (!allTargetTimelinesList.TryGetValue(timeline.Schema.Type.Name, out List<TimelineDto>? timelines))
            {
                timelines = new List<TimelineDto>();
                allTargetTimelinesList[timeline.Schema.Type.Name] = timelines;
            }

            timelines.Add(timeline);
        }
        var allTargetTimelinesByTypeName = allTargetTimelinesList.ToDictionary(
            kvp => kvp.Key,
            kvp => kvp.Value.ToArray()
        );
        foreach (TimelineDto sourceTimeline in sourceTimelines)
        {
            if (allTargetTimelinesByTypeName.TryGetValue(sourceTimeline.Schema.Type.Name, out TimelineDto[]? allTargetTimelinesWithType))
            {
                if (allTargetTimelinesWithType.Length == 1)
                {
                    (TimelineDto sourceTimeline, TimelineDto targetTimeline) match = (sourceTimeline, allTargetTimelinesWithType.Single());
                    ConsoleWriter.Info($"Found timeline match for timeline type '{sourceTimeline.Schema.Type.Name}': {match.sourceTimeline.TimelineKey} -> {match.targetTimeline.TimelineKey}");
                    timelineMatches.Add(match);
                }
                else
                {
                    ConsoleWriter.Error($"Multiple target timelines found for timeline type '{sourceTimeline.Schema.Type.Name}': {string.Join(",", allTargetTimelinesWithType.Select(t => t.TimelineKey))}");
                }
            }
            else
            {
                ConsoleWriter.Error($"Target timeline not found for timeline type '{sourceTimeline.Schema.Type.Name}'");
            }
        }

        // Each source adds at most one match, so the counts are equal only when every source was
        // matched; any gap returns null.
        return timelineMatches.Count != sourceTimelines.Length ? null : timelineMatches.ToArray();
    }

    /// <summary>
    /// Loads every "Timeline" document, converts each to a TimelineDto and drops those without a
    /// public change log. This is why the later MustNotBeNull checks on PublicChangeLog hold for
    /// timelines from this method.
    /// </summary>
    private IAsyncEnumerable<TimelineDto> GetAllTimelinesWithPublicChangeLogAsync(DbQueryable queryable, CancellationToken cancellationToken = default)
    {
        return queryable.GetDocumentsAsync(DocumentQuery.Create("Timeline"), cancellationToken)
            .Select(d => d.ToDto<TimelineDto>())
            .Where(t => t.PublicChangeLog != null);
    }

    /// <summary>
    /// Reads all changes for both timelines and adds the new ones to the target's change log. It
    /// returns whether the add reported any changes, which ExecuteAsync uses to decide on the
    /// commit.
    /// </summary>
    private async Task<bool> ImportTimelineAsync(
        DbQueryable sourceQueryable,
        TimelineDto sourceTimeline,
        Dictionary<string, ChangeLogDto> sourceChangeLogByChangeLogKey,
        DbQueryable targetQueryable,
        TimelineDto targetTimeline,
        Dictionary<string, ChangeLogDto> targetChangeLogByChangeLogKey,
        CancellationToken cancellationToken
    )
    {
        ConsoleWriter.Info($"Importing timeline '{sourceTimeline.Schema.Type.Name}': {sourceTimeline.TimelineKey} -> {targetTimeline.TimelineKey}");

        ConsoleWriter.Info("Getting changes for source timeline.");
        // The changes are read from the public change log and, when present, the private one,
        // using the shared change log dictionary, and are fully buffered into an array before
        // being wrapped.
        SourceChanges sourceChanges = new(
            await sourceQueryable.GetChangesAsync(
                sourceTimeline.PublicChangeLog.MustNotBeNull("sourceTimeline.PublicChangeLog").ChangeLogKey,
                sourceTimeline.PrivateChangeLog?.ChangeLogKey,
                sourceChangeLogByChangeLogKey,
                cancellationToken
            ).ToArrayAsync(cancellationToken).ConfigureAwait(false)
        );

        ConsoleWriter.Info("Getting changes for target timeline.");
        TargetChanges targetChanges = new(
            await targetQueryable.GetChangesAsync(
                targetTimeline.PublicChangeLog.MustNotBeNull("targetTimeline.PublicChangeLog").ChangeLogKey,
                targetTimeline.PrivateChangeLog?.ChangeLogKey,
                targetChangeLogByChangeLogKey,
                cancellationToken
            ).ToArrayAsync(cancellationToken).ConfigureAwait(false)
        );

        ConsoleWriter.Info("Importing activities", ConsoleLineEnding.Continue);
        // The target change log is built from the timeline and the preloaded change logs, so no
        // extra query per timeline is needed to look it up.
        SqlChangeLog targetChangeLog = TargetChangeLog.Create(targetTimeline, targetChangeLogByChangeLogKey);
        // The changes written are those GetNewChanges selects from the source, given the end of
        // the target log's committed range (null when it has none) and its entity id.
        AddChangesResult result = await targetQueryable.AddChangesAsync(
            targetChangeLog.ChangeLog,
            targetChangeLog.ContentSize,
            targetChanges.GetNewChanges(sourceChanges, targetChangeLog.ChangeLog.CommitedRange?.To, targetChangeLog.ChangeLog.EntityId),
            cancellationToken
        );
        ConsoleWriter.Info($"Imported: {result.ToJson()}");
        return result.HasChanges;
    }
}
