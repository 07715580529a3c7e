/*
 * Copies every table of a source database into a target database, inside transactions the caller
 * opens and commits. Tables are handled one type at a time in a fixed order. For each table, the
 * target provider's script creates the matching table, and column lists are read from both sides.
 * All source rows are then loaded into memory and inserted in chunks. Progress is printed after
 * each table only when the whole percentage changes, and any failure is rethrown naming the table.
 */
using CyveTor.Db.Cli.ConsoleWriting;
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders;
using System.Data.Common;

namespace CyveTor.Db.Cli.Commands.MigrateDb
{
	public class DatabaseMigratorHelper
	{
		public static async Task CopyTablesAsync(TableList sourceTableList, DbTransaction sourceTransaction, DbTransaction targetTransaction, IDbMigrationSourceProvider sourceProvider, IDbMigrationTargetProvider targetProvider, CancellationToken cancellationToken)
		{
			int totalTableCount = sourceTableList.Count;
			ConsoleWriter.Info($"Copying {totalTableCount} tables ...", ConsoleLineEnding.End);

			var currentProgress = 0;
			int? lastReportedProgress = null;

			// System, sequence and document tables are copied first, then change-log change,
			// change-log content and entity map tables; every table of one type is done before the
			// next type starts.
			await CopyTypeAsync(TableType.System).ConfigureAwait(false);
			await CopyTypeAsync(TableType.Sequence).ConfigureAwait(false);
			await CopyTypeAsync(TableType.Document).ConfigureAwait(false);

			await CopyTypeAsync(TableType.ChangeLogChange).ConfigureAwait(false);
			await CopyTypeAsync(TableType.ChangeLogContent).ConfigureAwait(false);
			await CopyTypeAsync(TableType.EntityLocalMap).ConfigureAwait(false);

			async Task CopyTypeAsync(TableType type)
			{
				string[] sourceTables = sourceTableList.GetOfType(type);
				foreach (string tableName in sourceTables)
				{
					try
					{
						// The script builder reports the target table's name through the out
						// parameter, and that name is used to read the target's columns.
						string targetCreateTableScript = CreateTableScript(tableName, type, out string targetTableName);
						await targetTransaction.ExecuteScriptAsync(targetCreateTableScript, false, cancellationToken).ConfigureAwait(false);

						TableColumn[] sourceTableColumns = await sourceProvider.ReadTableColumnsAsync(sourceTransaction, tableName, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
						TableColumn[] targetTableColumns = await targetProvider.ReadTableColumnsAsync(targetTransaction, targetTableName, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

						IAsyncEnumerable<object[]> sourceRows = sourceProvider.ReadTableValuesAsync(sourceTransaction, tableName, sourceTableColumns, cancellationToken);

						// A table's rows are all held in memory before inserting; chunking only
						// bounds each insert call, so 12,000 rows go in as 5000, 5000 and 2000.
						object[][] rowsArray = await sourceRows.ToArrayAsync(cancellationToken).ConfigureAwait(false);
						foreach (object[][] chunkOfRows in rowsArray.Chunk(5000))
						{
							await targetProvider.InsertRowsAsync(targetTransaction, tableName, targetTableColumns, chunkOfRows, cancellationToken).ConfigureAwait(false);
						}

						currentProgress++;
						ReportProgress();
					}
					catch (Exception ex)
					{
						// Any failure, including cancellation, is wrapped with the table name and
						// stops the whole copy; tables already inserted stay uncommitted in the
						// target transaction.
						throw new InvalidOperationException($"Failed to copy table {tableName}.", ex);
					}
				}

				string CreateTableScript(string tableName, TableType type, out string createdTableName)
				{
					return type switch
					{
						TableType.ChangeLogChange => targetProvider.CreateChangeLogChangeTableScript(tableName, out createdTableName),
						TableType.ChangeLogContent => targetProvider.CreateChangeLogContentTableScript(tableName, out createdTableName),
						TableType.EntityLocalMap => targetProvider.CreateEntitySourceMapTableScript(tableName, out createdTableName),
						TableType.System => targetProvider.CreateRegistryTableScript(tableName, out createdTableName),
						TableType.Document => targetProvider.CreateDocumentTableScript(tableName, out createdTableName),
						TableType.Sequence => targetProvider.CreateSequenceTableScript(tableName, out createdTableName),
						_ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
					};
				}
			}

			void ReportProgress()
			{
				// Integer division truncates, so 3 of 7 tables gives 42; a later table that still
				// rounds to the same figure prints nothing.
				int percentage = currentProgress * 100 / totalTableCount;
				if (percentage == lastReportedProgress)
				{
					return;
				}

				ConsoleWriter.Progress(currentProgress, totalTableCount);
				lastReportedProgress = percentage;
			}

			// Printed once all types are copied; nothing is committed here, so the caller's commit
			// can still fail after this message.
			ConsoleWriter.Success("Database successfully migrated.");
		}
	}
}
