/*
 * Keeps per-protocol connection counters for POP, SMTP and IMAP in memory and mirrors them in the
 * ConnectionStats table of a SQLite database. The constructor creates one ConnStatsItem per
 * protocol, then loads the stored counts, reset times and each protocol's enabled flag. The
 * increment methods raise the in-memory item and upsert its row. The reset methods zero rows in
 * the database and then reload, so memory follows the table.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace taldalio.services;


public class ConnectionStats : IConnectionStats
{
    private readonly SqliteConnection conn;
    private readonly ILogger<IConnectionStats> log;
    private readonly IServices services;

    /// <summary>
    /// Keyed by protocol; LoadAsync indexes it with every value of ServerProtocols, so each value
    /// needs an entry here.
    /// </summary>
    public Dictionary<ServerProtocols, ConnStatsItem> ConnStats { get; set; }

    public ConnectionStats(ILogger<IConnectionStats> logger, SqliteConnection conn, IServices services)
    {
        ConnStats = new Dictionary<ServerProtocols, ConnStatsItem>
        {
            { ServerProtocols.Pop, new ConnStatsItem { Protocol = ServerProtocols.Pop } },
            { ServerProtocols.Smtp, new ConnStatsItem { Protocol = ServerProtocols.Smtp } },
            { ServerProtocols.Imap, new ConnStatsItem { Protocol = ServerProtocols.Imap } }
        };

        this.conn = conn ?? throw new ArgumentNullException(nameof(conn));
        this.log = logger ?? throw new ArgumentNullException(nameof(logger));
        this.services = services;
        LoadAsync().GetAwaiter().GetResult();
    }

    public async Task LoadAsync()
    {
        log.LogDebug("Loading connection stats from database");

        using var cmd = conn.CreateCommand();
        foreach (ServerProtocols proto in Enum.GetValues(typeof(ServerProtocols)))
        {
            cmd.CommandText = "SELECT Total, Successful, LastReset FROM ConnectionStats WHERE Protocol = @protocol";
            // One command is reused for every protocol, so the previous @protocol parameter is
            // cleared before the next one is added.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("@protocol", proto.ToString());

            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                ConnStats[proto].TotalConnections = reader.GetInt32(0);
                ConnStats[proto].SuccessfulConnections = reader.GetInt32(1);
                ConnStats[proto].LastReset = reader.GetDateTime(2);
            }
            else
            {
                // A protocol with no stored row starts at zero with LastReset set to the current
                // local time; nothing is written to the database here.
                ConnStats[proto].TotalConnections = 0;
                ConnStats[proto].SuccessfulConnections = 0;
                ConnStats[proto].LastReset = DateTime.Now;
            }
        }

        // Enabled comes from the services registry rather than the stats table, so it is refreshed
        // on every load, including after a reset.
        ConnStats[ServerProtocols.Pop].Enabled = services.GetServiceByProtocol(ServerProtocols.Pop).Enable;
        ConnStats[ServerProtocols.Smtp].Enabled = services.GetServiceByProtocol(ServerProtocols.Smtp).Enable;
        ConnStats[ServerProtocols.Imap].Enabled = services.GetServiceByProtocol(ServerProtocols.Imap).Enable;
    }

    public async Task IncrementTotal(ServerProtocols protocol)
    {
        log.LogDebug("Incrementing total connections for {protocol}", protocol);
        if (ConnStats.TryGetValue(protocol, out ConnStatsItem? item))
        {
            // The in-memory count is raised first, and its new value is used only when the row
            // does not exist yet: a total of 4 becomes 5, and a fresh row is inserted with Total
            // 5.
            item.TotalConnections++;

            using var cmd = conn.CreateCommand();
            // When the protocol already has a row, the conflict clause adds one to the stored
            // Total and leaves the other columns untouched, so the stored count advances by one
            // whatever the in-memory value is.
            cmd.CommandText = "INSERT INTO ConnectionStats (Protocol, Total, Successful, LastReset) VALUES (@protocol, @total, @successful, @LastReset) " +
                              "ON CONFLICT(Protocol) DO UPDATE SET Total = Total + 1";

            cmd.Parameters.AddWithValue("@protocol", protocol.ToString());
            cmd.Parameters.AddWithValue("@total", item.TotalConnections);
            cmd.Parameters.AddWithValue("@successful", item.SuccessfulConnections);
            cmd.Parameters.AddWithValue("@LastReset", item.LastReset);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    public async Task IncrementSuccessful(ServerProtocols protocol)
    {
        log.LogDebug("Incrementing successful connections for {protocol}", protocol);
        if (ConnStats.TryGetValue(protocol, out ConnStatsItem? item))
        {
            item.SuccessfulConnections++;

            using var cmd = conn.CreateCommand();
            // Same upsert as IncrementTotal but without LastReset, and an existing row only has
            // Successful raised by one.
            cmd.CommandText = "INSERT INTO ConnectionStats (Protocol, Total, Successful) VALUES (@protocol, @total, @successful) " +
                              "ON CONFLICT(Protocol) DO UPDATE SET Successful = Successful + 1";

            cmd.Parameters.AddWithValue("@protocol", protocol.ToString());
            cmd.Parameters.AddWithValue("@total", item.TotalConnections);
            cmd.Parameters.AddWithValue("@successful", item.SuccessfulConnections);
            await cmd.ExecuteNonQueryAsync();
        }
    }

    public async Task ResetAsync()
    {
        log.LogDebug("Resetting connection stats");

        using (var cmd = conn.CreateCommand())
        {
            // Zeroes every stored row and stamps it with SQLite's local current time; the reload
            // then copies these values into ConnStats, which the UPDATE alone does not change.
            cmd.CommandText = "UPDATE connectionstats SET Total=0, Successful=0, LastReset=DATETIME('now', 'localtime')";
            await cmd.ExecuteNonQueryAsync();
        }

        await LoadAsync();
    }
    public async Task ResetAsync(ServerProtocols protocol)
    {
        log.LogDebug("Resetting connection stats");

        using (var cmd = conn.CreateCommand())
        {
            // Limited to one protocol's row, matched by its enum name; the full reload afterwards
            // also refreshes the other protocols from the table.
            cmd.CommandText = "UPDATE connectionstats SET Total=0, Successful=0, LastReset=DATETIME('now', 'localtime') WHERE Protocol=@protocol";
            cmd.Parameters.AddWithValue("@protocol", protocol.ToString());
            await cmd.ExecuteNonQueryAsync();
        }

        await LoadAsync();
    }
}


/// <summary>
/// One protocol's counters as held by ConnectionStats; LastReset defaults to construction time
/// until a load replaces it.
/// </summary>
public class ConnStatsItem
{
    public ServerProtocols Protocol { get; set; }
    public DateTime LastReset { get; set; } = DateTime.Now;

    public int TotalConnections { get; set; }

    public int SuccessfulConnections { get; set; }

    public bool Enabled { get; set; }
}
