/*
 * Where a check finding arose (timeline, change log key, index name and the two changes involved);
 * Error and Warning wrap a message with this context.
 */
using CyveTor.Db.Cli.Commands.Compare;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;
using Oblatix.ManicTime.Shared.Timelines;

namespace CyveTor.Db.Cli.Commands.Check;

public record CheckContext(
    CheckTimeline Timeline, 
    string ChangeLogKey,
    string IndexName, 
    CheckChange Change, 
    CheckChange OtherChange)
{
    /// <summary>
    /// Every member is null here, so readers of Empty's properties must expect null despite the
    /// non-nullable types.
    /// </summary>
    public static CheckContext Empty = new CheckContext(null!, null!, null!, null!, null!);

    public CheckError Error(string error) => new CheckError(error, null, this);

    public CheckError Warning(string warning) => new CheckError(null, warning, this);
}
