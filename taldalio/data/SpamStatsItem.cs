/*
 * Keeps the counters for one spam check in the spamstats row whose Name matches this item. Every
 * getter and increment runs its own command against the shared connection, so the database row,
 * not the object, holds the counts. The constructor synchronously creates the row when it is
 * missing. ResetAsync zeroes the counters and stamps a new reset time.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Threading.Tasks;

namespace taldalio.data
{
    public class SpamStatsItem
    {
        private readonly SqliteConnection conn;
        /// <summary>
        /// Held in memory only, and set at construction and by ResetAsync. If the row existed
        /// before construction, this holds the construction time while the stored value keeps its
        /// older time. GetLastResetDateTimeAsync returns the stored one.
        /// </summary>
        public DateTime LastResetDateTime { get; set; } = DateTime.Now;

        public async Task<int> GetProcessedAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                // Sums the four columns in SQL. For example, Passed 5, Rejected 2, Quarantined 1
                // and Error 0 return 8.
                cmd.CommandText = "SELECT Passed + Rejected + Quarantined + Error FROM spamstats WHERE Name = @name";
                cmd.Parameters.AddWithValue("@name", Name);
                object? result = await cmd.ExecuteScalarAsync();
                // ExecuteScalar returns null when no row matches Name, which is reported as 0
                // rather than as an error.
                return result != null ? Convert.ToInt32(result) : 0;
            }
        }

        public async Task IncrementPassedAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                // The increment happens inside one UPDATE statement, with no read and write-back
                // in C#. If no row matches, nothing is updated and nothing is reported.
                cmd.CommandText = "UPDATE spamstats SET Passed = Passed + 1 WHERE Name = @name";
                cmd.Parameters.AddWithValue("@name", Name);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        public async Task<int> GetPassedAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Passed FROM spamstats WHERE Name = @name";
                cmd.Parameters.AddWithValue("@name", Name);
                object? result = await cmd.ExecuteScalarAsync();
                return result != null ? Convert.ToInt32(result) : 0;
            }
        }

        public async Task<int> GetRejectedAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Rejected FROM spamstats WHERE Name = @name";
                cmd.Parameters.AddWithValue("@name", Name);
                object? result = await cmd.ExecuteScalarAsync();
                return result != null ? Convert.ToInt32(result) : 0;
            }
        }

        public async Task IncrementRejectedAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE spamstats SET Rejected = Rejected + 1 WHERE Name = @name";
                cmd.Parameters.AddWithValue("@name", Name);
                await cmd.ExecuteScalarAsync();
            }
        }

        public async Task<int> GetQuarantinedAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Quarantined FROM spamstats WHERE Name = @name";
                cmd.Parameters.AddWithValue("@name", Name);
                object? result = await cmd.ExecuteScalarAsync();
                return result != null ? Convert.ToInt32(result) : 0;
            }
        }

        public async Task IncrementQuarantinedAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE spamstats SET Quarantined = Quarantined + 1 WHERE Name = @name";
                cmd.Parameters.AddWithValue("@name", Name);
                await cmd.ExecuteScalarAsync();
            }
        }

        public async Task<int> GetErrorAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Error FROM spamstats WHERE Name = @name";
                cmd.Parameters.AddWithValue("@name", Name);
                object? result = await cmd.ExecuteScalarAsync();
                return result != null ? Convert.ToInt32(result) : 0;
            }
        }

        public async Task IncrementErrorAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE spamstats SET Error = Error + 1 WHERE Name = @name";
                cmd.Parameters.AddWithValue("@name", Name);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        public async Task<DateTime> GetLastResetDateTimeAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT LastResetDateTime FROM spamstats WHERE Name = @name";
                cmd.Parameters.AddWithValue("@name", Name);
                object? result = await cmd.ExecuteScalarAsync();
                // A missing row yields DateTime.MinValue.
                return result != null ? Convert.ToDateTime(result) : DateTime.MinValue;
            }
        }

        public async Task ResetAsync()
        {
            // The same timestamp is kept in memory and written to the row, so the property and the
            // stored value agree after a reset.
            LastResetDateTime = DateTime.Now;

            using (var cmd = conn.CreateCommand())
            {
                // Only the counters and the reset time change; the row itself is not deleted or
                // recreated.
                cmd.CommandText = "UPDATE spamstats SET Passed = 0, Rejected = 0, Quarantined= 0, Error = 0, LastResetDateTime = @lastReset WHERE Name = @name";
                cmd.Parameters.AddWithValue("@lastReset", LastResetDateTime);
                cmd.Parameters.AddWithValue("@name", Name);
                await cmd.ExecuteScalarAsync();
            }
        }

        /// <summary>
        /// Runs synchronously because the constructor calls it through Initialize.
        /// </summary>
        private bool RecordExists()
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Count() FROM spamstats WHERE Name = @name";
                cmd.Parameters.AddWithValue("@name", Name);
                object? result = cmd.ExecuteScalar();
                return result != null && Convert.ToInt32(result) > 0;
            }
        }

        private void Initialize()
        {
            // A new row starts with every counter at 0 and the current LastResetDateTime as its
            // reset time. An existing row is left untouched, so its earlier counts are kept.
            if (!RecordExists())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO spamstats (Name, Passed, Rejected, Quarantined, Error, LastResetDateTime) VALUES (@name, 0, 0, 0, 0, @lastReset)";
                    cmd.Parameters.AddWithValue("@name", Name);
                    cmd.Parameters.AddWithValue("@lastReset", LastResetDateTime);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Every query uses this value to pick its row. Changing it after construction points later
        /// calls at another row without creating that row.
        /// </summary>
        public string Name { get; set; } = string.Empty;

        public SpamStatsItem(string name, SqliteConnection conn)
        {
            Name = name;
            // Set before Initialize so a newly inserted row gets this time as its reset time.
            LastResetDateTime = DateTime.Now;
            this.conn = conn;
            Initialize();
        }

    }
}
