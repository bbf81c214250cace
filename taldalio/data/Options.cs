/*
 * Loads the server's general options from the first row of the Options table when constructed and
 * writes them back on demand. List-valued options are stored as comma-separated text, split on the
 * way in and joined on the way out. The constructor blocks until loading finishes. UpdateAsync
 * only updates an existing row with RecNo 1, so it depends on that row already being present.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace taldalio.data
{
    public class Options : IOptions
    {
        private readonly ILogger<Options> logger;
        private readonly SqliteConnection conn;

        /// <summary>
        /// These have no initializers. If the table has no row or loading fails, strings and lists
        /// stay null, numbers zero and flags false.
        /// </summary>
        public string LocalHost { get; set; }
        public List<string> DnsServers { get; set; }
        public int Timeout { get; set; }
        public int ImapIdleTimeout { get; set; }
        public bool AllowRelay { get; set; }
        public string ServerName { get; set; }
        public bool CheckSpf { get; set; }
        public bool CheckDKIM { get; set; }
        public bool CheckDMARC { get; set; }
        public string BouncesFromName { get; set; }
        public string BouncesFromEmail { get; set; }
        public List<string> SslProtocols { get; set; }
        public string SpamFolderName { get; set; }

        public Options(ILogger<Options> logger, SqliteConnection conn)
        {
            this.logger = logger;
            this.conn = conn;
            // Loading errors are caught inside LoadFromDatabaseAsync, so Wait only blocks here and
            // does not throw for them.
            LoadFromDatabaseAsync().Wait();
        }

        private async Task LoadFromDatabaseAsync()
        {
            logger.LogInformation("Loading options from database.");

            try
            {
                using (var command = conn.CreateCommand())
                {
                    command.CommandText = "SELECT * FROM Options";
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        if (await reader.ReadAsync())
                        {
                            LocalHost = reader["LocalHost"].ToString().Trim();
                            // Split keeps untrimmed and empty entries. For example "a, b" yields
                            // "a" and " b", and an empty column yields a list holding one empty
                            // string.
                            DnsServers = reader["DnsServers"].ToString().Split(',').ToList();
                            ServerName = reader["ServerName"].ToString().Trim();
                            // An INTEGER column arrives as a long, which Convert turns into an int
                            // or a bool (non-zero is true). A NULL column makes Convert throw,
                            // which ends loading at that field and leaves the later fields unset.
                            Timeout = Convert.ToInt32(reader["Timeout"]);
                            ImapIdleTimeout = Convert.ToInt32(reader["ImapIdleTimeout"]);
                            AllowRelay = Convert.ToBoolean(reader["AllowRelay"]);
                            CheckSpf = Convert.ToBoolean(reader["CheckSpf"]);
                            CheckDKIM = Convert.ToBoolean(reader["CheckDKIM"]);
                            CheckDMARC = Convert.ToBoolean(reader["CheckDMARC"]);
                            BouncesFromName = reader["BouncesFromName"].ToString().Trim();
                            BouncesFromEmail = reader["BouncesFromEmail"].ToString().Trim();
                            // The whole value is trimmed before splitting but each entry is not,
                            // so spaces after commas stay in the protocol names.
                            SslProtocols = reader["SslProtocols"].ToString().Trim().Split(',').ToList();
                            SpamFolderName = reader["SpamFolderName"].ToString().Trim();
                            // A whitespace-only value is empty after the Trim above and so also
                            // gets the fallback.
                            if (string.IsNullOrEmpty(SpamFolderName))
                            {
                                SpamFolderName = "Spam"; // Default value if not set
                            }
                        }
                        else
                        {
                            logger.LogWarning("No options found in database, using default values.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to load options from database. Using default values.");
            }
        }

        public async Task UpdateAsync()
        {
            logger.LogInformation("Updating options in database.");

            try
            {
                using (var command = conn.CreateCommand())
                {
                    // Only the row with RecNo 1 is changed. If that row does not exist, the
                    // statement affects nothing and raises no error.
                    command.CommandText = "UPDATE Options SET LocalHost = @LocalHost, DnsServers = @DnsServers, ServerName = @ServerName, Timeout = @Timeout, ImapIdleTimeout = @ImapIdleTimeout, AllowRelay = @AllowRelay, CheckSpf = @CheckSpf, CheckDKIM = @CheckDKIM, CheckDMARC = @CheckDMARC, BouncesFromName = @BouncesFromName, BouncesFromEmail = @BouncesFromEmail, SslProtocols = @SslProtocols, SpamFolderName = @SpamFolderName WHERE RecNo = 1";

                    command.Parameters.AddWithValue("@LocalHost", LocalHost);
                    // Joined with bare commas so the next load splits it back into the same
                    // entries.
                    command.Parameters.AddWithValue("@DnsServers", string.Join(',', DnsServers));
                    command.Parameters.AddWithValue("@ServerName", ServerName);
                    command.Parameters.AddWithValue("@Timeout", Timeout);
                    command.Parameters.AddWithValue("@ImapIdleTimeout", ImapIdleTimeout);
                    command.Parameters.AddWithValue("@AllowRelay", AllowRelay);
                    command.Parameters.AddWithValue("@CheckSpf", CheckSpf);
                    command.Parameters.AddWithValue("@CheckDKIM", CheckDKIM);
                    command.Parameters.AddWithValue("@CheckDMARC", CheckDMARC);
                    command.Parameters.AddWithValue("@BouncesFromName", BouncesFromName);
                    command.Parameters.AddWithValue("@BouncesFromEmail", BouncesFromEmail);
                    command.Parameters.AddWithValue("@SslProtocols", string.Join(',', SslProtocols));
                    command.Parameters.AddWithValue("@SpamFolderName", SpamFolderName);

                    await command.ExecuteNonQueryAsync();
                }
                logger.LogInformation("Options updated successfully.");
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the returned task does not tell callers
                // whether the options were saved.
                logger.LogError(ex, "Failed to update options in database.");
            }
        }
    }
}
