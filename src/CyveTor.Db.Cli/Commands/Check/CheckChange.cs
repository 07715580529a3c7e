/*
 * Turns a change-log Change into a value record of its sequence, change type, entity type and
 * entity id.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace CyveTor.Db.Cli.Commands.Check;

public record CheckChange(int Sequence, ChangeType ChangeType, string EntityType, int EntityId)
{
    /// <summary>
    /// A null change gives null, and the attribute lets callers passing a non-null change use the
    /// result without null checks.
    /// </summary>
    [return: NotNullIfNotNull(nameof(change))]
    public static CheckChange? Create(Change? change)
        => change == null
            ? null
            : new CheckChange(change.ChangeId.Sequence, change.ChangeType, change.EntityType, change.EntityId);
}
