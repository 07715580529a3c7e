/*
 * Parses the options every command shares and turns them into database connection providers.
 * Derived parameter classes pass their own CommandLineParameter entries, which are parsed together
 * with the shared ones into CommandParameters for those classes to read. Construction has side
 * effects: it sets ConsoleWriter.UseSerializationOutput for the whole process and creates both
 * connection providers.
 */
using System.Collections.Generic;
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.DbConnectionProviders;
using CyveTor.Db.SharedDb;
using System.Linq;

namespace CyveTor.Db.Cli.Commands;

public class BaseCommandParameters
{
  private static readonly CommandLineParameter DbParameter = new("-db", true);
  private static readonly CommandLineParameter DbProviderParameter = new("-dbpr", true);
  private static readonly CommandLineParameter DbPathParameter = new("-dbpa", true);
  private static readonly CommandLineParameter DbConnectionStringParameter = new("-cs", true);
  private static readonly CommandLineParameter ReportsDbConnectionStringParameter = new("-csr", true);
  private static readonly CommandLineParameter DbPasswordParameter = new("-p", true);
  private static readonly CommandLineParameter DoNotFormatOutputParameter = new("-nf", false);
  private static readonly CommandLineParameter UseSerializationOutputFormatParameter = new("-sf", false);

  /// <summary>
  /// These are the shared options; the second constructor appends command-specific ones so that all
  /// are parsed in a single pass.
  /// </summary>
  private static readonly CommandLineParameter[] Parameters = [DbParameter, DbProviderParameter, DbPathParameter,
    DbConnectionStringParameter, ReportsDbConnectionStringParameter, DbPasswordParameter, DoNotFormatOutputParameter,
    UseSerializationOutputFormatParameter];

  public string Db { get; }
  public string DbProvider { get; }
  public string DbPath { get; }
  public string DbConnectionString { get; }
  public string ReportsDbConnectionString { get; }
  public string DbPassword { get; }

  public bool FormatOutput { get; }
  public bool UseSerializationOutputFormat { get; }

  public IDbConnectionProvider ConnectionProvider { get; }

  public IDbConnectionProvider? ReportsConnectionProvider { get; }

  protected IReadOnlyDictionary<string, string?> CommandParameters { get; }

  public BaseCommandParameters(string[] arguments) : this(arguments, [])
  {
  }

  public BaseCommandParameters(string[] arguments, CommandLineParameter[] parameters)
  {
    CommandParameters = CommandLine.GetCommandParameters(arguments, Parameters.Concat(parameters).ToArray());

    // GetValueOrDefault returns null for an option that is absent, so these string properties may
    // hold null.
    Db = CommandParameters.GetValueOrDefault(DbParameter.Name);
    DbProvider = CommandParameters.GetValueOrDefault(DbProviderParameter.Name);
    DbPath = CommandParameters.GetValueOrDefault(DbPathParameter.Name);
    DbConnectionString = CommandParameters.GetValueOrDefault(DbConnectionStringParameter.Name);
    ReportsDbConnectionString = CommandParameters.GetValueOrDefault(ReportsDbConnectionStringParameter.Name);

    DbPassword = CommandParameters.GetValueOrDefault(DbPasswordParameter.Name);

    // Both flags depend only on whether the option is present: -nf turns formatting off and -sf
    // turns serialization output on.
    FormatOutput =  !CommandParameters.ContainsKey(DoNotFormatOutputParameter.Name);
    UseSerializationOutputFormat = CommandParameters.ContainsKey(UseSerializationOutputFormatParameter.Name);

    ConsoleWriter.UseSerializationOutput = UseSerializationOutputFormat;

    // The main provider is built for DatabaseType.Client with the -cs string. The reports provider
    // is built for DatabaseType.ClientReports with the -csr string. All other options are shared
    // by both.
    ConnectionProvider = DbConnectionProvider.Get(DatabaseType.Client, Db, DbProvider, DbPath, DbPassword, DbConnectionString);

    var reportsConnectionProvider = DbConnectionProvider.Get(DatabaseType.ClientReports, Db, DbProvider, DbPath, DbPassword, ReportsDbConnectionString);
    // The reports provider is kept only when its connection string differs from the main one under
    // ordinal string equality; when both resolve to the same string, ReportsConnectionProvider is
    // null.
    ReportsConnectionProvider = reportsConnectionProvider.ConnectionString == ConnectionProvider.ConnectionString ? null : reportsConnectionProvider;
  }
}
