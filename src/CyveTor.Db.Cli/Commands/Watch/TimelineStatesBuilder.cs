/*
 * Sorts documents by their DTO type into key-indexed dictionaries, then turns them into
 * TimelineState rows. Callers Add every document first and call Build afterwards. Build is lazy,
 * so it reads the dictionaries as they are when it is enumerated. A timeline yields a row only
 * when its changelogs are present, and each screenshot storage yields one row after all the
 * timelines.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Databases.Sql.Timelines.Dto;
using CyveTor.Db.CoreDb;
using CyveTor.Db.SharedDb;

namespace CyveTor.Db.Cli.Commands.Watch
{
	public class TimelineStatesBuilder
	{
		public Dictionary<string, TimelineDto> Timelines { get; } = new Dictionary<string, TimelineDto>();

		public Dictionary<string, ChangeLogDto> ChangeLogs { get; } = new Dictionary<string, ChangeLogDto>();

		public Dictionary<string, TimelineSubscriptionDto> Subscriptions { get; } = new Dictionary<string, TimelineSubscriptionDto>();

		public Dictionary<string, ScreenshotDocumentDto> Screenshots { get; } = new Dictionary<string, ScreenshotDocumentDto>();

		public void Add(Document document)
		{
			// Documents whose DTO is none of the four handled types are ignored; a repeated key
			// makes Dictionary.Add throw.
			switch (document.ToDto())
			{ 
				case TimelineDto dto:
					Timelines.Add(dto.TimelineKey, dto);
					break;
				case ChangeLogDto dto:
					ChangeLogs.Add(dto.ChangeLogKey, dto);
					break;
				case TimelineSubscriptionDto dto:
					Subscriptions.Add(dto.TimelineKey, dto);
					break;
				case ScreenshotDocumentDto dto:
					Screenshots.Add(dto.StorageId, dto);
					break;
			}
		}

		public IEnumerable<TimelineState> Build()
		{
			foreach (var timeline in Timelines.Values)
			{
				if (ChangeLogs.TryGetValue(timeline.PublicChangeLog.ChangeLogKey, out var publicChangeLog))
				{
					ChangeLogDto? privateChangeLog = null;
					// A timeline with no private changelog passes; one whose private changelog
					// document is missing is skipped.
					if (timeline.PrivateChangeLog == null ||
						ChangeLogs.TryGetValue(timeline.PrivateChangeLog.ChangeLogKey, out privateChangeLog))
					{
						Subscriptions.TryGetValue(timeline.TimelineKey, out var subscription);

						// Progress is measured against the private changelog's committed end when
						// there is one, and otherwise against the public one's.
						var reportProgressSequenceEnd = (privateChangeLog?.CommitedRange?.To ?? publicChangeLog.CommitedRange?.To);
						// For example, a subscription sequence of 50 and an end sequence of 200
						// give "25.0%"; a missing position or end gives null.
						var reportProgressPct = subscription?.SubscriptionPosition == null || reportProgressSequenceEnd == null
												? null
												: $"{Convert.ToDouble(RandomSequence.Parse(subscription.SubscriptionPosition)!.Sequence) / Convert.ToDouble(RandomSequence.Parse(reportProgressSequenceEnd)!.Sequence) * 100.0:F1}%";

						yield return new TimelineState(
							timeline.OwnerId,
							timeline.TimelineKey,
							timeline.Schema.Type.Name,
							publicChangeLog.CommitedRange?.To,
							privateChangeLog?.CommitedRange?.To,
							subscription?.SubscriptionPosition,
							reportProgressPct);
					}
				}
			}

			foreach (var screenshotDocumentDto in Screenshots.Values)
			{
				// A screenshot storage uses its storage id as the timeline key and a fixed schema
				// name, with a sequence built from the document's own counter.
				yield return new TimelineState(
					Convert.ToInt32(screenshotDocumentDto.UserId),
					screenshotDocumentDto.StorageId,
					"Screenshots",
					new RandomSequence((int)screenshotDocumentDto.Sequence, 0).Format(),
					null,
					null,
					null);
			}
		}
	}
}
