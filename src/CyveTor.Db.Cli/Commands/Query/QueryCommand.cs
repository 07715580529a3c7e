/*
 * Runs one command text over a connection from the parsed arguments and writes each result row to
 * the console as a map from column name to value, in schema order.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Data.Common;
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.Database;

namespace CyveTor.Db.Cli.Commands.Query;

[Help("-c <command>")]
public class QueryCommand : ICommand
{
    public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
    {
        QueryCommandParameters commandParameters = new(arguments);

        // The await using declarations are disposed in reverse order, so the reader closes before
        // the command, and the command before the connection.
        await using DbConnection connection = await commandParameters.ConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false);

        await using DbCommand command = connection.CreateCommand(commandParameters.Command);

        await using DbDataReader reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);

        ReadOnlyCollection<DbColumn> columnSchema = reader.GetColumnSchema();

        string[] columnNames = [.. columnSchema.Select(c => c.ColumnName)];

        // These buffers are reused for every row; each row is written before the next read
        // overwrites them.
        object[] rowValues = new object[reader.FieldCount];

        OrderedDictionary rowDictionary = new(reader.FieldCount);

        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            reader.GetValues(rowValues);

            rowDictionary.Clear();
            // GetValues fills rowValues by column ordinal, so index i pairs each name with its own
            // value.
            columnNames.Each((cn, i) => rowDictionary.Add(cn, rowValues[i]));

            ConsoleWriter.Serializable(rowDictionary);
        }
    }
}
