/*
 * Wraps an array of change-log entries in one immutable record.
 */
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace CyveTor.Db.Cli.Commands.GetChanges;

public record ChangesFile(Change[] Changes);
