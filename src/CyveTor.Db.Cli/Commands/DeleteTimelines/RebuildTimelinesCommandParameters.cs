/*
 * Parses the options that choose which timelines to rebuild and rejects a command line that
 * chooses none. The all flag counts by its presence alone, and the key and both sequence bounds
 * are kept as raw strings. Timeline types come as one comma-separated value that becomes a
 * case-insensitive set.
 */
using System;
using System.Collections.Generic;
using CyveTor.Db.Cli.CommandLineParsing;

namespace CyveTor.Db.Cli.Commands.DeleteTimelines;

public class RebuildTimelinesCommandParameters : BaseCommandParameters
{
    private static readonly CommandLineParameter AllParameter = new("-a", hasValue: false);
    private static readonly CommandLineParameter TimelineKeyParameter = new("-tk", hasValue: true);
    private static readonly CommandLineParameter FromSequenceParameter = new("-fs", hasValue: true);
    private static readonly CommandLineParameter ToSequenceParameter = new("-ts", hasValue: true);
    private static readonly CommandLineParameter TimelineTypeParameter = new("-tt", hasValue: true);

    private static readonly CommandLineParameter[] Parameters =
    {
        AllParameter, TimelineKeyParameter, FromSequenceParameter, ToSequenceParameter, TimelineTypeParameter
    };

    public bool All { get; }
    public string? TimelineKey { get; }
    public string? FromSequence { get; }
    public string? ToSequence { get; }
    public IReadOnlySet<string>? TimelineTypes { get; }

    public RebuildTimelinesCommandParameters(string[] arguments) : base(arguments, Parameters)
    {
        All = CommandParameters.ContainsKey(AllParameter.Name);
        TimelineKey = CommandParameters.GetValueOrDefault(TimelineKeyParameter.Name);
        FromSequence = CommandParameters.GetValueOrDefault(FromSequenceParameter.Name);
        ToSequence = CommandParameters.GetValueOrDefault(ToSequenceParameter.Name);
        if (CommandParameters.TryGetValue(TimelineTypeParameter.Name, out var timelineTypesString))
        {
            // For "-tt Email,email,Tags" the set holds Email and Tags; if the option is present
            // but its value is null, TimelineTypes stays null.
            TimelineTypes = timelineTypesString?.Split(',').ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        // Sequence bounds alone do not count as a filter: -fs or -ts without -a, -tk or -tt still
        // throws.
        if (All is false && TimelineKey is null && TimelineTypes is null)
        {
            throw new InvalidOperationException($"At least one filter parameter must be set");
        }
    }
}
