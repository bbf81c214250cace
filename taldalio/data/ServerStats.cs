/*
 * Creates one database-backed spam counter per check, keyed by the same name stored in its row.
 * Building each item inserts its spamstats row if missing, so constructing this class ensures all
 * five rows exist.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Generic;

namespace taldalio.data
{
    public class ServerStats : IServerStats
    {
        public Dictionary<string, SpamStatsItem> SpamStats { get; set; }

        public ServerStats(SqliteConnection conn) {
            SpamStats = new Dictionary<string, SpamStatsItem>
            {
                { "AutoLockout", new SpamStatsItem("AutoLockout", conn) },
                { "AbuseIPDb", new SpamStatsItem("AbuseIPDb", conn) },
                { "SpamAssassin", new SpamStatsItem("SpamAssassin", conn) },
                { "OpenAI", new SpamStatsItem("OpenAI", conn) },
                { "DMARC", new SpamStatsItem("DMARC", conn) }
            };
        }

    }
}
