/*
 * Resolves and creates the on-disk layout for mail storage, and keeps a few named timestamps in a
 * SQLite serverdata table. The constructor reads Storage:Data (default data/), normalizes it and
 * makes sure both it and its mail/ subfolder exist. Every path method then builds from that mail
 * folder in the shape mail/<group id>/<account id>/<mailbox>. Account setup fills in a missing id
 * and group, creates the folders and marks the password with a leading '#'. Each timestamp pair
 * reads or writes one row keyed by ServiceType through the injected connection, and a missing row
 * reads as DateTime.MinValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using taldalio.utils;

namespace taldalio.data
{
    public class Helpers : IHelpers
    {
        private readonly IConfiguration config;
        private readonly ILogger<IHelpers> logger;
        /// <summary>
        /// Both folders are fixed once in the constructor: dataFolder is the configured root and
        /// mailFolder is its mail/ subfolder, under which all group and account paths are built.
        /// </summary>
        private readonly string dataFolder = default!;
        private readonly string mailFolder = default!;
        /// <summary>
        /// Shared connection passed in by the caller; each query method creates and disposes its
        /// own command on it, and nothing here opens or closes the connection.
        /// </summary>
        private readonly SqliteConnection conn;
        private readonly IOptions options;

        public Helpers(ILogger<IHelpers> logger, IConfiguration config, IOptions options, SqliteConnection conn)
        {
            this.logger = logger;
            this.config = config;
            this.conn = conn;
            this.options = options;

            // A missing Storage:Data setting falls back to data/; the value is normalized before
            // any folder is checked or created.
            dataFolder = config.GetValue<string>("Storage:Data") ?? "data/";
            dataFolder = StringUtils.NormalizePath(dataFolder, false);
            logger.LogInformation("Data folder: {dataFolder}", dataFolder);
            if (!Directory.Exists(dataFolder))
            {
                logger.LogInformation("Creating data folder {dataFolder}", dataFolder);
                Directory.CreateDirectory(dataFolder);
            }
            // mail/ is appended to the already normalized data folder, so the mail tree always
            // sits inside the data folder.
            mailFolder = StringUtils.NormalizePath(Path.Combine(dataFolder, "mail/"), false);
            logger.LogInformation("Mail folder: {mailFolder}", mailFolder);
            if (!Directory.Exists(mailFolder))
            {
                logger.LogInformation("Creating mail folder {mailFolder}", mailFolder);
                Directory.CreateDirectory(mailFolder);
            }

            // The connection string is parsed here only to be logged; the builder is never used to
            // open conn.
            var connStringBuilder = new SqliteConnectionStringBuilder(config.GetConnectionString("DbConn") ?? string.Empty);
            // Password is dropped from the builder so the logged string below carries no password
            // value.
            connStringBuilder.Remove("Password");
            logger.LogInformation("Connection string: {connString}", connStringBuilder.ConnectionString);
        }

        // Returns the root folder for a particular account's mail storage.
        public string GetMailboxRoot(Account account)
        {
            // Path is mail/<ParentGroupId>/<Id>; the folder is created on first request, so even a
            // lookup has a side effect on disk.
            string folder = StringUtils.NormalizePath(Path.Combine(mailFolder, account.ParentGroupId, account.Id), false);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return folder;
        }

        /// <summary>
        /// Only computes the group path; unlike GetMailboxRoot it creates nothing.
        /// </summary>
        public string GenerateDomainGroupFolderName(string groupId)
        {
            return StringUtils.NormalizePath(Path.Combine(mailFolder, groupId), false);
        }

        /// <summary>
        /// With the defaults, an account in group g1 with id a1 resolves to mail/g1/a1/INBOX, and
        /// that folder is created if absent; pass false as createIfDoesNotExist to get the path
        /// without touching the disk. The mailbox name is used directly as a path segment.
        /// </summary>
        public string GenerateFolderName(Account account, string mailboxName = "INBOX", bool createIfDoesNotExist = true)
        {
            string folderName = StringUtils.NormalizePath(Path.Combine(mailFolder, account.ParentGroupId, account.Id, mailboxName), false);
            if (createIfDoesNotExist)
            {
                if (!Directory.Exists(folderName))
                {
                    Directory.CreateDirectory(folderName);
                }
            }
            return folderName;
        }

        public string GenerateEmailFileName(Account account, string uidl, string mailboxName = "INBOX")
        {
            // Goes through GenerateFolderName with creation left on, so asking for a file name
            // also creates the mailbox folder. For uidl abc in INBOX the result ends in
            // INBOX/abc.eml; this final normalization passes true, unlike the folder paths.
            return StringUtils.NormalizePath(GenerateFolderName(account, mailboxName) + "/" + uidl + ".eml", true);
        }

        public void AddDirectoriesForNewAccount(Account account)
        {
            if (account == null)
                throw new ArgumentNullException(nameof(account), "Account cannot be null.");

            // A missing Id is built as normalized group name, underscore, first login; this reads
            // Logins[0], so the account needs at least one login. It runs before the ParentGroupId
            // default below, so it uses whatever group value is present at this point.
            if (string.IsNullOrEmpty(account.Id))
            {
                account.Id = StringUtils.NormalizeDomainGroupName(account.ParentGroupId) + "_" + account.Logins[0]; // Ensure ID is set
            }
            // An account without a group is placed in _default, which then becomes part of every
            // path built for it.
            if (string.IsNullOrEmpty(account.ParentGroupId)) {
                account.ParentGroupId = "_default";
            }

            logger.LogDebug("Creating folder structure for new account {AccountId} to group {GroupId}", account.Id, account.ParentGroupId);

            // Determine the folder for this group
            string groupFolder = GenerateDomainGroupFolderName(account.ParentGroupId);
            // The group folder is checked on its own, so it is created even when the account
            // folder already exists.
            if (!Directory.Exists(groupFolder))
            {
                Directory.CreateDirectory(groupFolder);
            }

            // Generate the account folder
            string accountFolderName = StringUtils.NormalizePath(Path.Combine(groupFolder, account.Id), false);
            string inboxFolderName = StringUtils.NormalizePath(Path.Combine(accountFolderName, "INBOX"), false);
            // A new account folder gets its INBOX at the same time; the separate check below
            // covers an existing account folder that lacks an INBOX.
            if (!Directory.Exists(accountFolderName))
            {
                logger.LogDebug("Creating account folder {AccountFolderName}", accountFolderName);
                Directory.CreateDirectory(accountFolderName);
                logger.LogDebug("Creating INBOX for {accountid}", account.Id);
                Directory.CreateDirectory(Path.Combine(accountFolderName, "INBOX"));
            }
            if (!Directory.Exists(inboxFolderName))
            {
                logger.LogDebug("Creating INBOX for {accountid}", account.Id);
                Directory.CreateDirectory(inboxFolderName);
            }
            // A leading '#' marks a password as already processed, so calling this again on the
            // same account does not encrypt twice; a plain password is replaced by '#' followed by
            // the Security.Encrypt result. Password must be non-null here.
            if (!account.Password.StartsWith('#'))
            {
                logger.LogDebug("Encrypting password for account {AccountId}", account.Id);
                account.Password = '#' + Security.Encrypt(account.Password);
            }
        }

        /// <summary>
        /// Set up the domain group folder structure.
        /// </summary>
        /// <param name="groupId"></param>
        public void AddDirectoryForNewDomainGroup(string groupId)
        {
            // An empty id would combine to the mail folder itself, so it is rejected before any
            // path is built.
            if (string.IsNullOrEmpty(groupId))
                throw new ArgumentNullException(nameof(groupId), "Group ID cannot be null or empty.");
            logger.LogDebug("Creating folder structure for new domain group {groupId}", groupId);
            string folderName = GenerateDomainGroupFolderName(groupId);
            // Existing folders are left as they are, so calling this for a group that is already
            // set up only logs.
            if (!Directory.Exists(folderName))
            {
                Directory.CreateDirectory(folderName);
                logger.LogDebug("Created folder {folderName} for domain group {groupId}", folderName, groupId);
            }
        }

        /// <summary>
        /// Deletes all accounts and mail data for the specified Domain Group
        /// </summary>
        /// <param name="groupId"></param>
        public void WipeDomainGroup(string groupId)
        {
            logger.LogDebug("Wiping domain group {groupId}", groupId);
            // Removes the mail/<groupId> tree, which holds every account folder of the group; only
            // files and folders are handled here, no database rows.
            FileUtils.WipeFolder(StringUtils.NormalizePath(Path.Combine(mailFolder, groupId), false));
        }

        /// <summary>
        /// Wipes an account from the specified group, deleting all mail data for that user, including folders and mails.
        /// </summary>
        /// <param name="groupId"></param>
        /// <param name="userId"></param>
        public void WipeAccount(string groupId, string userId)
        {
            logger.LogDebug("Wiping user {userId} of group {groupId}", userId, groupId);
            // Targets mail/<groupId>/<userId>, the same layout GetMailboxRoot builds from
            // ParentGroupId and Id.
            FileUtils.WipeFolder(StringUtils.NormalizePath(Path.Combine(mailFolder, groupId, userId), false));
        }

        public string GetLocalhost()
        {
            // The configured LocalHost wins; when it is null or empty the machine's DNS host name
            // is used instead.
            string localhost = options.LocalHost;
            if (string.IsNullOrEmpty(localhost))
            {
                localhost = System.Net.Dns.GetHostName();
            }
            return localhost;
        }

        /// <summary>
        /// Retrieves the last account adjustment date from the database.
        /// </summary>
        /// <returns>The last adjustment date/time</returns>
        public async Task<DateTime> GetLastAdjustmentDateAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                // LIMIT 1 takes the first matching row if the key happens to be stored more than
                // once.
                cmd.CommandText = "SELECT DateTimeValue FROM serverdata WHERE ServiceType='LastAdjustmentDate' LIMIT 1";
                // ExecuteScalarAsync gives null when no row matches and DBNull when the column
                // holds NULL; both lead to the fallback below.
                var result = await cmd.ExecuteScalarAsync();
                
                // Check if result is not null and is a valid DateTime
                if (result != null && result != DBNull.Value)
                {
                    // Convert.ToDateTime turns the returned scalar into a DateTime, whether SQLite
                    // hands it back as text or as a DateTime.
                    return Convert.ToDateTime(result);
                }
                else
                {
                    logger.LogWarning("Last account adjustment date not found in the database, returning default value.");
                    // MinValue stands for never, and it compares earlier than any real date.
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Checks if a data entry exists in the database.
        /// </summary>
        /// <param name="serviceType"></param>
        /// <returns>True if an entry exists</returns>
        private async Task<bool> DataEntryExistsAsync(string serviceType)
        {
            using (var cmd = conn.CreateCommand())
            {
                // COUNT(*) returns a row even when nothing matches, giving 0 and therefore false;
                // duplicates still count as present.
                cmd.CommandText = "SELECT COUNT(*) FROM serverdata WHERE ServiceType=@ServiceType";
                // The key is bound as a parameter, so any ServiceType text is passed as a value
                // and not spliced into the SQL.
                cmd.Parameters.AddWithValue("@ServiceType", serviceType);
                var result = await cmd.ExecuteScalarAsync();
                if (result == null || result == DBNull.Value)
                {
                    logger.LogWarning("Service type {serviceType} not found in the database.", serviceType);
                    return false;
                }
                // Any count above zero means an entry exists, which steers the setters to UPDATE
                // instead of INSERT.
                return Convert.ToInt32(result) > 0;
            }
        }

        /// <summary>
        /// Updates (or creates if necessary) the setting in the database for last account adjustment date/time.
        /// </summary>
        /// <param name="date">Date/time</param>
        public async Task SetLastAdjustmentDateAsync(DateTime date)
        {
            using (var cmd = conn.CreateCommand())
            {
                // Choosing INSERT or UPDATE keeps one row per ServiceType as long as writes go
                // through these setters. The existence check runs as its own command on the same
                // connection, separate from the write below.
                if ( !(await DataEntryExistsAsync("LastAdjustmentDate")) )
                {
                    logger.LogDebug("Last account adjustment date entry does not exist, creating a new one.");
                    cmd.CommandText = "INSERT INTO serverdata (ServiceType,DateTimeValue) VALUES ('LastAdjustmentDate',@DateTimeValue)";
                }
                else
                {
                    logger.LogDebug("Last account adjustment date entry does exist, updating.");
                    cmd.CommandText = "UPDATE serverdata SET DateTimeValue=@DateTimeValue WHERE ServiceType='LastAdjustmentDate'";
                }
                // Both statements use the same @DateTimeValue name, so the value is bound once
                // after the text is chosen.
                cmd.Parameters.AddWithValue("@DateTimeValue", date);
                // ExecuteScalarAsync only runs the statement here; its result is ignored.
                await cmd.ExecuteScalarAsync();
                logger.LogInformation("Last adjustment date set to {date}", date);
            }
        }

        /// <summary>
        /// Retrieves last update date for the AbuseIP database
        /// </summary>
        /// <returns></returns>
        public async Task<DateTime> GetAbuseDbLastUpdateDateAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                // Same read as GetLastAdjustmentDateAsync, keyed AbuseDBLastUpdateDate; a missing
                // row or NULL value returns MinValue.
                cmd.CommandText = "SELECT DateTimeValue FROM serverdata WHERE ServiceType='AbuseDBLastUpdateDate' LIMIT 1";
                var result = await cmd.ExecuteScalarAsync();

                // Check if result is not null and is a valid DateTime
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToDateTime(result);
                }
                else
                {
                    logger.LogWarning("Last AbuseIPDBUpdate date not found in the database, returning default value.");
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Update the last AbuseIPDatabase update date
        /// </summary>
        /// <param name="date"></param>
        public async Task SetAbuseDbLastUpdateDateAsync(DateTime date)
        {
            using (var cmd = conn.CreateCommand())
            {
                // The key must match the one read in GetAbuseDbLastUpdateDateAsync, or the update
                // would write a row that is never read.
                if (!(await DataEntryExistsAsync("AbuseDBLastUpdateDate")))
                {
                    logger.LogDebug("AbuseDB last update date entry does not exist, creating a new one.");
                    cmd.CommandText = "INSERT INTO serverdata (ServiceType,DateTimeValue) VALUES ('AbuseDBLastUpdateDate',@DateTimeValue)";
                }
                else
                {
                    logger.LogDebug("AbuseDB last update date entry does exist, updating.");
                    cmd.CommandText = "UPDATE serverdata SET DateTimeValue=@DateTimeValue WHERE ServiceType='AbuseDBLastUpdateDate'";
                }
                cmd.Parameters.AddWithValue("@DateTimeValue", date);
                await cmd.ExecuteScalarAsync();
                logger.LogInformation("AbuseIPDb last update date set to {date}", date);
            }
        }

        /// <summary>
        /// Retrieves last update date for the autolockout cleanup service
        /// </summary>
        /// <returns></returns>
        public async Task<DateTime> GetLastAutolockoutCleanupDateAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                // Same read pattern, keyed LastAutolockoutCleanupDate; MinValue means no cleanup
                // has been recorded.
                cmd.CommandText = "SELECT DateTimeValue FROM serverdata WHERE ServiceType='LastAutolockoutCleanupDate' LIMIT 1";
                var result = await cmd.ExecuteScalarAsync();

                // Check if result is not null and is a valid DateTime
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToDateTime(result);
                }
                else
                {
                    logger.LogWarning("Last autolockout cleanup date not found in the database, returning default value.");
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Update the last Autolockout Cleanup Service update date
        /// </summary>
        /// <param name="date"></param>
        public async Task SetLastAutolockoutCleanupDateAsync(DateTime date)
        {
            using (var cmd = conn.CreateCommand())
            {
                // Same insert-or-update choice as SetLastAdjustmentDateAsync, keyed
                // LastAutolockoutCleanupDate.
                if (!(await DataEntryExistsAsync("LastAutolockoutCleanupDate")))
                {
                    logger.LogDebug("Last autolockout cleanup date entry does not exist, creating a new one.");
                    cmd.CommandText = "INSERT INTO serverdata (ServiceType,DateTimeValue) VALUES ('LastAutolockoutCleanupDate',@DateTimeValue)";
                }
                else
                {
                    logger.LogDebug("Last autolockout cleanup date entry does exist, updating.");
                    cmd.CommandText = "UPDATE serverdata SET DateTimeValue=@DateTimeValue WHERE ServiceType='LastAutolockoutCleanupDate'";
                }
                cmd.Parameters.AddWithValue("@DateTimeValue", date);
                await cmd.ExecuteScalarAsync();
                logger.LogInformation("Last autolockout cleanup date set to {date}", date);
            }
        }

        /// <summary>
        /// Retrieves the server start date from the database.
        /// </summary>
        /// <returns>The last start date/time</returns>
        public async Task<DateTime> GetLastServerStartDateTimeAsync()
        {
            using (var cmd = conn.CreateCommand())
            {
                // Same read pattern, keyed LastServerStartDateTime; MinValue means no start has
                // been recorded.
                cmd.CommandText = "SELECT DateTimeValue FROM serverdata WHERE ServiceType='LastServerStartDateTime' LIMIT 1";
                var result = await cmd.ExecuteScalarAsync();

                // Check if result is not null and is a valid DateTime
                if (result != null && result != DBNull.Value)
                {
                    return Convert.ToDateTime(result);
                }
                else
                {
                    logger.LogWarning("Last server start date not found in the database, returning default value.");
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Sets the last server start date in the database
        /// </summary>
        /// <param name="date"></param>
        public async Task SetLastServerStartDateTimeAsync(DateTime date)
        {
            using (var cmd = conn.CreateCommand())
            {
                // Same insert-or-update choice, keyed LastServerStartDateTime; the first call
                // inserts the row and later calls overwrite it.
                if (!(await DataEntryExistsAsync("LastServerStartDateTime")))
                {
                    logger.LogDebug("Last server start date entry does not exist, creating a new one.");
                    cmd.CommandText = "INSERT INTO serverdata (ServiceType,DateTimeValue) VALUES ('LastServerStartDateTime',@DateTimeValue)";
                }
                else
                {
                    logger.LogDebug("Last server start date entry does exist, updating.");
                    cmd.CommandText = "UPDATE serverdata SET DateTimeValue=@DateTimeValue WHERE ServiceType='LastServerStartDateTime'";
                }
                cmd.Parameters.AddWithValue("@DateTimeValue", date);
                // Only one value is kept per key, so each write replaces the previous server start
                // time instead of adding a history entry.
                await cmd.ExecuteScalarAsync();
                logger.LogInformation("Last server start date set to {date}", date);
            }
        }
    }
}
