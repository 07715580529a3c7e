/*
 * Reads the compare command's options on top of the base parameter parsing, which fills
 * CommandParameters from the raw arguments. The second database is described by a provider, a
 * connection string and a path, and the constructor turns these into a connection provider. Entity
 * types to ignore arrive as one comma-separated value and become a case-insensitive set.
 */
using System;
using System.Collections.Generic;
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.DbConnectionProviders;
using CyveTor.Db.SharedDb;

namespace CyveTor.Db.Cli.Commands.Compare;

public class CompareCommandParameters : BaseCommandParameters
{
    private static readonly CommandLineParameter TimelineKeyParameter = new("-tk", hasValue: true);
    private static readonly CommandLineParameter SecondDbProviderParameter = new("-sdbpr", hasValue: true);
    private static readonly CommandLineParameter SecondDbProviderConnectionStringParameter = new("-scs", hasValue: true);
    private static readonly CommandLineParameter SecondDbPathParameter = new("-sdbpa", hasValue: true);
    private static readonly CommandLineParameter IgnoreEntityTypesParameter = new("-iet", hasValue: true);

    private static readonly CommandLineParameter[] Parameters = { TimelineKeyParameter, SecondDbProviderParameter, SecondDbProviderConnectionStringParameter, SecondDbPathParameter, IgnoreEntityTypesParameter };

    public string? TimelineKey { get; }
    public string? SecondDbProvider { get; }
    public string? SecondDbProviderConnectionString { get; }
    public string? SecondDbPath { get; }
    public IReadOnlySet<string>? IgnoreEntityTypes { get; }
    public IDbConnectionProvider SecondConnectionProvider { get; }

    public CompareCommandParameters(string[] arguments) : base(arguments, Parameters)
    {
        TimelineKey = CommandParameters.GetValueOrDefault(TimelineKeyParameter.Name);
        SecondDbProvider = CommandParameters.GetValueOrDefault(SecondDbProviderParameter.Name);
        SecondDbProviderConnectionString = CommandParameters.GetValueOrDefault(SecondDbProviderConnectionStringParameter.Name);
        SecondDbPath = CommandParameters.GetValueOrDefault(SecondDbPathParameter.Name);

        // Built on every run, even when no second-database option was given; the type is passed as
        // Unknown and the database name and password as null, so DbConnectionProvider.Get works
        // from the three second-database values alone.
        SecondConnectionProvider = DbConnectionProvider.Get(DatabaseType.Unknown, db: null, SecondDbProvider, SecondDbPath, dbPassword: null, SecondDbProviderConnectionString);

        if (CommandParameters.TryGetValue(IgnoreEntityTypesParameter.Name, out var ignoreEntityTypes))
        {
            // Split does not trim, so "Tag,tag,Note" gives two entries, Tag and Note, while "Tag,
            // Note" keeps " Note" with its leading space; without -iet the set stays null.
            IgnoreEntityTypes = ignoreEntityTypes.Split(',').ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
    }
}
