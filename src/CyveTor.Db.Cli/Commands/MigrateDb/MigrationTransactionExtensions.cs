/*
 * Lets a migration transaction copy a table list by passing its transactions, providers and linked
 * cancellation token to DatabaseMigratorHelper.CopyTablesAsync.
 */
using CyveTor.Db.Database;

namespace CyveTor.Db.Cli.Commands.MigrateDb;

public static class MigrationTransactionExtensions
{
	public static Task CopyTablesAsync(this MigrationTransaction transaction, TableList tableList)
	{
		return DatabaseMigratorHelper.CopyTablesAsync(tableList, transaction.SourceTransaction, transaction.TargetTransaction, transaction.SourceProvider, transaction.TargetProvider, transaction.CancellationToken);
	}
}
