/*
 * Runs the document and maintenance CLI commands against SQLite databases from StandInDb and
 * checks exit codes and printed text: query, execute, getdocuments, report, setpassword,
 * deletetimelines, migrateautotagschema and watch. Most tests create a fresh database, run one or
 * more commands through Cli.RunAsync, and parse the output lines as JSON where the command prints
 * JSON. The watch test runs under a timeout while a parallel task changes the database.
 */
using CyveTor.Db.Cli;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calrozo.Tests;

public class DocumentCommandTests
{
    [Fact]
    public async Task Query_PrintsOneJsonObjectPerRow()
    {
        await using var db = await StandInDb.CreateAsync();

        // -nf prints each row as one compact JSON line, so rows can be compared line by line.
        var (exitCode, output) = await Cli.RunAsync(db.With("query", "-c", "select DocumentType, Id from Document where DocumentType = 'Timeline' order by Id", "-nf"));

        Assert.Equal(ExitCodes.Success, exitCode);
        Assert.Equal(
            [$$"""{"DocumentType":"Timeline","Id":"{{StandInDb.Applications}}"}""", $$"""{"DocumentType":"Timeline","Id":"{{StandInDb.ComputerUsage}}"}""",
             $$"""{"DocumentType":"Timeline","Id":"{{StandInDb.Tags}}"}"""],
            output.Lines());
    }

    [Fact]
    public async Task Execute_CommitsTheStatement()
    {
        await using var db = await StandInDb.CreateAsync();

        // The seed has one TimelineLastUpdate document for each of the three timelines, so three
        // rows are deleted and the later getdocuments prints nothing.
        var (_, output) = await Cli.RunAsync(db.With("execute", "-c", "delete from Document where DocumentType = 'TimelineLastUpdate'"));
        var (_, after) = await Cli.RunAsync(db.With("getdocuments", "-dt", "TimelineLastUpdate"));

        Assert.Equal("3 rows affected.", output.Trim());
        Assert.Empty(after.Trim());
    }

    [Fact]
    public async Task GetDocuments_PrintsTheDocumentsOfOneType()
    {
        await using var db = await StandInDb.CreateAsync();

        var (_, output) = await Cli.RunAsync(db.With("getdocuments", "-dt", "Timeline", "-nf"));

        var documents = output.Lines().Select(JObject.Parse).ToArray();
        Assert.Equal(3, documents.Length);
        Assert.All(documents, d => Assert.Equal("Timeline", (string?)d["documentType"]));
        // The third document must be the Tags timeline, whose schema name sits under
        // content.schema.type.name.
        Assert.Equal("ManicTime/Tags", (string?)documents[2]["content"]!["schema"]!["type"]!["name"]);
    }

    [Fact]
    public async Task Report_PrintsRegistrySequencesAndTheReportedDocuments()
    {
        await using var db = await StandInDb.CreateAsync();

        var (_, output) = await Cli.RunAsync(db.With("report"));

        var report = JObject.Parse(output);
        Assert.Equal("Core", (string?)report["registry"]!.Single(e => (string?)e["name"] == "DatabaseType")["value"]);
        Assert.Equal(4, report["sequence"]!.Count());
        // Distinct keeps the order in which items are first seen, so the document types must also
        // first appear in this order.
        Assert.Equal(["ChangeLog", "ChangeLogIndex", "Environment", "Timeline"], report["documents"]!.Select(d => (string)d["documentType"]!).Distinct());
    }

    [Fact]
    public async Task SetPassword_EncryptsTheFileAndRemovesThePassword()
    {
        await using var db = await StandInDb.CreateAsync();
        // This timeline count is reused for each step. It fails while the file is encrypted and no
        // -p is given.
        string[] count = ["query", "-dbpa", db.CoreFile, "-c", "select count(*) as n from Document where DocumentType = 'Timeline'", "-nf"];

        var (setExitCode, setOutput) = await Cli.RunAsync("setpassword", "-dbpa", db.CoreFile, "-np", "secret");
        var (plainExitCode, plainOutput) = await Cli.RunAsync(count);
        var (_, withPassword) = await Cli.RunAsync([.. count, "-p", "secret"]);
        // setpassword with the current password and no -np removes the encryption, so the plain
        // count works again.
        await Cli.RunAsync("setpassword", "-dbpa", db.CoreFile, "-p", "secret");
        var (_, decrypted) = await Cli.RunAsync(count);

        Assert.Equal(ExitCodes.Success, setExitCode);
        Assert.Contains("New password successfully set.", setOutput);
        // Reading the encrypted file without a password surfaces SQLite's "file is not a database"
        // error as an unknown exception.
        Assert.Equal(ExitCodes.UnknownException, plainExitCode);
        Assert.Contains("file is not a database", plainOutput);
        Assert.Equal("""{"n":3}""", withPassword.Trim());
        Assert.Equal("""{"n":3}""", decrypted.Trim());
    }

    [Fact]
    public async Task SetPassword_RefusesPostgreSql()
    {
        var (exitCode, output) = await Cli.RunAsync("setpassword", "-dbpr", "postgresql", "-cs", "Host=localhost", "-np", "secret");

        Assert.Equal(ExitCodes.UnknownException, exitCode);
        Assert.Contains("setpassword command can only be used with sqlite databases", output);
    }

    [Fact]
    public async Task DeleteTimelines_DeletesTheTimelineWithItsDocuments()
    {
        await using var db = await StandInDb.CreateAsync();

        // With no filter option nothing is deleted and an error is printed.
        var (_, noFilter) = await Cli.RunAsync(db.With("deletetimelines"));
        var (_, output) = await Cli.RunAsync(db.With("deletetimelines", "-tk", StandInDb.Tags));
        // The query finds what is left of the Tags timeline by id prefix, by its public change log
        // id, or by the quoted key column. Only its TimelineSubscription document remains.
        var (_, left) = await Cli.RunAsync(db.With("query", "-c", $"select DocumentType, Id from Document where Id like '{StandInDb.Tags}%' or Id = '{StandInDb.PublicChangeLog(StandInDb.Tags)}' or {"\"key\""} = '{StandInDb.Tags}'", "-nf"));

        Assert.Contains("Error: At least one filter parameter must be set", noFilter);
        Assert.Contains("1 timelines will be deleted", output);
        Assert.Contains("Deleted 1/1 timelines", output);
        Assert.Equal([$$"""{"DocumentType":"TimelineSubscription","Id":"{{StandInDb.Tags}}"}"""], left.Lines());
    }

    [Fact]
    public async Task MigrateAutoTagSchema_RewritesTheAutoTagsSettings()
    {
        await using var db = await StandInDb.CreateAsync();

        var (_, missing) = await Cli.RunAsync(db.With("migrateautotagschema", "-os", "ManicTime/Nope", "-ns", "ManicTime/Tags"));
        // Settings entries that point at the old schema are rewritten to the new schema and its
        // timeline key, and the value hash is recomputed over the new value string.
        var (_, output) = await Cli.RunAsync(db.With("migrateautotagschema", "-os", "ManicTime/Tags", "-ns", "ManicTime/ComputerUsage"));
        var (_, documents) = await Cli.RunAsync(db.With("getdocuments", "-dt", "TimelineProperty", "-nf"));

        Assert.Contains("Error: Timeline of schema 'ManicTime/Nope' not found!", missing);
        Assert.Contains($"Updated TimelineProperty[{StandInDb.Tags}/AutoTagsSettings]", output);
        Assert.Contains($"Updated TimelineProperty[{StandInDb.Tags}/AutoTagsPrivateSettings]", output);
        var settings = documents.Lines().Select(l => JObject.Parse(l)["content"]!).Single(c => (string?)c["name"] == "AutoTagsSettings");
        var timelines = JObject.Parse((string)settings["value"]!)["timelines"]!;
        // The rewritten entry keeps its first place, and the Applications entry is left unchanged.
        Assert.Equal(["ManicTime/ComputerUsage", "ManicTime/Applications"], timelines.Select(t => (string)t["schemaName"]!));
        Assert.Equal(StandInDb.ComputerUsage, (string?)timelines[0]!["timelineKey"]);
        Assert.Equal(CyveTor.Db.HashHelper.GetHashAsBase64String((string)settings["value"]!), (string?)settings["valueHash"]);
    }

    [Fact]
    public async Task Watch_PrintsTheTimelinesThenTheirChangesUntilCanceled()
    {
        await using var db = await StandInDb.CreateAsync();
        // The token ends watch after seven seconds, and watch exits with Canceled rather than with
        // an error.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(7));
        var changeLog = StandInDb.PublicChangeLog(StandInDb.ComputerUsage);
        var update = Task.Run(async () =>
        {
            await Task.Delay(1500);
            // After 1.5 seconds the end of the ComputerUsage change log's committed range moves
            // from 5 to 8. Watch must print this as an update with three new changes.
            await db.ExecuteAsync($"update Document set Content = replace(Content, '\"to\":\"5-', '\"to\":\"8-') where Id = '{changeLog}'");
        });

        var (exitCode, output) = await Cli.RunAsync(cancellation.Token, db.With("watch", "-uid", "2"));
        await update;

        Assert.Equal(ExitCodes.Canceled, exitCode);
        var lines = output.Lines();
        Assert.StartsWith("Time     C TimelineKey", lines[0]);
        // The first two lines are the header and its underline. Columns 9 to 50 hold the kind and
        // timeline key: with -uid 2, two timelines are listed as C at the start, and U marks the
        // later update.
        Assert.Equal([$"C {StandInDb.ComputerUsage}", $"C {StandInDb.Tags}", $"U {StandInDb.ComputerUsage}"], lines.Skip(2).Select(l => l[9..51].Trim()));
        Assert.Contains("(+3)", lines[^1]);
    }

    [Fact]
    public async Task MissingSqliteFile_IsAnErrorAndNoNewDatabase()
    {
        // Opening must not create the missing file, so the test checks the path after the run.
        var (exitCode, output) = await Cli.RunAsync("query", "-dbpa", "/no/such/file.db", "-c", "select 1");

        Assert.Equal(ExitCodes.UnknownException, exitCode);
        Assert.Contains("Error: Database file '/no/such/file.db' not found.", output);
        Assert.False(File.Exists("/no/such/file.db"));
    }
}
