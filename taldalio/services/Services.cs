/*
 * Reads and updates per-protocol service settings (enable flag, greeting, connection limit) in the
 * SQLite services table, keyed by ServiceType. Each read of Smtp, Pop or Imap runs a fresh query,
 * so callers see the current row. The setters discard the value; changes go through
 * UpdateServiceAsync.
 */
using System;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace taldalio.services;

public class Services : IServices
{
    private readonly ILogger<IServices> logger;
    private readonly SqliteConnection db;

    public Services(ILogger<IServices> logger, SqliteConnection conn)
    {
        this.logger = logger;
        this.db = conn;
    }
    /// <summary>
    /// A missing row or a database error yields a default Service: empty ServiceType, disabled,
    /// greeting "Welcome" and limit 0. Errors are logged, not thrown.
    /// </summary>
    private Service GetService(string serviceType)
    {
        Service svc = new Service();
        try
        {
            using (SqliteCommand cmd = this.db.CreateCommand())
            {
                cmd.CommandText = "SELECT ServiceType, Enable, Greeting, LimitConnections FROM services WHERE ServiceType=@serviceType";
                cmd.Parameters.AddWithValue("@serviceType", serviceType);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        svc.ServiceType = reader.GetString(0);
                        svc.Enable = reader.GetBoolean(1);
                        // A NULL greeting in the table falls back to "Welcome".
                        svc.Greeting = reader.IsDBNull(2) ? "Welcome" : reader.GetString(2);
                        svc.Limit = reader.GetInt32(3);
                    }
                }
            }
        }
        catch (Exception x)
        {
            logger.LogError(x, "Error loading {ServiceType} service configuration", serviceType);
        }
        return svc;
    }

    public Service Smtp
    {
        get => GetService("smtp");
        set { }
    }

    public Service Pop
    {
        get => GetService("pop3");
        set { }
    }

    public Service Imap
    {
        get => GetService("imap");
        set { }
    }

    /// <summary>
    /// Any protocol other than the three listed throws NotImplementedException.
    /// </summary>
    public Service GetServiceByProtocol(ServerProtocols protocol)
    {
        return protocol switch
        {
            ServerProtocols.Smtp => Smtp,
            ServerProtocols.Pop => Pop,
            ServerProtocols.Imap => Imap,
            _ => throw new NotImplementedException(),
        };
    }
    /// <summary>
    /// Matches the row by ServiceType, so a Service with an empty ServiceType, as returned for a
    /// missing row, updates nothing. Database errors are logged and not rethrown.
    /// </summary>
    public async Task UpdateServiceAsync(Service service)
    {
        try
        {
            using (SqliteCommand cmd = this.db.CreateCommand())
            {
                cmd.CommandText = "UPDATE services SET Enable=@enable, Greeting=@greeting, LimitConnections=@limit WHERE ServiceType=@serviceType";
                cmd.Parameters.AddWithValue("@enable", service.Enable);
                cmd.Parameters.AddWithValue("@greeting", service.Greeting);
                cmd.Parameters.AddWithValue("@limit", service.Limit);
                cmd.Parameters.AddWithValue("@serviceType", service.ServiceType);
                await cmd.ExecuteNonQueryAsync();
            }
        }
        catch (Exception x)
        {
            logger.LogError(x, "Error updating {ServiceType} service configuration", service.ServiceType);
        }
    }
}

/// <summary>
/// Plain settings holder; Limit holds the stored LimitConnections value.
/// </summary>
public class Service
{
    public string ServiceType { get; set; } = string.Empty;

    public bool Enable { get; set; }

    public string Greeting { get; set; } = "Welcome";

    public int Limit { get; set; }
}
