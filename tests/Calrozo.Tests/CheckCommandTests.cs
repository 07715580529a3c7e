/*
 * Runs the check and checksnapshotbackups CLI commands against databases built by StandInDb and
 * checks their printed output. A fresh database must report no errors. Each Damage row corrupts
 * one table of the core or reports database through the execute command and expects a specific
 * message, and a custom JSON seed produces duplicate keys and a reference to a deleted entity.
 * Snapshot backups are zipped copies of both database files, named by time, snapshot type and
 * timeline key, and SnapshotBackup.ParseOrNull decides which file names count as backups.
 */
using System.IO.Compression;
using CyveTor.Db.Cli.Commands.CheckSnapshotBackups;
using Xunit;

namespace Calrozo.Tests;

public class CheckCommandTests
{
    /// <summary>
    /// Change-log table names are a prefix plus this key, for example Cl_Ch_ or Cl_Co_ followed by
    /// it.
    /// </summary>
    private static readonly string Applications = StandInDb.PublicChangeLog(StandInDb.Applications);
    private static readonly string ComputerUsage = StandInDb.PublicChangeLog(StandInDb.ComputerUsage);
    private static readonly string Tags = StandInDb.PublicChangeLog(StandInDb.Tags);

    [Fact]
    public async Task Check_AFreshDatabaseHasNoErrors()
    {
        await using var db = await StandInDb.CreateAsync();

        var (_, output) = await Cli.RunAsync(db.With("check"));

        // The seed holds three timelines, so three "Checking timeline" lines are expected, and the
        // last line is always the summary.
        Assert.Equal(3, output.Lines().Count(l => l.StartsWith("Checking timeline ")));
        Assert.Contains($"Checking private changelog '{StandInWriterKeys.Private(StandInDb.Applications)}'...", output);
        Assert.Equal("Finished. Found 0 errors and 0 warnings.", output.Lines()[^1]);
    }

    /// <summary>
    /// Each row holds a database name, SQL that damages it, and a fragment the check output must
    /// contain. The core rows edit the stored change JSON with replace, so the search text must
    /// match the stored serialization exactly. If it does not match, nothing changes and the
    /// expected message never appears.
    /// </summary>
    public static TheoryData<string, string, string> Damage => new()
    {
        { "core", $"delete from Cl_Ch_{ComputerUsage} where ContentId = 2", $"Cl_Ch_{ComputerUsage} LastSequence: 4 != Document committed range to: 5" },
        { "core", $$"""update Cl_Co_{{Tags}} set Content = replace(Content, '"entityType":"group","entityId":2', '"entityType":"group","entityId":1')""", "\"error\":\"Duplicate id\"" },
        { "core", $$"""update Cl_Co_{{Applications}} set Content = replace(Content, '"entityId":6,"oldValues":{"name"', '"entityId":60,"oldValues":{"name"')""", "\"error\":\"Missing previous change\"" },
        { "core", $$"""update Cl_Co_{{Applications}} set Content = replace(Content, '"oldValues":{"name":"calrozo"}', '"oldValues":{}')""", "\"error\":\"Update should have old values\"" },
        { "core", $$"""update Cl_Co_{{Applications}} set Content = replace(Content, '"oldValues":{"name":"calrozo"}', '"oldValues":{"name":"other"}')""", "\"error\":\"Update should have same old values as previous\"" },
        { "core", $$"""update Cl_Co_{{Applications}} set Content = replace(Content, '"groupId":3,"name":"Mail"', '"groupId":33,"name":"Mail"')""", "\"error\":\"Referenced group 33 not found\"" },
        { "core", $$"""update Cl_Co_{{Applications}} set Content = replace(Content, '"groupId":3,"name":"Mail"', '"groupId":1,"name":"Mail"')""", "\"error\":\"Referenced entity has wrong type\"" },
        { "core", $"update Cl_EcId_{ComputerUsage} set CurrentChangeSequence = 99 where EntityId = 3", "Invalid sequence for entity 3. Expected 3, actual 99." },
        { "core", $"update Cl_Ek_{ComputerUsage} set EntityKeyHash = 'X' where EntityId = 1", "Invalid key hash for entity 1." },
        { "core", $"update Cl_Erc_{ComputerUsage} set ReferenceCount = 7 where EntityId = 1", "Invalid reference count for entity 1. Expected 2, actual 7." },
        { "core", $"delete from Document where DocumentType = 'Timeline' and Id = '{StandInDb.ComputerUsage}'", $"\"error\":\"Unknown changelog\",\"warning\":null,\"context\":{{\"timeline\":{{\"timelineKey\":\"{StandInDb.Tags}\",\"timelineType\":\"ManicTime/Tags\"}},\"changeLogKey\":\"{ComputerUsage}\"" },
        { "reports", "update ReportActivity set Content = replace(Content, 'Mail', 'Spam')", "\"error\":\"Report activity 5 has invalid values\"" },
        { "reports", "delete from ReportFolder", "\"error\":\"Report group 3 has invalid values\"" },
        { "reports", "delete from ReportGroup", "\"error\":\"Report group list 3 has invalid values\"" },
        { "reports", """update Report set Content = replace(Content, '"subscriptionPosition":"5-', '"subscriptionPosition":"4-')""", "\"warning\":\"Report is not up-to-date. Expected: 5-" },
    };

    [Theory]
    [MemberData(nameof(Damage))]
    public async Task Check_ReportsDamage(string database, string sql, string expected)
    {
        await using var db = await StandInDb.CreateAsync();
        // "core" selects the core database file, and any other value selects the reports file.
        await Cli.RunAsync("execute", "-dbpa", Path.Combine(db.Folder, database == "core" ? "ManicTimeCore.db" : "ManicTimeReports.db"), "-c", sql);

        var (_, output) = await Cli.RunAsync(db.With("check"));

        Assert.Contains(expected, output);
        // The summary must show at least one error, or else no errors and exactly one warning,
        // which is the result of the out-of-date report row.
        Assert.Matches(@"Finished\. Found [1-9]\d* errors and \d+ warnings\.|Found 0 errors and 1 warnings\.", output.Lines()[^1]);
    }

    [Fact]
    public async Task Check_ReportsDuplicateKeysAndReferencedDeletedEntities()
    {
        // Groups 2 and 3 share the key firefox.exe, and group 2 is deleted while activity 4 still
        // references it.
        await using var db = await StandInDb.CreateAsync("""
            { "environmentId": "e", "timelines": [ { "key": "f0000000000000000000000000000009", "schema": "ManicTime/Applications", "ownerId": 5, "changes": [
              { "changeType": "Insert", "entityType": "folder", "entityId": 1, "values": { "key": "browsers", "name": "Browsers" } },
              { "changeType": "Insert", "entityType": "group", "entityId": 2, "values": { "key": "firefox.exe", "name": "Firefox", "folderId": 1 } },
              { "changeType": "Insert", "entityType": "group", "entityId": 3, "values": { "key": "firefox.exe", "name": "Firefox 2", "folderId": 1 } },
              { "changeType": "Insert", "entityType": "activity", "entityId": 4, "values": { "name": "Mail", "groupId": 2, "startLocalTime": "2026-12-01T09:00:00", "endLocalTime": "2026-12-01T10:00:00" } },
              { "changeType": "Delete", "entityType": "group", "entityId": 2 } ] } ] }
            """);

        var (_, output) = await Cli.RunAsync(db.With("check"));

        Assert.Contains("\"error\":\"Duplicate key 'firefox.exe'\"", output);
        Assert.Contains("\"error\":\"Deleted entity is referenced\"", output);
    }

    [Fact]
    public async Task Check_OneTimelineAndNoReportsDatabase()
    {
        await using var db = await StandInDb.CreateAsync();
        // Removing the report activities creates a mismatch that shows up only when the reports
        // database is checked.
        await Cli.RunAsync("execute", "-dbpa", Path.Combine(db.Folder, "ManicTimeReports.db"), "-c", "delete from ReportActivity");

        // With -tk only the Tags timeline is checked, yet the report comparison still runs.
        // Passing only the core file leaves out the reports database, so the same damage goes
        // unreported.
        var (_, oneTimeline) = await Cli.RunAsync(db.With("check", "-tk", StandInDb.Tags));
        var (_, coreOnly) = await Cli.RunAsync("check", "-dbpa", db.CoreFile);

        Assert.Equal([$"Checking timeline '{StandInDb.Tags}' (ManicTime/Tags)..."], oneTimeline.Lines().Where(l => l.StartsWith("Checking timeline ")));
        Assert.Contains("Core activity 4 not found in report.", oneTimeline);
        Assert.Equal("Finished. Found 0 errors and 0 warnings.", coreOnly.Lines()[^1]);
    }

    [Fact]
    public async Task CheckSnapshotBackups_ChecksEachBackupAndComparesAfterWithBefore()
    {
        await using var db = await StandInDb.CreateAsync();
        var backups = Directory.CreateDirectory(Path.Combine(db.Folder, "backups")).FullName;
        var key = StandInDb.Applications;
        // The first zip holds the state before updatechange renames change 8, and the second holds
        // the state after it. Their names order them in time, so comparing them finds entities
        // that differ.
        Zip($"2026-12-01_10-00-00-000_BeforeSnapshot_{key}.zip");
        await Cli.RunAsync(db.With("updatechange", "-clk", Applications, "-ci", "8", "-fn", "name", "-fv", "Renamed"));
        Zip($"2026-12-01_10-00-05-000_AfterSnapshot_{key}.zip");
        // A file that is not a zip backup must be skipped by the directory scan.
        File.WriteAllText(Path.Combine(backups, "notes.txt"), "not a backup");

        var (_, output) = await Cli.RunAsync("checksnapshotbackups", "-bd", backups);
        var (_, before) = await Cli.RunAsync("checksnapshotbackups", "-bd", backups, "-bf", $"2026-12-01_10-00-00-000_BeforeSnapshot_{key}.zip");
        var (_, late) = await Cli.RunAsync("checksnapshotbackups", "-bd", backups, "-ft", "2026-12-01T10:00:01", "-tk", key);
        var (_, noDirectory) = await Cli.RunAsync("checksnapshotbackups");
        var (_, badTime) = await Cli.RunAsync("checksnapshotbackups", "-bd", backups, "-ft", "yesterday");

        var finished = output.Lines().Where(l => l.Contains("Finished.")).ToArray();
        // The first backup checks clean. The second reports two errors, the entity difference and
        // report activity 6, which are asserted below.
        Assert.Equal(["Finished. Found 0 errors and 0 warnings.", "Error: Finished. Found 2 errors and 0 warnings."], finished);
        Assert.Contains("Comparing with previous database...", output);
        Assert.Contains("\"error\":\"Entities differ\"", output);
        Assert.Contains("Report activity 6 has invalid values", output);
        // -bf names a single backup, so only that one is unzipped.
        Assert.Single(before.Lines(), l => l.StartsWith("Unzipping"));
        // -ft keeps only backups from that time on, which leaves the after backup with no previous
        // backup to compare against.
        Assert.DoesNotContain("Comparing", late);
        Assert.Single(late.Lines(), l => l.StartsWith("Unzipping"));
        Assert.Contains("Error: Backup directory is required", noDirectory);
        Assert.Contains("Error: Invalid time format: yesterday", badTime);

        // Both database files go into the root of the zip under their plain names.
        void Zip(string name)
        {
            using var zip = ZipFile.Open(Path.Combine(backups, name), ZipArchiveMode.Create);
            zip.CreateEntryFromFile(db.CoreFile, "ManicTimeCore.db");
            zip.CreateEntryFromFile(Path.Combine(db.Folder, "ManicTimeReports.db"), "ManicTimeReports.db");
        }
    }

    [Fact]
    public void SnapshotBackup_ParsesOnlyBackupFileNames()
    {
        // A valid name needs a timestamp with milliseconds, a BeforeSnapshot or AfterSnapshot type
        // and a key. Month 13, missing milliseconds, a missing key, or a plain "Snapshot" type
        // each give null instead of throwing.
        var backup = SnapshotBackup.ParseOrNull("2026-12-01_10-00-05-123_AfterSnapshot_abc.zip");

        Assert.Equal(new SnapshotBackup("2026-12-01_10-00-05-123_AfterSnapshot_abc.zip", new DateTime(2026, 12, 1, 10, 0, 5, 123), SnapshotBackupType.After, "abc"), backup);
        Assert.Equal(SnapshotBackupType.Before, SnapshotBackup.ParseOrNull("2026-12-01_10-00-05-123_BeforeSnapshot_abc.zip")!.Type);
        Assert.Null(SnapshotBackup.ParseOrNull("2026-12-01_10-00-05-123_Snapshot_abc.zip"));
        Assert.Null(SnapshotBackup.ParseOrNull("2026-13-01_10-00-05-123_AfterSnapshot_abc.zip"));
        Assert.Null(SnapshotBackup.ParseOrNull("2026-12-01_10-00-05_AfterSnapshot_abc.zip"));
        Assert.Null(SnapshotBackup.ParseOrNull("2026-12-01_10-00-05-123_AfterSnapshot.zip"));
    }
}
