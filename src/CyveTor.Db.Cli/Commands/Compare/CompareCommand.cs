/*
 * Runs the compare command: it parses the arguments, then streams the differences that
 * TimelineComparer reports between the main and the second database. Each difference is written as
 * JSON to the error output. The timeline's JSON comes before it whenever that timeline differs
 * from the previous difference's, so consecutive errors of one timeline share one header. A final
 * line reports success only when the stream yielded nothing.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.Cli.Commands.Check;
using CyveTor.Db.Cli.ConsoleWriting;

namespace CyveTor.Db.Cli.Commands.Compare;

[Help("[-sdbpr <second database provider>]", "[-scs <second connection string>]", "[-sdbpa <second database path> (sqlite only)]", "[-tk <timeline key>]", "[-iet <comma-separated entity types to ignore>]")]
public class CompareCommand : ICommand
{
    public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
    {
        var parameters = new CompareCommandParameters(arguments);
        // Stays true only when the comparer yields no error at all.
        var everythingOk = true;

        CompareTimeline? currentTimeline = null;
        await foreach (var compareError in TimelineComparer.CompareAsync(parameters.ConnectionProvider, parameters.SecondConnectionProvider, parameters.TimelineKey,
            parameters.IgnoreEntityTypes, cancellationToken).ConfigureAwait(false))
        {
            everythingOk = false;
            var context = compareError.Context!;
            if (context.Timeline != currentTimeline)
            {
                currentTimeline = context.Timeline;
                ConsoleWriter.Error(currentTimeline.ToDotNetJson());
            }

            ConsoleWriter.Error(new
            {
                compareError.Error,
                Entities = context.Entities
            }.ToDotNetJson());
        }

        if (everythingOk)
        {
            ConsoleWriter.Success("Database check success.");
        }
        else
        {
            ConsoleWriter.Error("Database check failed.");
        }
    }
}
