/*
 * Walks a backup directory tree depth-first and processes zipped snapshot backups whose file names
 * parse, filtered by optional file name, timeline key and time range. Each directory's matching
 * backups are extracted in time order into an "unzipped/current" folder under the root backup
 * directory, and each extracted database is checked for errors and warnings. When an "After"
 * backup directly follows a "Before" backup of the same timeline, the earlier extraction is moved
 * to "unzipped/previous" and compared with the new one. Findings are written to the console as
 * JSON, followed by a summary for each backup.
 */
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.Cli.Commands.Check;
using CyveTor.Db.Cli.Commands.Compare;
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders.Sqlite;
using CyveTor.Db.SharedDb;
using CyveTor.Db.Cli.ConsoleWriting;
using Oblatix.ManicTime.Shared.Time;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;

namespace CyveTor.Db.Cli.Commands.CheckSnapshotBackups
{
    /// <summary>
    /// Reads the command-line arguments once, in the constructor, into typed values; only the
    /// backup directory is required.
    /// </summary>
    public class CheckSnapshotBackupsCommandParameters
    {
        private static readonly CommandLineParameter BackupDirParameter = new CommandLineParameter("-bd", true);
        private static readonly CommandLineParameter BackupFileNameParameter = new CommandLineParameter("-bf", true);
        private static readonly CommandLineParameter TimelineKeyParameter = new CommandLineParameter("-tk", true);
        private static readonly CommandLineParameter FromTimeParameter = new CommandLineParameter("-ft", true);
        private static readonly CommandLineParameter ToTimeParameter = new CommandLineParameter("-tt", true);
        private static readonly CommandLineParameter[] Parameters =
        {
            BackupDirParameter,
            BackupFileNameParameter,
            TimelineKeyParameter,
            FromTimeParameter,
            ToTimeParameter
        };

        private IReadOnlyDictionary<string, string> CommandParameters { get; }
        public string BackupDir { get; }
        public string? BackupFileName { get; }
        public string? TimelineKey { get; }
        public DateTimeSeconds? FromTime { get; }
        public DateTimeSeconds? ToTime { get; }

        public CheckSnapshotBackupsCommandParameters(string[] arguments)
        {
            CommandParameters = CommandLine.GetCommandParameters(arguments, Parameters);
            // A missing backup directory throws here, before any files are read or folders
            // created.
            BackupDir = CommandParameters.GetValueOrDefault(BackupDirParameter.Name) ?? throw new ArgumentException("Backup directory is required");
            BackupFileName = CommandParameters.GetValueOrDefault(BackupFileNameParameter.Name);
            TimelineKey = CommandParameters.GetValueOrDefault(TimelineKeyParameter.Name);
            FromTime = ParseDateTimeSeconds(CommandParameters.GetValueOrDefault(FromTimeParameter.Name));
            ToTime = ParseDateTimeSeconds(CommandParameters.GetValueOrDefault(ToTimeParameter.Name));
        }

        /// <summary>
        /// Returns null when the option is absent, so the matching filter bound is not applied.
        /// Otherwise it tries the date-only format first, which yields local midnight of that day,
        /// then the date-and-time format; a value matching neither throws.
        /// </summary>
        private DateTimeSeconds? ParseDateTimeSeconds(string? value)
        {
            if (value == null)
            {
                return null;
            }

            if (!TryParseDateTimeSeconds(value, "yyyy-MM-dd", out var dateTimeSeconds) &&
                !TryParseDateTimeSeconds(value, "yyyy-MM-dd'T'HH:mm:ss", out dateTimeSeconds))
            {
                throw new ArgumentException($"Invalid time format: {value}");
            }

            return dateTimeSeconds;
        }

        private bool TryParseDateTimeSeconds(string value, string format, out DateTimeSeconds? dateTimeSeconds)
        {
            // AssumeLocal makes the parsed value local time, because neither format carries a
            // zone; the explicit cast then converts it.
            if (DateTime.TryParseExact(value, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var time))
            {
                dateTimeSeconds = (DateTimeSeconds)time;
                return true;
            }
            
            dateTimeSeconds = null;
            return false;
        }
    }
    
    [Help(
        "-bd <backup directory>",
        "[-bf <backup file name>]",
        "[-tk <timeline key>]",
        "[-ft <from time> (YYYY-MM-DD or YYYY-MM-DDThh:mm:ss)]",
        "[-tt <to time> (YYYY-MM-DD or YYYY-MM-DDThh:mm:ss)]")]
    public class CheckSnapshotBackupsCommand : ICommand
    {
        public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
        {
            var parameters = new CheckSnapshotBackupsCommandParameters(arguments);
            await CheckDirectoryAsync(new DirectoryInfo(parameters.BackupDir)).ConfigureAwait(false);
            return;

            // Handles the given directory first, then recurses into its subdirectories sorted by
            // full path, so the traversal order is stable between runs.
            async Task CheckDirectoryAsync(DirectoryInfo directory)
            {
                // The "this." qualifier reaches the private three-argument method rather than this
                // local function of the same name.
                await this.CheckDirectoryAsync(parameters, directory, cancellationToken).ConfigureAwait(false);
                
                var directories = directory.GetDirectories();
                foreach (var subdirectory in directories.OrderBy(d => d.FullName))
                {
                    await CheckDirectoryAsync(subdirectory).ConfigureAwait(false);
                }
            }
        }
        
        private async Task CheckDirectoryAsync(CheckSnapshotBackupsCommandParameters parameters, DirectoryInfo directory,
            CancellationToken cancellationToken)
        {
            // The extraction folders sit under the root backup directory, not under the directory
            // being scanned, so every subdirectory reuses the same current and previous folders.
            var unzippedBackupDir = Path.Combine(parameters.BackupDir, "unzipped");

            // Files whose names don't parse as snapshot backups are skipped. Sorting by time puts
            // a "Before" backup ahead of its "After" backup so the pairing below can see them in
            // sequence.
            var snapshotBackups = directory.EnumerateFiles()
                .Select(p => SnapshotBackup.ParseOrNull(p.Name))
                .WhereNotNull()
                .Where(p => Filter(p))
                .OrderBy(b => b.Time)
                .ToArray();
            
            // With no matching backups, the directory is left without touching the extraction
            // folders.
            if (!snapshotBackups.Any())
            {
                return;
            }
            
            // Reset for each directory, so a "Before" and an "After" backup in different
            // directories are never paired.
            SnapshotBackup? previousBackup = null;
            // Deletes a core database left over from an earlier directory or run, so nothing
            // extracted before can be checked as this directory's data.
            var currentDatabaseDir = Directory.CreateDirectory(Path.Combine(unzippedBackupDir, "current"));
            var currentDatabaseFilePath = Path.Combine(currentDatabaseDir.FullName, SqliteDbPath.GetFileName(DatabaseType.Core));
            if (File.Exists(currentDatabaseFilePath))
            {
                File.Delete(currentDatabaseFilePath);
            }
                
            var previousDatabaseDir = Directory.CreateDirectory(Path.Combine(unzippedBackupDir, "previous"));
            var previousDatabaseFilePath = Path.Combine(previousDatabaseDir.FullName, SqliteDbPath.GetFileName(DatabaseType.Core));
            if (File.Exists(previousDatabaseFilePath))
            {
                File.Delete(previousDatabaseFilePath);
            }
                
            foreach (var snapshotBackup in snapshotBackups)
            {
                var filePath = Path.Combine(directory.FullName, snapshotBackup.FileName);
                ConsoleWriter.Info($"Unzipping file '{filePath}'...");
                using (var zip = ZipFile.OpenRead(filePath))
                {
                    // Pairs only adjacent backups: for example "Before" then "After" for the same
                    // timeline key gives true, while "After" then "After", or a "Before" for a
                    // different key, gives false.
                    var usePreviousBackup = snapshotBackup.Type == SnapshotBackupType.After &&
                                            previousBackup?.Type == SnapshotBackupType.Before &&
                                            previousBackup.TimelineKey == snapshotBackup.TimelineKey;
                    if (usePreviousBackup)
                    {
                        // Keeps the "Before" extraction's core database as the previous database,
                        // replacing whatever was there.
                        File.Move(currentDatabaseFilePath, previousDatabaseFilePath, overwrite: true);
                    }
                    else
                    {
                        // Without a pair the last extraction's core database is discarded, so the
                        // folder holds only what this zip extracts.
                        File.Delete(currentDatabaseFilePath);
                    }

                    // Overwriting replaces files from earlier extractions that this zip also
                    // contains.
                    zip.ExtractToDirectory(currentDatabaseDir.FullName, overwriteFiles: true);
                
                    await CheckAsync(
                        currentDatabaseDir.FullName,
                        usePreviousBackup ? previousDatabaseDir.FullName : null,
                        snapshotBackup.TimelineKey,
                        cancellationToken).ConfigureAwait(false);
                        
                    // Set only after the check, so the next backup's pairing test sees this one.
                    previousBackup = snapshotBackup;
                }
            }

            return;

            // Each criterion that was not given passes every backup; the time bounds are inclusive
            // at both ends.
            bool Filter(SnapshotBackup p) =>
                (parameters.BackupFileName == null || p.FileName == parameters.BackupFileName) &&
                (parameters.TimelineKey == null || p.TimelineKey == parameters.TimelineKey) &&
                (parameters.FromTime == null || p.Time >= parameters.FromTime) &&
                (parameters.ToTime == null || p.Time <= parameters.ToTime);
        }
        
        /// <summary>
        /// Opens the core and reports databases from the extracted folder, streams the check
        /// results for the timeline, and, when a previous folder is given, compares its core
        /// database with the current one.
        /// </summary>
        private async Task CheckAsync(string databaseDir, string? previousDatabaseDir, string timelineKey, CancellationToken cancellationToken)
        {
            var coreDbConnectionProvider = new SqliteDbConnectionProvider(DatabaseType.Core, databaseDir);
            var reportsDbConnectionProvider = new SqliteDbConnectionProvider(DatabaseType.Reports, databaseDir);
            
            ConsoleWriter.Info("Checking database for errors...");
            var warningCount = 0;
            var errorCount = 0;
            await using (var coreDbConnection = await coreDbConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false))
            await using (var reportsDbConnection = await reportsDbConnectionProvider.OpenAsync(cancellationToken).ConfigureAwait(false))
            {
                await foreach (var r in coreDbConnection.AsQueryable()
                                   .CheckAsync(reportsDbConnection.AsQueryable(), timelineKey, null, cancellationToken)
                                  )
                {
                    // A result with an error counts as an error, any other as a warning; both are
                    // printed in full as JSON.
                    if (r.Error != null)
                    {
                        errorCount++;
                    }
                    else
                    {
                        warningCount++;
                    }

                    ConsoleWriter.Error(JsonSerializer.Serialize(r, JsonOptions.Default));
                }
            }

            // Comparison runs only for a paired "After" backup, and every reported difference
            // counts as an error.
            if (previousDatabaseDir != null)
            {
                var previousCoreDbConnectionProvider = new SqliteDbConnectionProvider(DatabaseType.Core, previousDatabaseDir);

                ConsoleWriter.Info("Comparing with previous database...");
                await foreach (var r in TimelineComparer.CompareAsync(
                                   previousCoreDbConnectionProvider,
                                   coreDbConnectionProvider,
                                   timelineKey,
                                   ["snapshot"],
                                   cancellationToken)
                              )
                {
                    errorCount++;
                    ConsoleWriter.Error(r.ToJson());
                }
            }

            // The summary is logged at error level if any errors were found, at warning level if
            // only warnings were, and as information otherwise.
            if (errorCount > 0)
            {
                ConsoleWriter.Error($"Finished. Found {errorCount} errors and {warningCount} warnings.");
            }
            else if (warningCount > 0)
            {
                ConsoleWriter.Warning($"Finished. Found {errorCount} errors and {warningCount} warnings.");
            }
            else
            {
                ConsoleWriter.Info($"Finished. Found {errorCount} errors and {warningCount} warnings.");
            }
        }
    }
}
