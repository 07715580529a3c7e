/*
 * Reads a JSON file of changes and writes each one into a changelog inside a single database
 * transaction, printing one line per change. The changelog is resolved from the changelog key or
 * timeline key given on the command line. An unreadable, missing or empty change list ends the
 * command before any connection is opened.
 */
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.Cli.ConsoleWriting;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using CyveTor.Db.Cli.Commands.GetChanges;

namespace CyveTor.Db.Cli.Commands.UpdateChanges
{
	[Help("-clk <changelog key>", "[-tk <timeline key>]", "-i <input file>")]
	public class UpdateChangesCommand : ICommand
	{
		public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
		{
			var parameters = new UpdateChangesCommandParameters(arguments);

			var json = await File.ReadAllTextAsync(parameters.InputFile, cancellationToken)
						.ConfigureAwait(false);
			var changesFile = JsonConvert.DeserializeObject<ChangesFile>(json, ValueSerializerSettings.Json);
			// A null deserialization result, a null array and an empty array all count as no
			// changes.
			if (changesFile?.Changes == null || changesFile.Changes.Length == 0)
			{
				ConsoleWriter.Info("No changes found in file.", ConsoleLineEnding.End);
				return;
			}

			var connection = await parameters.ConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false);
			await using (connection.ConfigureAwait(false))
			{
				var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
				await using (transaction.ConfigureAwait(false))
				{
					var changeLogKey = await transaction.AsQueryable()
											.GetChangeLogKeyAsync(parameters.TimelineKey, parameters.ChangeLogKey, cancellationToken)
											.ConfigureAwait(false);
					foreach (var change in changesFile.Changes)
					{
						// The update callback ignores whatever is stored and returns the change
						// from the file, so the file's content replaces it.
						await transaction.UpdateChangeAsync(changeLogKey, change.ChangeId.Sequence, null, _ => change, cancellationToken)
							.ConfigureAwait(false);

						ConsoleWriter.Info($"Updated change {change.ChangeId.Sequence}", ConsoleLineEnding.End);
					}

					// Commit runs only after every update succeeds; if one throws, the transaction
					// is disposed without being committed.
					await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
				}
			}
		}
	}
}
