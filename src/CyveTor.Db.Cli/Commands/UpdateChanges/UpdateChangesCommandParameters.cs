/*
 * Turns the update-changes arguments into a changelog key, an optional timeline key and an input
 * file path. It throws InvalidOperationException at construction when a required value is absent.
 */
using CyveTor.Db.Cli.CommandLineParsing;

namespace CyveTor.Db.Cli.Commands.UpdateChanges
{
	public class UpdateChangesCommandParameters : BaseCommandParameters
	{
		private static readonly CommandLineParameter ChangeLogKeyParameter = new CommandLineParameter("-clk", true);
		private static readonly CommandLineParameter TimelineKeyParameter = new CommandLineParameter("-tk", true);
		private static readonly CommandLineParameter InputFileParameter = new CommandLineParameter("-i", true);
		private static readonly CommandLineParameter[] Parameters = new[]
		{
			ChangeLogKeyParameter,
			TimelineKeyParameter,
			InputFileParameter
		};

		public string ChangeLogKey { get; }

		public string? TimelineKey { get; }

		public string InputFile { get; }

		public UpdateChangesCommandParameters(string[] arguments)
			: base(arguments, Parameters)
		{
			// The null-forgiving operator hides that ChangeLogKey stays null when only -tk is
			// given; the check below accepts either key.
			ChangeLogKey = CommandParameters.GetValueOrDefault(ChangeLogKeyParameter.Name)!;
			TimelineKey = CommandParameters.GetValueOrDefault(TimelineKeyParameter.Name);

			// At least one of the two keys must be present, yet the error message names only -clk.
			if (string.IsNullOrEmpty(ChangeLogKey) && string.IsNullOrEmpty(TimelineKey))
			{
				throw new InvalidOperationException("Missing parameter: " + ChangeLogKeyParameter.Name);
			}

			var inputFile = CommandParameters.GetValueOrDefault(InputFileParameter.Name);
			// An empty -i value is rejected the same way as a missing one.
			if (string.IsNullOrEmpty(inputFile))
			{
				throw new InvalidOperationException("Missing parameter: " + InputFileParameter.Name);
			}

			InputFile = inputFile;
		}
	}
}
