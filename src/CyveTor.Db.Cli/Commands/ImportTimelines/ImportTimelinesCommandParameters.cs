/*
 * Parses the arguments for importing timelines from a source database. The provider, connection
 * string and path are read as optional strings, and -tt is split on commas into a case-insensitive
 * set. Construction throws when -tt is missing, so every constructed instance carries at least one
 * timeline type entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.Database;

namespace CyveTor.Db.Cli.Commands.ImportTimelines;

public class ImportTimelinesCommandParameters : BaseCommandParameters
{
    private static readonly CommandLineParameter SourceDbProviderParameter = new("-sdbpr", true);

    private static readonly CommandLineParameter SourceDbProviderConnectionStringParameter = new("-scs", true);

    private static readonly CommandLineParameter SourceDbPathParameter = new("-sdbpa", true);

    private static readonly CommandLineParameter TimelineTypeParameter = new("-tt", true);

    private static readonly CommandLineParameter[] Parameters = { SourceDbProviderParameter, SourceDbProviderConnectionStringParameter, SourceDbPathParameter, TimelineTypeParameter };

    public ImportTimelinesCommandParameters(string[] arguments)
        : base(arguments, Parameters)
    {
        // Each of these three stays null when its argument is absent, although the properties are
        // declared non-nullable.
        SourceDbProvider = CommandParameters.GetValueOrDefault(SourceDbProviderParameter.Name);
        SourceDbProviderConnectionString = CommandParameters.GetValueOrDefault(SourceDbProviderConnectionStringParameter.Name);
        SourceDbPath = CommandParameters.GetValueOrDefault(SourceDbPathParameter.Name);

        if (CommandParameters.TryGetValue(TimelineTypeParameter.Name, out var timelineTypes))
        {
            // For example "Apps,apps,Tags" gives two entries because values differing only in case
            // collapse, and an empty value gives one empty-string entry.
            TimelineTypes = timelineTypes.Split(',').ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        // TimelineTypes is null only when -tt was absent, since a split always yields at least one
        // element.
        if (TimelineTypes == null || TimelineTypes.Any() == false)
        {
            throw new InvalidOperationException($"Missing parameter: {TimelineTypeParameter.Name}");
        }
    }

    public string SourceDbProvider { get; }

    public string SourceDbProviderConnectionString { get; }

    public string SourceDbPath { get; }

    public IReadOnlySet<string> TimelineTypes { get; }
}
