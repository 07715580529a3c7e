using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Databases.Sql.Timelines;

/// <summary>A changelog as stored: the changelog and how many changes one content row holds.</summary>
public record SqlChangeLog(ChangeLog ChangeLog, int ContentSize);
