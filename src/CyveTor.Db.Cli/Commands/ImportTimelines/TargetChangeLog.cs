/*
 * Picks the change log for a target timeline by looking up its change-log keys in the supplied
 * map. It uses the private change log when one exists and otherwise the public one, then builds a
 * SqlChangeLog from the chosen record.
 */
using System.Collections.Generic;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;

namespace CyveTor.Db.Cli.Commands.ImportTimelines;

public static class TargetChangeLog
{
    public static SqlChangeLog Create(TimelineDto targetTimeline, Dictionary<string, ChangeLogDto> targetChangeLogByChangeLogKey)
    {
        var targetPublicChangeLog = targetTimeline.PublicChangeLog.MustNotBeNull();
        // The public log is looked up even when a private one wins, so a missing public key throws
        // KeyNotFoundException either way.
        var targetPublicChangeLogDto = targetChangeLogByChangeLogKey[targetPublicChangeLog.ChangeLogKey];

        var targetPrivateChangeLog = targetTimeline.PrivateChangeLog;
        var targetPrivateChangeLogDto = targetPrivateChangeLog == null ? null : targetChangeLogByChangeLogKey[targetPrivateChangeLog.ChangeLogKey];

        return (targetPrivateChangeLogDto ?? targetPublicChangeLogDto).CreateChangeLog();
    }
}
