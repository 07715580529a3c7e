using System.Data.Common;
using CyveTor.Db.Database;
using CyveTor.Db.SharedDb;
using Microsoft.Data.Sqlite;

namespace CyveTor.Db.DbConnectionProviders.Sqlite;

/// <summary>
/// A SQLite database (SQLite3 Multiple Ciphers, so a password encrypts it): the connection string given, else the file
/// of the path (a folder holds one file per database type), else that file in the default data folder.
/// </summary>
public class SqliteDbConnectionProvider : MigrationDbConnectionProvider
{
    public override string ConnectionString { get; }

    /// <summary>
    /// Despite the parameter name, a value that is not an existing directory is used as the file
    /// path.
    /// </summary>
    public SqliteDbConnectionProvider(DatabaseType type, string folder)
        : this(type, folder, null, null)
    {
    }

    /// <summary>
    /// A given connection string is used unchanged, and path and password are then ignored.
    /// Otherwise a null path means the default folder, an existing directory means the file for the
    /// type inside it, and anything else is taken as the database file itself.
    /// </summary>
    public SqliteDbConnectionProvider(DatabaseType type, string? path, string? password, string? connectionString)
    {
        if (connectionString != null)
        {
            ConnectionString = connectionString;
            return;
        }

        var dataSource = path == null ? Path.Combine(SqliteDbPath.DefaultFolder, SqliteDbPath.GetFileName(type))
            : Directory.Exists(path) ? Path.Combine(path, SqliteDbPath.GetFileName(type))
            : path;
        // The full path is fixed here, so a relative path resolves against the current directory
        // at construction, not at open.
        ConnectionString = SqliteDatabase.CreateConnectionString(Path.GetFullPath(dataSource), password, SqliteOpenMode.ReadWrite);
    }

    public override async Task<DbConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var builder = new SqliteConnectionStringBuilder(ConnectionString);
        // ReadWrite never creates the file, so a missing file is reported here with its path. A
        // given connection string without a Mode opens as ReadWriteCreate and skips this check.
        if (builder.Mode == SqliteOpenMode.ReadWrite && !File.Exists(builder.DataSource))
        {
            throw new FileNotFoundException($"Database file '{builder.DataSource}' not found.", builder.DataSource);
        }

        var connection = new SqliteConnection(ConnectionString);
        try
        {
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A failed open still releases the connection before the exception propagates.
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return connection;
    }

    public override bool SupportsTransactionSnapshot() => false;

    /// <summary>
    /// Internal tables named sqlite_ are left out; names come back sorted.
    /// </summary>
    public override IAsyncEnumerable<string> ReadTableListAsync(DbTransaction transaction, CancellationToken cancellationToken)
        => transaction.AsQueryable().QueryAsync(
            "select name from sqlite_master where type = 'table' and name not like 'sqlite_%' order by name", r => r.GetString(0), cancellationToken);

    public override IAsyncEnumerable<TableColumn> ReadTableColumnsAsync(DbTransaction transaction, string tableName, CancellationToken cancellationToken)
        => transaction.AsQueryable().QueryAsync(
            "select name, type from pragma_table_info(@tableName) order by cid",
            r => new TableColumn(r.GetString(0), r.GetString(1)), cancellationToken, DbQueryParameter.Create("tableName", tableName));
}

public static class SqliteDbPath
{
    public static string DefaultFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyveTor");

    /// <summary>
    /// Every other type, the core one included, maps to the core file.
    /// </summary>
    public static string GetFileName(DatabaseType type) => type switch
    {
        DatabaseType.Reports => "ManicTimeReports.db",
        DatabaseType.Server => "ManicTimeServerCore.db",
        DatabaseType.ServerReports => "ManicTimeServerReports.db",
        _ => "ManicTimeCore.db",
    };
}

public static class SqliteDatabase
{
    public static string CreateConnectionString(string path, string? password, SqliteOpenMode mode)
    {
        // With pooling off, disposing a connection closes the file instead of keeping it open in a
        // pool.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Pooling = false };
        // An empty password counts as none, so the file is opened unencrypted.
        if (!string.IsNullOrEmpty(password))
        {
            builder.Password = password;
        }

        return builder.ToString();
    }

    /// <summary>Makes an empty database file with no tables, encrypted when a password is given.</summary>
    public static async Task CreateEmptyDatabaseAsync(string path, string? password, CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection(CreateConnectionString(path, password, SqliteOpenMode.ReadWriteCreate));
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // This write makes SQLite write the header page, encrypted under the password; opening
        // alone writes no page.
        await connection.AsQueryable().ExecuteNonQueryAsync("pragma user_version = 0", cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Re-keys the database; no new password decrypts it. The cipher must be empty: SQLite3 Multiple Ciphers' default cipher,
    /// the one a Password in the connection string opens.
    /// </summary>
    public static async Task SetPasswordAsync(string path, string cipher, string? oldPassword, string? newPassword, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrEmpty(cipher))
        {
            throw new NotSupportedException($"Cipher '{cipher}' is not supported.");
        }

        await using var connection = new SqliteConnection(CreateConnectionString(path, oldPassword, SqliteOpenMode.ReadWrite));
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The password is inlined as a SQL literal with quotes doubled: it's becomes 'it''s'. A
        // null new password becomes the empty key.
        await connection.AsQueryable().ExecuteScalarAsync($"pragma rekey = '{(newPassword ?? "").Replace("'", "''")}'", cancellationToken).ConfigureAwait(false);
    }
}
