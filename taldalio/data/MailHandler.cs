/*
 * Stores each account's mail in two places that are kept in step: message files named by a
 * generated UIDL in per-account folders, and rows in a SQLite messages table holding flags,
 * headers, subject, size and an IMAP UID. Outgoing mail works the same way, with a row in the
 * deliveryqueue table and a file in an outbox folder. Delivery and copying insert the row first,
 * then write the file. Each insert reads the folder's UID counter from folderinfo.json and then
 * increments it. AdjustMailboxesAsync runs at most once per ten days and walks the folders, adding
 * rows for files that have none and dropping rows whose file is gone. All methods share the one
 * injected connection.
 */
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using taldalio.utils;

namespace taldalio.data;

public class MailHandler : IMailHandler
{
    private IConfiguration config;
    private IHelpers helpers;
    private ILogger<MailHandler> Logger;
    private IAccountList accountList;
    /// <summary>
    /// Shared by every method here; the transactions in CopyMessages and DeleteMessagesFromDatabase
    /// are also begun on it.
    /// </summary>
    private SqliteConnection conn;

    /// <summary>
    /// Full path of the outbox folder; queue rows store only the file's leaf name, so the queue
    /// methods rebuild the path with Path.Combine(outbox, FileName).
    /// </summary>
    readonly string outbox;

    /// <summary>
    /// Only stores the dependencies; the single configuration value read at construction is the
    /// data root used for the outbox path.
    /// </summary>
    public MailHandler(IConfiguration config, IHelpers helpers, ILogger<MailHandler> logger, IAccountList accountList, SqliteConnection conn)
    {
        this.config = config;
        this.helpers = helpers;
        this.Logger = logger;
        this.accountList = accountList;
        this.conn = conn;
        // With Storage:Data unset the base is "data/", passed through StringUtils.NormalizePath
        // and then combined with "outbox/".
        outbox = Path.Combine(StringUtils.NormalizePath(config.GetValue<string>("Storage:Data") ?? "data/"), "outbox/");
    }

    #region Mail Adjustment methods

    /// <summary>
    /// Reads line by line until the first empty line, which ends the header block, or the end of
    /// the text; if the message has no blank line, every line counts as header. Each header line is
    /// re-added with AppendLine, so headers keep one platform newline per line. The subject comes
    /// from a line starting with "subject" in any case, and a later such line replaces an earlier
    /// value. Example: "Subject: Hello" followed by "\tworld" yields "Hello \tworld", because
    /// continuation lines are added after a space without trimming.
    /// </summary>
    private static void RetrieveHeadersAndSubject(string mailData, out string subject, out string headers)
    {
        StringBuilder sbHeader = new StringBuilder();
        subject = "";
        using (var sr = new StringReader(mailData))
        {
            bool subjectFolded = false;

            while (true)
            {
                var line = sr.ReadLine();
                // ReadLine returns null at the end of the text, so this also ends the loop when
                // there is no blank line.
                if (string.IsNullOrEmpty(line)) break;
                sbHeader.AppendLine(line);

                // Runs before the subject test, so the Subject line itself is not appended as its
                // own continuation; the first line that does not start with a space or tab ends
                // the fold.
                if (subjectFolded)
                {
                    if (line.StartsWith(' ') || line.StartsWith('\t'))
                    {
                        subject += " " + line;
                    }
                    else
                    {
                        subjectFolded = false;
                    } // if
                } // if

                if (line.StartsWith("subject", StringComparison.CurrentCultureIgnoreCase))
                {
                    // Eight characters is the length of "Subject:", so the header name and colon
                    // are dropped and the rest is trimmed.
                    subject = line.Substring(8, line.Length - 8).Trim();
                    subjectFolded = true;

                } // if
            } // while 
            headers = sbHeader.ToString();
        } // using
    }

    /// <summary>
    /// Makes two passes over one mail folder: files with no row get a row, then rows with no file
    /// are deleted. The folder is recorded in the database by its leaf name only
    /// (Path.GetFileName). Any exception is caught and logged, which ends this folder's pass but
    /// lets AdjustMailboxesAsync carry on with the next folder. The local functions capture account
    /// and folderName, so every query is scoped to this account and folder.
    /// </summary>
    private async Task AdjustFolderAsync(Account account, string folderName)
    {
        try
        {
            // Only .eml files are considered, so folderinfo.json and other files in the folder are
            // ignored.
            var mailFiles = Directory.GetFiles(folderName, "*.eml");
            Logger.LogDebug("Adjusting mail folder {folderName} for account {accountId}. {count} files", folderName, account.Id, mailFiles.Length);

            foreach (var fileName in mailFiles)
            {
                // This pass treats each file's name, minus the extension, as the message's UIDL.
                var uidl = Path.GetFileNameWithoutExtension(fileName);
#region Check if the message is already in the DB
                if (!await MessageExistsAsync(uidl))
                {
                    Logger.LogDebug("UIDL {uidl} was not found", uidl);
                    // PutToMessagesTableAsync gives the new row the folder's next UID and bumps
                    // the counter in folderinfo.json, so rebuilt rows get fresh UIDs in file
                    // enumeration order.
                    await PutToMessagesTableAsync(account, Path.GetFileName(folderName), File.ReadAllText(fileName), uidl);
                }
#endregion
            } // foreach - mailFiles
#region Removing obsolete emails from the DB
            // Read after the insert pass, so rows just added are checked as well and survive as
            // long as GenerateEmailFileName maps them back to an existing file.
            var uidls = await GetAllUidlsAsync();
            foreach (var uidl in uidls)
            {
                // The path is rebuilt from the account, the UIDL and the folder's leaf name, the
                // same inputs delivery uses to name the file.
                if (!File.Exists(helpers.GenerateEmailFileName(account, uidl, Path.GetFileName(folderName))))
                {
                    Logger.LogDebug("Deleting uidl {uidl} from the database", uidl);
                    await DeleteUidlFromDb(uidl);
                }//if
            } //foreach
#endregion
        } //try
        catch (Exception ex)
        {
            // Only the exception message is logged, not the stack trace.
            Logger.LogError("Error {error}", ex.Message);
        }

        // Counts matching rows and returns true only when the count is exactly 1; a count of 0, or
        // of 2 or more, returns false.
        async Task<bool> MessageExistsAsync(string uidl)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Count(RecNo) from messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName AND UIDL=@Uidl";
                // An empty ParentGroupId maps to "_default", the same value
                // PutToMessagesTableAsync writes, so this lookup finds rows inserted by this
                // class.
                cmd.Parameters.AddWithValue("@GroupId", string.IsNullOrEmpty(account.ParentGroupId) ? "_default" : account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@FolderName", Path.GetFileName(folderName));
                cmd.Parameters.AddWithValue("@Uidl", uidl);
                var result = await cmd.ExecuteScalarAsync();
                if ((result != null) && (result != DBNull.Value))
                {
                    // 1 if the record exists
                    return (Convert.ToInt32(result) == 1);
                } //if

                // 0 if the record does not exist
                return false;

            } //using
        } // MessageExistsAsync

        async Task DeleteUidlFromDb(string uidl)
        {
            using (var cmd = conn.CreateCommand())
            {
                // Matches on UIDL alone, with no group, user or folder condition.
                cmd.CommandText = "DELETE FROM messages WHERE UIDL=@Uidl";
                cmd.Parameters.AddWithValue("@Uidl", uidl);
                await cmd.ExecuteNonQueryAsync();
            } //using
        } // DeleteUidlFromDb

        // Collects the UIDLs of this account's rows in this folder, trimmed, for the second pass.
        async Task<List<string>> GetAllUidlsAsync()
        {
            var uidls = new List<string>();
            using (var cmd = conn.CreateCommand())
            {

                cmd.CommandText = "SELECT UIDL FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName";
                cmd.Parameters.AddWithValue("@GroupId", string.IsNullOrEmpty(account.ParentGroupId) ? "_default" : account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.Parameters.AddWithValue("@FolderName", Path.GetFileName(folderName));

                using (var dr = await cmd.ExecuteReaderAsync())
                {
                    while (dr.Read())
                    {
                        uidls.Add(dr["UIDL"].ToString().Trim());
                    } //while
                } //using
            } //using
            return uidls;
        } //GetAllUidlsAsync
    } // AdjustFolderAsync

    /// <summary>
    /// Returns early unless the last adjustment date, kept through helpers, is at least ten days
    /// old. Example: last run on the 1st at noon, called on the 8th: the 8th minus 10 days falls
    /// before the 1st, so the method logs the next due date, the 11th at noon, and returns. The new
    /// date is saved only after every account has been processed, so an exception escaping the loop
    /// leaves the old date and the next call tries again.
    /// </summary>
    public async Task AdjustMailboxesAsync()
    {
        int adjustmentDays = 10;

        // Is the time come to do it?
        var lastAdjustmentDate = await helpers.GetLastAdjustmentDateAsync();
        // The comparison is strict, so a last run exactly ten days ago lets the adjustment
        // proceed.
        if (lastAdjustmentDate > DateTime.Now.AddDays(-adjustmentDays))
        {
            Logger.LogInformation("Last account adjustment was done on {date}. Next - after {nextDate}.", lastAdjustmentDate,
                lastAdjustmentDate.AddDays(adjustmentDays));
            return;
        } // if

        // The time has come to adjust folders
        if (!Directory.Exists(outbox))
        {
            Logger.LogInformation("Outbox does not exist. Creating {outbox}", outbox);
            Directory.CreateDirectory(outbox);
        }

        var accounts = await accountList.GetAllAccountsAsync();
        Logger.LogInformation("Adjusting {Count} accounts", accounts.Count);
        foreach (var account in accounts)
        {
            // Folder layout: a domain-group folder, a subfolder named by account Id, and mail
            // folders below that.
            var dgFolderName = helpers.GenerateDomainGroupFolderName(account.ParentGroupId);
            if (!Directory.Exists(dgFolderName))
            {
                Logger.LogInformation("Domain group folder {dgFolderName} does not exist. Creating it", dgFolderName);
                Directory.CreateDirectory(dgFolderName);
            } // if
            var accountFolderName = StringUtils.NormalizePath(Path.Combine(dgFolderName, account.Id));
            if (!Directory.Exists(accountFolderName))
            {
                Logger.LogInformation("Account folder {accountFolderName} does not exist. Creating it", accountFolderName);
                Directory.CreateDirectory(accountFolderName);
            } // if

            // Only direct subfolders are treated as mail folders; deeper folders are not visited.
            var folders = Directory.GetDirectories(accountFolderName);
            foreach (var folderName in folders)
            {
                await AdjustFolderAsync(account, folderName);
            } // foreach
        } // foreach - account
        Logger.LogInformation("Adjustement has been completed");

        // Local time, matching the DateTime.Now comparison above.
        await helpers.SetLastAdjustmentDateAsync(DateTime.Now);
    }

    /// <summary>
    /// Creates the folder only when Storage:UseProtocolLogs is true; the path defaults to
    /// "logs/proto/".
    /// </summary>
    public void CreateProtocolLogsDirectory()
    {
        bool useProtocolLogs = config.GetValue<bool?>("Storage:UseProtocolLogs") ?? false;
        string protocolLogsPath = config.GetValue<string>("Storage:ProtocolLogsPath") ?? "logs/proto/";
        if (useProtocolLogs && !Directory.Exists(protocolLogsPath))
        {
            Directory.CreateDirectory(protocolLogsPath);
        }
    }

    /// <summary>
    /// Does nothing when the protocol log folder is missing. When it exists and protocol logging is
    /// on, the top-level files are deleted and counted. When it exists and protocol logging is off,
    /// the whole folder is removed recursively and any failure is ignored.
    /// </summary>
    public void ClearProtocolLogs()
    {
        bool useProtocolLogs = config.GetValue<bool?>("Storage:UseProtocolLogs") ?? false;
        string protocolLogsPath = config.GetValue<string>("Storage:ProtocolLogsPath") ?? "logs/proto/";
        if (Directory.Exists(protocolLogsPath))
        {
            if (useProtocolLogs)
            {
                if (!Directory.Exists(protocolLogsPath))
                {
                    Directory.CreateDirectory(protocolLogsPath);
                }
                else
                {
                    // The folder is known to exist at this point, so its files are wiped and the
                    // count is logged.
                    int cnt = WipeFiles(protocolLogsPath);
                    Logger.LogInformation("Deleted {Count} protocol log files", cnt);
                }//else
            }//if
            else
            {
                // If ProtocolLogs flag is off and the logs directory exists => delete it
                if (Directory.Exists(protocolLogsPath))
                {
                    try
                    {
                        Directory.Delete(protocolLogsPath, recursive: true);
                    }
                    catch
                    {
                        // Log directory is being used by serilog. 
                        // In this case we can not delete the directory
                        // We can not do anything
                    }//catch
                }//if
            }//else
        }//if

        // Deletes top-level files only and leaves subfolders alone; an exception from File.Delete
        // propagates out of ClearProtocolLogs.
        int WipeFiles(string path)
        {
            var files = Directory.GetFiles(path);
            int cnt = 0;
            foreach (string file in files)
            {
                File.Delete(file);
                cnt++;
            } // foreach
            return cnt;
        } // WipeFiles
    } // ClearProtocolLogs

    #endregion

    #region Mail Delivery and Retreiveing methods

    /// <summary>
    /// Inserts one messages row with Recent set and the other flags cleared, the parsed headers and
    /// subject, and an empty FromAddress. Size is the character count of mailData as passed in,
    /// before any normalizing done by callers when writing the file.
    /// </summary>
    private async Task PutToMessagesTableAsync(Account account, string folderName, string mailData, string uidl)
    {
        RetrieveHeadersAndSubject(mailData, out string subject, out string headers);

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO messages (GroupId,UserId,FolderName,UIDL,Uid,Received,Size,Seen,Answered,Flagged,Deleted,Draft,Recent,Headers,Subject,FromAddress) VALUES (@GroupId,@UserId,@FolderName,@UIDL,@Uid,@Received,@Size,false,false,false,false,false,true,@Headers,@Subject,'')";
            // Same "_default" substitution as the lookups in AdjustFolderAsync.
            cmd.Parameters.AddWithValue("@GroupId", string.IsNullOrEmpty(account.ParentGroupId) ? "_default" : account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            cmd.Parameters.AddWithValue("@UIDL", uidl);
            // The UID is read from folderinfo.json before the insert, and the counter is bumped
            // only after the insert succeeds. Example: UidNext 5 gives this row Uid 5, and the
            // file then holds 6.
            cmd.Parameters.AddWithValue("@Uid", GetUidNext(account, folderName));
            // Local time of insertion, not the message's own Date header; rows rebuilt by
            // AdjustFolderAsync get the time of the adjustment.
            cmd.Parameters.AddWithValue("@Received", DateTime.Now);
            cmd.Parameters.AddWithValue("@Size", mailData.Length);
            cmd.Parameters.AddWithValue("@Headers", headers);
            cmd.Parameters.AddWithValue("@Subject", subject);
            await cmd.ExecuteNonQueryAsync();
            Logger.LogDebug("Message with UIDL {uidl} has been inserted into the database for account {account}, folder {folderName}", uidl, account.Id, folderName);
            IncrementUidNext(account, folderName);
        }//using
    }//PutToMessagesTable

    /// <summary>
    /// Creates the target folder if needed, inserts the row, then writes the normalized text to the
    /// file named by the new UIDL, and returns that UIDL. If the file write throws, the row stays
    /// without a file until AdjustFolderAsync removes it.
    /// </summary>
    public async Task<string> DeliverMailToMailboxAsync(Account account, string folderName, string mailData, string mailFrom = "")
    {
        // The "n" format gives 32 hex digits with no hyphens; this becomes both the row's UIDL and
        // the file name.
        string UIDL = Guid.NewGuid().ToString("n");
        // The folder must exist before PutToMessagesTableAsync saves its folderinfo.json
        string mailFolder = helpers.GenerateFolderName(account, folderName, true);
        if (!Directory.Exists(mailFolder))
        {
            Directory.CreateDirectory(mailFolder);
        } // if
        // Put to the messages table
        await PutToMessagesTableAsync(account, folderName, mailData, UIDL);
        // Save to folder
        File.WriteAllText(helpers.GenerateEmailFileName(account, UIDL, folderName), mailData.NormalizeText());

        // Callers use the returned UIDL to find the stored message later.
        return UIDL;
    } //DeliverMailToMailboxAsync

    /// <summary>
    /// For each RecNo, looks up the source UIDL, reads that file, and stores the text under a new
    /// UIDL as a new row and a new file in destFolder; the source is left as is. The destination
    /// folder is not created here, so it must already exist for the file write.
    /// </summary>
    public void CopyMessages(Account account, string srcFolder, string destFolder, List<int> recNos)
    {
        string GetSrcFileName(int recNo)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT UIDL FROM messages WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@RecNo", recNo);
                // ExecuteScalar returns null when no row has this RecNo, so an unknown RecNo makes
                // ToString throw and ends the copy.
                var uidl = cmd.ExecuteScalar().ToString();
                return helpers.GenerateEmailFileName(account, uidl, srcFolder);
            }
        } //GetSrcFileName

        // Commit runs only after every message is copied; an exception leaves the loop before it,
        // and disposing an uncommitted transaction rolls it back, though files already written
        // stay on disk.
        using (var tr = conn.BeginTransaction())
        {
            foreach(var recNo in recNos)
            {
                string mailData = File.ReadAllText(GetSrcFileName(recNo));
                // A fresh UIDL keeps the copy independent of the source, so deleting either one
                // does not touch the other's file.
                string UIDL = Guid.NewGuid().ToString("n");
            
                // Put to the messages table
                PutToMessagesTableAsync(account, destFolder, mailData, UIDL).Wait();
                
                // Save to mailto folder
                File.WriteAllText(helpers.GenerateEmailFileName(account, UIDL, destFolder), mailData.NormalizeText());
            } //foreach
            
            tr.Commit();

        } //using
    } //CopyMessages

    /// <summary>
    /// Queues a direct delivery: a row with IsMailbagDelivery 0 and NextAttemptTime set to now, so
    /// the next GetDeliveryItemsAsync call can pick it up, plus the message text written unchanged
    /// to a GUID-named .eml file in the outbox. The row is inserted before the file is written, so
    /// a failed write leaves a row pointing at a missing file. Only the subject is kept from the
    /// parsed headers.
    /// </summary>
    public void AppendToDeliveryQueue(string mailFrom, string rcptTo, string msgData)
    {
        string fileName = Path.Combine(outbox, Guid.NewGuid().ToString("n") + ".eml");
        RetrieveHeadersAndSubject(msgData, out string subject, out _);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO deliveryqueue (Created,NextAttemptTime,FromAddress,ToAddress,FileName,IsMailbagDelivery,Subject) VALUES (@Created,@NextAttemptTime,@FromAddress,@ToAddress,@FileName,0,@Subject)";
            cmd.Parameters.AddWithValue("@Created", DateTime.Now);
            cmd.Parameters.AddWithValue("@NextAttemptTime", DateTime.Now);
            cmd.Parameters.AddWithValue("@FromAddress", mailFrom);
            cmd.Parameters.AddWithValue("@ToAddress", rcptTo);
            cmd.Parameters.AddWithValue("@FileName", Path.GetFileName(fileName));
            cmd.Parameters.AddWithValue("@Subject", subject);

            cmd.ExecuteNonQuery();
            
            File.WriteAllText(fileName, msgData);

        }//using
    } // AppendToDeliveryQueue
    /// <summary>
    /// Same as AppendToDeliveryQueue but flags the row with IsMailbagDelivery 1 and records the
    /// mailbag's destination server and port; ToAddress is the recipient's email address.
    /// </summary>
    public void AppendToMailbagDeliveryQueue(string mailFrom, MailbagRecipient recipient, string msgData)
    {
        string fileName = Path.Combine(outbox, Guid.NewGuid().ToString("n") + ".eml");
        RetrieveHeadersAndSubject(msgData, out string subject, out _);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "INSERT INTO deliveryqueue (Created,NextAttemptTime,FromAddress,ToAddress,FileName,IsMailbagDelivery,MailbagServer,MailbagPort,Subject) VALUES (@Created,@NextAttemptTime,@FromAddress,@ToAddress,@FileName,1,@MailbagServer,@MailbagPort,@Subject)";
            cmd.Parameters.AddWithValue("@Created", DateTime.Now);
            cmd.Parameters.AddWithValue("@NextAttemptTime", DateTime.Now);
            cmd.Parameters.AddWithValue("@FromAddress", mailFrom);
            cmd.Parameters.AddWithValue("@ToAddress", recipient.EmailAddress);
            cmd.Parameters.AddWithValue("@FileName", Path.GetFileName(fileName));
            cmd.Parameters.AddWithValue("@MailbagServer", recipient.Mailbag.DestinationServer);
            cmd.Parameters.AddWithValue("@MailbagPort", recipient.Mailbag.DestinationPort);
            cmd.Parameters.AddWithValue("@Subject", subject);

            cmd.ExecuteNonQuery();

            File.WriteAllText(fileName, msgData);

        } //using
    } // AppendToMailbagDeliveryQueue

    /// <summary>
    /// WAL mode is a persistent property of the SQLite database file, so repeating this before each
    /// fetch changes nothing after the first time.
    /// </summary>
    private async Task SetJournalModeAsync()
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "PRAGMA journal_mode=WAL;";
            await cmd.ExecuteNonQueryAsync();
        }//using
    } // SetJournalModeAsync

    /// <summary>
    /// Returns due rows (NextAttemptTime earlier than now) that are neither processing nor
    /// processed, latest due first, up to maxDeliveryThreads items. Example: five rows due with a
    /// limit of 3 gives the three with the latest NextAttemptTime; a limit of 0 gives an empty
    /// list. Rows are not marked here; StartDeliveryAsync does that. A read error is logged and
    /// whatever was collected so far is returned.
    /// </summary>
    public async Task<List<IDeliveryItem>> GetDeliveryItemsAsync(int maxDeliveryThreads)
    {
        await SetJournalModeAsync();

        List<IDeliveryItem> deliveryItems = new List<IDeliveryItem>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT RecNo,NextAttemptTime,Attempts,ToAddress,FromAddress,FileName,History,IsMailbagDelivery,MailbagServer,MailbagPort FROM deliveryqueue WHERE NextAttemptTime<@CurrentTime AND Processing=0 AND Processed=0 ORDER BY NextAttemptTime DESC";
            cmd.Parameters.AddWithValue("@CurrentTime", DateTime.Now);
            
            try
            {
                using (var dr = cmd.ExecuteReader())
                {
                    // Read is evaluated before the count check, so once the limit is reached the
                    // reader advances one extra row that is then discarded.
                    while (dr.Read() && (deliveryItems.Count < maxDeliveryThreads)) // We want only as many items as MaxDeliveryThreads
                    {
                        // A null or DBNull MailbagPort becomes 0; a DBNull MailbagServer or
                        // History becomes an empty string through ToString.
                        var di = new DeliveryItem
                        {
                            RecNo = Convert.ToInt32(dr["RecNo"]),
                            NextAttemptTime = Convert.ToDateTime(dr["NextAttemptTime"]),
                            Attempts = Convert.ToInt32(dr["Attempts"]),
                            ToAddress = dr["ToAddress"].ToString().Trim(),
                            FromAddress = dr["FromAddress"].ToString().Trim(),
                            FileName = dr["FileName"].ToString().Trim(),
                            History = dr["History"].ToString().Trim(),
                            IsMailbagDelivery = Convert.ToBoolean(dr["IsMailbagDelivery"]),
                            MailbagServer = dr["MailbagServer"].ToString().Trim(),
                            MailbagPort = ((dr["MailbagPort"] == null) || (dr["MailbagPort"] == DBNull.Value)) ? 0 : Convert.ToInt32(dr["MailbagPort"])
                        };
                        deliveryItems.Add(di);
                    }//while
                }//using
            }//try
            catch (Exception ex) 
            { 
                // The doubled braces make the message template print a literal "{mh}" instead of
                // treating it as a placeholder.
                Logger.LogError(ex, "{{mh}} Error: {error}", ex.Message);
            }//catch
        }//using
        return deliveryItems;

    }

    /// <summary>
    /// Setting Processing to 1 keeps the row out of GetDeliveryItemsAsync until EndDeliveryAsync or
    /// RetryDeliveryItemAsync clears it.
    /// </summary>
    public async Task StartDeliveryAsync(IDeliveryItem item)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE deliveryqueue SET ProcessingStarted=@ProcessingStarted,Processing=1 WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@ProcessingStarted", DateTime.Now);
            cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
            await cmd.ExecuteNonQueryAsync();
        }
    } // StartDeliveryAsync

    /// <summary>
    /// When deleting is false, the row stays with Processed 1, so it is never fetched again but
    /// still appears in GetDisplayDeliveryItemsAsync, and its file stays in the outbox;
    /// ProcessingStarted is overwritten with the end time. When deleting is true, the row is
    /// deleted and then its outbox file; File.Delete does not throw when the file is already gone.
    /// </summary>
    public async Task EndDeliveryAsync(IDeliveryItem item, bool deleting)
    {
        if (!deleting)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE deliveryqueue SET ProcessingStarted=@ProcessingStarted,Processing=0,Processed=1 WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@ProcessingStarted", DateTime.Now);
                cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
                await cmd.ExecuteNonQueryAsync();
            } // using
        }
        else
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM deliveryqueue WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
                await cmd.ExecuteNonQueryAsync();
                Logger.LogInformation("Delivery item {recNo} has been deleted from outbox", item.RecNo);
            } // using
            File.Delete(Path.Combine(outbox, item.FileName));
        } // else
    } // EndDeliveryAsync

    /// <summary>
    /// Increments Attempts, clears Processing and Processed so the row becomes eligible again,
    /// replaces History with item.History, and pushes NextAttemptTime forward by
    /// Services:Delivery:NextAttempt minutes (default 10). Example: at 12:00 with the key unset,
    /// the row is next eligible after 12:10.
    /// </summary>
    public async Task RetryDeliveryItemAsync(IDeliveryItem item)
    {
        int nextAttempt = config.GetValue<int?>("Services:Delivery:NextAttempt") ?? 10;
        using (var cmd = conn.CreateCommand())
        {
            // Two statements in one command text, run in order by Microsoft.Data.Sqlite; both bind
            // the same @RecNo.
            cmd.CommandText = "UPDATE deliveryqueue SET Attempts=Attempts+1 WHERE RecNo=@RecNo; UPDATE deliveryqueue SET NextAttemptTime=@NextAttemptTime,Processing=0,Processed=0,History=@History WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@NextAttemptTime", DateTime.Now.AddMinutes(nextAttempt));
            cmd.Parameters.AddWithValue("@History", item.History);
            cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
            await cmd.ExecuteNonQueryAsync();
        } // using
    } // RetryDeliveryItemAsync

    /// <summary>
    /// Removes every queue row, then every top-level file in the outbox, including files with no
    /// row. Directory.GetFiles throws if the outbox folder does not exist.
    /// </summary>
    public void WipeOutbox()
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM deliveryqueue";
            cmd.ExecuteNonQuery();
        } // using
        var files = Directory.GetFiles(outbox);
        foreach (string file in files)
        {
            File.Delete(file);
        } // foreach
    } // WipeOutbox

    private void UpdateRecentFlag(int recNo)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE messages SET Recent=0 WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", recNo);
            cmd.ExecuteNonQuery();
        }//using
    } //UpdateRecentFlag

    /// <summary>
    /// Lists this account's INBOX rows, oldest received first, as POP items holding UIDL and Size.
    /// It then clears Recent on the rows that had it, so after a POP listing those messages no
    /// longer count as recent for IMAP. The RecNos are collected while reading, and the updates run
    /// only after the reader is disposed, so no command runs while the reader is open.
    /// </summary>
    public List<IPopItem> RetrievePopItems(Account account)
    {
        List<IPopItem> popItems = new List<IPopItem>();
        List<int> recNos = new List<int>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT RecNo,UIDL,Size,Recent FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName='INBOX' ORDER BY RECEIVED";
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    popItems.Add(new PopItem
                    {
                        UIDL = dr["UIDL"].ToString().Trim(), 
                        Size = Convert.ToInt32(dr["Size"])
                    });
                    if (Convert.ToBoolean(dr["Recent"]))
                    {
                        recNos.Add(Convert.ToInt32(dr["RecNo"]));
                    }//if
                }//while
            }//using
            foreach(var recNo in recNos)
            {
                UpdateRecentFlag(recNo);
            }
        }//using
        return popItems;
    }//RetrievePopItems

    public int PurgePopMessages(Account account, List<IPopItem> items)
    {
        List<string> uidls = new List<string>();

        foreach(var item in items)
        {
            if(item.Deleted)
            {
                uidls.Add(item.UIDL);
                File.Delete(helpers.GenerateEmailFileName(account, item.UIDL, "INBOX"));
            }//if
        }//foreach

        List<String> uidlTmps = new List<String>();
        int i = 0;
        while(i < uidls.Count)
        {
            uidlTmps.Clear();
            using (var cmd = conn.CreateCommand())
            {
                // i advances inside the inner loop, so the outer while sees the progress and ends
                // once every UIDL has been bound.
                for (int j = 0; (j < 10) && (i < uidls.Count); j++, i++)
                {
                    uidlTmps.Add("@Uidl" + j);
                    cmd.Parameters.AddWithValue("@Uidl" + j, uidls[i]);
                }//for

                // Only the placeholder names are concatenated into the SQL; the UIDL values
                // themselves are bound as parameters.
                cmd.CommandText = "DELETE FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName='INBOX' AND UIDL IN (" + string.Join(',', uidlTmps.ToArray()) + ")";
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@UserId", account.Id);
                cmd.ExecuteNonQuery();
            }//using

        }//while
        return uidls.Count;
    }//PurgePopMessages

    #endregion

    #region Display Items handling
    /// <summary>
    /// Returns every queue row, processed ones included, newest created first, for display. SQLite
    /// table names are case-insensitive, so DeliveryQueue is the same table as deliveryqueue.
    /// </summary>
    public async Task<List<DisplayDeliveryItem>> GetDisplayDeliveryItemsAsync()
    {
        List<DisplayDeliveryItem> items = new List<DisplayDeliveryItem>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT RecNo,Created,NextAttemptTime,FromAddress,ToAddress,Subject,Attempts FROM DeliveryQueue ORDER BY Created DESC";
            using (var dr = await cmd.ExecuteReaderAsync())
            {
                while (dr.Read())
                {
                    items.Add(new DisplayDeliveryItem
                    {
                        RecNo = Convert.ToInt32(dr["RecNo"]),
                        Created = Convert.ToDateTime(dr["Created"]),
                        NextAttemptTime = Convert.ToDateTime(dr["NextAttemptTime"]),
                        FromAddress = dr["FromAddress"].ToString().Trim(),
                        ToAddress = dr["ToAddress"].ToString().Trim(),
                        Subject = dr["Subject"].ToString().Trim(),
                        Attempts = Convert.ToInt32(dr["Attempts"])
                    });
                } // while
            } // using
        } // using
        return items;
    } // GetDisplayDeliveryItemsAsync

    /// <summary>
    /// An unknown RecNo gives an empty name, and Path.Combine then returns the outbox folder path
    /// itself.
    /// </summary>
    private async Task<string> GetDeliveryItemFileName(int recNo)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT FileName FROM deliveryqueue WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", recNo);
            string fileName = (await cmd.ExecuteScalarAsync())?.ToString().Trim() ?? string.Empty;
            return Path.Combine(outbox, fileName);
        } //using
    } //GetDeliveryItemFileName

    /// <summary>
    /// In the unknown-RecNo case the path is the outbox folder, which File.Exists reports as false
    /// for a directory, so nothing is deleted and the DELETE affects no rows.
    /// </summary>
    public async Task DeleteDeliveryItemAsync(int recNo)
    {
        string fileName = await GetDeliveryItemFileName(recNo);
        if (File.Exists(fileName))
        {
            File.Delete(fileName);
        } //if

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM deliveryqueue WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", recNo);
            await cmd.ExecuteNonQueryAsync();
        } //using
    } //DeleteDeliveryItemAsync

    #endregion

    #region IMAP methods

    /// <summary>
    /// Reads the next UID from the folder's folderinfo.json under the account's mailbox root.
    /// </summary>
    public int GetUidNext(Account account, string folderName)
    {
        var folderInfoFileName = Path.Combine(helpers.GetMailboxRoot(account), folderName, "folderinfo.json");
        return FolderInfo.Load(folderInfoFileName).UidNext;
    }

    /// <summary>
    /// Load, add one, stamp LastUpdated, save; called after every row insert in
    /// PutToMessagesTableAsync.
    /// </summary>
    public void IncrementUidNext(Account account, string folderName)
    {
        var folderInfoFileName = Path.Combine(helpers.GetMailboxRoot(account), folderName, "folderinfo.json");
        FolderInfo folderInfo = FolderInfo.Load(folderInfoFileName);
        folderInfo.UidNext++;
        folderInfo.LastUpdated = DateTime.Now;
        folderInfo.Save(folderInfoFileName);
    } // IncrementUidNext

    /// <summary>
    /// Reads the UID validity value from the same folderinfo.json as the UID counter.
    /// </summary>
    public int GetUidlValidity(Account account, string folderName)
    {
        var folderInfoFileName = Path.Combine(helpers.GetMailboxRoot(account), folderName, "folderinfo.json");
        return FolderInfo.Load(folderInfoFileName).UidlValidity;
    }

    /// <summary>
    /// Overwrites the counter outright instead of incrementing it, and stamps LastUpdated.
    /// </summary>
    public void SetUidNext(Account account, string folderName, int uidNext)
    {
        var folderInfoFileName = Path.Combine(helpers.GetMailboxRoot(account), folderName, "folderinfo.json");
        FolderInfo folderInfo = FolderInfo.Load(folderInfoFileName);
        folderInfo.UidNext = uidNext;
        folderInfo.LastUpdated = DateTime.Now;
        folderInfo.Save(folderInfoFileName);
    }

    /// <summary>
    /// Renumbers the folder's rows from 1 in their current Uid order and returns one past the last
    /// UID assigned. Example: three rows get UIDs 1, 2 and 3, and the method returns 4; an empty
    /// folder returns 1.
    /// </summary>
    private int ResetFolderUids(Account account, string folderName)
    {
        var recNos = GetFolderRecNos(account, folderName);
        int uid = 1;
        foreach(var recNo in recNos)
        {
            UpdateUid(recNo, uid);
            uid++;
        }
        return uid;
    }//ResetFolderUids

    /// <summary>
    /// Raises UidlValidity by one and renumbers the rows. UidNext is set to the return value of
    /// ResetFolderUids plus one; with three rows that is 4 + 1 = 5. The rows are updated between
    /// the load and the save, and UpdateUid does not touch the JSON file.
    /// </summary>
    public void IncrementUidValidity(Account account, string folderName)
    {
        var folderInfoFileName = Path.Combine(helpers.GetMailboxRoot(account), folderName, "folderinfo.json");
        FolderInfo folderInfo = FolderInfo.Load(folderInfoFileName);
        folderInfo.UidlValidity++;
        folderInfo.UidNext = ResetFolderUids(account, folderName) + 1;
        folderInfo.LastUpdated = DateTime.Now;
        folderInfo.Save(folderInfoFileName);
    } // IncrementUidValidity

    /// <summary>
    /// Removes only this account's database rows; message files and folders on disk stay.
    /// </summary>
    public async Task DeleteMailboxAsync(Account account)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM messages WHERE GroupId=@GroupId AND UserId=@UserId";
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            await cmd.ExecuteNonQueryAsync();
        } // using

    } // DeleteMailboxAsync

    /// <summary>
    /// Removes only the rows for this folder; the folder and its files on disk stay.
    /// </summary>
    public async Task DeleteFolderAsync(Account account, string folderName)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName";
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            await cmd.ExecuteNonQueryAsync();
        } // using
    } // DeleteFolderAsync

    /// <summary>
    /// Counts over every row in the folder: exists is the row count, recent counts rows with Recent
    /// set, and unseen counts rows without Seen. Example: four rows, one recent, two seen gives
    /// exists 4, recent 1, unseen 2. UID validity and next UID come from folderinfo.json.
    /// </summary>
    public void GetImapMailboxInfo(Account account, string folderName, out int uidlValidity, out int exists, out int recent, out int unseen, out int uidNext)
    {
        var items = GetImapItems(account, folderName);
        uidlValidity = GetUidlValidity(account, folderName);
        uidNext = this.GetUidNext(account, folderName);
        exists = 0;
        recent = 0;
        unseen = 0;
        foreach(var item in items)
        {
            exists++;
            if (item.Recent) recent++;
            if (!item.Seen) unseen++;
        }
    }

    /// <summary>
    /// Looks the row up by UIDL alone, across all accounts and folders; with no matching row every
    /// flag stays false, and with several matches only the first row read is used.
    /// </summary>
    public void RetrieveFlags(string uidl, out bool seen, out bool answered, out bool flagged, out bool deleted, out bool draft)
    {
        seen = false;
        answered = false;
        flagged = false;
        deleted = false;
        draft = false;

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Seen, Answered, Flagged, Deleted, Draft FROM messages WHERE UIDL=@UIDL";
            cmd.Parameters.AddWithValue("@UIDL", uidl);
            using (var dr = cmd.ExecuteReader())
            {
                if (dr.Read())
                {
                    seen = Convert.ToBoolean(dr["Seen"]);
                    answered = Convert.ToBoolean(dr["Answered"]);
                    flagged = Convert.ToBoolean(dr["Flagged"]);
                    deleted = Convert.ToBoolean(dr["Deleted"]);
                    draft = Convert.ToBoolean(dr["Draft"]);
                } //if
            }//using
        } //using
    } //RetrieveFlags

    /// <summary>
    /// Any casing of "inbox" is rewritten to "INBOX", the spelling the POP methods query, so the
    /// update matches those rows. Example: "Inbox" becomes "INBOX".
    /// </summary>
    public void ResetRecent(Account account, string folderName)
    {
        if (String.Compare(folderName, "INBOX", true) == 0)
        {
            folderName = "INBOX";
        } // if

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE messages SET Recent=0 WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName";
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            cmd.ExecuteNonQuery();
        } //using
    } //ResetRecent

    /// <summary>
    /// Returns the folder's rows in Uid order, with Index holding each row's zero-based position.
    /// Example: UIDs 4, 7 and 9 get Index 0, 1 and 2. The INBOX casing is normalized as in
    /// ResetRecent.
    /// </summary>
    public List<ImapItem> GetImapItems(Account account, string folderName)
    {
        if (String.Compare(folderName, "INBOX", true) == 0)
        {
            folderName = "INBOX";
        } // if

        List<ImapItem> items = new List<ImapItem>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT RecNo,Uid,Uidl,Received,Headers,Size,Answered,Flagged,Deleted,Draft,Recent,Seen FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName ORDER BY Uid";
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@FolderName", folderName);

            using (var dr = cmd.ExecuteReader())
            {
                int msgNo = 0;

                while (dr.Read()) 
                {   
                    var item = new ImapItem
                    {
                        Index = msgNo,
                        RecNo = Convert.ToInt32(dr["RecNo"]),
                        Uid = Convert.ToInt32(dr["Uid"]),
                        Uidl = dr["Uidl"].ToString().Trim(),
                        Received = Convert.ToDateTime(dr["Received"]),
                        Size = Convert.ToInt32(dr["Size"]),
                        Answered = Convert.ToBoolean(dr["Answered"]),
                        Flagged = Convert.ToBoolean(dr["Flagged"]),
                        Deleted = Convert.ToBoolean(dr["Deleted"]),
                        Draft = Convert.ToBoolean(dr["Draft"]),
                        Recent = Convert.ToBoolean(dr["Recent"]),
                        Seen = Convert.ToBoolean(dr["Seen"]),
                        Headers = dr["Headers"].ToString().Trim()
                    };
                    items.Add(item);
                    msgNo++;
                } // while
            } // using
        } // using
        return items;
    } // GetImapItems

    /// <summary>
    /// Ordered by Uid so ResetFolderUids keeps the messages' relative order when it renumbers them;
    /// the folder name is used exactly as passed.
    /// </summary>
    private List<int> GetFolderRecNos(Account account, string folderName)
    {
        List<int> recNos = new List<int>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT RecNo FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName ORDER BY Uid";
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@FolderName", folderName);

            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    recNos.Add(Convert.ToInt32(dr["RecNo"]));
                } // while
            } // using
        } // using
        return recNos;
    }//GetFolderRecNos

    private void UpdateUid(int recNo, int uid)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE messages SET UID=@Uid WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@Uid", uid);
            cmd.Parameters.AddWithValue("@RecNo", recNo);
            cmd.ExecuteNonQuery();
        } // using
    } // UpdateUid

    /// <summary>
    /// Matches on UIDL alone, so every row carrying this UIDL is marked seen.
    /// </summary>
    public void SetSeenFlag(string uidl)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE messages SET Seen=true WHERE UIDL=@Uidl";
            cmd.Parameters.AddWithValue("@Uidl", uidl);
            cmd.ExecuteNonQuery();
        } // using
    } // SetSeenFlag

    public int SetTheFlags(Account account, string folderName, string[] flags, string sqlCondition, bool onoff)
    {
        string MakeFlagsSection()
        {
            StringBuilder sbFlags = new StringBuilder();
            for (int i = 0; i < flags.Length; i++)
            {
                sbFlags.Append($"{flags[i]}=@OnOff");
                if (i != flags.Length - 1)
                {
                    sbFlags.Append(',');
                } // if
            } // for
            return sbFlags.ToString();
        } // MakeFlagsSection

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE messages SET " + MakeFlagsSection() + " WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName AND " + sqlCondition;
            cmd.Parameters.AddWithValue("@OnOff", onoff);
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            return cmd.ExecuteNonQuery();
        } // using
    } // SetTheFlags

    /// <summary>
    /// Linear search that returns the list position of the item with this UID, which equals its
    /// Index from GetImapItems, or -1 when absent. Example: for UIDs 4, 7 and 9, UID 7 gives 1 and
    /// UID 5 gives -1.
    /// </summary>
    private static int GetMsgNo(int imapUid, List<ImapItem> imapItems)
    {
        for (int i = 0; i < imapItems.Count; i++)
        {
            if (imapItems[i].Uid == imapUid)
            {
                return i;
            } // if
        } // for
        return -1;
    } // GetMsgNo

    /// <summary>
    /// COUNT always returns one row, so the result is 0, never null, for an empty or unknown
    /// folder.
    /// </summary>
    public int GetCountOfMessages(Account account, string folderName)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Count(RecNo) from messages WHERE FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId";
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
    }

    /// <summary>
    /// Reads rows matching sqlCondition in Uid order. Each row is matched to its zero-based
    /// position in imapItems through GetMsgNo, and rows whose UID is not in that list are skipped.
    /// A row whose message file exists becomes a FetchItem; one whose file is missing adds its
    /// RecNo to orphanedItems, the form DeleteMessagesFromDatabase takes. sqlCondition is spliced
    /// in verbatim after the scope conditions. The GetMsgNo call per row makes the cost grow with
    /// rows times list length.
    /// </summary>
    public void GetSimpleFetchItems(string sqlCondition, Account account, string folderName, List<ImapItem> imapItems, out List<FetchItem> fetchItems, out List<int> orphanedItems)
    {
        fetchItems = new List<FetchItem>();
        orphanedItems = new List<int>();
        string cmdText = "SELECT RecNo, Uid, Uidl, Received, Size, Answered, Flagged, Deleted, Draft, Recent, Seen, Headers FROM messages WHERE GroupId=@GroupId AND UserId=@UserId AND FolderName=@FolderName AND " + sqlCondition + " ORDER BY Uid"; 
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = cmdText;
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    int uid = Convert.ToInt32(dr["Uid"]);
                    int msgNo = GetMsgNo(uid, imapItems);
                    if (msgNo > -1)
                    {
                        var fetchItem = new FetchItem
                        {
                            RecNo = Convert.ToInt32(dr["RecNo"]),
                            Uid = uid,
                            Number = msgNo,
                            FileName = helpers.GenerateEmailFileName(account, dr["Uidl"].ToString().Trim(), folderName),
                            Uidl = dr["Uidl"].ToString().Trim(),
                            Received = Convert.ToDateTime(dr["Received"]),
                            Size = Convert.ToInt32(dr["Size"]),
                            Answered = Convert.ToBoolean(dr["Answered"]),
                            Flagged = Convert.ToBoolean(dr["Flagged"]),
                            Deleted = Convert.ToBoolean(dr["Deleted"]),
                            Draft = Convert.ToBoolean(dr["Draft"]),
                            Recent = Convert.ToBoolean(dr["Recent"]),
                            Seen = Convert.ToBoolean(dr["Seen"]),
                            Headers = Convert.ToString(dr["Headers"]).Trim()
                        }; 
                        // Checks the file on disk before adding the item, so every returned
                        // FetchItem points at an existing file at the time of the check.
                        if(File.Exists(fetchItem.FileName))
                        {
                            fetchItems.Add(fetchItem);
                        }
                        else
                        {
                            orphanedItems.Add(fetchItem.RecNo);
                        }
                    } // if -- message was found
                } // while
            } // using
        } // using
    } // GetSimpleFetchItems

    /// <summary>
    /// Runs one DELETE per RecNo inside a transaction committed at the end, and sums the rows
    /// affected. An unknown RecNo adds 0, and a RecNo repeated in the list counts only once,
    /// because the second delete finds nothing.
    /// </summary>
    public int DeleteMessagesFromDatabase(List<int> recNos)
    {
        int ret = 0;
        using (var tr = conn.BeginTransaction())
        {
            foreach (var recNo in recNos)
            {

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM messages WHERE RecNo=@RecNo";
                    cmd.Parameters.AddWithValue("@RecNo", recNo);
                    ret += cmd.ExecuteNonQuery();
                } // using

            } // foreach

            tr.Commit();
        } // using
        return ret;
    } // DeleteMessagesFromDatabase

    /// <summary>
    /// Moves the directory first and then updates this account's rows to the new folder name; if
    /// Directory.Move throws, for example because the target already exists, the rows are left
    /// unchanged. folderinfo.json moves with the directory, so the UID counter carries over.
    /// </summary>
    public void RenameMailbox(Account account, string oldFolderName, string newFolderName)
    {
        string oldFolder = helpers.GenerateFolderName(account, oldFolderName, true);
        string newFolder = helpers.GenerateFolderName(account, newFolderName, false);
        Directory.Move(oldFolder, newFolder);

        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "UPDATE messages SET FolderName=@NewFolderName WHERE UserId=@UserId AND GroupId=@GroupId AND FolderName=@OldFolderName";
            cmd.Parameters.AddWithValue("@NewFolderName", newFolderName);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            cmd.Parameters.AddWithValue("@OldFolderName", oldFolderName);
            cmd.ExecuteNonQuery();
        } // using

    } // RenameMailbox

    /// <summary>
    /// Returns the stored Received time for this UID in this folder, or the current local time when
    /// no row matches.
    /// </summary>
    public DateTime GetInternalDate(Account account, int uid, string folderName)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT Received FROM messages WHERE UID=@Uid AND FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId";
            cmd.Parameters.AddWithValue("@Uid", uid);
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);

            object? result = cmd.ExecuteScalar();
            if ((result != null) && (result != DBNull.Value))
            {
                return Convert.ToDateTime(result);
            } // if
            return DateTime.Now;
        }
    }
    /// <summary>
    /// Returns null when no row matches; a stored DBNull becomes an empty string through
    /// Convert.ToString.
    /// </summary>
    public string GetMessageHeaders(Account account, int uid, string folderName)
    {
        using (var cmd = conn.CreateCommand())
        {

            cmd.CommandText = "SELECT Headers FROM messages WHERE UID=@Uid AND FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId";
            cmd.Parameters.AddWithValue("@Uid", uid);
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);

            object? headers = cmd.ExecuteScalar();

            return headers == null ? null : Convert.ToString(headers);
        } // using
    } // GetMessageHeaders

    /// <summary>
    /// Reads the stored file directly; a missing file throws FileNotFoundException.
    /// </summary>
    public string GetMessageBody(Account account, string uidl, string folderName)
    {
        return File.ReadAllText(helpers.GenerateEmailFileName(account, uidl, folderName));
    } // GetMessageBody

    /// <summary>
    /// With sqlString null, returns every UID in the folder; otherwise sqlString is spliced in
    /// verbatim before the scope conditions. Because AND binds tighter than OR, a condition
    /// containing OR needs its own parentheses to stay limited to this folder. Results come back in
    /// Uid order.
    /// </summary>
    public List<int> GetSearchResults(Account account, string folderName, string? sqlString)
    {
        List<int> imapUids = new List<int>();
        using (var cmd = conn.CreateCommand())
        {
            if (sqlString == null)
            {
                cmd.CommandText = "SELECT Uid FROM messages WHERE FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId ORDER BY Uid";
            }
            else
            {
                cmd.CommandText = "SELECT Uid FROM messages WHERE " + sqlString + " AND FolderName=@FolderName AND UserId=@UserId AND GroupId=@GroupId ORDER BY Uid";
            }
            cmd.Parameters.AddWithValue("@FolderName", folderName);
            cmd.Parameters.AddWithValue("@UserId", account.Id);
            cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    imapUids.Add(Convert.ToInt32(dr["Uid"]));
                } // while
            } // using
        } // using

        return imapUids;
    } // GetSearchResults

    /// <summary>
    /// Returns an empty string both when no row matches and when History is DBNull, since
    /// Convert.ToString turns DBNull into an empty string.
    /// </summary>
    public async Task<string> GetDeliveryHistoryAsync(int recNo)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT History FROM deliveryqueue WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", recNo);
            object? result = await cmd.ExecuteScalarAsync();
            return (result == null) ? string.Empty : Convert.ToString(result) ?? string.Empty;
        } // using
    }

    #endregion

}//MailHandler
