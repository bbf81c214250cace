/*
 * Holds settings kept as a single row of the SQLite table smartserver. The constructor loads that
 * row before returning, so the public properties hold stored values, or their defaults, from the
 * start. Callers then change the properties and call UpdateAsync, which writes all of them back to
 * the row with RecNo 1. Domains is kept in the table as one comma-joined string.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace taldalio.services;

public class SmartServer : ISmartServer
{
    private readonly ILogger<ISmartServer> logger;
    private readonly SqliteConnection conn;

    public bool Enable { get; set; } = false;
    public List<string> Domains { get; set; } = [];
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 25;
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    public SmartServer(ILogger<ISmartServer> logger, SqliteConnection conn)
    {
        this.logger = logger;
        this.conn = conn;
        // Blocks until loading ends. Database errors are caught and logged inside the load, so a
        // missing table or row leaves the defaults in place.
        LoadFromDatabaseAsync().Wait();
    }

    private async Task LoadFromDatabaseAsync()
    {
        logger.LogInformation("Loading Smart Server data from database.");
        try
        {
            using var command = conn.CreateCommand();
            command.CommandText = "SELECT * FROM smartserver";
            using var reader = await command.ExecuteReaderAsync();
            // Only the first row returned is read. With no row, every property keeps its default.
            if (await reader.ReadAsync())
            {
                // Columns are read by name. If one read throws, properties set before it keep
                // their loaded values and the rest keep their defaults.
                Enable = reader.GetBoolean(reader.GetOrdinal("Enable"));
                Host = reader.GetString(reader.GetOrdinal("Host"));
                Port = reader.GetInt32(reader.GetOrdinal("Port"));
                UserName = reader.GetString(reader.GetOrdinal("UserName"));
                Password = reader.GetString(reader.GetOrdinal("Password"));
                var v = reader.GetString(reader.GetOrdinal("Domains")).Trim();
                // For example, " a.com, ,b.com " becomes ["a.com", "b.com"], and an empty column
                // gives an empty list.
                Domains = v.Split(',')
                    .Select(d => d.Trim())
                    .Where(d => !string.IsNullOrEmpty(d))
                    .ToList();
            }
            else
            {
                logger.LogWarning("No Smart Server data found in database, using default values.");
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to load Smart Server data from database. Using default values.");
        }
    }

    public async Task UpdateAsync()
    {
        logger.LogInformation("Upserting Smart Server data in database.");
        try
        {
            using (var command = conn.CreateCommand())
            {
                // The key is fixed at 1, so repeated saves overwrite the same row.
                command.CommandText = @"
                        INSERT INTO smartserver (
                            RecNo, Enable, Domains, Host, Port, UserName, Password
                        ) VALUES (
                            1, @Enable, @Domains, @Host, @Port, @UserName, @Password
                        )
                        ON CONFLICT(RecNo) DO UPDATE SET
                            Enable = excluded.Enable,
                            Domains = excluded.Domains,
                            Host = excluded.Host,
                            Port = excluded.Port,
                            UserName = excluded.UserName,
                            Password = excluded.Password;
                    ";

                command.Parameters.AddWithValue("@RecNo", 1);
                command.Parameters.AddWithValue("@Enable", Enable);
                // Joined with commas to match the split done when loading.
                command.Parameters.AddWithValue("@Domains", string.Join(",", Domains));
                command.Parameters.AddWithValue("@Host", Host);
                command.Parameters.AddWithValue("@Port", Port);
                command.Parameters.AddWithValue("@UserName", UserName);
                command.Parameters.AddWithValue("@Password", Password);

                await command.ExecuteNonQueryAsync();
            }
            logger.LogInformation("Smart Server data upserted successfully.");
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to upsert Smart Server data in database.");
            // Unlike loading, a failed save is rethrown after logging, so the caller learns
            // nothing was stored.
            throw;
        }
    }
}
