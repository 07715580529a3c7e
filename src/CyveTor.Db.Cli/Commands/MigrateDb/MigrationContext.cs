/*
 * Pairs a source and a target connection provider once each is confirmed to implement the matching
 * migration interface, so later code can read from one and write to the other.
 */
using CyveTor.Db.DbConnectionProviders;

namespace CyveTor.Db.Cli.Commands.MigrateDb;

public class MigrationContext
{
	public IDbMigrationSourceProvider SourceProvider { get; }

	public IDbMigrationTargetProvider TargetProvider { get; }

	private MigrationContext(IDbMigrationSourceProvider sourceProvider, IDbMigrationTargetProvider targetProvider)
	{
		SourceProvider = sourceProvider;
		TargetProvider = targetProvider;
	}

	public static MigrationContext Create(IDbConnectionProvider sourceProvider, IDbConnectionProvider targetProvider)
	{
		// A provider without migration support is rejected here with NotImplementedException,
		// before MigrateCommand opens any connection.
		if (sourceProvider is not IDbMigrationSourceProvider sourceMigrationProvider)
		{
			throw new NotImplementedException("Source database does not support migration.");
		}
		if (targetProvider is not IDbMigrationTargetProvider targetMigrationProvider)
		{
			throw new NotImplementedException("Target database does not support migration.");
		}

		return new MigrationContext(sourceMigrationProvider, targetMigrationProvider);
	}
}
