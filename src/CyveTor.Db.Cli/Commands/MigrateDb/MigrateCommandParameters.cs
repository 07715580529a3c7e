/*
 * Parses the migrate command's target options: provider (-tdbpr), connection string (-tcs) and
 * database path (-tdbpa), each exposed as a string that may be null.
 */
using CyveTor.Db.Cli.CommandLineParsing;

namespace CyveTor.Db.Cli.Commands.MigrateDb;

public class MigrateCommandParameters : BaseCommandParameters
{
	private static readonly CommandLineParameter TargetDbProviderParameter = new("-tdbpr", true);
	private static readonly CommandLineParameter TargetDbProviderConnectionStringParameter = new("-tcs", true);
	private static readonly CommandLineParameter TargetDbPathParameter = new("-tdbpa", true);

	/// <summary>
	/// This array, passed to the base constructor, lists the options the command recognizes.
	/// </summary>
	private static readonly CommandLineParameter[] Parameters =
	[
		TargetDbProviderParameter,
		TargetDbProviderConnectionStringParameter,
		TargetDbPathParameter
	];

	/// <summary>
	/// MigrateCommand accepts TargetDbPath on its own, or else requires both TargetDbProvider and
	/// TargetDbProviderConnectionString.
	/// </summary>
	public string? TargetDbProvider { get; }

	public string? TargetDbProviderConnectionString { get; }

	public string? TargetDbPath { get; }

	public MigrateCommandParameters(string[] arguments)
		: base(arguments, Parameters)
	{
		TargetDbProvider = CommandParameters.GetValueOrDefault(TargetDbProviderParameter.Name);
		TargetDbProviderConnectionString = CommandParameters.GetValueOrDefault(TargetDbProviderConnectionStringParameter.Name);
		TargetDbPath = CommandParameters.GetValueOrDefault(TargetDbPathParameter.Name);
	}
}
