/*
 * Reduces a timeline to its key and schema type name; the attribute tells nullable analysis that a
 * non-null timeline gives a non-null result.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Shared.Timelines;

namespace CyveTor.Db.Cli.Commands.Compare;

public record CompareTimeline(string? TimelineKey, string? TimelineType)
{
    [return: NotNullIfNotNull(nameof(timeline))]
    public static CompareTimeline? Create(Timeline? timeline) => timeline == null ? null : new CompareTimeline(timeline.TimelineKey, timeline.Schema.Type.Name);
}
