using CyveTor.Db;
using CyveTor.Db.Cli;
using CyveTor.Db.Cli.Commands;
using CyveTor.Db.Database;
using CyveTor.Db.DbConnectionProviders;
using ManicTimeStandIn;
using Newtonsoft.Json;
using Npgsql;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calrozo.Tests;

/// <summary>Runs calrozo as Program does and returns its exit code and what it wrote.</summary>
public static class Cli
{
    public static Task<(int ExitCode, string Output)> RunAsync(params string[] args) => RunAsync(CancellationToken.None, args);

    public static async Task<(int ExitCode, string Output)> RunAsync(CancellationToken cancellationToken, params string[] args)
    {
        // A fresh process: the output settings are static.
        JsonSettings.Default.Formatting = Formatting.None;
        var output = new StringWriter();
        var original = Console.Out;
        // Console.SetOut affects the whole process; the finally block restores the previous writer
        // even when StartAsync throws.
        Console.SetOut(output);
        try
        {
            return (await Program.StartAsync(args, cancellationToken), output.ToString());
        }
        finally
        {
            Console.SetOut(original);
        }
    }

    /// <summary>
    /// Trimming removes a trailing carriage return, so Windows line endings give the same lines;
    /// blank lines are dropped.
    /// </summary>
    public static string[] Lines(this string output) => output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}

/// <summary>The sample databases of the host stand-in, in a folder of their own (or in PostgreSQL).</summary>
public sealed class StandInDb : IAsyncDisposable
{
    public const string Applications = "a0000000000000000000000000000001";
    public const string ComputerUsage = "b0000000000000000000000000000002";
    public const string Tags = "c0000000000000000000000000000003";

    public static string PublicChangeLog(string timelineKey) => StandInWriter.CreateKey(timelineKey + "/public");

    /// <summary>
    /// Computed once, when the type is first used; FindRoot walks up from the test binaries until a
    /// folder contains "stubs".
    /// </summary>
    public static readonly string SamplePath = Path.Combine(FindRoot(), "stubs", "ManicTimeStandIn", "timelines.json");

    /// <summary>
    /// Every instance gets its own temporary folder, even in PostgreSQL mode, and DisposeAsync
    /// deletes it.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("calrozo-").FullName;

    public string CoreFile => Path.Combine(Folder, "ManicTimeCore.db");

    /// <summary>The connection options of this database: -dbpa, or the PostgreSQL connection strings.</summary>
    public string[] Options { get; private set; } = [];

    private readonly List<string> _postgreSqlDatabases = [];

    public static async Task<StandInDb> CreateAsync(string? inputJson = null, bool postgreSql = false)
    {
        var db = new StandInDb();
        // In PostgreSQL mode two separate databases are created, one passed with -cs and one with
        // -csr. Options must be set here because the parameters built below are parsed from them.
        db.Options = postgreSql
            ? ["-dbpr", "postgresql", "-cs", await db.CreatePostgreSqlDatabaseAsync(), "-csr", await db.CreatePostgreSqlDatabaseAsync()]
            : ["-dbpa", db.Folder];
        // Passing inputJson replaces the sample file as the data to write.
        var input = JsonConvert.DeserializeObject<StandInInput>(inputJson ?? await File.ReadAllTextAsync(SamplePath), ValueSerializerSettings.Json)!;
        var parameters = new BaseCommandParameters(db.Options);
        await StandInWriter.WriteAsync(input, parameters.ConnectionProvider, parameters.ReportsConnectionProvider, CancellationToken.None);
        return db;
    }

    /// <summary>
    /// The command name stays first and the connection options follow it, e.g. With("query", "-c",
    /// "x") gives ["query", "-dbpa", Folder, "-c", "x"].
    /// </summary>
    public string[] With(params string[] args) => [.. args.Take(1), .. Options, .. args.Skip(1)];

    public async Task<int> ExecuteAsync(string sql)
    {
        await using var connection = await new BaseCommandParameters(Options).ConnectionProvider.OpenAsync(CancellationToken.None);
        return await connection.AsQueryable().ExecuteNonQueryAsync(sql, CancellationToken.None);
    }

    /// <summary>A new empty PostgreSQL database on the server .ci/run starts (CALROZO_TEST_PG).</summary>
    public async Task<string> CreatePostgreSqlDatabaseAsync()
    {
        var server = Environment.GetEnvironmentVariable("CALROZO_TEST_PG")
                     ?? throw new InvalidOperationException("CALROZO_TEST_PG is not set: run the tests with bash .ci/run.");
        // The "N" format gives 32 hex digits without dashes, so the name can go into the SQL
        // unquoted.
        var name = "calrozo_test_" + Guid.NewGuid().ToString("N");
        await using (var connection = new NpgsqlConnection(server))
        {
            await connection.OpenAsync();
            await connection.AsQueryable().ExecuteNonQueryAsync($"create database {name}", CancellationToken.None);
        }

        // Recorded so that DisposeAsync can drop it.
        _postgreSqlDatabases.Add(name);
        return new NpgsqlConnectionStringBuilder(server) { Database = name }.ConnectionString;
    }

    public async ValueTask DisposeAsync()
    {
        // Clearing the pools closes idle connections that would otherwise keep the databases in
        // use; "with (force)" ends any sessions still open.
        NpgsqlConnection.ClearAllPools();
        foreach (var name in _postgreSqlDatabases)
        {
            await using var connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("CALROZO_TEST_PG"));
            await connection.OpenAsync();
            await connection.AsQueryable().ExecuteNonQueryAsync($"drop database {name} with (force)", CancellationToken.None);
        }

        Directory.Delete(Folder, true);
    }

    private static string FindRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // If no ancestor folder contains "stubs", the walk reaches null and the next FullName
        // access throws.
        while (!Directory.Exists(Path.Combine(directory!.FullName, "stubs")))
        {
            directory = directory.Parent;
        }

        return directory.FullName;
    }
}
