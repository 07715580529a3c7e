/*
 * Sorts a database's table names into the kinds a migration copies, by exact name or prefix,
 * ignoring case. It also checks a database as a migration source, which must be a core database
 * with a Document table, or as a target, which must hold no tables at all.
 */
using CyveTor.Db.CoreDb;

namespace CyveTor.Db.Database;

public enum TableType
{
    System,
    Sequence,
    Document,
    ChangeLogChange,
    ChangeLogContent,
    EntityLocalMap,
}

public record TableColumn(string Name, string Type);

/// <summary>The tables of a database, by what a migration copies; other tables (indexes) are not copied.</summary>
public class TableList
{
    /// <summary>
    /// Every name given, including those of no known type; AssertTargetDatabase counts these.
    /// </summary>
    private readonly string[] _tables;
    private readonly Dictionary<TableType, string[]> _tablesByType;

    public TableList(string[] tables)
    {
        _tables = tables;
        // Names of no known type are dropped; each group is sorted ordinally, ignoring case.
        _tablesByType = tables
            .Select(t => (Table: t, Type: GetTableType(t)))
            .Where(x => x.Type != null)
            .GroupBy(x => x.Type!.Value, x => x.Table)
            .ToDictionary(g => g.Key, g => g.Order(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// Counts only tables of a known type, so it can be below the number of names given.
    /// </summary>
    public int Count => _tablesByType.Values.Sum(t => t.Length);

    /// <summary>
    /// A type with no tables gives an empty array.
    /// </summary>
    public string[] GetOfType(TableType type) => _tablesByType.GetValueOrDefault(type) ?? [];

    public void AssertSourceDatabase(DatabaseRegistryEntry[] systemValues, bool useLockTable)
    {
        // Taken from the first registry entry named DatabaseType; without one the value is null
        // and the check fails.
        var databaseType = systemValues.FirstOrDefault(e => e.Name == "DatabaseType")?.Value;
        if (!databaseType.EqualsIgnoringCase("Core") || GetOfType(TableType.Document).Length == 0)
        {
            throw new InvalidOperationException($"Source database is not a core database (DatabaseType: '{databaseType}').");
        }
    }

    public void AssertTargetDatabase()
    {
        if (_tables.Length > 0)
        {
            throw new InvalidOperationException($"Target database is not empty: it holds {_tables.Length} tables.");
        }
    }

    private static TableType? GetTableType(string table)
    {
        bool Is(string name) => table.Equals(name, StringComparison.OrdinalIgnoreCase);
        bool Starts(string prefix) => table.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

        // For example cl_co_abc is ChangeLogContent, while an index table such as Cl_Ek_abc gets
        // null.
        return Is("Registry") ? TableType.System
            : Is("Sequence") ? TableType.Sequence
            : Is("Document") ? TableType.Document
            : Starts("Cl_Ch_") ? TableType.ChangeLogChange
            : Starts("Cl_Co_") ? TableType.ChangeLogContent
            : Starts("Cl_Em_") ? TableType.EntityLocalMap
            : null;
    }
}
