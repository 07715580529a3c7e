/*
 * Checks every changelog stored as a ChangeLog document and repairs two faults: change rows that
 * stop short of the content rows, and a content sequence that differs from the highest content id.
 * For Sqlite without -sm, the change rows are rebuilt in a copy made by MigrateCommand. After the
 * loop the copy takes the original file's path, and the original is kept as a corrupted copy.
 * Otherwise the repair runs in place. One temporary connection is opened and reused for every
 * changelog. After any repair, CheckCommand runs again with the same arguments.
 */
using System.Data.Common;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using CyveTor.Db.Cli.Commands.Check;
using CyveTor.Db.Cli.Commands.MigrateDb;
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders;
using CyveTor.Db.DbConnectionProviders.Sqlite;
using CyveTor.Db.DocumentDb;
using CyveTor.Db.SharedDb;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace CyveTor.Db.Cli.Commands.RepairDb;

[Help("-sm --skip-migrate (sqlite only)")]
public class RepairCommand : ICommand
{
    public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
    {
        var parameters = new RepairCommandParameters(arguments);
        await using var connection = await parameters.ConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false);

        var queryable = connection.AsQueryable();

        // isRepaired and databaseOk carry over across changelogs, and once either changes it is
        // never set back.
        var isRepaired = false;
        var databaseOk = true;
        // Both paths are set only on the copy path, and their being non-null is what sets off the
        // file swap after the loop.
        string? databasePath = null;
        string? tempDatabasePath = null;
        DbConnection? tempConnection = null;
        try
        {
            await foreach (var changeLog in queryable
                .GetDocumentsAsync(DocumentQuery.Create("ChangeLog"), cancellationToken)
                .Select(d => d.ToDto<ChangeLogDto>().CreateChangeLog().ChangeLog)
                .WithCancellation(cancellationToken)
                .ConfigureAwait(false))
            {
                var checkTableResult = await queryable.CheckChangeLogAsync(changeLog, cancellationToken).ConfigureAwait(false);

                foreach (var error in checkTableResult.Errors)
                {
                    ConsoleWriter.Error(error);
                }

                var changeRowsContentId = checkTableResult.ChangeRowsContentId;
                var contentRowsContentId = checkTableResult.ContentRowsContentId;

                // Change rows are rebuilt only when the change rows reach a lower content id than
                // the content rows while their last sequence still equals the committed sequence.
                // For example, change rows reaching content 10, content rows reaching 12 and equal
                // sequences lead to new rows for contents 11 and 12.
                if (checkTableResult.Errors.Any()
                    && changeRowsContentId < contentRowsContentId
                    && checkTableResult.ChangeRowsMaxLastSequence == checkTableResult.ChangeLogCommitedToSequence)
                {
                    // This runs on the original connection in both branches.
                    await queryable.DeleteDocumentTypeFromDocument("ChangeLogIndex", cancellationToken);
                    if (parameters.SkipMigrate || parameters.ConnectionProvider is not SqliteDbConnectionProvider)
                    {
                        await RepairChangeLog(queryable, changeLog, changeRowsContentId, cancellationToken);
                    }
                    else
                    {
                        var commandArgs = CreateMigrateParameters(parameters.ConnectionProvider.ConnectionString);
                        // The migrated copy is made and opened only for the first changelog that
                        // needs this repair, and later changelogs reuse it. commandArgs[3] is the
                        // copy's path.
                        if (tempConnection is null)
                        {
                            await new MigrateCommand().ExecuteAsync(commandArgs, cancellationToken);
                            tempConnection = await DbConnectionProvider.Get(
                                DatabaseType.Embedded,
                                null,
                                "sqlite",
                                commandArgs[3],
                                null,
                                null).OpenAsync(cancellationToken).ConfigureAwait(false);
                        }

                        await RepairChangeLog(tempConnection.AsQueryable(), changeLog, changeRowsContentId, cancellationToken);
                        databasePath = commandArgs[1];
                        tempDatabasePath = commandArgs[3];
                    }

                    isRepaired = true;
                }

                if (checkTableResult.Errors.Any()
                    && checkTableResult.SequenceContentId != checkTableResult.ContentRowsContentId)
                {
                    // When a copy exists the sequence is written there, because the copy is what
                    // replaces the original file. For example, a sequence at 9 with content rows
                    // reaching 12 is set to 12.
                    await (tempConnection ?? connection).AsQueryable().SetSequenceAsync(
                        CoreDbQueryableExtensions.GetContentSequenceName(changeLog.ChangeLogKey),
                        contentRowsContentId,
                        cancellationToken).ConfigureAwait(false);

                    isRepaired = true;
                }

                // databaseOk stays true only while no changelog so far had errors and nothing was
                // repaired.
                databaseOk = !checkTableResult.Errors.Any() && !isRepaired && databaseOk;
            }

            // Both connections are released before the files are moved, so neither file is held
            // open by this process during the move.
            await connection.CloseAsync().ConfigureAwait(false);
            if (databasePath is not null && tempDatabasePath is not null)
            {
                await tempConnection!.DisposeAsync().ConfigureAwait(false);
                MoveDatabase(databasePath, tempDatabasePath);
            }

            // When errors were found but neither repair condition matched, the outcome is the
            // error message.
            if (databaseOk)
            {
                ConsoleWriter.Success("Nothing to repair.");
            }
            else if (isRepaired)
            {
                ConsoleWriter.Success("Database successfully repaired.");
                ConsoleWriter.Info("Checking database if repair was successful ...", ConsoleLineEnding.End);
                await new CheckCommand().ExecuteAsync(arguments, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                ConsoleWriter.Error("Can't repair database.");
            }
        }
        finally
        {
            // This also runs when the repair throws. File.Delete does not throw when the copy is
            // already gone after a successful move.
            await connection.CloseAsync().ConfigureAwait(false);
            if (tempConnection is not null)
            {
                await tempConnection.DisposeAsync().ConfigureAwait(false);
            }

            if (tempDatabasePath is not null)
            {
                File.Delete(tempDatabasePath);
            }
        }
    }

    /// <summary>
    /// The original file is renamed to ManicTimeCore.corrupted.db in the same folder, replacing any
    /// earlier one, and then the copy takes the original path. If a retry follows a successful
    /// first move, File.Exists is false and only the second move is repeated.
    /// </summary>
    private void MoveDatabase(string databasePath, string tempDatabasePath)
    {
        var dir = Path.GetDirectoryName(databasePath);
        IOHelper.PerformIOActionWithRetry(
          () =>
          {
              if (File.Exists(databasePath))
              {
                  File.Move(databasePath, Path.Combine(dir!, "ManicTimeCore.corrupted.db"), true);
              }

              File.Move(tempDatabasePath, databasePath, true);
              File.Delete(tempDatabasePath);
          }
      );
    }

    /// <summary>
    /// Builds MigrateCommand arguments with the source path at index 1 and the copy's path at index
    /// 3, and the caller reads both. The copy is ManicTimeCore.repaired.db, next to the source
    /// file.
    /// </summary>
    private string[] CreateMigrateParameters(string connectionString)
    {
        var sqliteConnectionStringBuilder = new SqliteConnectionStringBuilder(connectionString);
        var tempDbPath = Path.Combine(Path.GetDirectoryName(sqliteConnectionStringBuilder.DataSource)!, "ManicTimeCore.repaired.db");
        return ["-dbpa", sqliteConnectionStringBuilder.DataSource ?? "", "-tdbpa", tempDbPath];
    }

    /// <summary>
    /// For each content id above changeRowsContentId, in ascending order, this inserts a changelog
    /// row that links the highest change sequence of that content to the content id. It then sets
    /// commitedRange.to in the ChangeLog document to the change id found last. For example, with a
    /// start of 10 and contents 11 and 12, two rows are inserted and "to" becomes the top change id
    /// of content 12.
    /// </summary>
    private async Task RepairChangeLog(DbQueryable queryable, ChangeLog changeLog, int changeRowsContentId,
        CancellationToken cancellationToken)
    {
        ConsoleWriter.Info("Repairing database ...", ConsoleLineEnding.End);
        var changelogKey = changeLog.ChangeLogKey;
        RandomSequence? newMaxRandomSequence = null;
        foreach (var contentId in await queryable
                     .GetContentIdsFromAsync(changelogKey, changeRowsContentId + 1, cancellationToken)
                     .OrderBy(x => x)
                     .ToArrayAsync(cancellationToken).ConfigureAwait(false))
        {
            var query = ChangeQuery.Create(changelogKey) with { ContentId = contentId };
            // FirstAsync throws when a content id has no changes.
            var maxRandomSequence = await queryable.GetChangesAsync(query, cancellationToken)
                .OrderByDescending(x => x.ChangeId.Sequence)
                .Select(c => c.ChangeId)
                .FirstAsync(cancellationToken).ConfigureAwait(false);
            await queryable.InsertChangeLogChangeAsync(
                changelogKey, maxRandomSequence.Sequence, contentId, cancellationToken);
            newMaxRandomSequence = maxRandomSequence;
        }

        var documentChangeLogContent = await queryable.GetContentFromDocumentChangeLogForIdAsync(changelogKey,
                cancellationToken)
            .ConfigureAwait(false);

        var jobjectContent = JObject.Parse(documentChangeLogContent.MustNotBeNull(nameof(documentChangeLogContent)));
        // The value is written as the string form of the change id, replacing the old token in
        // place.
        jobjectContent["commitedRange"].MustNotBeNull()["to"].MustNotBeNull()
            .Replace(JToken.FromObject(newMaxRandomSequence.MustNotBeNull(nameof(newMaxRandomSequence)).ToString()));
        await queryable.UpdateDocumentChangeLogForKeyAsync(changelogKey, jobjectContent.ToJson(), cancellationToken)
            .ConfigureAwait(false);
    }
}

public class RepairCommandParameters : BaseCommandParameters
{
    public bool SkipMigrate { get; }

    private static readonly CommandLineParameter SkipMigrateParameter = new CommandLineParameter("-sm", false);
    private static readonly CommandLineParameter[] Parameters = [SkipMigrateParameter];

    public RepairCommandParameters(string[] arguments)
        : base(arguments, Parameters)
    {
        // -sm is a presence flag: any occurrence sets SkipMigrate, whatever value follows it.
        SkipMigrate = CommandParameters.ContainsKey(SkipMigrateParameter.Name);
    }
}
