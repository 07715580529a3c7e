/*
 * Runs the check: opens the database, plus the reports database when a provider for it is set, and
 * streams each finding of CheckAsync for the timeline key as JSON to the error output. Findings
 * with an Error count as errors and the rest as warnings. A closing summary takes the colour of
 * the worst kind seen.
 */
using System.Text.Json;
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.Database;

namespace CyveTor.Db.Cli.Commands.Check;

[Help("[-tk <timeline key>]")]
public class CheckCommand : ICommand
{
    public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
    {
        var parameters = new CheckCommandParameters(arguments);
        var warningCount = 0;
        var errorCount = 0;

        await using var connection = await parameters.ConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false);
        // A missing reports provider gives a null connection, so CheckAsync gets a null reports
        // queryable; await using skips disposing null.
        await using var reportsConnection = parameters.ReportsConnectionProvider == null
            ? null
            : await parameters.ReportsConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false);

        await foreach (var r in connection.AsQueryable()
                           .CheckAsync(reportsConnection?.AsQueryable(), parameters.TimelineKey, null, cancellationToken)
                           .ConfigureAwait(false))
        {
            if (r.Error != null)
            {
                errorCount++;
            }
            else
            {
                warningCount++;
            }

            ConsoleWriter.Error(JsonSerializer.Serialize(r, JsonOptions.Default));
        }

        var summary = $"Finished. Found {errorCount} errors and {warningCount} warnings.";
        // Errors outrank warnings: 1 error and 5 warnings print the summary as an error.
        if (errorCount > 0)
        {
            ConsoleWriter.Error(summary);
        }
        else if (warningCount > 0)
        {
            ConsoleWriter.Warning(summary);
        }
        else
        {
            ConsoleWriter.Success(summary);
        }
    }
}
