/*
 * Reads and writes rows of the SQLite bindings table through the connection passed in at
 * construction. GetBindingsByProtocol maps a protocol to the service-type string stored in the
 * table and hands that string to LoadBindings. The add, update and delete methods each build a
 * parameterized command, and add and update share AddParameters for their column values. Every
 * method catches and logs its exceptions, so a caller gets no signal that a read or write failed.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace taldalio.services;

/// <summary>
/// The bindings table: the addresses and ports each service listens on. Like Services, nothing is
/// cached; failures are logged and not rethrown.
/// </summary>
public class Bindings : IBindings
{
    private readonly ILogger<IBindings> logger;
    private readonly SqliteConnection db;

    public Bindings(ILogger<IBindings> logger, SqliteConnection conn)
    {
        this.logger = logger;
        this.db = conn;
    }

    public List<Binding> GetBindingsByProtocol(ServerProtocols protocol)
    {
        // Only Smtp, Pop and Imap have a stored service-type string, and Pop is stored as "pop3".
        // Any other protocol value throws NotImplementedException instead of returning an empty
        // list.
        return protocol switch
        {
            ServerProtocols.Smtp => LoadBindings("smtp"),
            ServerProtocols.Pop => LoadBindings("pop3"),
            ServerProtocols.Imap => LoadBindings("imap"),
            _ => throw new NotImplementedException(),
        };
    }

    public List<Binding> LoadBindings(string serviceType)
    {
        List<Binding> list = new List<Binding>();
        // If an error occurs partway through the read, the rows read so far stay in the list and
        // are returned. If the query fails outright, the list returned is empty.
        try
        {
            using (SqliteCommand cmd = this.db.CreateCommand())
            {
                cmd.CommandText = "SELECT RecNo, ServiceType, IPAddress, Port, DualMode, Secure, Secondary FROM bindings WHERE ServiceType=@serviceType";
                cmd.Parameters.AddWithValue("@serviceType", serviceType);
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The reader's ordinals 0 to 6 follow the column order of the SELECT
                        // above, so a change to that column list must be matched here.
                        list.Add(new Binding
                        {
                            RecNo = reader.GetInt32(0),
                            ServiceType = reader.GetString(1),
                            IPAddress = reader.GetString(2),
                            Port = reader.GetInt32(3),
                            DualMode = reader.GetBoolean(4),
                            Secure = reader.GetBoolean(5),
                            Secondary = reader.GetBoolean(6)
                        });
                    }
                }
            }
        }
        catch (Exception x)
        {
            logger.LogError(x, "Error loading {ServiceType} bindings", serviceType);
        }
        return list;
    }

    public async Task AddBindingAsync(Binding binding)
    {
        try
        {
            using (SqliteCommand cmd = this.db.CreateCommand())
            {
                // RecNo is left out of the insert, so the database assigns it; the binding's own
                // RecNo is neither used nor updated.
                cmd.CommandText = "INSERT INTO bindings (ServiceType, IPAddress, Port, DualMode, Secure, Secondary) VALUES (@serviceType, @ipAddress, @port, @dualMode, @secure, @secondary)";
                AddParameters(cmd, binding);
                await cmd.ExecuteNonQueryAsync();
            }
        }
        catch (Exception x)
        {
            logger.LogError(x, "Error adding {ServiceType} binding", binding.ServiceType);
        }
    }

    public async Task UpdateBindingAsync(Binding binding)
    {
        try
        {
            using (SqliteCommand cmd = this.db.CreateCommand())
            {
                cmd.CommandText = "UPDATE bindings SET ServiceType=@serviceType, IPAddress=@ipAddress, Port=@port, DualMode=@dualMode, Secure=@secure, Secondary=@secondary WHERE RecNo=@recNo";
                AddParameters(cmd, binding);
                // @recNo is added separately because the INSERT has no such placeholder. An update
                // whose RecNo matches no row changes nothing and raises no error.
                cmd.Parameters.AddWithValue("@recNo", binding.RecNo);
                await cmd.ExecuteNonQueryAsync();
            }
        }
        catch (Exception x)
        {
            logger.LogError(x, "Error updating binding {RecNo}", binding.RecNo);
        }
    }

    public async Task DeleteBindingAsync(int recNo)
    {
        try
        {
            using (SqliteCommand cmd = this.db.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM bindings WHERE RecNo=@recNo";
                cmd.Parameters.AddWithValue("@recNo", recNo);
                await cmd.ExecuteNonQueryAsync();
            }
        }
        catch (Exception x)
        {
            logger.LogError(x, "Error deleting binding {RecNo}", recNo);
        }
    }

    /// <summary>
    /// The parameter names must match the placeholders in both the INSERT and the UPDATE text.
    /// </summary>
    private static void AddParameters(SqliteCommand cmd, Binding binding)
    {
        cmd.Parameters.AddWithValue("@serviceType", binding.ServiceType);
        cmd.Parameters.AddWithValue("@ipAddress", binding.IPAddress);
        cmd.Parameters.AddWithValue("@port", binding.Port);
        cmd.Parameters.AddWithValue("@dualMode", binding.DualMode);
        cmd.Parameters.AddWithValue("@secure", binding.Secure);
        cmd.Parameters.AddWithValue("@secondary", binding.Secondary);
    }
}
