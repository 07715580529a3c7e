/*
 * Checks the change-log building blocks on their own, then against a real SQLite core database:
 * RandomSequence parsing and succession, Change JSON that matches between System.Text.Json and
 * Newtonsoft.Json, ChangeQuery filtering, and AddChangesAsync writing content rows. The last test
 * opens the database built by StandInDb.CreateAsync and reads the public change log of one
 * timeline. It appends five changes numbered after the log's committed range. It then checks the
 * content and change tables, the document's range, the database sequence and the change count.
 */
using CyveTor.Db;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders.Sqlite;
using CyveTor.Db.SharedDb;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Xunit;

namespace Calrozo.Tests;

public class ChangeLogRuleTests
{
    /// <summary>
    /// A value such as "12-345" splits into sequence 12 and random value 345, and a bare "12" has
    /// no random part. Next on a null sequence starts at 1, so the first change of an empty log
    /// gets sequence 1. Otherwise Next adds one to the sequence, so 12-345 gives 13.
    /// </summary>
    [Fact]
    public void RandomSequence_ParsesFormatsAndFollowsOn()
    {
        Assert.Equal(new RandomSequence(12, 345), RandomSequence.Parse("12-345"));
        Assert.Equal(new RandomSequence(12, null), RandomSequence.Parse("12"));
        Assert.Null(RandomSequence.Parse(null));
        Assert.Throws<FormatException>(() => RandomSequence.Parse("twelve"));
        Assert.Equal("12-345", new RandomSequence(12, 345).ToString());
        Assert.Equal(1, ((RandomSequence?)null).Next().Sequence);
        Assert.Equal(13, new RandomSequence(12, 345).Next().Sequence);
    }

    /// <summary>
    /// The change is written with System.Text.Json and read back with Newtonsoft.Json. Equal
    /// strings show that both serializers use the same names and formats, and that the int array in
    /// the new values comes back as an array.
    /// </summary>
    [Fact]
    public void Change_IsTheSameJsonInBothSerializers()
    {
        var change = new Change(new RandomSequence(8, 77), ChangeType.Update, EntityTypes.Group, 3,
            new EntityValues(KeyValuePair.Create<string, object?>("name", "Old")),
            new EntityValues(KeyValuePair.Create<string, object?>("name", "New"), KeyValuePair.Create<string, object?>("groupIds", new[] { 1, 2 })),
            false, new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc), "me");

        var dotNetJson = System.Text.Json.JsonSerializer.Serialize(change, JsonOptions.Default);
        var read = JsonConvert.DeserializeObject<Change>(dotNetJson, ValueSerializerSettings.Json)!;

        Assert.Equal(change.ToJson(), dotNetJson);
        Assert.Equal(dotNetJson, read.ToJson());
        Assert.Equal(new[] { 1, 2 }, read.NewValues.GetArrayOrDefault<int>("groupIds"));
    }

    /// <summary>
    /// A ChangeId without a random value, such as "8", matches on the sequence alone, while "8-77"
    /// must match both parts, so "8-78" fails. The folderId filter matches even though the old
    /// value is null, and the sequence bounds are inclusive, since 8..8 matches.
    /// </summary>
    [Fact]
    public void ChangeQuery_MatchesAChangeIdWithoutRandomValueOnItsSequence()
    {
        var change = new Change(new RandomSequence(8, 77), ChangeType.Update, EntityTypes.Group, 3,
            new EntityValues(KeyValuePair.Create<string, object?>("folderId", null)), EntityValues.Empty, false, DateTime.UtcNow, null);
        var query = ChangeQuery.Create("cl");

        Assert.True((query with { ChangeId = RandomSequence.Parse("8") }).Matches(change));
        Assert.True((query with { ChangeId = RandomSequence.Parse("8-77") }).Matches(change));
        Assert.False((query with { ChangeId = RandomSequence.Parse("8-78") }).Matches(change));
        Assert.True((query with { FieldName = "folderId", FromSequence = 8, ToSequence = 8 }).Matches(change));
        Assert.False((query with { FromSequence = 9 }).Matches(change));
        Assert.False((query with { ChangeType = ChangeType.Insert }).Matches(change));
    }

    [Fact]
    public async Task AddChanges_WritesContentRowsOfContentSizeAndMovesTheRange()
    {
        await using var db = await StandInDb.CreateAsync();
        var key = StandInDb.PublicChangeLog(StandInDb.ComputerUsage);
        await using var connection = await new SqliteDbConnectionProvider(DatabaseType.Core, db.Folder).OpenAsync(CancellationToken.None);
        var queryable = connection.AsQueryable();
        var changeLog = (await queryable.GetChangeLogAsync(key))!.CreateChangeLog().ChangeLog;
        RandomSequence? changeId = changeLog.CommitedRange!.To;
        // Each change takes the sequence after the previous one, starting after the end of the
        // committed range. With a range ending at 5, the five changes get sequences 6 to 10, and
        // their entity ids 6 to 10 come from Enumerable.Range.
        var changes = Enumerable.Range(6, 5)
            .Select(id => Change.CreateNew(changeId = changeId.Next(), EntityTypes.Group, id, new EntityValues(KeyValuePair.Create<string, object?>("key", $"g{id}"))))
            .ToArray();

        // The second argument is the number of changes per content row.
        var result = await queryable.AddChangesAsync(changeLog, 2, changes);

        Assert.Equal(new AddChangesResult(5, 3), result);
        var rows = await queryable.QueryAsync($"select c.ContentId, h.LastSequence from Cl_Co_{key} c join Cl_Ch_{key} h on h.ContentId = c.ContentId order by c.ContentId",
            r => (Convert.ToInt32(r.GetValue(0)), Convert.ToInt32(r.GetValue(1))), CancellationToken.None).ToArrayAsync();
        // Existing rows 1 and 2 end at sequences 4 and 5. With two changes per row, the new
        // changes fill row 3 with 6 and 7, row 4 with 8 and 9, and row 5 with 10 alone, which
        // gives the three new rows in the result.
        Assert.Equal([(1, 4), (2, 5), (3, 7), (4, 9), (5, 10)], rows);
        var after = (await queryable.GetChangeLogAsync(key))!;
        // The range keeps its From but moves its To to the last change's id, and the log's
        // EntityId becomes 10, the largest entity id written.
        Assert.Equal((changeLog.CommitedRange.From.Format(), changes[^1].ChangeId.Format(), 10), (after.CommitedRange!.From, after.CommitedRange.To, after.EntityId));
        // The content-id sequence of this log now holds 5, the id of the last content row written.
        Assert.Equal(5, (await queryable.GetDatabaseSequenceEntriesAsync().SingleAsync(s => s.Name.Contains(key))).Value);
        // Five existing changes plus the five new ones make ten.
        Assert.Equal(10, await queryable.GetChangesAsync(ChangeQuery.Create(key)).CountAsync());
    }
}
