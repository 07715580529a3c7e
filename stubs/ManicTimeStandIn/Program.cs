// STAND-IN for the time-tracking host program (ManicTime-style), which is not here and is not rebuilt.
// It writes what the host would write into a core and a reports database, from a plain input file, so that
// calrozo's commands have real databases to work on. It is not the host: no tracking, no sync, no UI.
//
//   dotnet run --project stubs/ManicTimeStandIn -- -i <timelines.json> (-dbpa <folder> | -dbpr postgresql -cs "…" -csr "…")

using CyveTor.Db;
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.Cli.Commands;
using ManicTimeStandIn;
using Newtonsoft.Json;

var parameters = new StandInParameters(args);
var input = JsonConvert.DeserializeObject<StandInInput>(await File.ReadAllTextAsync(parameters.InputFile), ValueSerializerSettings.Json)
            ?? throw new InvalidOperationException("Empty input file.");
await StandInWriter.WriteAsync(input, parameters.ConnectionProvider, parameters.ReportsConnectionProvider, CancellationToken.None);
Console.WriteLine($"Wrote {input.Timelines.Length} timelines.");

internal class StandInParameters : BaseCommandParameters
{
    private static readonly CommandLineParameter InputFileParameter = new("-i", true);

    public string InputFile { get; }

    public StandInParameters(string[] arguments) : base(arguments, [InputFileParameter])
    {
        InputFile = CommandParameters.GetValueOrDefault(InputFileParameter.Name) ?? throw new InvalidOperationException("Missing parameter: -i");
    }
}
