using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using CyveTor.Db.Cli.ConsoleWriting;

namespace CyveTor.Db.Cli.Commands.ImportTimelines;

public class TargetChanges
{
    private readonly IReadOnlySet<string> _activityContentHashes;
    private readonly IDictionary<string, int> _groupIdByKey;
    private readonly IDictionary<string, int> _folderIdByKey;

    public TargetChanges(IEnumerable<Change> targetChanges)
    {
        var activityContentHashById = new Dictionary<int, string>();
        var groupKeyById = new Dictionary<int, string>();
        var folderKeyById = new Dictionary<int, string>();

        var targetChangeCount = 0;
        foreach (var targetChange in targetChanges)
        {
            ++targetChangeCount;
            if (targetChange.EntityType == EntityTypes.Activity)
            {
                if (targetChange.ChangeType == ChangeType.Delete)
                {
                    activityContentHashById.Remove(targetChange.EntityId);
                }
                else
                {
                    activityContentHashById[targetChange.EntityId] = targetChange.NewValues.GetContentHash(groupKeyById[targetChange.NewValues.GetValue<int>("groupId")]);
                }
            }
            else if (targetChange.EntityType == EntityTypes.Group)
            {
                if (targetChange.ChangeType == ChangeType.Delete)
                {
                    groupKeyById.Remove(targetChange.EntityId);
                }
                else
                {
                    groupKeyById[targetChange.EntityId] = targetChange.NewValues.GetKey();
                }
            }
            else if (targetChange.EntityType == EntityTypes.Folder)
            {
                if (targetChange.ChangeType == ChangeType.Delete)
                {
                    folderKeyById.Remove(targetChange.EntityId);
                }
                else
                {
                    folderKeyById[targetChange.EntityId] = targetChange.NewValues.GetKey();
                }
            }
        }

        ConsoleWriter.Info($"{targetChangeCount} changes found. {activityContentHashById.Count} activities, {groupKeyById.Count} groups, {folderKeyById.Count} folders");

        _activityContentHashes = activityContentHashById.Values.ToHashSet();
        _groupIdByKey = groupKeyById.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.OrdinalIgnoreCase);
        _folderIdByKey = folderKeyById.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.OrdinalIgnoreCase);
    }

    public IEnumerable<Change> GetNewChanges(SourceChanges sourceChanges, RandomSequence changeId, int entityId)
    {
        var progressDotCount = 0;
        var processedActivityCount = 0;
        foreach (var sourceActivity in sourceChanges.GetActivities())
        {
            var sourceGroup = sourceChanges.GetGroup(sourceActivity.NewValues.GetValue<int>("groupId"));
            var sourceGroupKey = sourceGroup.NewValues.GetKey();

            if (_activityContentHashes.Contains(sourceActivity.NewValues.GetContentHash(sourceGroupKey)) == false)
            {
                if (!_groupIdByKey.TryGetValue(sourceGroupKey, out var groupId))
                {
                    var newGroupValues = sourceGroup.NewValues;

                    var sourceFolder = sourceGroup.NewValues.ContainsKey("folderId")
                        ? sourceChanges.GetFolder(sourceGroup.NewValues.GetValue<int>("folderId"))
                        : null;
                    if (sourceFolder != null)
                    {
                        var sourceFolderKey = sourceFolder.NewValues.GetKey();
                        if (!_folderIdByKey.TryGetValue(sourceFolderKey, out var folderId))
                        {
                            var newFolder = Change.CreateNew(changeId = changeId.Next(), EntityTypes.Folder, ++entityId, sourceFolder.NewValues);

                            yield return newFolder;

                            folderId = newFolder.EntityId;
                            _folderIdByKey.Add(sourceFolderKey, folderId);
                        }

                        newGroupValues = newGroupValues.AddOrReplaceWith("folderId", folderId);
                    }

                    {
                        var newGroup = Change.CreateNew(changeId = changeId.Next(), EntityTypes.Group, ++entityId, newGroupValues);

                        yield return newGroup;

                        groupId = newGroup.EntityId;
                        _groupIdByKey.Add(sourceGroupKey, groupId);
                    }
                }

                {
                    var entityValues = sourceActivity.NewValues
                        .Remove("relatedActivityId")
                        .AddOrReplaceWith("groupId", groupId);

                    var activity = Change.CreateNew(changeId = changeId.Next(), EntityTypes.Activity, ++entityId, entityValues);

                    yield return activity;
                }
            }

            var progress = (++processedActivityCount * 10) / sourceChanges.ActivityCount;
            while (progressDotCount < progress)
            {
                ConsoleWriter.Info(".", ConsoleLineEnding.Continue);
                ++progressDotCount;
            }
        }

        ConsoleWriter.EndLine();
    }
}
