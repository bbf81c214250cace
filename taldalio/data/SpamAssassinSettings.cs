/*
 * Loads the spam checker settings once, while the object is being constructed, and writes them
 * back on demand. The constructor blocks on the private load. That load copies the first row of
 * the table into the properties, or leaves the initialiser defaults in place. UpdateAsync sends
 * the current property values as parameters to an upsert keyed on RecNo. Both methods use the one
 * injected connection, so it must already be usable when the constructor runs. Load failures are
 * only logged, while save failures are logged and rethrown to the caller.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace taldalio.data
{
    /// <summary>
    /// Settings for the local spam checker, stored as the single row with RecNo 1 in the
    /// spamassassin table. The initialisers are the defaults used when that row is missing or
    /// unreadable.
    /// </summary>
    public class SpamAssassinSettings : ISpamAssassinSettings
    {
        private readonly ILogger<SpamAssassinSettings> logger;
        /// <summary>
        /// The connection belongs to the caller and is not disposed here; each method creates and
        /// disposes only its own command.
        /// </summary>
        private readonly SqliteConnection conn;

        public bool Enable { get; set; } = false;
        public SpamAction SpamAction { get; set; } = SpamAction.Reject;

        public string Server { get; set; } = "localhost";
        public int Port { get; set; } = 783;
        /// <summary>
        /// MaxSize is stored and loaded exactly as given; nothing in this class checks its range.
        /// </summary>
        public int MaxSize { get; set; } = 200;

        public SpamAssassinSettings(ILogger<SpamAssassinSettings> logger, SqliteConnection conn)
        {
            this.logger = logger;
            this.conn = conn;
            // Blocks until loading completes; load errors are logged and the defaults are kept.
            LoadFromDatabaseAsync().Wait();
        }

        private async Task LoadFromDatabaseAsync()
        {
            logger.LogInformation("Loading SpamAssassin settings from database.");
            try
            {
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM spamassassin";
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        // There is no WHERE or ORDER BY, so only the first row returned is used
                        // and any others are ignored; an empty table keeps the defaults.
                        if (await reader.ReadAsync())
                        {
                            // Columns are found by name, so their order in the table does not
                            // matter. A missing column or a NULL value throws and lands in the
                            // catch below. Properties assigned before that point keep their new
                            // values, while later ones keep their defaults.
                            Enable = reader.GetBoolean(reader.GetOrdinal("Enable"));
                            // The stored integer is cast to the enum without validation.
                            SpamAction = (SpamAction)reader.GetInt32(reader.GetOrdinal("SpamAction"));

                            // Trimmed so that padding stored around the host name is not passed on
                            // to callers.
                            Server = reader.GetString(reader.GetOrdinal("Server")).Trim();
                            Port = reader.GetInt32(reader.GetOrdinal("Port"));
                            MaxSize = reader.GetInt32(reader.GetOrdinal("MaxSize"));
                        }
                        else
                        {
                            logger.LogWarning("No SpamAssassin settings found in database, using default values.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to load SpamAssassin settings from database. Using default values.");
            }
        }

        /// <summary>
        /// Inserts row 1 or updates it in place, so saving before any row exists still works.
        /// </summary>
        public async Task UpdateAsync()
        {
            logger.LogInformation("Upserting SpamAssassin settings in database.");

            try
            {
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = @"
                        INSERT INTO spamassassin (
                            RecNo, Enable, SpamAction, Server, Port, MaxSize
                        ) VALUES (
                            1, @Enable, @SpamAction, @Server, @Port, @MaxSize
                        )
                        ON CONFLICT(RecNo) DO UPDATE SET
                            Enable = excluded.Enable,
                            SpamAction = excluded.SpamAction,
                            Server = excluded.Server,
                            Port = excluded.Port,
                            MaxSize = excluded.MaxSize;
                    ";

                    // The statement writes the literal 1, so this parameter goes unused.
                    command.Parameters.AddWithValue("@RecNo", 1);
                    command.Parameters.AddWithValue("@Enable", Enable);
                    // The enum is written as its integer value, the same form the loader casts
                    // back to SpamAction.
                    command.Parameters.AddWithValue("@SpamAction", (int)SpamAction);
                    command.Parameters.AddWithValue("@Server", Server);
                    command.Parameters.AddWithValue("@Port", Port);
                    command.Parameters.AddWithValue("@MaxSize", MaxSize);

                    // The count of affected rows that this call returns is discarded, so success
                    // is judged only by the absence of an exception.
                    await command.ExecuteNonQueryAsync();
                }
                logger.LogInformation("SpamAssassin settings upserted successfully.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to upsert SpamAssassin settings in database.");
                throw;
            }
        }
    }
}
