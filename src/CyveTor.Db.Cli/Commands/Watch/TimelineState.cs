/*
 * An immutable snapshot of one timeline's owner, schema and change-sequence positions, compared by
 * value so the watch loop can skip rows that did not change. Equality and hashing both go through
 * the same seven-field tuple, so two states are equal only when every field matches.
 */
namespace CyveTor.Db.Cli.Commands.Watch
{
	public class TimelineState : IEquatable<TimelineState>
	{
		public int OwnerId { get; }

		public string TimelineKey { get; }

		public string SchemaName { get; }

		public string? LastPublicChangeId { get; }

		public string? LastPrivateChangeId { get; }

		public string? ReportChangeId { get; }

		public string? ReportPct { get; }

        public TimelineState(int ownerId, string timelineKey, string schemaName, string? lastPublicChangeId, string? lastPrivateChangeId, string? reportChangeId, string? reportPct)
		{
			OwnerId = ownerId;
			TimelineKey = timelineKey;
			SchemaName = schemaName;
			LastPublicChangeId = lastPublicChangeId;
			LastPrivateChangeId = lastPrivateChangeId;
			ReportChangeId = reportChangeId;
			ReportPct = reportPct;
		}

		public override bool Equals(object? obj)
		{
			return Equals(obj as TimelineState);
		}

		public bool Equals(TimelineState? other)
		{
			return other != null &&
				   Equals(CreateTuple(), other.CreateTuple());
		}

		public override int GetHashCode() => CreateTuple().GetHashCode();

		/// <summary>
		/// Boxing the value tuple lets object.Equals compare the fields one by one; strings compare
		/// by content, and two nulls are equal.
		/// </summary>
		private object CreateTuple()
		{
			return (OwnerId,
					TimelineKey,
					SchemaName,
					LastPublicChangeId,
					LastPrivateChangeId,
					ReportChangeId,
					ReportPct);
		}
    }
}
