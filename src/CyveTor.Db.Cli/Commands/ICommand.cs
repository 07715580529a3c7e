/*
 * Contract of a command: run asynchronously with raw arguments and a cancellation token.
 */
namespace CyveTor.Db.Cli.Commands;

public interface ICommand
{
    Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken);
}
