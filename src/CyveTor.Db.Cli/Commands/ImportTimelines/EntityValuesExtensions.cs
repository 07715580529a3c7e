/*
 * Hashes an entity's values as a Base64 string, leaving out groupId and relatedActivityId and
 * prefixing the upper-cased group key, so keys that differ only in case give the same hash; it
 * also reads the entity's "key" value.
 */
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace CyveTor.Db.Cli.Commands.ImportTimelines;

public static class EntityValuesExtensions
{
	public static string GetContentHash(this EntityValues entityValues, string groupKey)
	{
		EntityValues filtered = entityValues.Remove("groupId", "relatedActivityId");
		return HashHelper.GetHashAsBase64String(groupKey.ToUpperInvariant() + "\n" + filtered.ToJson());
	}

	public static string GetKey(this EntityValues entityValues)
	{
		return entityValues.GetValue<string>("key");
	}
}
