/*
 * A DateTime trimmed down to whole seconds.
 */
namespace Oblatix.ManicTime.Shared.Time;

/// <summary>A time to the whole second.</summary>
public readonly record struct DateTimeSeconds(DateTime Value)
{
    /// <summary>
    /// Subtracts the sub-second ticks, so 10:00:05.7 becomes 10:00:05, and Kind is kept.
    /// </summary>
    public static explicit operator DateTimeSeconds(DateTime time) => new(time.AddTicks(-(time.Ticks % TimeSpan.TicksPerSecond)));

    public static implicit operator DateTime(DateTimeSeconds time) => time.Value;
}
