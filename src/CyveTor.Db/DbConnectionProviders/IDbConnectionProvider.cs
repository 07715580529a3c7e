/*
 * Layers the provider contracts. A plain provider opens connections, and a migration provider also
 * lists tables and columns inside a transaction. A source adds reading table values and a
 * snapshot-support flag. A target adds row inserts and a CREATE TABLE script for each table kind
 * migration copies. MigrationDbConnectionProvider implements reading, inserting and scripts once
 * in shared SQL, leaving connection, listing and snapshot support to each database; a subclass can
 * rename created tables to the name the database will list.
 */
using System.Data.Common;
using CyveTor.Db.Database;

namespace CyveTor.Db.DbConnectionProviders;

/// <summary>Builds a connection string; nothing is opened or created before <see cref="OpenAsync"/>.</summary>
public interface IDbConnectionProvider
{
    string ConnectionString { get; }

    Task<DbConnection> OpenAsync(CancellationToken cancellationToken);
}

public interface IDbMigrationProvider : IDbConnectionProvider
{
    /// <summary>
    /// Table names as the transaction's connection lists them.
    /// </summary>
    IAsyncEnumerable<string> ReadTableListAsync(DbTransaction transaction, CancellationToken cancellationToken);

    IAsyncEnumerable<TableColumn> ReadTableColumnsAsync(DbTransaction transaction, string tableName, CancellationToken cancellationToken);
}

public interface IDbMigrationSourceProvider : IDbMigrationProvider
{
    bool SupportsTransactionSnapshot();

    IAsyncEnumerable<object[]> ReadTableValuesAsync(DbTransaction transaction, string tableName, TableColumn[] columns, CancellationToken cancellationToken);
}

public interface IDbMigrationTargetProvider : IDbMigrationProvider
{
    Task InsertRowsAsync(DbTransaction transaction, string tableName, TableColumn[] columns, object[][] rows, CancellationToken cancellationToken);

    /// <summary>
    /// Each script method returns CREATE TABLE text and, through createdTableName, the name under
    /// which the new table will be listed.
    /// </summary>
    string CreateRegistryTableScript(string tableName, out string createdTableName);

    string CreateSequenceTableScript(string tableName, out string createdTableName);

    string CreateDocumentTableScript(string tableName, out string createdTableName);

    string CreateChangeLogChangeTableScript(string tableName, out string createdTableName);

    string CreateChangeLogContentTableScript(string tableName, out string createdTableName);

    string CreateEntitySourceMapTableScript(string tableName, out string createdTableName);
}

/// <summary>A provider whose database can be the source and the target of a migration.</summary>
public abstract class MigrationDbConnectionProvider : IDbMigrationSourceProvider, IDbMigrationTargetProvider
{
    public abstract string ConnectionString { get; }

    public abstract Task<DbConnection> OpenAsync(CancellationToken cancellationToken);

    public abstract bool SupportsTransactionSnapshot();

    public abstract IAsyncEnumerable<string> ReadTableListAsync(DbTransaction transaction, CancellationToken cancellationToken);

    public abstract IAsyncEnumerable<TableColumn> ReadTableColumnsAsync(DbTransaction transaction, string tableName, CancellationToken cancellationToken);

    /// <summary>The name under which the database lists a table created as <paramref name="tableName"/>.</summary>
    protected virtual string GetCreatedTableName(string tableName) => tableName;

    /// <summary>
    /// Selects the given columns in the given order, so each array lines up with columns by index;
    /// the table name is used as given, while column names go through EscapeName.
    /// </summary>
    public IAsyncEnumerable<object[]> ReadTableValuesAsync(DbTransaction transaction, string tableName, TableColumn[] columns, CancellationToken cancellationToken)
    {
        var queryable = transaction.AsQueryable();
        return queryable.QueryAsync(
            $"select {string.Join(", ", columns.Select(c => queryable.EscapeName(c.Name)))} from {tableName}",
            r =>
            {
                // A fresh array per row, so arrays already returned keep their values as the
                // reader moves on.
                var values = new object[r.FieldCount];
                r.GetValues(values);
                return values;
            },
            cancellationToken);
    }

    public async Task InsertRowsAsync(DbTransaction transaction, string tableName, TableColumn[] columns, object[][] rows, CancellationToken cancellationToken)
    {
        var queryable = transaction.AsQueryable();
        var sql = $"insert into {tableName} ({string.Join(", ", columns.Select(c => queryable.EscapeName(c.Name)))}) " +
                  $"values ({string.Join(", ", columns.Select((_, i) => "@p" + i))})";
        foreach (var row in rows)
        {
            // Parameters are named by the value's position within the row.
            await queryable.ExecuteNonQueryAsync(sql, row.Select((v, i) => DbQueryParameter.Create("p" + i, v)).ToArray(), cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Registry Value may be NULL; the Sequence Value below is a non-null bigint.
    /// </summary>
    public string CreateRegistryTableScript(string tableName, out string createdTableName)
        => CreateTableScript(tableName, "Name text not null primary key, Value text null", out createdTableName);

    public string CreateSequenceTableScript(string tableName, out string createdTableName)
        => CreateTableScript(tableName, "Name text not null primary key, Value bigint not null", out createdTableName);

    /// <summary>
    /// The primary key spans DocumentType and Id, so one Id can recur across document types.
    /// </summary>
    public string CreateDocumentTableScript(string tableName, out string createdTableName)
        => CreateTableScript(tableName, "DocumentType text not null, Id text not null, \"key\" text null, Content text not null, primary key (DocumentType, Id)",
            out createdTableName);

    /// <summary>
    /// Change and content tables both key on ContentId, one row each per content row.
    /// </summary>
    public string CreateChangeLogChangeTableScript(string tableName, out string createdTableName)
        => CreateTableScript(tableName, "ContentId integer not null primary key, LastSequence integer not null", out createdTableName);

    public string CreateChangeLogContentTableScript(string tableName, out string createdTableName)
        => CreateTableScript(tableName, "ContentId integer not null primary key, Content text not null", out createdTableName);

    public string CreateEntitySourceMapTableScript(string tableName, out string createdTableName)
        => CreateTableScript(tableName, "LocalEntityId integer not null primary key, SourceEntityId integer not null", out createdTableName);

    /// <summary>
    /// Only the reported name goes through GetCreatedTableName; the script uses tableName
    /// unchanged.
    /// </summary>
    private string CreateTableScript(string tableName, string columns, out string createdTableName)
    {
        createdTableName = GetCreatedTableName(tableName);
        return $"create table {tableName} ({columns})";
    }
}
