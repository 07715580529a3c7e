// STAND-IN for the host program's writer (see Program.cs): tables, documents, changes (through calrozo's own
// AddChangesAsync), the EcId/Ek/Erc indexes and one report per timeline (through calrozo's report translators).

using System.Security.Cryptography;
using System.Text;
using CyveTor.Db;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.DocumentDb;
using CyveTor.Db.DbConnectionProviders;
using CyveTor.Db.DbConnectionProviders.Sqlite;
using CyveTor.Db.ReportsDb;
using CyveTor.Db.SharedDb;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.Generator;
using Oblatix.ManicTime.Shared.Reporting.Sql;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes.EntityChangeByEntityId;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes.EntityKey;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes.EntityReferenceCount;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace ManicTimeStandIn;

public record StandInChange(ChangeType ChangeType, string EntityType, int EntityId, EntityValues? Values);

public record StandInTimeline(string Key, string Schema, int OwnerId, StandInChange[] Changes, StandInChange[]? PrivateChanges,
    Dictionary<string, JObject>? Properties);

public record StandInScreenshots(string StorageId, string UserId, long Sequence);

public record StandInInput(string EnvironmentId, StandInTimeline[] Timelines, StandInScreenshots[]? Screenshots);

public static class StandInWriter
{
    private const int ContentSize = 4;

    public static async Task WriteAsync(StandInInput input, IDbConnectionProvider coreProvider, IDbConnectionProvider? reportsProvider,
        CancellationToken cancellationToken)
    {
        var entitiesByTimelineKey = new Dictionary<string, ChangeLogEntities>();
        await using (var connection = await OpenNewAsync(coreProvider, cancellationToken))
        {
            var queryable = connection.AsQueryable();
            var provider = (IDbMigrationTargetProvider)coreProvider;
            await queryable.ExecuteNonQueryAsync(provider.CreateRegistryTableScript("Registry", out _), cancellationToken);
            await queryable.ExecuteNonQueryAsync(provider.CreateSequenceTableScript("Sequence", out _), cancellationToken);
            await queryable.ExecuteNonQueryAsync(provider.CreateDocumentTableScript("Document", out _), cancellationToken);
            await WriteRegistryAsync(queryable, "Core", cancellationToken);
            await WriteDocumentAsync(queryable, "Environment", input.EnvironmentId, null,
                new { input.EnvironmentId, Name = "Stand-in environment" }, cancellationToken);
            foreach (var screenshots in input.Screenshots ?? [])
            {
                await WriteDocumentAsync(queryable, "ScreenshotEnvironment", screenshots.StorageId, null, screenshots, cancellationToken);
            }

            foreach (var timeline in input.Timelines)
            {
                entitiesByTimelineKey[timeline.Key] = await WriteTimelineAsync(queryable, provider, input.EnvironmentId, timeline, cancellationToken);
            }
        }

        if (reportsProvider == null)
        {
            return;
        }

        await using var coreConnection = await coreProvider.OpenAsync(cancellationToken);
        var timelines = await coreConnection.AsQueryable().GetTimelinesAsync(cancellationToken).ToArrayAsync(cancellationToken);
        var timelineDtos = await coreConnection.AsQueryable().GetDocumentsAsync(DocumentQuery.Create("Timeline"), cancellationToken)
            .ToDictionaryAsync(d => d.Id, d => d.ToDto<TimelineDto>(), cancellationToken: cancellationToken);
        await using var reportsConnection = await OpenNewAsync(reportsProvider, cancellationToken);
        await WriteReportsAsync(reportsConnection.AsQueryable(), timelines, timelineDtos, entitiesByTimelineKey, cancellationToken);
    }

    /// <summary>Every changelog key is 32 lower-case hex digits, made from the timeline key so that a run writes the same keys.</summary>
    public static string CreateKey(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

    private static async Task<System.Data.Common.DbConnection> OpenNewAsync(IDbConnectionProvider provider, CancellationToken cancellationToken)
    {
        if (provider is SqliteDbConnectionProvider)
        {
            var builder = new SqliteConnectionStringBuilder(provider.ConnectionString);
            if (File.Exists(builder.DataSource))
            {
                throw new InvalidOperationException($"Database '{builder.DataSource}' already exists.");
            }

            await SqliteDatabase.CreateEmptyDatabaseAsync(builder.DataSource, builder.Password, cancellationToken);
        }

        return await provider.OpenAsync(cancellationToken);
    }

    private static async Task<ChangeLogEntities> WriteTimelineAsync(DbQueryable queryable, IDbMigrationTargetProvider provider, string environmentId,
        StandInTimeline input, CancellationToken cancellationToken)
    {
        var schema = ChangeLogSchemas.All.Single(s => s.Type.Name == input.Schema);
        var publicKey = CreateKey(input.Key + "/public");
        var privateKey = input.PrivateChanges == null ? null : CreateKey(input.Key + "/private");
        var timeline = new TimelineDto(input.Key, CreateKey(input.Key + "/publish"), input.OwnerId, environmentId, schema,
            new ChangeLogReferenceDto(publicKey), privateKey == null ? null : new ChangeLogReferenceDto(privateKey), [], null);
        await WriteDocumentAsync(queryable, "Timeline", input.Key, null, timeline, cancellationToken);
        await WriteDocumentAsync(queryable, "ViewTimeline", input.Key, input.Key, new { SchemaName = input.Schema }, cancellationToken);
        await WriteDocumentAsync(queryable, "TimelineLastUpdate", input.Key, null, new TimelineLastUpdateDto(DateTime.UtcNow), cancellationToken);
        foreach (var (name, value) in input.Properties ?? [])
        {
            var json = value.ToJson();
            await WriteDocumentAsync(queryable, "TimelineProperty", $"{input.Key}/{name}", null,
                new { Name = name, Value = json, ValueHash = HashHelper.GetHashAsBase64String(json) }, cancellationToken);
        }

        var entities = new ChangeLogEntities();
        var lastChangeId = await WriteChangeLogAsync(queryable, provider, publicKey, null, schema, entities, input.Changes, cancellationToken);
        if (privateKey != null)
        {
            lastChangeId = await WriteChangeLogAsync(queryable, provider, privateKey, lastChangeId, schema, entities, input.PrivateChanges!, cancellationToken);
        }

        await WriteDocumentAsync(queryable, "TimelineSubscription", input.Key, null,
            new TimelineSubscriptionDto(input.Key, lastChangeId?.Format()), cancellationToken);
        return entities;
    }

    private static async Task<RandomSequence?> WriteChangeLogAsync(DbQueryable queryable, IDbMigrationTargetProvider provider, string key,
        RandomSequence? continuesFrom, ChangeLogSchema schema, ChangeLogEntities entities, StandInChange[] inputChanges, CancellationToken cancellationToken)
    {
        await queryable.ExecuteNonQueryAsync(provider.CreateChangeLogContentTableScript($"Cl_Co_{key}", out _), cancellationToken);
        await queryable.ExecuteNonQueryAsync(provider.CreateChangeLogChangeTableScript($"Cl_Ch_{key}", out _), cancellationToken);
        await queryable.ExecuteNonQueryAsync(provider.CreateEntitySourceMapTableScript($"Cl_Em_{key}", out _), cancellationToken);
        await queryable.ExecuteNonQueryAsync($"create table Cl_EcId_{key} (EntityId integer not null primary key, CurrentChangeSequence integer not null, CurrentChangeType text not null)", cancellationToken);
        await queryable.ExecuteNonQueryAsync($"create table Cl_Ek_{key} (EntityId integer not null primary key, EntityType text not null, EntityKeyHash text null, CurrentChangeSequence integer not null)", cancellationToken);
        await queryable.ExecuteNonQueryAsync($"create table Cl_Erc_{key} (EntityId integer not null primary key, ReferenceCount integer not null)", cancellationToken);

        var changeLog = new ChangeLogDto(key, null, continuesFrom?.Format(), entities.GetAll().Select(c => c.EntityId).DefaultIfEmpty().Max(), ContentSize);
        await WriteDocumentAsync(queryable, "ChangeLog", key, null, changeLog, cancellationToken);

        var changeId = continuesFrom;
        var changes = new List<Change>();
        foreach (var input in inputChanges)
        {
            var change = CreateChange(entities, changeId = changeId.Next(), input);
            changes.Add(change);
            switch (change.ChangeType)
            {
                case ChangeType.Insert: entities.Add(change); break;
                case ChangeType.Update: entities.Update(change); break;
                default: entities.Delete(change); break;
            }
        }

        var sqlChangeLog = changeLog.CreateChangeLog();
        await queryable.AddChangesAsync(sqlChangeLog.ChangeLog, sqlChangeLog.ContentSize, changes, cancellationToken);
        if (changes.Count > 0)
        {
            await WriteIndexesAsync(queryable, key, schema, entities, changes[0].ChangeId, changeId!, cancellationToken);
        }

        return changeId;
    }

    /// <summary>A change as the host makes it: an update or delete carries the entity's whole values, an update the old values it changed.</summary>
    private static Change CreateChange(ChangeLogEntities entities, RandomSequence changeId, StandInChange input)
    {
        var values = input.Values ?? EntityValues.Empty;
        if (input.ChangeType == ChangeType.Insert)
        {
            return Change.CreateNew(changeId, input.EntityType, input.EntityId, values, "stand-in");
        }

        var previous = entities.GetExisting(input.EntityId).MustNotBeNull($"Entity {input.EntityId}");
        if (input.ChangeType == ChangeType.Delete)
        {
            return new Change(changeId, ChangeType.Delete, input.EntityType, input.EntityId, EntityValues.Empty, previous.NewValues, false, DateTime.UtcNow, "stand-in");
        }

        var newValues = previous.NewValues.AddOrReplaceWith(values).RemoveNullValues();
        var oldValues = new EntityValues(newValues.GetDiffFrom(previous.NewValues).Select(kv => KeyValuePair.Create(kv.Key, previous.NewValues[kv.Key])));
        return new Change(changeId, ChangeType.Update, input.EntityType, input.EntityId, oldValues, newValues, false, DateTime.UtcNow, "stand-in");
    }

    private static async Task WriteIndexesAsync(DbQueryable queryable, string key, ChangeLogSchema schema, ChangeLogEntities entities,
        RandomSequence first, RandomSequence last, CancellationToken cancellationToken)
    {
        foreach (var change in entities.GetAll())
        {
            await InsertAsync(queryable, $"Cl_EcId_{key}", cancellationToken, ("EntityId", change.EntityId),
                ("CurrentChangeSequence", change.ChangeId.Sequence), ("CurrentChangeType", change.ChangeType.ToString()));
            if (schema.EntityTypes[change.EntityType].KeyFieldName is { } keyFieldName)
            {
                await InsertAsync(queryable, $"Cl_Ek_{key}", cancellationToken, ("EntityId", change.EntityId), ("EntityType", change.EntityType),
                    ("EntityKeyHash", HashHelper.GetHashAsBase32String(ChangeLogEntityKeyStringFactory.CreateKeyString(change.NewValues[keyFieldName]))),
                    ("CurrentChangeSequence", change.ChangeId.Sequence));
            }
        }

        foreach (var (entityId, deletionSequence) in entities.GetAllDeleted())
        {
            await InsertAsync(queryable, $"Cl_EcId_{key}", cancellationToken, ("EntityId", entityId),
                ("CurrentChangeSequence", deletionSequence), ("CurrentChangeType", ChangeType.Delete.ToString()));
        }

        foreach (var (entityId, referenceCount) in entities.GetReferenceCounts(schema))
        {
            await InsertAsync(queryable, $"Cl_Erc_{key}", cancellationToken, ("EntityId", entityId), ("ReferenceCount", referenceCount));
        }

        foreach (var indexName in new[] { ChangeLogEntityChangeByEntityIdIndex.Name, ChangeLogEntityKeyIndex.Name, ChangeLogEntityReferenceCountIndex.Name })
        {
            await WriteDocumentAsync(queryable, "ChangeLogIndex", $"{key}/{indexName}", null, new ChangeLogIndex(key, indexName, first, last), cancellationToken);
        }
    }

    private static async Task WriteReportsAsync(DbQueryable queryable, Timeline[] timelines, Dictionary<string, TimelineDto> timelineDtos,
        Dictionary<string, ChangeLogEntities> entitiesByTimelineKey,
        CancellationToken cancellationToken)
    {
        await queryable.ExecuteNonQueryAsync("create table Registry (Name text not null primary key, Value text null)", cancellationToken);
        await queryable.ExecuteNonQueryAsync("create table Report (ReportId integer not null primary key, Content text not null)", cancellationToken);
        await queryable.ExecuteNonQueryAsync("create table ReportTimeline (ReportId integer not null, PublishKey text not null, Content text not null)", cancellationToken);
        foreach (var table in new[] { "ReportFolder", "ReportGroup", "ReportGroupList", "ReportActivity" })
        {
            await queryable.ExecuteNonQueryAsync($"create table {table} (ReportId integer not null, TimelineKey text not null, EntityId integer not null, Content text not null)", cancellationToken);
        }

        await queryable.ExecuteNonQueryAsync("create table CommonGroup (CommonId integer not null primary key, CommonKey text not null)", cancellationToken);
        await queryable.ExecuteNonQueryAsync("create table CommonGroupList (CommonId integer not null primary key, CommonKey text not null)", cancellationToken);
        await WriteRegistryAsync(queryable, "Reports", cancellationToken);

        var commonGroupIds = new Dictionary<ActivityReportCommonKey, int>();
        var commonGroupListIds = new Dictionary<ActivityReportCommonKey, int>();
        var reportId = 0;
        foreach (var timeline in timelines)
        {
            reportId++;
            var entities = entitiesByTimelineKey[timeline.TimelineKey];
            await InsertAsync(queryable, "Report", cancellationToken, ("ReportId", reportId),
                ("Content", new ReportContent(timeline.TimelineKey, timeline.PublishKey, timeline.GetLastChangeId()).ToJson()));
            await InsertAsync(queryable, "ReportTimeline", cancellationToken, ("ReportId", reportId), ("PublishKey", timeline.PublishKey),
                ("Content", timelineDtos[timeline.TimelineKey].ToJson()));

            var folders = entities.GetAll(EntityTypes.Folder)
                .Select(c => ReportEntityTranslator.CreateFolder(c.EntityId, c.ChangeId, c.NewValues, timeline.TimelineKey))
                .ToDictionary(f => f.FolderId);
            var groups = new Dictionary<int, ReportGroup>();
            foreach (var c in entities.GetAll(EntityTypes.Group))
            {
                var group = ReportEntityTranslator.CreateGroup(c.EntityId, c.ChangeId,
                    ReportGeneratorHelper.GetReportGroupType(timeline, c.NewValues, id => folders[id]), c.NewValues, timeline.TimelineKey);
                if (timeline.Schema.Type.Name != "ManicTime/ComputerUsage")
                {
                    group.CommonId = await GetCommonIdAsync(queryable, "CommonGroup", commonGroupIds, ActivityReportCommonKey.Create(group), cancellationToken);
                }

                groups[group.GroupId] = group;
            }

            var groupLists = new Dictionary<int, ReportGroupList>();
            foreach (var c in entities.GetAll(EntityTypes.GroupList))
            {
                var groupList = ReportEntityTranslator.CreateGroupList(c.EntityId, c.ChangeId,
                    ReportGeneratorHelper.GetReportGroupType(timeline, c.NewValues, id => folders[id]), c.NewValues, id => groups[id], timeline.TimelineKey);
                groupList.CommonId = await GetCommonIdAsync(queryable, "CommonGroupList", commonGroupListIds, ActivityReportCommonKey.Create(groupList), cancellationToken);
                groupLists[groupList.GroupListId] = groupList;
            }

            var activities = entities.GetAll(EntityTypes.Activity).Select(c =>
            {
                var activity = ActivityReportEntityTranslator.CreateActivity(c.ChangeId, c.EntityId, c.NewValues, timeline.TimelineKey, timeline.PublishKey);
                activity.CommonGroupId = activity.GroupId is int groupId ? groups.GetValueOrDefault(groupId)?.CommonId : null;
                activity.CommonGroupListId = activity.GroupListId is int groupListId ? groupLists.GetValueOrDefault(groupListId)?.CommonId : null;
                return (activity.ActivityId, (object)activity);
            });

            await WriteReportEntitiesAsync("ReportFolder", folders.Values.Select(f => (f.FolderId, (object)f)));
            await WriteReportEntitiesAsync("ReportGroup", groups.Values.Select(g => (g.GroupId, (object)g)));
            await WriteReportEntitiesAsync("ReportGroupList", groupLists.Values.Select(g => (g.GroupListId, (object)g)));
            await WriteReportEntitiesAsync("ReportActivity", activities);

            async Task WriteReportEntitiesAsync(string table, IEnumerable<(int EntityId, object Entity)> reportEntities)
            {
                foreach (var (entityId, entity) in reportEntities)
                {
                    await InsertAsync(queryable, table, cancellationToken, ("ReportId", reportId), ("TimelineKey", timeline.TimelineKey),
                        ("EntityId", entityId), ("Content", entity.ToJson()));
                }
            }
        }
    }

    private static async Task<int> GetCommonIdAsync(DbQueryable queryable, string table, Dictionary<ActivityReportCommonKey, int> commonIds,
        ActivityReportCommonKey key, CancellationToken cancellationToken)
    {
        if (!commonIds.TryGetValue(key, out var commonId))
        {
            commonIds[key] = commonId = commonIds.Count + 1;
            await InsertAsync(queryable, table, cancellationToken, ("CommonId", commonId), ("CommonKey", key.ToJson()));
        }

        return commonId;
    }

    private static async Task WriteRegistryAsync(DbQueryable queryable, string databaseType, CancellationToken cancellationToken)
    {
        await InsertAsync(queryable, "Registry", cancellationToken, ("Name", "DatabaseType"), ("Value", databaseType));
        await InsertAsync(queryable, "Registry", cancellationToken, ("Name", "Version"), ("Value", "1"));
    }

    private static Task WriteDocumentAsync(DbQueryable queryable, string documentType, string id, string? key, object content, CancellationToken cancellationToken)
        => InsertAsync(queryable, "Document", cancellationToken, ("DocumentType", documentType), ("Id", id), ("key", key), ("Content", content.ToJson()));

    private static Task InsertAsync(DbQueryable queryable, string table, CancellationToken cancellationToken, params (string Column, object? Value)[] values)
        => queryable.ExecuteNonQueryAsync(
            $"insert into {table} ({string.Join(", ", values.Select(v => queryable.EscapeName(v.Column)))}) values ({string.Join(", ", values.Select(v => "@" + v.Column))})",
            values.Select(v => DbQueryParameter.Create(v.Column, v.Value)).ToArray(),
            cancellationToken);
}
