using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using taldalio.data;
using taldalio.models;

namespace taldalio.Tests;

/// <summary>
/// Shared test helper: a fresh temp data folder, a configuration pointing at it, and the database
/// made there by DbManager the way Program.cs makes it. Dispose removes the folder.
/// </summary>
public sealed class TestDb : IDisposable
{
    static TestDb() => SQLitePCL.Batteries.Init();

    public string DataFolder { get; }
    public IConfiguration Config { get; }
    public SqliteConnection Conn { get; }

    /// <summary>Only makes the folder and configuration; call RunDbManagerAsync (or use CreateAsync).</summary>
    public TestDb(Dictionary<string, string?>? settings = null)
    {
        DataFolder = Path.Combine(Path.GetTempPath(), "taldalio-" + Guid.NewGuid().ToString("n")) + "/";
        Directory.CreateDirectory(DataFolder);
        var values = new Dictionary<string, string?>
        {
            ["Storage:Data"] = DataFolder,
            ["Storage:UseProtocolLogs"] = "false",
            ["Storage:ProtocolLogsPath"] = DataFolder + "proto/",
            ["ConnectionStrings:DbConn"] = $"Data Source={DataFolder}taldalio.dat",
        };
        foreach (var kv in settings ?? new()) values[kv.Key] = kv.Value;
        Config = new ConfigurationBuilder().AddInMemoryCollection(values).Build();
        Conn = new SqliteConnection(Config.GetConnectionString("DbConn"));
    }

    public static async Task<TestDb> CreateAsync(Dictionary<string, string?>? settings = null)
    {
        var db = new TestDb(settings);
        await db.RunDbManagerAsync();
        return db;
    }

    /// <summary>What Program.cs runs at start; then Conn is open.</summary>
    public async Task RunDbManagerAsync()
    {
        var dbManager = new DbManager(Log<DbManager>(), Config);
        await dbManager.CreateOrUpdateDatabaseAsync();
        await dbManager.InsertDefaultsAsync();
        await dbManager.VacuumDatabaseAsync();
        if (Conn.State != System.Data.ConnectionState.Open) Conn.Open();
    }

    public long Count(string sql)
    {
        using var cmd = new SqliteCommand(sql, Conn);
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>The account list and the mail handler on this database, wired as the program wires them.</summary>
    public (DbAccountList, MailHandler) Store()
    {
        var helpers = new Helpers(Log<IHelpers>(), Config, new Options(Log<Options>(), Conn), Conn);
        var accounts = new DbAccountList(Conn, helpers);
        return (accounts, new MailHandler(Config, helpers, Log<MailHandler>(), accounts, Conn));
    }

    /// <summary>A logger that fails the test on any error the code logs (the code catches and logs most faults).</summary>
    public static ILogger<T> Log<T>() => new FailOnErrorLogger<T>();

    public void Dispose()
    {
        Conn.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }

    private sealed class FailOnErrorLogger<T> : ILogger<T>
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (logLevel >= LogLevel.Error) throw new Xunit.Sdk.XunitException($"{typeof(T).Name} logged: {formatter(state, exception)} {exception}");
        }
    }
}
