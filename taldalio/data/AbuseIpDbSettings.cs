/*
 * Holds the AbuseIPDb options, with built-in defaults, and fills them from the first row of the
 * abuseip table while the object is being constructed. UpdateAsync writes the current values back
 * as the single row keyed by RecNo 1. Both methods run commands on the SqliteConnection passed in.
 * Errors while loading are logged and swallowed, so the defaults stay in place. Errors while
 * saving are logged and then rethrown.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;

namespace taldalio.data
{
    public class AbuseIPDbSettings : IAbuseIPDbSettings
    {
        private readonly ILogger<AbuseIPDbSettings> logger;
        /// <summary>
        /// The connection belongs to the caller; this class only creates commands on it and never
        /// disposes it.
        /// </summary>
        private readonly SqliteConnection conn;
        public bool Enable { get; set; } = false;
        public string Key { get; set; } = "";
        /// <summary>
        /// These initial values stay in effect when the table has no row or the load fails.
        /// </summary>
        public int UpdateFrequency { get; set; } = 3;
        public int MinConfidenceScore { get; set; } = 80;

        public AbuseIPDbSettings(ILogger<AbuseIPDbSettings> logger, SqliteConnection conn)
        {
            this.logger = logger;
            this.conn = conn;
            // The constructor blocks until the load completes. The load catches its own
            // exceptions, so a database error does not make construction fail.
            LoadFromDatabaseAsync().Wait();
        }
        private async Task LoadFromDatabaseAsync()
        {
            logger.LogInformation("Loading AbusIPDb settings from database.");
            try
            {
                using var command = conn.CreateCommand();
                command.CommandText = "SELECT * FROM abuseip";
                using var reader = await command.ExecuteReaderAsync();
                // Only the first row is read, and any further rows are ignored. Columns are looked
                // up by name, so the column order of SELECT * does not matter.
                if (await reader.ReadAsync())
                {
                    // Fields are assigned one at a time. If a later read throws, for example on a
                    // NULL Key, the values already read are kept, the rest keep their defaults,
                    // and the catch logs the error.
                    Enable = reader.GetBoolean(reader.GetOrdinal("Enable"));
                    Key = reader.GetString(reader.GetOrdinal("Key"));
                    UpdateFrequency = reader.GetInt32(reader.GetOrdinal("UpdateFrequency"));
                    MinConfidenceScore = reader.GetInt32(reader.GetOrdinal("MinConfidenceScore"));
                }
                else
                {
                    logger.LogWarning("No AbuseIPDb settings found in database, using default values.");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to load AbuseIPDb settings from database. Using default values.");
            }
        }
        public async Task UpdateAsync()
        {
            logger.LogInformation("Upserting AbuseIPDb settings in database.");
            try
            {
                using var command = conn.CreateCommand();
                // The INSERT always uses RecNo 1, so the table holds one settings row. The first
                // call inserts it and later calls take the ON CONFLICT branch, which needs RecNo
                // to be unique or a primary key.
                command.CommandText = @"
                        INSERT INTO abuseip (
                            RecNo, Enable, Key, UpdateFrequency, MinConfidenceScore
                        ) VALUES (
                            1, @Enable, @Key, @UpdateFrequency, @MinConfidenceScore
                        )
                        ON CONFLICT(RecNo) DO UPDATE SET
                            Enable = excluded.Enable,
                            Key = excluded.Key,
                            UpdateFrequency = excluded.UpdateFrequency,
                            MinConfidenceScore = excluded.MinConfidenceScore;
                    ";

                command.Parameters.AddWithValue("@RecNo", 1);
                command.Parameters.AddWithValue("@Enable", Enable);
                command.Parameters.AddWithValue("@Key", Key);
                command.Parameters.AddWithValue("@UpdateFrequency", UpdateFrequency);
                command.Parameters.AddWithValue("@MinConfidenceScore", MinConfidenceScore);

                await command.ExecuteNonQueryAsync();
                logger.LogInformation("AbuseIPDb settings upserted successfully.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to upsert AbuseIPDb settings in database.");
                // Rethrowing lets the caller see that the save failed, whereas a failed load only
                // falls back to defaults.
                throw;
            }
        }
    }
}
