/*
 * Compares timelines and their entities between two databases and streams a CompareError for each
 * mismatch. CompareAsync opens both connections and loads the matching timelines from each, keyed
 * by TimelineKey. It then walks the union of those keys. For a timeline present on both sides, it
 * rebuilds each side's current entities by replaying the change log, then checks the union of
 * entity ids. Both connections stay open until enumeration ends, so the caller must finish or
 * dispose the enumerator to release them.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using CyveTor.Db.Cli.Commands.Check;
using CyveTor.Db.CoreDb;
using CyveTor.Db.DbConnectionProviders;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using CyveTor.Db.Database;
using CyveTor.Db.Cli.ConsoleWriting;

namespace CyveTor.Db.Cli.Commands.Compare;

public static class TimelineComparer
{
    public static async IAsyncEnumerable<CompareError> CompareAsync(
      IDbConnectionProvider firstConnectionProvider,
      IDbConnectionProvider secondConnectionProvider,
      string timelineKey,
      IEnumerable<string> ignoreEntityTypes,
      [EnumeratorCancellation] CancellationToken cancellationToken = default(CancellationToken))
    {
        // A null ignore list stays null, which GetEntitiesAsync treats as ignoring nothing.
        IReadOnlySet<string> ignoreEntityTypesSet = ignoreEntityTypes?.ToHashSet();
        await using (DbConnection firstConnection = await firstConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false))
        {
            await using (DbConnection secondConnection = await secondConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false))
            {
                IReadOnlyDictionary<string, Timeline> firstTimelines = await GetTimelineByKeyAsync(firstConnection, timelineKey, cancellationToken).ConfigureAwait(false);
                IReadOnlyDictionary<string, Timeline> secondTimelines = await GetTimelineByKeyAsync(secondConnection, timelineKey, cancellationToken).ConfigureAwait(false);
                // Using the union means a timeline found in only one database is still visited and
                // reported as missing on the other side.
                foreach (string currentTimelineKey in firstTimelines.Keys.Union(secondTimelines.Keys))
                {
                    Timeline firstTimeline = firstTimelines.GetValueOrDefault(currentTimelineKey);
                    Timeline secondTimeline = secondTimelines.GetValueOrDefault(currentTimelineKey);
                    // At least one side is non-null here because the key came from one of the two
                    // dictionaries, so whichever exists supplies the context.
                    CompareContext compareContext = CompareContext.Create((firstTimeline ?? secondTimeline).MustNotBeNull());
                    ConsoleWriter.Info($"Checking timeline '{compareContext.Timeline.TimelineKey}', '{compareContext.Timeline.TimelineType}'...");
                    if (firstTimeline == null)
                    {
                        yield return compareContext.Error("Missing first timeline");
                        continue;
                    }
                    if (secondTimeline == null)
                    {
                        yield return compareContext.Error("Missing second timeline");
                        continue;
                    }
                    IReadOnlyDictionary<int, CompareEntity> firstEntities = await GetEntitiesAsync(firstConnection, firstTimeline, ignoreEntityTypesSet, cancellationToken).ConfigureAwait(false);
                    IReadOnlyDictionary<int, CompareEntity> secondEntities = await GetEntitiesAsync(secondConnection, secondTimeline, ignoreEntityTypesSet, cancellationToken).ConfigureAwait(false);
                    // Sorting the ids makes the error order deterministic: ids {5, 2} on one side
                    // and {3} on the other are checked as 2, 3, 5.
                    foreach (int entityId in firstEntities.Keys.Union(secondEntities.Keys).Order())
                    {
                        CompareEntity firstEntity = firstEntities.GetValueOrDefault(entityId);
                        CompareEntity secondEntity = secondEntities.GetValueOrDefault(entityId);
                        // The with expression copies the timeline context and adds the entity
                        // pair, so each error carries both sides, including a missing one.
                        CompareContext entityContext = compareContext with
                        {
                            Entities = CompareContextEntities.Create(firstEntity, secondEntity)
                        };
                        if (firstEntity == null)
                        {
                            yield return entityContext.Error("Missing first entity");
                            continue;
                        }
                        if (secondEntity == null)
                        {
                            yield return entityContext.Error("Missing second entity");
                            continue;
                        }
                        // This relies on CompareEntity's inequality operator; entities present on
                        // both sides that it judges equal produce no error.
                        if (firstEntity != secondEntity)
                            yield return entityContext.Error("Entities differ");
                    }
                }
            }
        }
    }

    private static async Task<IReadOnlyDictionary<string, Timeline>> GetTimelineByKeyAsync(
      DbConnection connection,
      string timelineKey,
      CancellationToken cancellationToken)
    {
        Dictionary<string, Timeline> timelines = new Dictionary<string, Timeline>();
        // A null timelineKey selects every timeline; if a key appears twice, the later timeline
        // overwrites the earlier one.
        await foreach (Timeline timeline in connection.AsQueryable().GetTimelinesAsync(cancellationToken).Where(t => timelineKey == null || t.TimelineKey == timelineKey).WithCancellation(cancellationToken))
            timelines[timeline.TimelineKey] = timeline;
        return timelines;
    }

    private static async Task<IReadOnlyDictionary<int, CompareEntity>> GetEntitiesAsync(
      DbConnection connection,
      Timeline timeline,
      IReadOnlySet<string> ignoreEntityTypes,
      CancellationToken cancellationToken)
    {
        Dictionary<int, CompareEntity> entities = new Dictionary<int, CompareEntity>();
        // Replays the change log in the order returned. A delete removes the id, and any other
        // change replaces the stored entity with its latest state. For example, create, update,
        // then delete for id 7 leaves no entry.
        await foreach (Change change in connection.AsQueryable().GetChangesAsync(timeline, cancellationToken))
        {
            // Changes of ignored types are skipped entirely, including their deletes, so those
            // entities never appear on either side.
            if (ignoreEntityTypes == null || !ignoreEntityTypes.Contains(change.EntityType))
            {
                if (change.ChangeType == ChangeType.Delete)
                    entities.Remove(change.EntityId);
                else
                    entities[change.EntityId] = CompareEntity.Create(change);
            }
        }
        return entities;
    }
}
