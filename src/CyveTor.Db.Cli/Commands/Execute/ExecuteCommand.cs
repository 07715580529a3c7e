/*
 * Runs the text given with -c as one non-query statement on a newly opened connection, inside a
 * transaction, then commits and prints how many rows it affected. ExecuteCommandParameters checks
 * that the -c value is present before any connection is opened.
 */
using System.Data.Common;
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.Database;

namespace CyveTor.Db.Cli.Commands.Execute;

[Help("-c <command>")]
public class ExecuteCommand : ICommand
{
	public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
	{
		var parameters = new ExecuteCommandParameters(arguments);
		await using var connection = await parameters.ConnectionProvider.OpenAsync(cancellationToken)
			.ConfigureAwait(false);
		await using var transaction = await connection.BeginTransactionAsync(cancellationToken)
			.ConfigureAwait(false);
		var rowsAffected = await transaction.ExecuteNonQueryAsync(parameters.Command, cancellationToken)
			.ConfigureAwait(false);
		// The commit comes only after execution succeeds; if execution throws, this line is
		// skipped and the transaction is disposed without being committed.
		await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
		ConsoleWriter.Info($"{rowsAffected} rows affected.");
	}
}

public class ExecuteCommandParameters : BaseCommandParameters
{
	private static readonly CommandLineParameter CommandParameter = new("-c", true);

	private static readonly CommandLineParameter[] Parameters = new[]
	{
		CommandParameter,
	};

	public string Command { get; }

	public ExecuteCommandParameters(string[] arguments) : base(arguments, Parameters)
	{
		Command = CommandParameters.GetValueOrDefault(CommandParameter.Name);
		// An empty value counts as missing, the same as an absent flag.
		if (string.IsNullOrEmpty(Command))
		{
			throw new InvalidOperationException("Missing parameter: " + CommandParameter.Name);
		}
	}
}
