/*
 * CheckContext.Error and Warning each set one message and leave the other null.
 */
using CyveTor.Db.Cli.Commands.Compare;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;
using Oblatix.ManicTime.Shared.Timelines;

namespace CyveTor.Db.Cli.Commands.Check;

public record CheckError(string? Error, string? Warning, CheckContext Context);
