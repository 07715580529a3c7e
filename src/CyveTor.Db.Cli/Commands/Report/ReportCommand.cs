/*
 * Reads the Environment, Timeline, ChangeLog and ChangeLogIndex documents, the database registry
 * entries and the sequence entries over one connection. It writes them as one serialized object
 * with the properties registry, sequence and documents. Only documents are sorted, by document
 * type, and the other two keep the order the queries return. Only the base connection parameters
 * are parsed.
 */
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.DocumentDb;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace CyveTor.Db.Cli.Commands.Report;

public class ReportCommand : ICommand
{
    public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
    {
        var parameters = new BaseCommandParameters(arguments);

        await using var connection = await parameters.ConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false);

        var documentTypes = new[] { "Environment", "Timeline", "ChangeLog", "ChangeLogIndex" };
        var documents = await connection
            .AsQueryable()
            .GetDocumentsAsync(SharedDb.DocumentQuery.All with { DocumentTypes = documentTypes }, cancellationToken)
            .OrderBy(x => x.DocumentType)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        var registry = await connection
            .AsQueryable()
            .GetDatabaseRegistryEntriesAsync(cancellationToken)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        var sequence = await connection
            .AsQueryable()
            .GetDatabaseSequenceEntriesAsync(cancellationToken)
            .ToArrayAsync(cancellationToken)
            .ConfigureAwait(false);

        ConsoleWriter.Serializable(new { registry, sequence, documents });
    }
}
