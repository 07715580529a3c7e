/*
 * Parses the check command's arguments by passing its single "-tk" option to the base class and
 * reading that option's value back as the timeline key.
 */
namespace CyveTor.Db.Cli.Commands.Check;

using System.Collections.Generic;
using CyveTor.Db.Cli.CommandLineParsing;

/// <summary>
/// Command line parameters for the check command.
/// </summary>
public class CheckCommandParameters : BaseCommandParameters
{
    private static readonly CommandLineParameter TimelineKeyParameter = new("-tk", hasValue: true);

    private static readonly CommandLineParameter[] Parameters =
    [
        TimelineKeyParameter
    ];

    public string TimelineKey { get; }

    public CheckCommandParameters(string[] arguments)
        : base(arguments, Parameters)
    {
        // GetValueOrDefault leaves TimelineKey null when the parsed parameters hold no entry under
        // the option's name.
        this.TimelineKey = this.CommandParameters.GetValueOrDefault(TimelineKeyParameter.Name);
    }
}
