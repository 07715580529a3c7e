using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Reporting.Generator;

/// <summary>
/// A folder id with no folder, or with a folder that has no key, still gives "Type/" with nothing
/// after the slash.
/// </summary>
public static class ReportGeneratorHelper
{
    /// <summary>The timeline's type, followed by the key of the group's folder where it has one.</summary>
    public static string GetReportGroupType(Timeline timeline, EntityValues values, Func<int, ReportFolder?> getFolder)
        => values.GetValueOrDefault<int?>("folderId") is int folderId
            ? $"{timeline.Schema.Type.Name}/{getFolder(folderId)?.Key}"
            : timeline.Schema.Type.Name;
}
