/*
 * Parses the query command's arguments and requires a non-empty -c value, exposing it as Command.
 */
using CyveTor.Db.Cli.CommandLineParsing;

namespace CyveTor.Db.Cli.Commands.Query;

public class QueryCommandParameters : BaseCommandParameters
{
    public string Command { get; }

    public QueryCommandParameters(string[] arguments) : base(arguments, Parameters)
    {
        Command = CommandParameters.GetValueOrDefault(CommandParameter.Name)!;

        // A missing -c yields null from the lookup, and an empty value is rejected too.
        if (string.IsNullOrEmpty(Command))
        {
            throw new InvalidOperationException("Missing parameter: " + CommandParameter.Name);
        }
    }

    private static readonly CommandLineParameter CommandParameter = new("-c", true);

    /// <summary>
    /// Keep this below CommandParameter: static fields initialize in declaration order, so
    /// otherwise the array would hold null.
    /// </summary>
    private static readonly CommandLineParameter[] Parameters =
    [
        CommandParameter
    ];
}
