/*
 * Keeps one subscription to a timeline as an immutable record of its keys, name, optional position
 * and timestamp. CreateNew starts a subscription with a fresh GUID key, the current UTC time and
 * no position or timestamp. The update methods return copies that differ in one value, so callers
 * must keep the returned instance.
 */
using Oblatix.ManicTime.Shared;

namespace CyveTor.Db.Cli.Commands.Watch;

public class TimelineSubscription
{
    public string SubscriptionKey { get; }
    public string SubscriptionName { get; }
    public string TimelineKey { get; }
    public string TimelinePublishKey { get; }
    public RandomSequence? SubscriptionPosition { get; }
    public DateTime UpdatedUtcTime { get; }
    public RandomSequence? Timestamp { get; }

    public TimelineSubscription(string subscriptionKey, string subscriptionName, string timelineKey,
        string timelinePublishKey, RandomSequence? subscriptionPosition, DateTime updatedUtcTime,
        RandomSequence? timestamp)
    {
        SubscriptionKey = subscriptionKey;
        SubscriptionName = subscriptionName;
        TimelineKey = timelineKey;
        TimelinePublishKey = timelinePublishKey;
        SubscriptionPosition = subscriptionPosition;
        UpdatedUtcTime = updatedUtcTime;
        Timestamp = timestamp;
    }

    /// <summary>
    /// Each call yields a distinct key, even for the same name and timeline.
    /// </summary>
    public static TimelineSubscription CreateNew(string subscriptionName, string timelineKey, string timelinePublishKey)
    {
        return new TimelineSubscription(Guid.NewGuid().ToString(), subscriptionName, timelineKey, timelinePublishKey,
            null, DateTime.UtcNow, null);
    }

    /// <summary>
    /// UpdatedUtcTime is copied unchanged, not refreshed to the current time.
    /// </summary>
    public TimelineSubscription UpdateSubscriptionPosition(RandomSequence newSubscriptionPosition)
    {
        // A null position is rejected here, so the position can only be cleared through the
        // constructor.
        if (newSubscriptionPosition is null)
        {
            throw new ArgumentNullException();
        }

        return new TimelineSubscription(SubscriptionKey, SubscriptionName, TimelineKey, TimelinePublishKey,
            newSubscriptionPosition, UpdatedUtcTime, Timestamp);
    }

    /// <summary>
    /// Null is accepted and clears the timestamp on the copy.
    /// </summary>
    public TimelineSubscription SetTimestamp(RandomSequence? timestamp)
    {
        return new TimelineSubscription(SubscriptionKey, SubscriptionName, TimelineKey, TimelinePublishKey,
            SubscriptionPosition, UpdatedUtcTime, timestamp);
    }
}
