/*
 * Turns the parsed command line into one command run and an exit code. With no command it prints
 * the version, the shared options and each command's help from its HelpAttribute, then returns
 * NoCommand. A name that matches no command returns InvalidCommand. Otherwise it first builds
 * BaseCommandParameters, which sets the global console and JSON output state, then resolves the
 * command type from the service provider and awaits it.
 */
using System.Threading;
using CyveTor.Db.Cli.Commands;
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.Cli.ConsoleWriting;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.Reflection;
using System.Linq;

namespace CyveTor.Db.Cli;

public class ApplicationController
{
  private readonly CommandLine _commandLine;
  private readonly IServiceProvider _serviceProvider;

  public ApplicationController(CommandLine commandLine, IServiceProvider serviceProvider)
  {
    _commandLine = commandLine;
    _serviceProvider = serviceProvider;
  }

  public async Task<int> RunAsync(CancellationToken cancellationToken)
  {
    if (_commandLine.Command == null)
    {
      ConsoleWriter.Info($"CyveTor DB {Assembly.GetExecutingAssembly().GetName().Version}", ConsoleLineEnding.End);
      ConsoleWriter.Info("calrozo <command> <parameters>", ConsoleLineEnding.End);
      WriteCommonHelp();
      CommandLocator.GetCommandTypes().OrderBy(t => t.Name).Each(WriteCommandHelp);
      
      return ExitCodes.NoCommand;
    }

    // Each located type name, after RemoveEnd with "Command", is compared to the command through
    // EqualsIgnoringCase; SingleOrDefault yields null when none matches and throws if more than
    // one does.
    var commandType = CommandLocator.GetCommandTypes().SingleOrDefault(t => t.Name.RemoveEnd("Command", System.StringComparison.CurrentCulture).EqualsIgnoringCase(_commandLine.Command));

    if (commandType == null)
    {
      ConsoleWriter.Error("Unknown command: " + _commandLine.Command);
      return ExitCodes.InvalidCommand;
    }

    // Built only for the shared flags, but its constructor also sets
    // ConsoleWriter.UseSerializationOutput, so it must run before the command writes anything.
    var commandParameters = new BaseCommandParameters(_commandLine.Arguments);
    if (commandParameters.FormatOutput)
    {
      // JsonSettings.Default is also used by ConsoleWriter when it serializes, so every JSON line
      // written after this point is indented.
      JsonSettings.Default.Formatting = Formatting.Indented;
    }

    var command = (ICommand)_serviceProvider.GetService(commandType)!;
    await command.ExecuteAsync(_commandLine.Arguments, cancellationToken).ConfigureAwait(false);

    return ExitCodes.Success;
  }

  private static void WriteCommonHelp()
  {
    ConsoleWriter.EmptyLine();

    ConsoleWriter.Info("(all commands)", ConsoleLineEnding.End);
    ConsoleWriter.Info("  [-nf] (do not format output)", ConsoleLineEnding.End);
    ConsoleWriter.Info("  [-sf] (serialized output format)", ConsoleLineEnding.End);

    ConsoleWriter.Info("  [-db <database>] (client | client-reports | server | server-reports)", ConsoleLineEnding.End);
    ConsoleWriter.Info("  [-dbpr <database provider>] (sqlite | mssql | postgresql)", ConsoleLineEnding.End);
    ConsoleWriter.Info("  [-dbpa <database path>]  (sqlite only)", ConsoleLineEnding.End);
    ConsoleWriter.Info("  [-cs <connection string>]", ConsoleLineEnding.End);
    ConsoleWriter.Info("  [-csr <reports connection string>]", ConsoleLineEnding.End);
    ConsoleWriter.Info("  [-p <password>] (sqlite only)", ConsoleLineEnding.End);
  }

  private static void WriteCommandHelp(Type commandType)
  {
    ConsoleWriter.EmptyLine();

    var commandName = commandType.Name.RemoveEnd("Command", System.StringComparison.CurrentCulture);
    ConsoleWriter.Info(commandName.ToLowerInvariant(), ConsoleLineEnding.End);

    // A type without HelpAttribute gets an empty list, which joins to an empty string and prints
    // as a blank line under the command name.
    var help = commandType.GetTypeInfo().GetCustomAttribute<HelpAttribute>()?.Parameters ?? [];
    ConsoleWriter.Info(string.Join(Environment.NewLine, help.Select(p => "  " + p)), ConsoleLineEnding.End);
  }
}
