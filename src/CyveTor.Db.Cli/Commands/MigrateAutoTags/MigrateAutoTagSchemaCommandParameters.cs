/*
 * Reads the old and new schema values for the auto-tag schema migration command from the -os and
 * -ns command-line options.
 */
using CyveTor.Db.Cli.CommandLineParsing;

namespace CyveTor.Db.Cli.Commands.MigrateAutoTags;

public class MigrateAutoTagSchemaCommandParameters : BaseCommandParameters
{
	private static readonly CommandLineParameter OldSchemaParameter = new("-os", true);
	private static readonly CommandLineParameter NewSchemaParameter = new("-ns", true);

	private static readonly CommandLineParameter[] Parameters =
	[
		OldSchemaParameter,
		NewSchemaParameter
	];

	public string OldSchema { get; }

	public string NewSchema { get; }

	public MigrateAutoTagSchemaCommandParameters(string[] arguments)
		: base(arguments, Parameters)
	{
		// Each value is looked up by the Name of the same static parameter object passed to the
		// base constructor, so a renamed option only needs changing in its field.
		OldSchema = CommandParameters.GetValueOrDefault(OldSchemaParameter.Name);
		NewSchema = CommandParameters.GetValueOrDefault(NewSchemaParameter.Name);
	}
}
