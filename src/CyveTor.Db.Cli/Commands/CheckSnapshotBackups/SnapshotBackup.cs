/*
 * Reads a backup file name of the form date_time_type_timelineKey into a record, returning null if
 * any part fails to parse.
 */
using System.Globalization;

namespace CyveTor.Db.Cli.Commands.CheckSnapshotBackups;

public record SnapshotBackup(string FileName, DateTime Time, SnapshotBackupType Type, string TimelineKey)
{
    public static SnapshotBackup? ParseOrNull(string fileName)
    {
        // The extension is dropped before splitting, so a timeline key containing an underscore
        // gives more than four parts and the name is rejected.
        var parts = Path.GetFileNameWithoutExtension(fileName).Split('_');
        if (parts.Length != 4
         || !DateOnly.TryParseExact(parts[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
         || !TimeOnly.TryParseExact(parts[1], "HH-mm-ss-fff", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)
         || !TryParseBackupType(parts[2], out var backupType))
        {
            return null;
        }

        // The date and time combine into a DateTime of unspecified kind.
        return new SnapshotBackup(fileName, date.ToDateTime(time), backupType, TimelineKey: parts[3]);
    }

    private static bool TryParseBackupType(string value, out SnapshotBackupType backupType)
    {
        switch (value)
        {
            case "BeforeSnapshot":
                backupType = SnapshotBackupType.Before;
                return true;
            case "AfterSnapshot":
                backupType = SnapshotBackupType.After;
                return true;
            default:
                // The out value must be set even on failure, and ParseOrNull never reads it then.
                backupType = SnapshotBackupType.Before;
                return false;
        }
    }
}
