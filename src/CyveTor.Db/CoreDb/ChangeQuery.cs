using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace CyveTor.Db.CoreDb;

/// <summary>Which changes of a changelog to read; every filter that is set must match.</summary>
public record ChangeQuery(string ChangeLogKey)
{
    public string? EntityType { get; init; }
    public ChangeType? ChangeType { get; init; }
    public int? EntityId { get; init; }

    /// <summary>A change id without a random value matches on the sequence alone.</summary>
    public RandomSequence? ChangeId { get; init; }

    public int? FromSequence { get; init; }
    public int? ToSequence { get; init; }
    public int? ContentId { get; init; }

    /// <summary>Changes whose new or old values hold this field.</summary>
    public string? FieldName { get; init; }

    /// <summary>Changes whose new or old value of <see cref="FieldName"/> (of any field, without one) is this text.</summary>
    public string? FieldValue { get; init; }

    public static ChangeQuery Create(string changeLogKey) => new(changeLogKey);

    public bool Matches(Change change)
        => (EntityType == null || change.EntityType == EntityType)
           && (ChangeType == null || change.ChangeType == ChangeType)
           && (EntityId == null || change.EntityId == EntityId)
           && (ChangeId == null || (change.ChangeId.Sequence == ChangeId.Sequence
                                    && (ChangeId.RandomValue == null || change.ChangeId.RandomValue == ChangeId.RandomValue)))
           && (FromSequence == null || change.ChangeId.Sequence >= FromSequence)
           && (ToSequence == null || change.ChangeId.Sequence <= ToSequence)
           && (FieldName == null || change.NewValues.ContainsKey(FieldName) || change.OldValues.ContainsKey(FieldName))
           && (FieldValue == null || new[] { change.NewValues, change.OldValues }.Any(values => values.Any(kv =>
               (FieldName == null || kv.Key == FieldName) && (kv.Value as string ?? kv.Value.ToJson()) == FieldValue)));
}

public record AddChangesResult(int ChangeCount, int ContentRowCount)
{
    public bool HasChanges => ChangeCount > 0;
}

public record DatabaseRegistryEntry(string Name, string? Value);

public record DatabaseSequenceEntry(string Name, long Value);
