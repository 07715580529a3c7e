/*
 * Streams a timeline's changes as one asynchronous sequence, public change log first and optional
 * private change log second, after logging each change log as JSON. Both logs are looked up by key
 * in the caller's dictionary. When the private log continues from a point, the public query is
 * capped there.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using System.Runtime.CompilerServices;
using CyveTor.Db.Cli.ConsoleWriting;

namespace CyveTor.Db.Cli.Commands.ImportTimelines
{
    public static class ImportTimelineQueryableExtensions
    {
        public static async IAsyncEnumerable<Change> GetChangesAsync(
            this DbQueryable queryable,
            string publicChangeLogKey,
            string? privateChangeLogKey,
            Dictionary<string, ChangeLogDto> sourceChangeLogByChangeLogKey,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The indexer throws KeyNotFoundException for an absent key. The private key is looked
            // up only when it is not null.
            var publicChangelog = sourceChangeLogByChangeLogKey[publicChangeLogKey];
            ConsoleWriter.Info($"Public change log: {publicChangelog.ToJson()}");

            var privateChangelog = privateChangeLogKey is null ? null : sourceChangeLogByChangeLogKey[privateChangeLogKey];
            if (privateChangelog is not null)
            {
                ConsoleWriter.Info($"Private change log: {privateChangelog.ToJson()}");
            }

            // Public changes are skipped when the private log has committed changes but no
            // ContinuesFrom. With no private log at all, the condition holds and public changes
            // are read.
            if (publicChangelog.CommitedRange is not null &&
                (privateChangelog?.CommitedRange is null || privateChangelog?.ContinuesFrom is not null))
            {
                var publicChangesQuery = ChangeQuery.Create(publicChangelog.ChangeLogKey);

                if (privateChangelog?.ContinuesFrom is not null)
                {
                    // Caps the public query at the private log's continuation sequence.
                    var sequence = RandomSequence.Parse(privateChangelog.ContinuesFrom);
                    publicChangesQuery = publicChangesQuery with { ToSequence = sequence.Sequence };
                }

                await foreach (var change in queryable.GetChangesAsync(publicChangesQuery, cancellationToken).ConfigureAwait(false))
                {
                    yield return change;
                }
            }

            // This runs only after the public stream ends, so private changes always come last.
            if (privateChangelog?.CommitedRange is not null)
            {
                var privateChangesQuery = ChangeQuery.Create(privateChangelog.ChangeLogKey);

                await foreach (var change in queryable.GetChangesAsync(privateChangesQuery, cancellationToken).ConfigureAwait(false))
                {
                    yield return change;
                }
            }
        }
    }
}
