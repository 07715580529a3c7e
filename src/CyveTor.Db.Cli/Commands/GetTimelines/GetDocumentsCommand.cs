using System.Threading;
using System.Threading.Tasks;
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.Database;
using CyveTor.Db.DocumentDb;
using CyveTor.Db.SharedDb;

namespace CyveTor.Db.Cli.Commands.GetTimelines;

[Help("[-dt <document type>]")]
public class GetDocumentsCommand : ICommand
{
    public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
    {
        var parameters = new GetDocumentsCommandParameters(arguments);
        await using var connection = await parameters.ConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false);

        await foreach (var document in connection.AsQueryable().GetDocumentsAsync(DocumentQuery.Create(parameters.DocumentType, null), cancellationToken).ConfigureAwait(false))
        {
            ConsoleWriter.Serializable(document);
        }
    }
}
