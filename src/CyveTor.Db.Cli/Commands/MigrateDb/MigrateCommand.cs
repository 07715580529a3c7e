/*
 * Runs the migrate command. It checks the target options, builds a core-database connection
 * provider for the target, and creates an empty SQLite database first when the target is SQLite.
 * It then opens one migration transaction over the command's source connection and the new target.
 * Both databases' table lists are checked before every table is copied. The target is committed
 * only if the copy completes, and the transaction is disposed either way.
 */
using System.Data.Common;
using CyveTor.Db.Cli.CommandLineParsing;
using CyveTor.Db.CoreDb;
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders;
using CyveTor.Db.DbConnectionProviders.Sqlite;
using CyveTor.Db.DocumentDb;
using CyveTor.Db.SharedDb;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace CyveTor.Db.Cli.Commands.MigrateDb
{
	[Help(new[] { "-tdbpr <target database provider>", "-tcs <target connection string>", "-tdbpa <target database path> (sqlite only)" })]
	public class MigrateCommand : ICommand
	{
		public async Task ExecuteAsync(string[] arguments, CancellationToken cancellationToken)
		{
			var parameters = new MigrateCommandParameters(arguments);

			// A target path alone passes these checks; without a path, both a provider and a
			// connection string are required.
			if (parameters.TargetDbProvider == null && parameters.TargetDbPath == null)
			{
				throw new ArgumentException("Unspecified target database provider (-tdbpr)");
			}

			if (parameters.TargetDbProviderConnectionString == null && parameters.TargetDbPath == null)
			{
				throw new ArgumentException("Unspecified target connection string (-tcs)");
			}

			if (parameters.TargetDbPath == null && parameters.TargetDbProvider == null && parameters.TargetDbProviderConnectionString == null)
			{
				throw new ArgumentException("Unspecified target path (-tdpa)");
			}

			IDbConnectionProvider targetConnectionProvider = DbConnectionProvider.Get(DatabaseType.Core, null, parameters.TargetDbProvider, parameters.TargetDbPath, null, parameters.TargetDbProviderConnectionString);
			// A SQLite target gets an empty database created at the connection string's data
			// source, with its password, before any connection is opened to it.
			if (targetConnectionProvider is SqliteDbConnectionProvider)
			{
				var connectionStringBuilder = new SqliteConnectionStringBuilder(targetConnectionProvider.ConnectionString);
				await SqliteDatabase.CreateEmptyDatabaseAsync(connectionStringBuilder.DataSource, connectionStringBuilder.Password, cancellationToken);
			}

			await MigrateAsync(parameters.ConnectionProvider, targetConnectionProvider, cancellationToken).ConfigureAwait(false);
		}

		private async Task MigrateAsync(IDbConnectionProvider sourceConnectionProvider, IDbConnectionProvider targetConnectionProvider, CancellationToken cancellationToken)
		{
			MigrationContext context = MigrationContext.Create(sourceConnectionProvider, targetConnectionProvider);

			MigrationTransaction transaction = await MigrationTransaction.BeginTransactionAsync(context, cancellationToken).ConfigureAwait(false);
			try
			{
				string[] sourceTables = await transaction.SourceProvider.ReadTableListAsync(transaction.SourceTransaction, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
				var sourceTableList = new TableList(sourceTables);
				DatabaseRegistryEntry[] sourceSystemValues = await transaction.SourceTransaction.AsQueryable().GetDatabaseRegistryEntriesAsync(cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
				// When the source provider can't take a snapshot transaction, the source assertion
				// is told to account for a lock table.
				var useLockTable = !transaction.SourceProvider.SupportsTransactionSnapshot();
				sourceTableList.AssertSourceDatabase(sourceSystemValues, useLockTable);

				var targetTables = await transaction.TargetProvider.ReadTableListAsync(transaction.TargetTransaction, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
				var targetTableList = new TableList(targetTables);
				// Both assertions run before any table is created in the target, so a failed check
				// stops the migration before copying.
				targetTableList.AssertTargetDatabase();

				await transaction.CopyTablesAsync(sourceTableList).ConfigureAwait(false);

				// Only the target transaction is committed; the source transaction was used for
				// reading and is just disposed.
				transaction.Commit();
			}
			finally
			{
				// Dispose cancels the transaction's token and releases both transactions and
				// connections, whether or not Commit ran.
				transaction?.Dispose();
			}
		}
	}
}
