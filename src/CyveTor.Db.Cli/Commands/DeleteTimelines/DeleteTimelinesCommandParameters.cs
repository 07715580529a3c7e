/*
 * Parses the delete-timelines options into typed values and rejects a run that sets none of them.
 * The base class fills CommandParameters from the arguments using the four definitions, and the
 * constructor reads each one by name.
 */
using CyveTor.Db.Cli.CommandLineParsing;

namespace CyveTor.Db.Cli.Commands.DeleteTimelines;

public class DeleteTimelinesCommandParameters : BaseCommandParameters
{
    private static readonly CommandLineParameter AllParameter = new("-a", false);
    private static readonly CommandLineParameter TimelineKeyParameter = new("-tk", true);
    private static readonly CommandLineParameter LastUpdateMaxLocalTimeParameter = new("-lumaxtime", true);
    private static readonly CommandLineParameter LastUpdateMinAgeParameter = new("-luminage", true);
    private static readonly CommandLineParameter[] Parameters = [AllParameter, TimelineKeyParameter, LastUpdateMaxLocalTimeParameter, LastUpdateMinAgeParameter];
    
    public bool All { get; }
    public string? TimelineKey { get; }
    public DateTime? LastUpdateMaxLocalTime { get; }
    public int? LastUpdateMinAge { get; }

    public DeleteTimelinesCommandParameters(string[] arguments) : base(arguments, Parameters)
    {
        // -a only has to be present; its value is never read.
        All = CommandParameters.ContainsKey(AllParameter.Name);
        TimelineKey = CommandParameters.GetValueOrDefault(TimelineKeyParameter.Name);
        LastUpdateMaxLocalTime = CommandLine.ParseDateTime(CommandParameters.GetValueOrDefault(LastUpdateMaxLocalTimeParameter.Name));
        LastUpdateMinAge = CommandLine.ParseInt32(CommandParameters.GetValueOrDefault(LastUpdateMinAgeParameter.Name));
        
        // -a adds no filter of its own; it only lets a run with no other filter pass this check,
        // and such a run deletes every timeline.
        if (!All && TimelineKey == null && LastUpdateMaxLocalTime == null && LastUpdateMinAge == null)
        {
            throw new InvalidOperationException("At least one filter parameter must be set");
        }
    }
}
