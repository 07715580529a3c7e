namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Indexes;

/// <summary>The range of changes an index of a changelog holds (a ChangeLogIndex document).</summary>
public record ChangeLogIndex(string ChangeLogKey, string IndexName, RandomSequence FirstIndexedChangeId, RandomSequence LastIndexedChangeId);
