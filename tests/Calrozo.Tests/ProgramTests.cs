/*
 * Checks calrozo's top-level command handling by running it in process through Cli.RunAsync and
 * asserting on the exit code and the captured console output. There are three cases: no command at
 * all, an unknown command name, and a known command that lacks a required parameter.
 */
using CyveTor.Db.Cli;
using Xunit;

namespace Calrozo.Tests;

public class ProgramTests
{
    private static readonly string[] Commands =
    [
        "query", "execute", "getdocuments", "report", "setpassword", "getchanges", "updatechange", "updatechanges",
        "importtimelines", "rebuildtimelines", "deletetimelines", "check", "checksnapshotbackups", "compare", "repair",
        "migrate", "migrateautotagschema", "watch",
    ];

    [Fact]
    public async Task NoCommand_ListsEveryCommandWithItsHelp()
    {
        var (exitCode, output) = await Cli.RunAsync();

        Assert.Equal(ExitCodes.NoCommand, exitCode);
        var lines = output.Lines();
        // Both sides are sorted, so the order of the help listing does not matter; only lines that
        // are exactly a command name are counted, and a name listed twice would make the sequences
        // differ.
        Assert.Equal(Commands.Order(), lines.Where(l => Commands.Contains(l)).Order());
        Assert.Contains("-c <command>", lines);
        Assert.Contains("-bd <backup directory>", lines);
        Assert.Contains("[-dbpr <database provider>] (sqlite | mssql | postgresql)", lines);
    }

    [Fact]
    public async Task UnknownCommand_IsAnInvalidCommand()
    {
        var (exitCode, output) = await Cli.RunAsync("nosuch");

        Assert.Equal(ExitCodes.InvalidCommand, exitCode);
        Assert.Contains("Error: Unknown command: nosuch", output);
    }

    [Fact]
    public async Task MissingRequiredParameter_EndsTheRunWithItsName()
    {
        var (exitCode, output) = await Cli.RunAsync("query", "-dbpa", "/tmp");

        // A missing parameter does not have an exit code of its own and ends as UnknownException.
        Assert.Equal(ExitCodes.UnknownException, exitCode);
        Assert.Contains("Error: Missing parameter: -c", output);
    }
}
