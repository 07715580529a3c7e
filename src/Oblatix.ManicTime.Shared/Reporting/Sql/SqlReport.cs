using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;

namespace Oblatix.ManicTime.Shared.Reporting.Sql;

/// <summary>Content of a Report row: the timeline it is made of and how far it has read it.</summary>
public record ReportContent(string TimelineKey, string TimelinePublishKey, RandomSequence? SubscriptionPosition);

public record SqlReport(int ReportId, ReportContent Report);

/// <summary>A ReportTimeline row: the report's timeline as published.</summary>
public record ReportsDbTimeline(int ReportId, TimelineDto Timeline);
