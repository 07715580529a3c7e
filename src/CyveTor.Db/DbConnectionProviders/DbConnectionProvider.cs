/*
 * Builds database connection providers from command-line options and implements the PostgreSQL and
 * SQL Server ones. Get maps the -db name to a DatabaseType and the provider name to a provider
 * class. PostgreSQL inherits the shared migration code and adds schema queries over
 * information_schema, while SQL Server only opens connections. Both go through GetConnectionString
 * when opening, so an empty connection string fails at open time, not at construction.
 */
using System.Data.Common;
using System.Runtime.CompilerServices;
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders.Sqlite;
using CyveTor.Db.SharedDb;
using Microsoft.Data.SqlClient;
using Npgsql;

namespace CyveTor.Db.DbConnectionProviders;

public static class DbConnectionProvider
{
    /// <summary>
    /// The provider of the options: <paramref name="db"/> (-db), when given, replaces <paramref name="type"/>;
    /// <paramref name="dbProvider"/> (-dbpr) is sqlite, mssql or postgresql, sqlite when not given.
    /// </summary>
    public static IDbConnectionProvider Get(DatabaseType type, string? db, string? dbProvider, string? dbPath, string? dbPassword, string? connectionString)
    {
        if (db != null)
        {
            // Names are matched lower-cased, so CLIENT works; unknown names throw
            // ArgumentException listing the accepted ones.
            type = db.ToLowerInvariant() switch
            {
                "client" => DatabaseType.Client,
                "client-reports" => DatabaseType.ClientReports,
                "server" => DatabaseType.Server,
                "server-reports" => DatabaseType.ServerReports,
                _ => throw new ArgumentException($"Unknown database '{db}' (client | client-reports | server | server-reports)."),
            };
        }

        // Only the SQLite provider gets the type, path and password; the others use the connection
        // string alone.
        return (dbProvider ?? "sqlite").ToLowerInvariant() switch
        {
            "sqlite" => new SqliteDbConnectionProvider(type, dbPath, dbPassword, connectionString),
            "postgresql" => new PostgreSqlDbConnectionProvider(connectionString),
            "mssql" => new SqlServerDbConnectionProvider(connectionString),
            _ => throw new ArgumentException($"Unknown database provider '{dbProvider}' (sqlite | mssql | postgresql)."),
        };
    }

    /// <summary>
    /// Null or empty throws InvalidOperationException naming the -cs and -csr options.
    /// </summary>
    internal static string GetConnectionString(string? connectionString)
        => string.IsNullOrEmpty(connectionString)
            ? throw new InvalidOperationException("Missing connection string (-cs, or -csr for the reports database).")
            : connectionString;
}

public class PostgreSqlDbConnectionProvider(string? connectionString) : MigrationDbConnectionProvider
{
    /// <summary>
    /// Null is stored as empty, so it fails in OpenAsync rather than here.
    /// </summary>
    public override string ConnectionString { get; } = connectionString ?? "";

    public override async Task<DbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // The connection is returned open and not disposed here; the caller owns it.
        var connection = new NpgsqlConnection(DbConnectionProvider.GetConnectionString(ConnectionString));
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    public override bool SupportsTransactionSnapshot() => true;

    /// <summary>
    /// Base tables of the current schema only, sorted by name; views are left out.
    /// </summary>
    public override IAsyncEnumerable<string> ReadTableListAsync(DbTransaction transaction, CancellationToken cancellationToken)
        => transaction.AsQueryable().QueryAsync(
            "select table_name from information_schema.tables where table_schema = current_schema() and table_type = 'BASE TABLE' order by table_name",
            r => r.GetString(0), cancellationToken);

    /// <summary>
    /// The name is lower-cased before matching, in line with GetCreatedTableName; columns come back
    /// in their defined order.
    /// </summary>
    public override IAsyncEnumerable<TableColumn> ReadTableColumnsAsync(DbTransaction transaction, string tableName, CancellationToken cancellationToken)
        => transaction.AsQueryable().QueryAsync(
            "select column_name, data_type from information_schema.columns where table_schema = current_schema() and table_name = @tableName order by ordinal_position",
            r => new TableColumn(r.GetString(0), r.GetString(1)), cancellationToken, DbQueryParameter.Create("tableName", tableName.ToLowerInvariant()));

    // Unquoted names are folded to lower case.
    protected override string GetCreatedTableName(string tableName) => tableName.ToLowerInvariant();
}

/// <summary>SQL Server: connects only; it is no migration source or target.</summary>
public class SqlServerDbConnectionProvider(string? connectionString) : IDbConnectionProvider
{
    public string ConnectionString { get; } = connectionString ?? "";

    public async Task<DbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        // The connection is returned open and not disposed here; the caller owns it.
        var connection = new SqlConnection(DbConnectionProvider.GetConnectionString(ConnectionString));
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }
}
