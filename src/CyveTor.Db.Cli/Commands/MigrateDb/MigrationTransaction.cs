/*
 * Opens the source and target connections, each with its own transaction, and holds them together
 * with a cancellation source linked to the caller's token. The source transaction uses snapshot
 * isolation when its provider supports it and read committed otherwise; the target uses the
 * default level. If either open fails, everything opened so far is disposed and the error is
 * rethrown with a clearer message. Commit and Rollback act only on the target, and Dispose cancels
 * the token before releasing transactions and connections.
 */
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders;
using System.Data;
using System.Data.Common;
using Npgsql;

namespace CyveTor.Db.Cli.Commands.MigrateDb;

public class MigrationTransaction : IDisposable
{
	private MigrationContext Context { get; }

	internal CancellationToken CancellationToken => _cts.Token;

	public DbTransaction SourceTransaction { get; }

	public DbTransaction TargetTransaction { get; }

	public IDbMigrationSourceProvider SourceProvider => Context.SourceProvider;

	public IDbMigrationTargetProvider TargetProvider => Context.TargetProvider;

	private readonly CancellationTokenSource _cts;

	private readonly IDisposable? _disposeConnections;

	protected MigrationTransaction(DbTransaction sourceTransaction, DbTransaction targetTransaction, IDisposable? disposeConnections, MigrationContext context, CancellationToken cancellationToken)
	{
		_disposeConnections = disposeConnections;

		// The linked source is cancelled either by the caller's token or by Dispose, and its token
		// is what the table copy runs under.
		_cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

		Context = context;

		SourceTransaction = sourceTransaction;
		TargetTransaction = targetTransaction;
	}

	public static async Task<MigrationTransaction> BeginTransactionAsync(MigrationContext context, CancellationToken cancellationToken)
	{
		DbConnection? sourceConnection = null;
		DbTransaction? sourceTransaction = null;

		DbTransaction? targetTransaction = null;
		DbConnection? targetConnection = null;

		// The lambda captures the locals, so it disposes only what has been assigned when it runs,
		// each transaction before its connection.
		var migrationTransactionDisposer = new Disposable(() =>
		{
			sourceTransaction?.Dispose();
			sourceConnection?.Dispose();

			targetTransaction?.Dispose();
			targetConnection?.Dispose();
		});

		try
		{
			sourceConnection = await context.SourceProvider.OpenAsync(cancellationToken).ConfigureAwait(false);
			sourceTransaction = sourceConnection.BeginTransaction(context.SourceProvider.SupportsTransactionSnapshot() ? IsolationLevel.Snapshot : IsolationLevel.ReadCommitted);
		}
		catch (Exception ex)
		{
			migrationTransactionDisposer.Dispose();

			throw new Exception($"Could not connect to source database: '{ex.Message}'", ex);
		}

		try
		{
			targetConnection = await context.TargetProvider.OpenAsync(cancellationToken).ConfigureAwait(false);
			targetTransaction = targetConnection.BeginTransaction();
		}
		catch (PostgresException ex) when (ex.SqlState == "3D000")
		{
			migrationTransactionDisposer.Dispose();

			throw new Exception("Target database does not exist. Create database and try again.", ex);
		}
		catch (Exception ex)
		{
			migrationTransactionDisposer.Dispose();

			throw new Exception($"Could not connect to target database: '{ex.Message}'", ex);
		}

		return new MigrationTransaction(sourceTransaction, targetTransaction, migrationTransactionDisposer, context, cancellationToken);
	}

	public void Commit()
	{
		TargetTransaction.Commit();
	}

	public void Rollback()
	{
		TargetTransaction.Rollback();
	}

	public void Dispose()
	{
		// Cancelling first signals any work still using CancellationToken before its transactions
		// and connections are disposed.
		_cts.Cancel();
		_disposeConnections?.Dispose();
		_cts.Dispose();
	}
}
