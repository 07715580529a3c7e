/*
 * Two values, Before and After, that name a snapshot backup's kind.
 */
namespace CyveTor.Db.Cli.Commands.CheckSnapshotBackups;

public enum SnapshotBackupType
{
    Before,
    After
}
