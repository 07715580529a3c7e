/*
 * Covers copying and repairing databases through the CLI. This includes migrate between SQLite
 * files and to and from PostgreSQL, refusing targets that cannot be written, repairing damaged
 * change logs, the main commands on a PostgreSQL database, and SQL Server connection errors.
 * Databases are compared by the getchanges output for the Applications timeline, by the compare
 * command and by check. The PostgreSQL tests need a server, and the connection string for the
 * missing-database case comes from CALROZO_TEST_PG.
 */
using CyveTor.Db.Cli;
using Xunit;

namespace Calrozo.Tests;

public class MigrateTests
{
    /// <summary>
    /// Prints the Applications timeline's changes as one JSON line each, from the database that the
    /// given options select. Equal output from two databases means their change logs hold the same
    /// changes.
    /// </summary>
    private static async Task<string> GetChangesAsync(params string[] database)
        => (await Cli.RunAsync(["getchanges", .. database, "-tk", StandInDb.Applications, "-nf"])).Output;

    [Fact]
    public async Task Migrate_CopiesASqliteDatabaseIntoANewFile()
    {
        await using var db = await StandInDb.CreateAsync();
        var copy = Path.Combine(db.Folder, "copy.db");

        var (exitCode, output) = await Cli.RunAsync("migrate", "-dbpa", db.CoreFile, "-tdbpa", copy);
        // A second migrate into the file that is now filled is refused rather than merged.
        var (_, again) = await Cli.RunAsync("migrate", "-dbpa", db.CoreFile, "-tdbpa", copy);
        var (_, compare) = await Cli.RunAsync("compare", "-dbpa", db.CoreFile, "-sdbpa", copy);
        var (_, check) = await Cli.RunAsync("check", "-dbpa", copy);

        Assert.Equal(ExitCodes.Success, exitCode);
        // Progress is printed per table. With 15 tables, the first two steps print 1/15 and 2/15
        // rounded down, which is 6% and 13%.
        Assert.Equal(["Copying 15 tables ...", "6%", "13%"], output.Lines().Take(3));
        Assert.Equal(["100%", "Database successfully migrated."], output.Lines()[^2..]);
        Assert.Contains("Error: Target database is not empty: it holds 15 tables.", again);
        Assert.Contains("Database check success.", compare);
        Assert.Equal(await GetChangesAsync("-dbpa", db.CoreFile), await GetChangesAsync("-dbpa", copy));
        // The check of the copy names no Cl_Ch_ or Cl_Co_ tables, so the copied change-log tables
        // raise no complaints.
        Assert.DoesNotContain("Cl_C", check);
    }

    [Fact]
    public async Task Migrate_ToPostgreSqlAndBack()
    {
        await using var db = await StandInDb.CreateAsync();
        var postgreSql = await db.CreatePostgreSqlDatabaseAsync();
        var back = Path.Combine(db.Folder, "back.db");

        var (_, there) = await Cli.RunAsync("migrate", "-dbpa", db.CoreFile, "-tdbpr", "postgresql", "-tcs", postgreSql);
        var (_, notEmpty) = await Cli.RunAsync("migrate", "-dbpa", db.CoreFile, "-tdbpr", "postgresql", "-tcs", postgreSql);
        // The PostgreSQL copy is migrated back into a new SQLite file, and both copies must give
        // the same changes as the source.
        var (_, backAgain) = await Cli.RunAsync("migrate", "-dbpr", "postgresql", "-cs", postgreSql, "-tdbpa", back);
        var (_, compare) = await Cli.RunAsync("compare", "-dbpr", "postgresql", "-cs", postgreSql, "-sdbpa", db.CoreFile);

        Assert.Contains("Database successfully migrated.", there);
        Assert.Contains("Error: Target database is not empty: it holds 15 tables.", notEmpty);
        Assert.Contains("Database successfully migrated.", backAgain);
        Assert.Contains("Database check success.", compare);
        Assert.Equal(await GetChangesAsync("-dbpa", db.CoreFile), await GetChangesAsync("-dbpr", "postgresql", "-cs", postgreSql));
        Assert.Equal(await GetChangesAsync("-dbpa", db.CoreFile), await GetChangesAsync("-dbpa", back));
    }

    [Fact]
    public async Task Migrate_RefusesTargetsItCannotWrite()
    {
        await using var db = await StandInDb.CreateAsync();
        // This is the same server as the other PostgreSQL tests, but with a database name that
        // does not exist.
        var missing = new Npgsql.NpgsqlConnectionStringBuilder(Environment.GetEnvironmentVariable("CALROZO_TEST_PG")) { Database = "calrozo_no_such_database" }.ConnectionString;

        var (_, noDatabase) = await Cli.RunAsync("migrate", "-dbpa", db.CoreFile, "-tdbpr", "postgresql", "-tcs", missing);
        var (_, sqlServer) = await Cli.RunAsync("migrate", "-dbpa", db.CoreFile, "-tdbpr", "mssql", "-tcs", "Server=localhost");
        // The reports file is a valid SQLite database, but its DatabaseType is Reports, so it is
        // refused as a source.
        var (_, reports) = await Cli.RunAsync("migrate", "-dbpa", Path.Combine(db.Folder, "ManicTimeReports.db"), "-tdbpa", Path.Combine(db.Folder, "r.db"));

        Assert.Contains("Error: Target database does not exist. Create database and try again.", noDatabase);
        Assert.Contains("Error: Target database does not support migration.", sqlServer);
        Assert.Contains("Error: Source database is not a core database (DatabaseType: 'Reports').", reports);
    }

    [Fact]
    public async Task Repair_RepairsAMigratedCopyAndPutsItInPlace()
    {
        await using var db = await StandInDb.CreateAsync();
        var changeLog = StandInDb.PublicChangeLog(StandInDb.ComputerUsage);
        // Content rows without a matching change row are added to two change logs, and the private
        // log's id sequence is reset to 0. Repair must undo all three.
        await db.ExecuteAsync(ChangeCommandTests.ContentRowWithoutChangeRow(changeLog));
        await db.ExecuteAsync(ChangeCommandTests.ContentRowWithoutChangeRow(StandInDb.PublicChangeLog(StandInDb.Tags), 2, 5));
        var privateSequence = $"Timeline/Content/{StandInWriterKeys.Private(StandInDb.Applications)}/Id";
        await db.ExecuteAsync($"update Sequence set Value = 0 where Name = '{privateSequence}'");

        // Given a folder, repair keeps the damaged core file under the .corrupted name and puts a
        // repaired, migrated copy in its place.
        var (_, output) = await Cli.RunAsync("repair", "-dbpa", db.Folder);
        var (_, changes) = await Cli.RunAsync(db.With("getchanges", "-tk", StandInDb.ComputerUsage, "-nf"));
        var (_, tagChanges) = await Cli.RunAsync(db.With("getchanges", "-tk", StandInDb.Tags, "-nf"));
        var (_, sequence) = await Cli.RunAsync(db.With("query", "-c", $"select Value from Sequence where Name = '{privateSequence}'", "-nf"));
        var files = Directory.GetFiles(db.Folder).Select(Path.GetFileName).Order().ToList();
        // A database file of another name is repaired in its own place.
        var copy = Path.Combine(db.Folder, "copy.db");
        // The kept damaged file still holds the orphan rows, so repairing this copy must give the
        // same six changes as the first repair.
        File.Copy(Path.Combine(db.Folder, "ManicTimeCore.corrupted.db"), copy);
        await Cli.RunAsync("repair", "-dbpa", copy);
        var (_, copyChanges) = await Cli.RunAsync("getchanges", "-dbpa", copy, "-tk", StandInDb.ComputerUsage, "-nf");

        Assert.Contains("Database successfully migrated.", output);
        Assert.Contains("Database successfully repaired.", output);
        // After the repair message, the damaged change-log table is no longer mentioned.
        Assert.DoesNotContain($"Cl_Co_{changeLog}", output[output.IndexOf("successfully repaired", StringComparison.Ordinal)..]);
        Assert.Equal(["ManicTimeCore.corrupted.db", "ManicTimeCore.db", "ManicTimeReports.db"], files);
        Assert.Equal(6, changes.Lines().Length);
        Assert.Equal(5, tagChanges.Lines().Length);
        // The private id sequence goes from 0 back to 1.
        Assert.Equal("""{"Value":1}""", sequence.Trim());
        Assert.Equal(6, copyChanges.Lines().Length);
    }

    [Fact]
    public async Task PostgreSql_RunsTheCommandsOnAStandInDatabase()
    {
        await using var db = await StandInDb.CreateAsync(postgreSql: true);
        var changeLog = StandInDb.PublicChangeLog(StandInDb.Applications);

        var (_, check) = await Cli.RunAsync(db.With("check"));
        var (_, query) = await Cli.RunAsync(db.With("query", "-c", "select count(*) as n from Document where DocumentType = 'Timeline'", "-nf"));
        var (_, documents) = await Cli.RunAsync(db.With("getdocuments", "-dt", "ViewTimeline", "-nf"));
        // Change 5 of the Applications log gets the name Inbox. The getchanges filtered to
        // activity inserts lists it first.
        var (_, updated) = await Cli.RunAsync(db.With("updatechange", "-clk", changeLog, "-ci", "5", "-fn", "name", "-fv", "Inbox"));
        var (_, changes) = await Cli.RunAsync(db.With("getchanges", "-tk", StandInDb.Applications, "-et", "activity", "-ct", "Insert", "-nf"));
        var (_, deleted) = await Cli.RunAsync(db.With("deletetimelines", "-tk", StandInDb.Tags));
        var (_, executed) = await Cli.RunAsync(db.With("execute", "-c", "delete from Document where DocumentType = 'TimelineLastUpdate'"));
        var (_, repair) = await Cli.RunAsync(db.With("repair"));

        Assert.Equal("Finished. Found 0 errors and 0 warnings.", check.Lines()[^1]);
        Assert.Equal("""{"n":3}""", query.Trim());
        Assert.Equal(3, documents.Lines().Length);
        Assert.Contains("\"name\":\"Inbox\"", updated);
        Assert.Equal(3, changes.Lines().Length);
        Assert.Contains("\"name\":\"Inbox\"", changes.Lines()[0]);
        Assert.Contains("Deleted 1/1 timelines", deleted);
        // Two rows are deleted rather than three, because deleting the Tags timeline already
        // removed its TimelineLastUpdate document.
        Assert.Equal("2 rows affected.", executed.Trim());
        Assert.Contains("Nothing to repair.", repair);
    }

    [Fact]
    public async Task PostgreSql_ImportsFromSqliteAndWatches()
    {
        await using var target = await StandInDb.CreateAsync(postgreSql: true);
        await using var source = await StandInDb.CreateAsync("""
            { "environmentId": "e", "timelines": [ { "key": "f0000000000000000000000000000009", "schema": "ManicTime/ComputerUsage", "ownerId": 5, "changes": [
              { "changeType": "Insert", "entityType": "group", "entityId": 1, "values": { "key": "ACTIVE", "name": "Active" } },
              { "changeType": "Insert", "entityType": "activity", "entityId": 2, "values": { "name": "Active", "groupId": 1, "startLocalTime": "2026-12-02T08:00:00", "endLocalTime": "2026-12-02T12:00:00" } } ] } ] }
            """);
        // The token cancels watch after two seconds, and watch exits with Canceled.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(2));

        // Only the source's ComputerUsage timeline is imported into the PostgreSQL database.
        var (_, import) = await Cli.RunAsync(target.With("importtimelines", "-sdbpa", source.Folder, "-tt", "ManicTime/ComputerUsage"));
        var (exitCode, watch) = await Cli.RunAsync(cancellation.Token, target.With("watch", "-tk", StandInDb.ComputerUsage));

        Assert.Contains("""Imported: {"changeCount":1,"contentRowCount":1,"hasChanges":true}""", import);
        Assert.Equal(ExitCodes.Canceled, exitCode);
        Assert.Matches($@"C {StandInDb.ComputerUsage} +2 ComputerUsage +6 +5 ", watch.Lines()[2]);
    }

    [Fact]
    public async Task SqlServer_ConnectsWithTheClient()
    {
        // Port 1 and a one-second timeout make the connection fail quickly, and the output shows
        // the exception from Microsoft.Data.SqlClient.
        var (exitCode, output) = await Cli.RunAsync("query", "-dbpr", "mssql", "-cs", "Server=localhost,1;Connect Timeout=1;Encrypt=false", "-c", "select 1");
        // Without -cs the command stops on the missing connection string.
        var (_, missing) = await Cli.RunAsync("query", "-dbpr", "mssql", "-c", "select 1");

        Assert.Equal(ExitCodes.UnknownException, exitCode);
        Assert.Contains("Microsoft.Data.SqlClient.SqlException", output);
        Assert.Contains("Error: Missing connection string (-cs, or -csr for the reports database).", missing);
    }
}
