/*
 * Runs the command-line entry point Cli.RunAsync against databases built by StandInDb and checks
 * its printed text, JSON lines and written files. Each test makes its own database with
 * StandInDb.CreateAsync and disposes it through await using, so no test sees another's edits. The
 * commands covered are listing changes with filters, editing one change or a file of changes,
 * importing activities between two databases, rebuilding a timeline, comparing two databases and
 * repairing one. Output that holds changes is split into lines, each parsed as one JSON change,
 * and changes are told apart by the sequence part of their id.
 */
using CyveTor.Db.Cli;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calrozo.Tests;

public class ChangeCommandTests
{
    private static readonly string Applications = StandInDb.Applications;

    /// <summary>
    /// Every line must be a JSON object or JObject.Parse throws, so each command whose output goes
    /// through here is run with -nf.
    /// </summary>
    private static JObject[] Changes(string output) => output.Lines().Select(JObject.Parse).ToArray();

    /// <summary>
    /// A change id has the form "sequence-suffix"; for example "6-1" gives 6. A first part that is
    /// not an integer makes int.Parse throw.
    /// </summary>
    private static int Sequence(JObject change) => int.Parse(((string)change["changeId"]!).Split('-')[0]);

    [Fact]
    public async Task GetChanges_PrintsTheTimelinesChangesNarrowedByEachFilter()
    {
        await using var db = await StandInDb.CreateAsync();

        // The filter arguments are spread after the fixed "getchanges -tk <Applications> -nf"
        // arguments, so each call below changes only the filter.
        async Task<JObject[]> GetAsync(params string[] filter) => Changes((await Cli.RunAsync(db.With(["getchanges", "-tk", Applications, "-nf", .. filter]))).Output);

        // With no filter the timeline has nine changes, printed in sequence order 1 to 9.
        Assert.Equal(Enumerable.Range(1, 9), (await GetAsync()).Select(Sequence));
        Assert.Equal([1, 2], (await GetAsync("-et", "folder")).Select(Sequence));
        Assert.Equal([8], (await GetAsync("-ct", "Update")).Select(Sequence));
        // This matches sequences 6 and 8, while -ct Update matches only 8, so change 8 is the one
        // update and it touches entity 6.
        Assert.Equal([6, 8], (await GetAsync("-ei", "6")).Select(Sequence));
        Assert.Equal([4], (await GetAsync("-ci", "4")).Select(Sequence));
        // Both bounds are inclusive: from 3 to 5 gives 3, 4 and 5.
        Assert.Equal([3, 4, 5], (await GetAsync("-fs", "3", "-ts", "5")).Select(Sequence));
        Assert.Equal([3, 4], (await GetAsync("-fn", "folderId")).Select(Sequence));
        // -fn and -fv together must both match; -fv alone (next line) matches the value 3 in any
        // field.
        Assert.Equal([6, 8], (await GetAsync("-fn", "name", "-fv", "calrozo")).Select(Sequence));
        Assert.Equal([5, 7, 9], (await GetAsync("-fv", "3")).Select(Sequence));
        Assert.Equal([5, 6, 7, 8], (await GetAsync("-cid", "2")).Select(Sequence));
        // Naming the public changelog with -clk instead of the timeline with -tk gives the same
        // nine changes; clk is kept so its change ids can be checked in the lengths output below.
        var clk = Changes((await Cli.RunAsync(db.With("getchanges", "-clk", StandInDb.PublicChangeLog(Applications), "-nf"))).Output);
        Assert.Equal(9, clk.Length);

        // -hv replaces the named field with the Base64 hash of its JSON text, quotes included, so
        // "Mail" is hashed as "\"Mail\""; other fields such as groupId stay as they were.
        var hashed = await GetAsync("-ei", "5", "-hv", "name");
        Assert.Equal(CyveTor.Db.HashHelper.GetHashAsBase64String("\"Mail\""), (string?)hashed[0]["newValues"]!["name"]);
        Assert.Equal(3, (int)hashed[0]["newValues"]!["groupId"]!);

        // Without -nf, -lo prints one line per change: the quoted change id, a comma and a number,
        // here 36 and 34 for the two folder changes.
        var (_, lengths) = await Cli.RunAsync(db.With("getchanges", "-tk", Applications, "-et", "folder", "-lo"));
        Assert.Equal([$"\"{clk[0]["changeId"]}\", 36", $"\"{clk[1]["changeId"]}\", 34"], lengths.Lines());
        var lengthsFile = Path.Combine(db.Folder, "lengths.txt");
        // With -o the same lines go to the file instead, compared line by line.
        await Cli.RunAsync(db.With("getchanges", "-tk", Applications, "-et", "folder", "-lo", "-o", lengthsFile));
        Assert.Equal(lengths.Lines(), (await File.ReadAllTextAsync(lengthsFile)).Lines());

        // Giving neither -tk nor -clk is an error whose message names -clk.
        var (_, missing) = await Cli.RunAsync(db.With("getchanges"));
        Assert.Contains("Error: Missing parameter: -clk", missing);
    }

    [Fact]
    public async Task UpdateChange_SetsAndRemovesAField()
    {
        await using var db = await StandInDb.CreateAsync();
        var clk = StandInDb.PublicChangeLog(Applications);

        // The updatechange runs happen in order on change 5: first name is set, then endLocalTime
        // is removed by giving -fn with no -fv.
        var (_, set) = await Cli.RunAsync(db.With("updatechange", "-clk", clk, "-ci", "5", "-fn", "name", "-fv", "Inbox"));
        var (_, removed) = await Cli.RunAsync(db.With("updatechange", "-clk", clk, "-ci", "5", "-fn", "endLocalTime"));
        // Change 42 does not exist, so the error names both the id and the changelog key.
        var (_, unknown) = await Cli.RunAsync(db.With("updatechange", "-clk", clk, "-ci", "42", "-fn", "name", "-fv", "x"));
        var change = Changes((await Cli.RunAsync(db.With("getchanges", "-clk", clk, "-ci", "5", "-nf"))).Output).Single();

        // updatechange prints the edited change as one JSON object.
        Assert.Equal("Inbox", (string?)JObject.Parse(set)["newValues"]!["name"]);
        Assert.Null(JObject.Parse(removed)["newValues"]!["endLocalTime"]);
        Assert.Contains($"Error: Change 42 not found in changelog '{clk}'.", unknown);
        // The stored values show both edits kept: name is Inbox and endLocalTime is gone, with the
        // remaining fields unchanged.
        Assert.Equal("""{"groupId":3,"name":"Inbox","startLocalTime":"2026-12-01T09:00:00"}""", change["newValues"]!.ToString(Newtonsoft.Json.Formatting.None));
    }

    [Fact]
    public async Task UpdateChanges_WritesBackTheEditedChangesFile()
    {
        await using var db = await StandInDb.CreateAsync();
        var file = Path.Combine(db.Folder, "changes.json");
        var empty = Path.Combine(db.Folder, "empty.json");
        // A file whose changes array is empty checks the path where nothing is written back.
        await File.WriteAllTextAsync(empty, """{"changes":[]}""");

        // Exports the activity changes to a file with -o; the next line edits them by plain text
        // replacement of the quoted value "Mail".
        await Cli.RunAsync(db.With("getchanges", "-tk", Applications, "-et", "activity", "-o", file));
        await File.WriteAllTextAsync(file, (await File.ReadAllTextAsync(file)).Replace("\"Mail\"", "\"Inbox\""));
        var (_, output) = await Cli.RunAsync(db.With("updatechanges", "-tk", Applications, "-i", file));
        var (_, none) = await Cli.RunAsync(db.With("updatechanges", "-tk", Applications, "-i", empty));
        var after = Changes((await Cli.RunAsync(db.With("getchanges", "-tk", Applications, "-ei", "5", "-nf"))).Output).Single();

        // Every activity change in the file, 5 to 9, is reported as updated, including ones the
        // replacement did not touch.
        Assert.Equal(["Updated change 5", "Updated change 6", "Updated change 7", "Updated change 8", "Updated change 9"], output.Lines());
        Assert.Equal("No changes found in file.", none.Trim());
        Assert.Equal("Inbox", (string?)after["newValues"]!["name"]);
        Assert.Equal("stand-in", (string?)after["createdBy"]);
    }

    /// <summary>
    /// A source with an Applications timeline (two folders, two groups, three activities, where the
    /// Wiki activity points at the Mail one through relatedActivityId) and a Tags timeline with no
    /// changes.
    /// </summary>
    private const string ImportSource = """
        { "environmentId": "e", "timelines": [
          { "key": "f0000000000000000000000000000009", "schema": "ManicTime/Applications", "ownerId": 5, "changes": [
            { "changeType": "Insert", "entityType": "folder", "entityId": 1, "values": { "key": "browsers", "name": "Browsers" } },
            { "changeType": "Insert", "entityType": "folder", "entityId": 2, "values": { "key": "games", "name": "Games" } },
            { "changeType": "Insert", "entityType": "group", "entityId": 3, "values": { "key": "FIREFOX.EXE", "name": "Firefox", "folderId": 1 } },
            { "changeType": "Insert", "entityType": "group", "entityId": 4, "values": { "key": "chess.exe", "name": "Chess", "folderId": 2 } },
            { "changeType": "Insert", "entityType": "activity", "entityId": 5, "values": { "name": "Mail", "groupId": 3, "startLocalTime": "2026-12-01T09:00:00", "endLocalTime": "2026-12-01T09:30:00" } },
            { "changeType": "Insert", "entityType": "activity", "entityId": 6, "values": { "name": "Chess", "groupId": 4, "startLocalTime": "2026-12-02T09:00:00", "endLocalTime": "2026-12-02T10:00:00" } },
            { "changeType": "Insert", "entityType": "activity", "entityId": 7, "values": { "name": "Wiki", "groupId": 3, "startLocalTime": "2026-12-02T10:00:00", "endLocalTime": "2026-12-02T10:30:00", "relatedActivityId": 5 } } ] },
          { "key": "f000000000000000000000000000000a", "schema": "ManicTime/Tags", "ownerId": 5, "changes": [] } ] }
        """;

    [Fact]
    public async Task ImportTimelines_CopiesTheActivitiesTheTargetLacksOnce()
    {
        await using var source = await StandInDb.CreateAsync(ImportSource);
        await using var target = await StandInDb.CreateAsync();
        // -sdbpa is the source folder and -dbpa the target; the timeline type is added after -tt
        // on each run.
        string[] import = ["importtimelines", "-sdbpa", source.Folder, "-dbpa", target.Folder, "-tt"];

        var (_, output) = await Cli.RunAsync([.. import, "ManicTime/Applications"]);
        // A second identical import must find nothing left to copy.
        var (_, again) = await Cli.RunAsync([.. import, "ManicTime/Applications"]);
        // Several types can be given comma-separated; one that has no timeline in the source makes
        // the command fail.
        var (_, missingType) = await Cli.RunAsync([.. import, "ManicTime/Applications,ManicTime/Documents"]);
        var (_, unsupported) = await Cli.RunAsync([.. import, "ManicTime/Tags"]);
        // Imported changes land in the target's private changelog, whose key StandInWriterKeys
        // derives as StandInWriter does; reading from sequence 11 skips the changes that were
        // already there.
        var imported = Changes((await Cli.RunAsync(target.With("getchanges", "-clk", StandInWriterKeys.Private(Applications), "-fs", "11", "-nf"))).Output);

        // Four changes are written, packed into one content row.
        Assert.Contains("""Imported: {"changeCount":4,"contentRowCount":1,"hasChanges":true}""", output);
        Assert.Contains("Import completed.", output);
        Assert.Contains("Completed. No activities imported.", again);
        Assert.Contains("Error: No source timelines found for timeline type 'ManicTime/Documents'", missingType);
        Assert.Contains("Error: Timeline type 'ManicTime/Tags' not supported.", unsupported);
        // Only the games folder, the chess.exe group and the Chess and Wiki activities are copied,
        // and they get the new target ids 9 to 12; the folder and group are checked by key, the
        // activities by name.
        Assert.Equal(
            [("folder", 9, "games"), ("group", 10, "chess.exe"), ("activity", 11, "Chess"), ("activity", 12, "Wiki")],
            imported.Select(c => ((string)c["entityType"]!, (int)c["entityId"]!, (string)(c["newValues"]!["key"] ?? c["newValues"]!["name"])!)));
        // Wiki's groupId is 3, a group the target already had, not the source's group id.
        Assert.Equal(3, (int)imported[3]["newValues"]!["groupId"]!);
        // relatedActivityId is dropped from the copied Wiki activity.
        Assert.Null(imported[3]["newValues"]!["relatedActivityId"]);
    }

    [Fact]
    public async Task RebuildTimelines_RewritesThePublicChangeLogWithoutBadActivities()
    {
        // The data is built so that each removal rule fires once: activity 5 repeats activity 4,
        // activity 6 ends before it starts, and activity 7 points at group 99, which does not
        // exist. Group 3 has no activities.
        await using var db = await StandInDb.CreateAsync("""
            { "environmentId": "e", "timelines": [ { "key": "f0000000000000000000000000000009", "schema": "ManicTime/Applications", "ownerId": 5, "changes": [
              { "changeType": "Insert", "entityType": "folder", "entityId": 1, "values": { "key": "browsers", "name": "Browsers" } },
              { "changeType": "Insert", "entityType": "group", "entityId": 2, "values": { "key": "firefox.exe", "name": "Firefox", "folderId": 1 } },
              { "changeType": "Insert", "entityType": "group", "entityId": 3, "values": { "key": "unused.exe", "name": "Unused" } },
              { "changeType": "Insert", "entityType": "activity", "entityId": 4, "values": { "name": "Mail", "groupId": 2, "startLocalTime": "2026-12-01T09:00:00", "endLocalTime": "2026-12-01T10:00:00" } },
              { "changeType": "Insert", "entityType": "activity", "entityId": 5, "values": { "name": "Mail", "groupId": 2, "startLocalTime": "2026-12-01T09:00:00", "endLocalTime": "2026-12-01T10:00:00" } },
              { "changeType": "Insert", "entityType": "activity", "entityId": 6, "values": { "name": "Late", "groupId": 2, "startLocalTime": "2026-12-01T12:00:00", "endLocalTime": "2026-12-01T11:00:00" } },
              { "changeType": "Insert", "entityType": "activity", "entityId": 7, "values": { "name": "Lost", "groupId": 99, "startLocalTime": "2026-12-01T13:00:00", "endLocalTime": "2026-12-01T14:00:00" } },
              { "changeType": "Insert", "entityType": "activity", "entityId": 8, "values": { "name": "Wiki", "groupId": 2, "startLocalTime": "2026-12-01T15:00:00", "endLocalTime": "2026-12-01T16:00:00" } } ] } ] }
            """);

        var (_, output) = await Cli.RunAsync(db.With("rebuildtimelines", "-tt", "ManicTime/Applications"));
        var changes = Changes((await Cli.RunAsync(db.With("getchanges", "-tk", "f0000000000000000000000000000009", "-nf"))).Output);

        // Five activities are found and three removed, leaving Mail and Wiki.
        Assert.Contains("Found 5 activities.", output);
        Assert.Contains("Removed 1 activities with invalid time.", output);
        Assert.Contains("Removed 1 duplicate activities.", output);
        Assert.Contains("Removed 1 activities with unknown groups or group lists.", output);
        // The rebuilt log has four inserts: group 3 is gone too, and entity ids and sequences are
        // renumbered from 1, so Mail becomes entity 3 and Wiki entity 4.
        Assert.Contains("4 changes created.", output);
        Assert.Equal(
            [(1, "folder", 1, "Browsers"), (2, "group", 2, "Firefox"), (3, "activity", 3, "Mail"), (4, "activity", 4, "Wiki")],
            changes.Select(c => (Sequence(c), (string)c["entityType"]!, (int)c["entityId"]!, (string)c["newValues"]!["name"]!)));
        Assert.All(changes, c => Assert.Equal("Insert", (string?)c["changeType"]));
    }

    [Fact]
    public async Task RebuildTimelines_LeavesATimelineWithAPrivateChangeLog()
    {
        await using var db = await StandInDb.CreateAsync();

        // The default StandInDb timeline has a private changelog, and rebuildtimelines only
        // reports that it leaves the timeline alone.
        var (_, output) = await Cli.RunAsync(db.With("rebuildtimelines", "-tk", Applications));

        Assert.Contains("Timeline has private change log. It will not be rebuilt.", output);
    }

    [Fact]
    public async Task Compare_ReportsTheEntitiesThatDiffer()
    {
        await using var db = await StandInDb.CreateAsync();
        var copy = Path.Combine(db.Folder, "copy.db");
        // The core file is copied so the two databases start equal; only the copy is edited below.
        File.Copy(db.CoreFile, copy);
        string[] compare = ["compare", "-dbpa", db.CoreFile, "-sdbpa", copy];

        var (_, equal) = await Cli.RunAsync(compare);
        // Changes change 8 (entity 6) in the copy, so its Applications entity differs.
        await Cli.RunAsync("updatechange", "-dbpa", copy, "-clk", StandInDb.PublicChangeLog(Applications), "-ci", "8", "-fn", "name", "-fv", "X");
        // Deletes content row 2 of the ComputerUsage public changelog, so an entity of that
        // timeline exists only in the first database.
        await Cli.RunAsync("execute", "-dbpa", copy, "-c", $"delete from Cl_Co_{StandInDb.PublicChangeLog(StandInDb.ComputerUsage)} where ContentId = 2");
        var (_, different) = await Cli.RunAsync(compare);
        var (_, oneTimeline) = await Cli.RunAsync([.. compare, "-tk", StandInDb.ComputerUsage]);
        var (_, ignored) = await Cli.RunAsync([.. compare, "-tk", Applications, "-iet", "activity"]);

        Assert.Contains("Database check success.", equal);
        var errors = different.Lines().Where(l => l.StartsWith("Error: {\"error\"")).ToArray();
        // Exactly two entity error lines, in this order: the changed entity 6, then the missing
        // entity 5.
        Assert.Equal(2, errors.Length);
        Assert.Contains("\"error\":\"Entities differ\",\"entities\":{\"first\":{\"entityId\":6", errors[0]);
        Assert.Contains("\"error\":\"Missing second entity\",\"entities\":{\"first\":{\"entityId\":5", errors[1]);
        Assert.Contains($"Error: {{\"timelineKey\":\"{StandInDb.ComputerUsage}\",\"timelineType\":\"ManicTime/ComputerUsage\"}}", different);
        Assert.Contains("Database check failed.", different);
        // -tk limits the comparison to ComputerUsage, so the Applications edit is not reported.
        Assert.DoesNotContain("Entities differ", oneTimeline);
        // Ignoring activity entities makes Applications compare equal, so the edited entity 6 is
        // an activity.
        Assert.Contains("Database check success.", ignored);
    }

    [Fact]
    public async Task RepairSkipMigrate_AddsTheMissingChangeRows()
    {
        await using var db = await StandInDb.CreateAsync();
        var changeLog = StandInDb.PublicChangeLog(StandInDb.ComputerUsage);

        var (_, healthy) = await Cli.RunAsync(db.With("repair", "-sm"));
        // Adds content row 3, holding the change with sequence 6, with no matching change row.
        await db.ExecuteAsync(ContentRowWithoutChangeRow(changeLog));
        var (_, output) = await Cli.RunAsync(["repair", "-sm", .. db.Options]);
        var (_, report) = await Cli.RunAsync(db.With("report"));

        Assert.Contains("Nothing to repair.", healthy);
        // The check reports that the change table ends at ContentId 2 while the content table
        // reaches 3.
        Assert.Contains($"Error: Cl_Ch_{changeLog} ContentId: 2 != Cl_Co_{changeLog} ContentId: 3", output);
        Assert.Contains("Database successfully repaired.", output);
        Assert.Contains("Checking database if repair was successful ...", output);
        // After the success message the check runs again and finds no more change-table mismatch.
        Assert.DoesNotContain("Cl_Ch_", output[output.IndexOf("successfully repaired", StringComparison.Ordinal)..]);
        Assert.Contains("Finished. Found ", output.Lines()[^1]);
        var json = JObject.Parse(report);
        // The changelog's sequence now stands at 3, the id of the added content row.
        Assert.Equal(3, (int)json["sequence"]!.Single(s => ((string)s["name"]!).Contains(changeLog))["value"]!);
        // The committed range now ends at "6-1", the id of the change in the added row.
        Assert.Equal("6-1", (string?)json["documents"]!.Single(d => (string?)d["id"] == changeLog)["content"]!["commitedRange"]!["to"]);
        // No ChangeLogIndex document remains, although StandInWriter writes three for each
        // changelog that has changes.
        Assert.DoesNotContain(json["documents"]!, d => (string?)d["documentType"] == "ChangeLogIndex");
    }

    /// <summary>A content row that was written without its change row, as a crash would leave it.</summary>
    public static string ContentRowWithoutChangeRow(string changeLog, int contentId = 3, int sequence = 6) =>
        $$"""insert into Cl_Co_{{changeLog}} (ContentId, Content) values ({{contentId}}, '[{"changeId":"{{sequence}}-1","changeType":"Insert","entityType":"group","entityId":{{sequence}},"oldValues":{},"newValues":{"key":"idle","name":"Idle"},"isUndo":false,"createdUtcTime":"2026-12-10T00:00:00Z","createdBy":"x"}]')""";
}

internal static class StandInWriterKeys
{
    /// <summary>
    /// Uses the same CreateKey as StandInWriter, so the key the test computes for a timeline's
    /// private changelog is the one the writer used for that table and document.
    /// </summary>
    public static string Private(string timelineKey) => ManicTimeStandIn.StandInWriter.CreateKey(timelineKey + "/private");
}
