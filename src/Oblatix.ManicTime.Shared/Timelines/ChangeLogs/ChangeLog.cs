namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

public record RandomSequenceRange(RandomSequence From, RandomSequence To);

/// <summary>
/// A changelog: its committed range of change ids, the change id of the changelog it continues (a private changelog
/// continues the public one) and the last entity id used.
/// </summary>
public class ChangeLog
{
    public string ChangeLogKey { get; }
    public RandomSequenceRange? CommitedRange { get; }
    public RandomSequence? ContinuesFrom { get; }
    public int EntityId { get; }

    public ChangeLog(string changeLogKey, RandomSequenceRange? commitedRange, RandomSequence? continuesFrom, int entityId)
    {
        ChangeLogKey = changeLogKey;
        CommitedRange = commitedRange;
        ContinuesFrom = continuesFrom;
        EntityId = entityId;
    }
}
