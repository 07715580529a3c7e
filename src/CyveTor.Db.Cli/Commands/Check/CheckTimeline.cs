/*
 * Reduces a timeline to its key and schema type name, so checks can identify it without keeping
 * the full object.
 */
using CyveTor.Db.Cli.Commands.Compare;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;
using Oblatix.ManicTime.Shared.Timelines;

namespace CyveTor.Db.Cli.Commands.Check;

public record CheckTimeline(string TimelineKey, string TimelineType)
{
    /// <summary>
    /// Both overloads read the same members, whether given a TimelineDto or a Timeline.
    /// </summary>
    public static CheckTimeline Create(TimelineDto timeline) => new CheckTimeline(timeline.TimelineKey, timeline.Schema.Type.Name);

    public static CheckTimeline Create(Timeline timeline) => new CheckTimeline(timeline.TimelineKey, timeline.Schema.Type.Name);
}
