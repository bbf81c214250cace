/*
 * Holds the automatic lockout options, with built-in defaults, and loads them from the first row
 * of the autolockoutsettings table during construction. UpdateAsync stores them as the single row
 * with RecNo 1 through an insert-or-update. Both methods use the SqliteConnection given to the
 * constructor. A failed load is logged and leaves the defaults, while a failed save is logged and
 * rethrown to the caller.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;

namespace taldalio.data
{
    public class AutoLockoutSettings : IAutoLockoutSettings
    {
        private readonly ILogger<AutoLockoutSettings> logger;
        /// <summary>
        /// The connection is supplied and owned by the caller; this class creates commands on it
        /// and never disposes it.
        /// </summary>
        private readonly SqliteConnection conn;
        public bool Enable { get; set; } = false;
        /// <summary>
        /// These initial values are the ones used when no row exists or the load fails.
        /// </summary>
        public int ErrorCount { get; set; } = 5;
        public int TimePeriod { get; set; } = 10;
        public int LockOutFor { get; set; } = 180;

        public AutoLockoutSettings(ILogger<AutoLockoutSettings> logger, SqliteConnection conn)
        {
            this.logger = logger;
            this.conn = conn;
            // Wait blocks the constructor until loading ends. Because the load catches its own
            // exceptions, database problems do not stop the object from being created.
            LoadFromDatabaseAsync().Wait();
        }
        private async Task LoadFromDatabaseAsync()
        {
            logger.LogInformation("Loading Autolockout settings from database.");
            try
            {
                using var command = conn.CreateCommand();
                command.CommandText = "SELECT * FROM autolockoutsettings";
                using var reader = await command.ExecuteReaderAsync();
                // Only the first row counts, and additional rows are ignored. Column lookup by
                // name makes the result independent of the column order returned by SELECT *.
                if (await reader.ReadAsync())
                {
                    // Values are assigned in order. If reading a later column throws, the earlier
                    // ones keep their loaded values and the rest keep their defaults.
                    Enable = reader.GetBoolean(reader.GetOrdinal("Enable"));
                    ErrorCount = reader.GetInt32(reader.GetOrdinal("ErrorCount"));
                    TimePeriod = reader.GetInt32(reader.GetOrdinal("TimePeriod"));
                    LockOutFor = reader.GetInt32(reader.GetOrdinal("LockOutFor"));
                }
                else
                {
                    logger.LogWarning("No Autolockout settings found in database, using default values.");
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to load Autolockout settings from database. Using default values.");
            }
        }
        public async Task UpdateAsync()
        {
            logger.LogInformation("Upserting Autolockout settings in database.");
            try
            {
                using var command = conn.CreateCommand();
                // RecNo is fixed at 1, so the table holds at most this one settings row. ON
                // CONFLICT(RecNo) needs RecNo to be unique or a primary key to turn a repeat
                // insert into an update.
                command.CommandText = @"
                        INSERT INTO autolockoutsettings (
                            RecNo, Enable, ErrorCount, TimePeriod, LockOutFor
                        ) VALUES (
                            1, @Enable, @ErrorCount, @TimePeriod, @LockOutFor
                        )
                        ON CONFLICT(RecNo) DO UPDATE SET
                            Enable = excluded.Enable,
                            ErrorCount = excluded.ErrorCount,
                            TimePeriod = excluded.TimePeriod,
                            LockOutFor = excluded.LockOutFor;
                    ";

                command.Parameters.AddWithValue("@RecNo", 1);
                command.Parameters.AddWithValue("@Enable", Enable);
                command.Parameters.AddWithValue("@ErrorCount", ErrorCount);
                command.Parameters.AddWithValue("@TimePeriod", TimePeriod);
                command.Parameters.AddWithValue("@LockOutFor", LockOutFor);

                await command.ExecuteNonQueryAsync();
                logger.LogInformation("Autolockout settings upserted successfully.");
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to upsert Autolockout settings in database.");
                // The exception is rethrown so callers learn that the settings were not stored,
                // unlike the load path, which only falls back.
                throw;
            }
        }
    }
}
