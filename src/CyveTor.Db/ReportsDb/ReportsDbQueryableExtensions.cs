/*
 * Reads from the reports database, turning each row's JSON column into a typed value with the
 * stored-value Newtonsoft settings. Reports and their timelines are read whole, ordered by report
 * id. Folders, groups, group lists and activities share one generic query on table name, report id
 * and timeline key. The entity-id filter, and for activities the publish-key filter, are applied
 * in memory after the rows are read. The common group tables map each common id to its JSON common
 * key.
 */
using System.Data.Common;
using CyveTor.Db.Database;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.Sql;

namespace CyveTor.Db.ReportsDb;

public record ReportsDbCommonGroup(int CommonId, ActivityReportCommonKey CommonKey);

public record ReportsDbCommonGroupList(int CommonId, ActivityReportCommonKey CommonKey);

/// <summary>
/// Reads of the reports database. Report entities are kept as JSON in ReportFolder, ReportGroup, ReportGroupList and
/// ReportActivity (ReportId, TimelineKey, EntityId, Content); common groups map a JSON common key to a common id.
/// </summary>
public static class ReportsDbQueryableExtensions
{
    public static IAsyncEnumerable<SqlReport> GetReportsAsync(this DbQueryable queryable, CancellationToken cancellationToken = default)
        => queryable.QueryAsync("select ReportId, Content from Report order by ReportId",
            r => new SqlReport(Convert.ToInt32(r.GetValue(0)), Read<ReportContent>(r, 1)), cancellationToken);

    public static IAsyncEnumerable<ReportsDbTimeline> GetReportTimelinesAsync(this DbQueryable queryable, CancellationToken cancellationToken = default)
        => queryable.QueryAsync("select ReportId, Content from ReportTimeline order by ReportId",
            r => new ReportsDbTimeline(Convert.ToInt32(r.GetValue(0)), Read<TimelineDto>(r, 1)), cancellationToken);

    public static IAsyncEnumerable<ReportFolder> GetReportFoldersAsync(this DbQueryable queryable, int reportId, string timelineKey, int[]? ids,
        CancellationToken cancellationToken = default)
        => queryable.GetReportEntitiesAsync<ReportFolder>("ReportFolder", reportId, timelineKey, ids, cancellationToken);

    public static IAsyncEnumerable<ReportGroup> GetReportGroupsAsync(this DbQueryable queryable, int reportId, string timelineKey, int[]? ids,
        CancellationToken cancellationToken = default)
        => queryable.GetReportEntitiesAsync<ReportGroup>("ReportGroup", reportId, timelineKey, ids, cancellationToken);

    public static IAsyncEnumerable<ReportGroupList> GetReportGroupListsAsync(this DbQueryable queryable, int reportId, string timelineKey, int[]? ids,
        CancellationToken cancellationToken = default)
        => queryable.GetReportEntitiesAsync<ReportGroupList>("ReportGroupList", reportId, timelineKey, ids, cancellationToken);

    /// <summary>
    /// Every activity of the report and timeline key is read and deserialized first; rows with
    /// another publish key are then dropped in memory.
    /// </summary>
    public static IAsyncEnumerable<ReportActivity> GetReportActivitiesAsync(this DbQueryable queryable, int reportId, string timelineKey,
        string timelinePublishKey, int[]? ids, CancellationToken cancellationToken = default)
        => queryable.GetReportEntitiesAsync<ReportActivity>("ReportActivity", reportId, timelineKey, ids, cancellationToken)
            .Where(a => a.TimelinePublishKey == timelinePublishKey);

    public static IAsyncEnumerable<ReportsDbCommonGroup> GetCommonGroupsAsync(this DbQueryable queryable, CancellationToken cancellationToken = default)
        => queryable.QueryAsync("select CommonId, CommonKey from CommonGroup",
            r => new ReportsDbCommonGroup(Convert.ToInt32(r.GetValue(0)), Read<ActivityReportCommonKey>(r, 1)), cancellationToken);

    public static IAsyncEnumerable<ReportsDbCommonGroupList> GetCommonGroupListsAsync(this DbQueryable queryable, CancellationToken cancellationToken = default)
        => queryable.QueryAsync("select CommonId, CommonKey from CommonGroupList",
            r => new ReportsDbCommonGroupList(Convert.ToInt32(r.GetValue(0)), Read<ActivityReportCommonKey>(r, 1)), cancellationToken);

    /// <summary>
    /// The table name is placed into the SQL text and is not bound as a parameter. Callers pass one
    /// of the four fixed table names, while report id and timeline key are bound.
    /// </summary>
    private static IAsyncEnumerable<T> GetReportEntitiesAsync<T>(this DbQueryable queryable, string table, int reportId, string timelineKey, int[]? ids,
        CancellationToken cancellationToken)
        => queryable.QueryAsync(
                $"select EntityId, Content from {table} where ReportId = @reportId and TimelineKey = @timelineKey order by EntityId",
                r => (EntityId: Convert.ToInt32(r.GetValue(0)), Entity: Read<T>(r, 1)),
                cancellationToken,
                DbQueryParameter.Create("reportId", reportId), DbQueryParameter.Create("timelineKey", timelineKey))
            .Where(x => ids == null || ids.Contains(x.EntityId))
            .Select(x => x.Entity);

    /// <summary>
    /// The column is read as text, so the Content column must hold JSON text of T written with the
    /// same settings.
    /// </summary>
    private static T Read<T>(DbDataReader reader, int ordinal) => JsonConvert.DeserializeObject<T>(reader.GetString(ordinal), ValueSerializerSettings.Json)!;
}
