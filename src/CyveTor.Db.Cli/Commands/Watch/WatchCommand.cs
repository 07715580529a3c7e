/*
 * Polls the database every five seconds and prints a row for each timeline that was created,
 * updated or deleted since the previous poll. Each cycle opens a fresh connection and feeds the
 * matching documents through TimelineStatesBuilder. It then compares the resulting states by key
 * with those of the previous cycle. Rows are sorted by owner, schema and key, and they can be
 * filtered by timeline key or user id. The loop only ends when cancellation or another failure
 * throws.
 */
using System.Text;
using CyveTor.Db.SharedDb;
using CyveTor.Db.DocumentDb;
using CyveTor.Db.Database;
using Oblatix.ManicTime.Shared;
using CyveTor.Db.CoreDb;

namespace CyveTor.Db.Cli.Commands.Watch
{
	[Help("[-tk <timeline key>]", "[-uid <user id>]")]
	public class WatchCommand : ICommand
	{
		public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
		{
			var parameters = new WatchCommandParameters(arguments);
			var documentQuery = DocumentQuery.All with
			{
				DocumentTypes = ["Timeline", "ChangeLog", "TimelineSubscription", "ScreenshotEnvironment"],
			};

			// This starts empty, so every state found in the first cycle prints as created.
			var previousTimelineStates = new Dictionary<string, TimelineState>();

			Console.WriteLine("Time     C TimelineKey                              OwnerId Name            Public sequence          Private sequence          Report sequence          Report pct");
			Console.WriteLine("------------------------------------------------------------------------------------------------------------------------------------------------------------------");
			while (true)
			{
				var now = DateTime.Now;
				var connection = await parameters.ConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false);
				try
				{
					var timelineStatesBuilder = new TimelineStatesBuilder();

					await using (var enumerator = connection.AsQueryable().GetDocumentsAsync(documentQuery, cancellationToken).GetAsyncEnumerator())
					{
						while (await enumerator.MoveNextAsync())
						{
							var current = enumerator.Current;
							timelineStatesBuilder.Add(current);
						}
					}

					var currentTimelineStates = timelineStatesBuilder
											.Build()
											.ToDictionary(s => s.TimelineKey);

					// The union also covers keys present in only one cycle, and these become
					// created or deleted rows.
					var keys = previousTimelineStates.Keys.Union(currentTimelineStates.Keys);
					// The null-forgiving fallbacks hold because each key comes from at least one
					// of the two dictionaries.
					var timelinePairs = keys.Select(key => (Old: previousTimelineStates.GetValueOrDefault(key),
															Current: currentTimelineStates.GetValueOrDefault(key)))
											.OrderBy(x => x.Old?.OwnerId ?? x.Current!.OwnerId)
											.ThenBy(x => x.Old?.SchemaName ?? x.Current!.SchemaName)
											.ThenBy(x => x.Old?.TimelineKey ?? x.Current!.TimelineKey)
											.ToArray();
					foreach (var (old, current) in timelinePairs)
					{
						if (parameters.TimelineKey != null)
						{
							if ((old?.TimelineKey ?? current!.TimelineKey) != parameters.TimelineKey)
							{
								continue;
							}
						}
						if (parameters.UserId != null)
						{
							// A row passes the user filter when either its old owner or its
							// current owner matches.
							if (old?.OwnerId != parameters.UserId &&
								current?.OwnerId != parameters.UserId)
							{
								continue;
							}
						}

						if (current != null && old != null && current.Equals(old))
						{
							continue;
						}

						var item = current ?? old;
						if (item == null)
						{
							continue;
						}

						// C means there was no previous state, D means there is no current state,
						// and U means both exist and differ.
						var type = old == null ? "C" : current == null ? "D" : "U";

						Console.WriteLine(string.Concat(
							now.ToString("HH:mm:ss"),
							" ",
							type,
							" ",
							item.TimelineKey.PadRight(40),
							item.OwnerId.ToString().PadLeft(8),
							" ",
							item.SchemaName.Split('/').Last().PadRight(15),
							GetValueWithDiff(type, old?.LastPublicChangeId, current?.LastPublicChangeId, 12, 12),
							" ",
							GetValueWithDiff(type, old?.LastPrivateChangeId, current?.LastPrivateChangeId, 12, 12),
							" ",
							GetValueWithDiff(type, old?.ReportChangeId, current?.ReportChangeId, 12, 12),
							" ",
							(current?.ReportPct ?? "").PadLeft(10)
						));
					}

					// All states are kept, filtered ones included, so the next cycle compares
					// against the full previous poll.
					previousTimelineStates = currentTimelineStates;

					await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
				}
				finally
				{
					// Disposing in finally releases the connection even when the delay is
					// cancelled or the query throws.
					await connection.DisposeAsync();
				}
			}
		}

		/// <summary>
		/// Right-aligns the current sequence and, for updated rows whose sequence changed, appends
		/// the signed difference. For example, old 100 and new 130 give 130 followed by (+30). A
		/// missing id counts as zero when the difference is computed.
		/// </summary>
		private string GetValueWithDiff(string changeType, string? oldChangeId, string? newChangeId, int valuePadding, int diffPadding)
		{
			var old = RandomSequence.Parse(oldChangeId)?.Sequence;
			var current = RandomSequence.Parse(newChangeId)?.Sequence;

			var result = new StringBuilder();
			result.Append((current?.ToString() ?? "").PadLeft(valuePadding));
			var diff = (current ?? 0) - (old ?? 0);
			if (changeType == "U" && diff != 0)
			{
				if (diff > 0)
				{
					result.Append($"(+{diff})".PadLeft(diffPadding));
				}
				else
				{
					result.Append($"({diff})".PadLeft(diffPadding));
				}
			}
			else
			{
				// Blank padding keeps the following columns aligned when no difference is shown.
				result.Append(string.Empty.PadLeft(diffPadding));
			}
			return result.ToString();
		}
	}
}
