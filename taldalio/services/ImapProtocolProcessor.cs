/*
 * Runs one IMAP session. Execute refuses banned, locked-out or excess connections, greets, then
 * reads tagged command lines plus any literal announced as {n}. Each command is dispatched by name
 * to a Process method that writes untagged lines and a tagged OK, NO or BAD. LOGIN or AUTHENTICATE
 * sets Account. SELECT sets CurrentFolder and caches the folder's messages in imapItems, whose
 * list positions give the sequence numbers used by FETCH, STORE, SEARCH, COPY and EXPUNGE. STORE,
 * EXPUNGE and APPEND push untagged lines to other sessions on the same folder through
 * ProcessStatusChange; these are written at once while idling, or queued for CheckStatus.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using taldalio.data;
using taldalio.mime;
using taldalio.net;
using taldalio.utils;
using taldalio.abuseipdb;
using taldalio.openai;

namespace taldalio.services
{
    /// <summary>
    /// Members not declared here, such as Reader, Writer, Account, SendLine, ReceiveLine, IsSecure
    /// and InIdleState, come from ProtocolProcessorBase; one instance serves exactly one client
    /// connection and is driven by Execute.
    /// </summary>
    public class ImapProtocolProcessor : ProtocolProcessorBase
    {
        /// <summary>
        /// Picks the buffered path in SendFetchData: FETCH lines collect in buffer and go out only
        /// when it passes bufSize or at the final FlushBufferUTF. When false, each FETCH response
        /// is written straight away and literal bytes go raw to the base stream.
        /// </summary>
        private readonly bool bufferedOutput;
        /// <summary>
        /// Chooses between writing UTF-8 bytes directly to Writer.BaseStream and using Writer's own
        /// text methods in SendFetchData.
        /// </summary>
        private readonly bool useUTF = true;
        /// <summary>
        /// Hierarchy delimiter announced in LIST and LSUB replies. Client folder names use it, and
        /// SanitizeFolderName turns it into '/', so "INBOX.Sent" maps to the path "INBOX/Sent".
        /// </summary>
        private static readonly char separator = '.';
        /// <summary>
        /// Tag of the pending IDLE command, kept because the DONE line carries no tag and the
        /// completion reply must use the IDLE tag; empty when not idling.
        /// </summary>
        private string idleTag = "";
        /// <summary>
        /// Threshold of 32768 characters; the buffered send methods write the buffer only once its
        /// length exceeds this.
        /// </summary>
        private readonly int bufSize = 32 * 1024;
        /// <summary>
        /// Shared by SendLineBuffered, SendLineBufferedUTF and the two flush methods. Lines are
        /// appended with AppendLine, so each carries Environment.NewLine until written.
        /// </summary>
        private readonly StringBuilder buffer = new StringBuilder();
        /// <summary>
        /// Untagged lines reported by other connections that still wait to be sent here. The list
        /// is also the lock object guarding InIdleState, idleTag and the writes that other threads
        /// make through ProcessStatusChange.
        /// </summary>
        private List<string> statusChanges = new List<string>();
        /// <summary>
        /// Snapshot of the selected folder's messages: entry i is message sequence number i+1. It
        /// is null until the first SELECT, and is reloaded on SELECT, DONE, STORE, COPY and
        /// whenever CheckStatus flushes queued changes.
        /// </summary>
        private List<ImapItem> imapItems;
        private readonly IImapUtils imapUtils;
        private readonly ISequenceParser sequenceParser;

        /// <summary>
        /// Sanitized name (slashes, uppercase INBOX) of the selected folder. Null or empty means
        /// nothing is selected, which RequireLoginAndFolder rejects for commands that need a
        /// folder; CLOSE sets it back to empty.
        /// </summary>
        public string CurrentFolder { get; set; }

        public ImapProtocolProcessor(
            ILogger<IProtocolProcessor> logger,
            IConfiguration config,
            ConnectionList connections,
            IHelpers helpers,
            IImapUtils imapUtils,
            IAddressFilters addressFilters,
            IMailHandler mailHandler,
            IAutoLockout autoLockout,
            ICertificate certificate,
            ISequenceParser sequenceParser,
            IAccountList accountList,
            IOptions options,
            IServices services,
            ISpamAssassinSettings saSettings,
            IOpenAISettings openAISettings,
            IAbuseIPDbSettings abSettings,
            IAbuseIPDBHandler abuseIPDBHandler,
            IOpenAIProcessor openAIProcessor,
            IConnectionStats connectionStats
            )
            : base(logger, config, connections, helpers, addressFilters, mailHandler, autoLockout, certificate, accountList, abSettings, options, services, saSettings, openAISettings, abuseIPDBHandler, openAIProcessor, connectionStats)
        {
            // The protocol type feeds connectionStats.IncrementSuccessful and
            // connectionList.GetCount, the connection limit check in Execute.
            ProtocolType = ServerProtocols.Imap;
            this.imapUtils = imapUtils;
            this.sequenceParser = sequenceParser;
        }

        /// <summary>
        /// Appends and logs the line at once, but writes only after the buffer exceeds bufSize. The
        /// whole buffer is then trimmed, given one CRLF, encoded as UTF-8 and written to the base
        /// stream, bypassing Writer. Smaller amounts wait for FlushBufferUTF.
        /// </summary>
        public void SendLineBufferedUTF(string str)
        {
            buffer.AppendLine(str);
            WriteToLog(str);
            if (buffer.Length > bufSize)
            {
                // Trim removes the newline after the last buffered line, and the CRLF added here
                // puts a single line end back. For example, 33000 buffered characters become one
                // write, after which the buffer is emptied.
                byte[] data = Encoding.UTF8.GetBytes(buffer.ToString().Trim() + "\r\n");
                Writer.BaseStream.Write(data, 0, data.Length);
                buffer.Remove(0, buffer.Length);
            }
        }

        /// <summary>
        /// Same thresholded buffering as SendLineBufferedUTF, but the text goes through
        /// Writer.WriteLine, so Writer's encoding and NewLine decide the bytes sent.
        /// </summary>
        public void SendLineBuffered(string str)
        {
            buffer.AppendLine(str);
            WriteToLog(str);
            if (buffer.Length > bufSize)
            {
                Writer.WriteLine(buffer.ToString().Trim());
                buffer.Remove(0, buffer.Length);
            }
        }

        /// <summary>
        /// Writes whatever is left in the buffer through Writer without trimming. LOGOUT calls it
        /// so buffered lines go out before Execute leaves its loop.
        /// </summary>
        public void FlushBuffer()
        {
            if (buffer.Length > 0)
            {
                Writer.Write(buffer.ToString());
                buffer.Remove(0, buffer.Length);
            }
        }

        /// <summary>
        /// UTF-8 counterpart of FlushBuffer, writing to the base stream. SendFetchData calls it
        /// before the tagged completion so that buffered FETCH lines precede the OK.
        /// </summary>
        public void FlushBufferUTF()
        {
            if (buffer.Length > 0)
            {
                byte[] data = Encoding.UTF8.GetBytes(buffer.ToString());
                Writer.BaseStream.Write(data, 0, data.Length);
                buffer.Remove(0, buffer.Length);
            }
        }

        /// <summary>
        /// Builds a tagged reply, e.g. tag "a1" and text "OK LIST completed" give "a1 OK LIST
        /// completed".
        /// </summary>
        private void SendLineTag(string tag, string str)
        {
            SendLine(tag + " " + str);
        }

        private void SendNotAuthenticated(string tag)
        {
            SendLineTag(tag, "NO Not yet authenticated");
        }

        private void SendSelectMailbox(string tag)
        {
            SendLineTag(tag, "NO Please select mailbox");
        }

        private void SendError(string tag, string message)
        {
            SendLineTag(tag, "BAD " + message);
        }

        /// <summary>
        /// Always announces the same base capabilities. It answers with the untagged CAPABILITY
        /// line first and then the tagged OK, as the protocol requires.
        /// </summary>
        private void ProcessCapabilityCommand(ImapCommand imapCommand)
        {
            List<string> capabilities = new()
            {
                "IMAP4",
                "IMAP4rev1",
                "LOGIN",
                "AUTH=PLAIN",
                "AUTH=LOGIN",
                "IDLE"
            };
            // STARTTLS is offered only on a plain connection that has not upgraded yet and has a
            // certificate to upgrade with. It goes first in the list; Execute's starttls case
            // checks the same conditions.
            if ((!IsSecure) && (!startTlsActive) && (certificate.Cert != null))
            {
                capabilities.Insert(0, "STARTTLS");
            }

            SendLine("* CAPABILITY " + string.Join(" ", capabilities));
            SendLineTag(imapCommand.Tag, "OK CAPABILITY completed");
        }

        /// <summary>
        /// Gate at the top of most commands. It replies NO and returns false when no account is
        /// logged in, or when requireFolder is set and nothing is selected. Callers must return on
        /// false, because the tagged reply has already been sent.
        /// </summary>
        private bool RequireLoginAndFolder(ImapCommand imapCommand, bool requireFolder)
        {
            if (Account == null)
            {
                SendNotAuthenticated(imapCommand.Tag);
                return false;
            }

            if (requireFolder && string.IsNullOrEmpty(CurrentFolder))
            {
                SendSelectMailbox(imapCommand.Tag);
                return false;
            }

            return true;
        }

        /// <summary>
        /// LOGIN takes exactly two arguments, user name and password. Any other count throws inside
        /// the try and reaches the client as BAD "Invalid Arguments".
        /// </summary>
        private void ProcessLoginCommand(ImapCommand imapCommand)
        {
            try
            {
                List<string> lst = StringUtils.SplitString(imapCommand.Arguments);
                if (lst.Count != 2)
                {
                    throw new Exception("Invalid Arguments");
                }

                string userName = lst[0];
                string password = lst[1];
                // Account is set straight from the result; null means wrong credentials and leaves
                // the session unauthenticated with a NO reply.
                Account = accountList.AuthenticateAccount(userName, password);
                if (Account != null)
                {
                    // The picked user name is used only in the log line below.
                    userName = StringUtils.PickUserName(userName);
                    SendLineTag(imapCommand.Tag, "OK LOGIN Completed");
                    // The stats update is awaited synchronously because the command loop is not
                    // asynchronous; it blocks this connection until it completes.
                    connectionStats.IncrementSuccessful(ProtocolType).GetAwaiter().GetResult();
                    logger.LogInformation("User {AccountId}/{GroupId} has been logged in as {UserName}", Account.Id, Account.ParentGroupId, userName);
                }
                else
                {
                    SendLineTag(imapCommand.Tag, "NO LOGIN failed");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one after authentication succeeded, clears Account. The
                // session then stays unauthenticated and the client gets BAD with the exception
                // message.
                Account = null;
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        /// <summary>
        /// SASL PLAIN. It sends an empty continuation and reads one base64 line holding
        /// authorization identity, NUL, user, NUL, password; the authorization identity is ignored.
        /// </summary>
        private void ProcessAuthenticatePlainCommand(ImapCommand imapCommand)
        {
            try
            {
                SendLine("+");
                string str = ReceiveLine(false);
                if (string.IsNullOrEmpty(str))
                {
                    throw new Exception("Invalid base64 data");
                }

                // Convert.FromBase64String throws FormatException on malformed input, which the
                // catch turns into BAD.
                byte[] data = Convert.FromBase64String(str);
                string[] strs = Encoding.UTF8.GetString(data).Split('\0');
                // Missing fields fall back to empty strings, so short input such as base64 of
                // "\0user" fails authentication with NO instead of throwing.
                _ = (strs.Length > 0) ? strs[0] : "";
                string userName = (strs.Length > 1) ? strs[1] : "";
                string password = (strs.Length > 2) ? strs[2] : "";
                Account = accountList.AuthenticateAccount(userName, password);
                if (Account != null)
                {
                    userName = StringUtils.PickUserName(userName);
                    SendLineTag(imapCommand.Tag, "OK AUTHENTICATE completed");
                    connectionStats.IncrementSuccessful(ProtocolType).GetAwaiter().GetResult();
                    logger.LogInformation("User {AccountId}/{GroupId} has been logged in as {UserName}", Account.Id, Account.ParentGroupId, userName);
                }
                else
                {
                    SendLineTag(imapCommand.Tag, "NO AUTHENTICATE failed");
                }
            }
            catch (Exception ex)
            {
                Account = null;
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        /// <summary>
        /// SASL LOGIN. Two prompts, the base64 of "Username:" and "Password:", are each answered by
        /// one base64 line. An empty answer or bad base64 throws and becomes BAD.
        /// </summary>
        private void ProcessAuthenticateLoginCommand(ImapCommand imapCommand)
        {
            try
            {
                // The base64 prompt is written right after '+' with no space between them.
                SendLine("+" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Username:")));
                string userName = ReceiveLine(false);
                if (string.IsNullOrEmpty(userName))
                {
                    throw new Exception("Invalid user name");
                }
                userName = Encoding.UTF8.GetString(Convert.FromBase64String(userName));
                SendLine("+" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Password:")));
                string password = ReceiveLine(false);
                if (string.IsNullOrEmpty(password))
                {
                    throw new Exception("Invalid password");
                }

                password = Encoding.UTF8.GetString(Convert.FromBase64String(password));
                Account = accountList.AuthenticateAccount(userName, password);
                if (Account != null)
                {
                    userName = StringUtils.PickUserName(userName);
                    SendLineTag(imapCommand.Tag, "OK AUTHENTICATE completed");
                    connectionStats.IncrementSuccessful(ProtocolType).GetAwaiter().GetResult();
                    logger.LogInformation("User {AccountId}/{GroupId} has been logged in as {UserName}", Account.Id, Account.ParentGroupId, userName);
                }
                else
                {
                    SendLineTag(imapCommand.Tag, "NO AUTHENTICATE failed");
                }
            }
            catch (Exception ex)
            {
                Account = null;
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        /// <summary>
        /// Sends BYE before the tagged OK; Execute sets exit after this returns, so the flush here
        /// is the last write of the session.
        /// </summary>
        private void ProcessLogoutCommand(ImapCommand imapCommand)
        {
            SendLine("* BYE Goodbye");
            SendLineTag(imapCommand.Tag, "OK LOGOUT completed");
            FlushBuffer();
        }

        /// <summary>
        /// Strips surrounding double quotes and uppercases the first case-insensitive occurrence of
        /// "inbox". It then turns the '.' delimiter into '/': "\"Inbox.Sent\"" becomes
        /// "INBOX/Sent". The match is a plain substring, so "Inboxes" becomes "INBOXes".
        /// </summary>
        private static string SanitizeFolderName(string folderName)
        {
            folderName = folderName.Trim('\"');
            int i = folderName.IndexOf("inbox", StringComparison.InvariantCultureIgnoreCase);
            if (i > -1)
            {
                // Five is the length of "inbox"; the matched letters are replaced in place with
                // the uppercase form.
                folderName = folderName.Remove(i, 5).Insert(i, "INBOX");
            }

            return folderName.Replace(separator, '/');
        }

        /// <summary>
        /// Expects exactly the reference and the mailbox pattern. A trailing delimiter is cut from
        /// the reference, so "INBOX." becomes "INBOX"; any other argument count throws.
        /// </summary>
        private static void ParseListCommand(string argument, out string reference, out string name)
        {
            reference = "";
            name = "";
            List<string> list = StringUtils.SplitString(argument);
            if (list.Count != 2)
            {
                throw new Exception("Invalid arguments");
            }

            reference = list[0];
            if (reference.EndsWith(separator))
            {
                reference = reference[..^1];
            }

            name = list[1];
        }

        /// <summary>
        /// The subscription flag is stored per folder in a folderinfo.json file inside that
        /// folder's directory.
        /// </summary>
        private bool IsSubscribed(string folderPath)
        {
            FolderInfo folderData = FolderInfo.Load(Path.Combine(folderPath, "folderinfo.json"));
            return folderData.Subscribed;
        }

        /// <summary>
        /// Recursive walk that emits one LIST or LSUB line, with empty attributes, per directory
        /// matching pattern. Each name is made relative by slicing off userFolder's length and
        /// dropping leading '/'. It then recurses into userFolder combined with that sanitized
        /// name.
        /// </summary>
        private void SendFolderNames(string userFolder, string currentPath, string pattern, bool subscribedOnly)
        {
            string[] directories = Directory.GetDirectories(currentPath, pattern);
            foreach (string directory in directories)
            {
                string folderName;
                folderName = directory[userFolder.Length..];
                while (folderName.StartsWith('/'))
                {
                    folderName = folderName[1..];
                }

                folderName = SanitizeFolderName(folderName);
                if (subscribedOnly)
                {
                    if (IsSubscribed(directory))
                    {
                        SendLine($"* LSUB () \"{separator}\" \"{folderName.Replace('\\', separator).Replace('/', separator)}\"");
                    }
                }
                else
                {
                    SendLine($"* LIST () \"{separator}\" \"{folderName.Replace('\\', separator).Replace('/', separator)}\"");
                }

                SendFolderNames(userFolder, Path.Combine(userFolder, folderName), pattern, subscribedOnly);
            }
        }

        /// <summary>
        /// Backs LIST and LSUB. It resolves the reference under the account's mailbox root, lists
        /// matching directories, and prints each path relative to the root with '/' and '\\' turned
        /// into the '.' delimiter, plus a \HasChildren or \HasNoChildren attribute.
        /// </summary>
        private void SendDirectories(string reference, string name, bool subscribedOnly)
        {
            // Chooses the child attribute by whether the directory has any subdirectory at all,
            // without applying the pattern.
            string ChildrenStatus(string dir)
            {
                if (Directory.GetDirectories(dir).Length == 0)
                {
                    return "\\HasNoChildren";
                }

                return "\\HasChildren";
            }

            string userDataPath = helpers.GetMailboxRoot(Account);
            // The root length is taken before the reference is appended, so the names printed stay
            // relative to the mailbox root and not to the reference.
            int rootLength = userDataPath.Length;
            if (!string.IsNullOrEmpty(reference))
            {
                // CombineWithinRoot throws for a reference that resolves outside the mailbox root;
                // the caller's catch reports that as BAD.
                userDataPath = CombineWithinRoot(userDataPath, SanitizeFolderName(reference));
            }

            // Only a name that is exactly "%" lists the top level, using "*" as the file-system
            // pattern. Any other name is sanitized and used as a Directory.GetDirectories pattern
            // over all depths, so "*" lists every folder below the reference.
            SearchOption searchOption = name == "%" ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories;
            string pattern = name == "%" ? "*" : SanitizeFolderName(name);
            string[] directories = Directory.GetDirectories(userDataPath, pattern, searchOption);
            string folderName;
            // With a reference, the reference folder itself is reported first, before the
            // directories found under it.
            if (!string.IsNullOrEmpty(reference))
            {
                folderName = userDataPath;
                folderName = folderName[rootLength..];
                if (subscribedOnly)
                {
                    if (IsSubscribed(userDataPath))
                    {
                        SendLine($"* LSUB ({ChildrenStatus(userDataPath)}) \"{separator}\" \"{folderName.Replace('\\', separator).Replace('/', separator)}\"");
                    }
                }
                else
                {
                    SendLine($"* LIST ({ChildrenStatus(userDataPath)}) \"{separator}\" \"{folderName.Replace('\\', separator).Replace('/', separator)}\"");
                }
            }

            foreach (string directory in directories)
            {
                folderName = directory;
                // The slice removes the root prefix, e.g. root "/m/u" and directory
                // "/m/u/INBOX/Sent" leave "/INBOX/Sent"; the loop below drops the leading '/'.
                folderName = folderName[rootLength..];
                while (folderName.StartsWith('/'))
                {
                    folderName = folderName[1..];
                }

                // Sanitizing here uppercases INBOX and yields '/' separators, which the Replace
                // calls in the reply then turn into '.', giving "INBOX.Sent".
                folderName = SanitizeFolderName(folderName);
                if (subscribedOnly)
                {
                    // For LSUB each folder's own folderinfo.json decides whether it appears;
                    // unsubscribed folders are skipped silently, not reported with attributes.
                    if (IsSubscribed(directory))
                    {
                        SendLine($"* LSUB ({ChildrenStatus(directory)}) \"{separator}\" \"{folderName.Replace('\\', separator).Replace('/', separator)}\"");
                    }
                }
                else
                {
                    SendLine($"* LIST ({ChildrenStatus(directory)}) \"{separator}\" \"{folderName.Replace('\\', separator).Replace('/', separator)}\"");
                }
            }
        }

        private void ProcessListCommand(ImapCommand imapCommand)
        {
            try
            {
                // LIST needs a login but no selected folder.
                if (!RequireLoginAndFolder(imapCommand, false))
                {
                    return;
                }

                ParseListCommand(imapCommand.Arguments, out string reference, out string name);
                // An empty reference with an empty name is the protocol's query for the delimiter.
                // It is answered with a \NoSelect entry that carries only the separator and an
                // empty name.
                if (reference == "" && name == "")
                {
                    SendLine($"* LIST (\\NoSelect) \"{separator}\" \"\"");
                }
                else
                {
                    SendDirectories(reference, name, false);
                }

                SendLineTag(imapCommand.Tag, "OK LIST completed");
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        /// <summary>
        /// OBRESET needs a login but no selected folder; the work is left to mailHandler.WipeOutbox
        /// and the reply is OK whenever that call returns.
        /// </summary>
        private void ProcessOBResetCommand(ImapCommand imapCommand)
        {
            if (!RequireLoginAndFolder(imapCommand, false))
            {
                return;
            }

            mailHandler.WipeOutbox();
            SendLineTag(imapCommand.Tag, "OK OBRESET completed");
        }

        /// <summary>
        /// Same flow as LIST but filtered by each folder's subscription flag. The login check sits
        /// outside the try, and parse errors become BAD.
        /// </summary>
        private void ProcessLSubCommand(ImapCommand imapCommand)
        {
            if (!RequireLoginAndFolder(imapCommand, false))
            {
                return;
            }

            try
            {
                ParseListCommand(imapCommand.Arguments, out string reference, out string name);
                if (reference == "" && name == "")
                {
                    SendLine($"* LSUB (\\NoSelect) \"{separator}\" \"\"");
                }
                else
                {
                    SendDirectories(reference, name, true);
                }

                SendLineTag(imapCommand.Tag, "OK LSUB completed");
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        /// <summary>
        /// The whole argument string is taken as the folder name. Its folderinfo.json is loaded,
        /// marked subscribed and saved back, and a failure in any step is reported as BAD.
        /// </summary>
        private void ProcessSubscribeCommand(ImapCommand imapCommand)
        {
            if (!RequireLoginAndFolder(imapCommand, false))
            {
                return;
            }

            string mailboxDir;
            try
            {
                mailboxDir = helpers.GenerateFolderName(Account, SanitizeFolderName(imapCommand.Arguments), false);
                string folderName = Path.Combine(mailboxDir, "folderinfo.json");
                FolderInfo folderData = FolderInfo.Load(folderName);
                folderData.Subscribed = true;
                folderData.Save(folderName);
                SendLineTag(imapCommand.Tag, "OK SUBSCRIBE completed");
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        /// <summary>
        /// Mirror of SUBSCRIBE that clears the flag; the folder stays on disk and keeps appearing
        /// in LIST.
        /// </summary>
        private void ProcessUnsubscribeCommand(ImapCommand imapCommand)
        {
            if (!RequireLoginAndFolder(imapCommand, false))
            {
                return;
            }

            string mailboxDir;
            try
            {
                mailboxDir = helpers.GenerateFolderName(Account, SanitizeFolderName(imapCommand.Arguments), false);
                string folderName = Path.Combine(mailboxDir, "folderinfo.json");
                FolderInfo folderData = FolderInfo.Load(folderName);
                folderData.Subscribed = false;
                folderData.Save(folderName);
                SendLineTag(imapCommand.Tag, "OK UNSUBSCRIBE completed");
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        /// <summary>
        /// Turns a client mailbox name into a directory under the account's mailbox root, e.g.
        /// "Inbox.Archive" gives root/INBOX/Archive. Names that resolve outside the root throw
        /// through CombineWithinRoot.
        /// </summary>
        private string MakeMailboxFolderName(string mailboxName)
        {
            string userDataPath = helpers.GetMailboxRoot(Account);
            // Only the first "inbox" match is uppercased, the same rule as SanitizeFolderName, so
            // both give the same spelling for a folder.
            int i = mailboxName.ToLower().IndexOf("inbox");
            if (i > -1)
            {
                mailboxName = mailboxName.Remove(i, 5).Insert(i, "INBOX");
            }

            // Delimiters are replaced before unquoting, so a quoted "\"INBOX.Work\"" ends up as
            // INBOX/Work.
            string name = StringUtils.Unquote(mailboxName.Replace(separator, '/'));
            if (name.Length == 0)
            {
                // An empty name would be the account's mailbox root, which is no mailbox
                throw new Exception("Invalid folder name");
            }

            return CombineWithinRoot(userDataPath, name);
        }

        /// <summary>
        /// Returns root combined with relative, but only if the fully resolved result is the root
        /// itself or lies beneath it. GetFullPath resolves ".." segments, so relative "../v" under
        /// root "/m/u" resolves to "/m/v" and throws. A rooted relative such as "/etc" makes
        /// Path.Combine return "/etc", which is rejected the same way.
        /// </summary>
        private static string CombineWithinRoot(string root, string relative)
        {
            string combined = Path.Combine(root, relative);
            // An empty root or combined path is resolved as the current directory, since
            // GetFullPath throws on an empty string.
            string fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root));
            string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(combined) ? "." : combined));
            // The prefix ends in a separator so that a sibling like "/m/u2" does not pass as being
            // inside "/m/u". The comparison is ordinal, so letter case must match exactly.
            string prefix = Path.EndsInDirectorySeparator(fullRoot) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
            if (!fullPath.Equals(fullRoot, StringComparison.Ordinal) && !fullPath.StartsWith(prefix, StringComparison.Ordinal))
            {
                throw new Exception("Invalid folder name");
            }

            // The combined path is returned as built, not the normalized full path used for the
            // check.
            return combined;
        }

        private void ProcessCreateCommand(ImapCommand imapCommand)
        {
            if (!RequireLoginAndFolder(imapCommand, false))
            {
                return;
            }

            try
            {
                // The name goes through SanitizeFolderName first and then MakeMailboxFolderName;
                // both apply the same INBOX and delimiter rules, so the second pass leaves it
                // unchanged.
                string name = SanitizeFolderName(imapCommand.Arguments);
                string mailboxDir = MakeMailboxFolderName(name);
                // An existing directory is reported as BAD "Folder already exists".
                // Directory.CreateDirectory also creates missing parents, so "a.b.c" makes a/b/c
                // in one step.
                if (Directory.Exists(mailboxDir))
                {
                    throw new Exception("Folder already exists");
                }

                Directory.CreateDirectory(mailboxDir);
                SendLineTag(imapCommand.Tag, "OK CREATE completed");
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        private void ProcessDeleteCommand(ImapCommand imapCommand)
        {
            if (!RequireLoginAndFolder(imapCommand, false))
            {
                return;
            }

            try
            {
                string mailboxDir = MakeMailboxFolderName(imapCommand.Arguments);
                if (!Directory.Exists(mailboxDir))
                {
                    throw new Exception("Folder was not found");
                }

                // Files directly in the folder are removed first. Directory.Delete with recursive
                // true then removes the rest, including subfolders and their files.
                foreach (string file in Directory.GetFiles(mailboxDir))
                {
                    File.Delete(file);
                }

                Directory.Delete(mailboxDir, true);
                // Disk removal happens before the database cleanup, which is waited for
                // synchronously. If the cleanup throws, the directory is already gone and the
                // client gets BAD.
                mailHandler.DeleteFolderAsync(Account, SanitizeFolderName(imapCommand.Arguments)).Wait();
                SendLineTag(imapCommand.Tag, "OK DELETE completed");
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        private void ProcessSelectCommand(ImapCommand imapCommand, bool examine)
        {
            if (!RequireLoginAndFolder(imapCommand, false))
            {
                return;
            }

            try
            {
                // An empty argument is answered with BAD before any path is built.
                if (imapCommand.Arguments.Length == 0)
                {
                    SendError(imapCommand.Tag, "Folder is not specified");
                    return;
                }

                string folderName = MakeMailboxFolderName(imapCommand.Arguments);
                if (!Directory.Exists(folderName))
                {
                    SendError(imapCommand.Tag, "Folder not found");
                    return;
                }

                // CurrentFolder is set before the message list is loaded, so a later exception
                // leaves the new folder selected with whatever imapItems held before.
                CurrentFolder = SanitizeFolderName(imapCommand.Arguments);
                imapItems = mailHandler.GetImapItems(Account, CurrentFolder);
                int uidValidity = mailHandler.GetUidlValidity(Account, CurrentFolder);
                int uidNext = mailHandler.GetUidNext(Account, CurrentFolder);
                int exists = imapItems.Count;
                // Recent counts messages flagged Recent. Unseen is the 1-based sequence number of
                // the first unseen message: items seen, seen, unseen give 3. It stays -1 when all
                // are seen, and then the UNSEEN line is left out.
                int recent = 0;
                int unseen = -1;
                for (int i = 0; i < imapItems.Count; i++)
                {
                    ImapItem imapItem = imapItems[i];
                    if (imapItem.Recent)
                    {
                        recent++;
                    }

                    if (unseen == -1 && !imapItem.Seen)
                    {
                        unseen = i + 1;
                    }
                }

                SendLine("* FLAGS (\\Answered \\Flagged \\Draft \\Deleted \\Seen)");
                SendLine($"* {exists} EXISTS");
                SendLine($"* {recent} RECENT");
                if (unseen > -1)
                {
                    SendLine($"* OK [UNSEEN {unseen}]");
                }

                SendLine($"* OK [UIDVALIDITY {uidValidity}]");
                SendLine($"* OK [UIDNEXT {uidNext}]");
                SendLine("* OK [PERMANENTFLAGS (\\Answered \\Flagged \\Draft \\Deleted \\Seen)]");
                // Only SELECT calls ResetRecent, and only after replying, so the RECENT count
                // already sent still includes those messages; EXAMINE leaves recent flags for a
                // later SELECT.
                if (examine)
                {
                    SendLineTag(imapCommand.Tag, "OK [READ-ONLY] EXAMINE completed");
                }
                else
                {
                    SendLineTag(imapCommand.Tag, "OK [READ-WRITE] SELECT completed");
                    mailHandler.ResetRecent(Account, CurrentFolder);
                }
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        private void ProcessStatusCommand(ImapCommand imapCommand)
        {
            if (!RequireLoginAndFolder(imapCommand, false))
            {
                return;
            }

            try
            {
                // STATUS works on any folder without selecting it; the counts come from
                // mailHandler, not from imapItems.
                imapUtils.ParseStatusCommandArgument(imapCommand.Arguments, out string folder, out List<string> statusItems);
                folder = SanitizeFolderName(folder);
                mailHandler.GetImapMailboxInfo(Account, folder, out int uidValidity, out int messages, out int recent, out int unseen, out int uidNext);
                StringBuilder statusItemValue = new ();
                foreach (string statusItem in statusItems)
                {
                    // Item names are matched case-insensitively and unknown ones are skipped.
                    // "(MESSAGES UNSEEN)" with 5 messages, 2 unseen gives "(MESSAGES 5 UNSEEN 2)".
                    switch (statusItem.ToLower())
                    {
                        case "messages":
                            statusItemValue.Append($"MESSAGES {messages} ");
                            break;
                        case "recent":
                            statusItemValue.Append($"RECENT {recent} ");
                            break;
                        case "uidnext":
                            statusItemValue.Append($"UIDNEXT {uidNext} ");
                            break;
                        case "uidvalidity":
                            statusItemValue.Append($"UIDVALIDITY {uidValidity} ");
                            break;
                        case "unseen":
                            statusItemValue.Append($"UNSEEN {unseen} ");
                            break;
                    }
                }

                // The folder is echoed in its sanitized form, and the trailing space left by the
                // last appended item is trimmed off.
                SendLine($"* STATUS \"{folder}\" ({statusItemValue.ToString().Trim()})");
                SendLineTag(imapCommand.Tag, "OK STATUS completed");
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        /// <summary>
        /// Reads exactly count bytes straight from the base stream, since literal sizes count
        /// octets and not characters. It stops early if Read returns 0 at end of stream, and logs
        /// the bytes actually received against those requested.
        /// </summary>
        private string ReceiveCountChars(int count)
        {
            byte[] data = new byte[count];
            int c = 0;
            using (MemoryStream ms = new MemoryStream())
            {
                while (c < count)
                {
                    // The same array is reused on every pass with at most the bytes still missing,
                    // and each chunk is copied to the memory stream before the next Read
                    // overwrites it.
                    int n = Reader.BaseStream.Read(data, 0, count - c);
                    if (n == 0)
                        break;
                    ms.Write(data, 0, n);
                    c += n;
                }
                WriteToLog($"Received {c} bytes.  Was requested {count} bytes");
                // The bytes are decoded as UTF-8 only after all have arrived, so a multi-byte
                // character split between reads still decodes correctly.
                return StringUtils.NormalizeText(Encoding.UTF8.GetString(ms.ToArray(), 0, c));
            }
        }

        /// <summary>
        /// Looks at the last whitespace-separated token of the command line; "{n}" there announces
        /// an n-byte literal, e.g. "a1 APPEND INBOX {310}" gives 310. Without such a token, or when
        /// nothing is logged in, it returns an empty string.
        /// </summary>
        private string ProcessLiteral(string receivedCommand)
        {
            string literal = "";
            List<string> arr = StringUtils.SplitString(receivedCommand);
            if (arr.Count > 0)
            {
                int index = arr.Count - 1;
                string literals = arr[index];
                if (literals.StartsWith('{') && literals.EndsWith('}'))
                {
                    int count = StringUtils.ToIntDef(StringUtils.Unbracket(literals, '{', '}'), -1);
                    // A token like "{x}" parses to -1 and throws. Nothing here catches it, so it
                    // leaves ReceiveImapCommand and Execute.
                    if (count == -1)
                    {
                        throw new Exception("Error parsing literal");
                    }

                    // Before login no command takes a literal: it is not asked for, and the command answers without it
                    if (Account == null)
                    {
                        return literal;
                    }

                    // The continuation request must come before the read, because the client sends
                    // the literal only after seeing it. The ReadLine afterwards consumes the
                    // remainder of the line that follows the literal bytes and discards it.
                    SendLine("+ Go ahead ...");
                    literal = ReceiveCountChars(count);
                    Reader.ReadLine();
                }
            }

            return literal;
        }

        /// <summary>
        /// Pairs the command line with its literal, if any. Only APPEND uses the literal, but every
        /// command line is checked for one.
        /// </summary>
        private ImapCmd ReceiveImapCommand()
        {
            string commandData = ReceiveLine(false);
            string literal = ProcessLiteral(commandData);
            return new ImapCmd()
            {
                CommandData = commandData,
                Literal = literal
            };
        }

        private void ProcessIdleCommand(ImapCommand imapCommand)
        {
            // IDLE needs a selected folder, since the changes it reports are tied to that folder's
            // sessions.
            if (!RequireLoginAndFolder(imapCommand, true))
            {
                return;
            }

            // Flushing the queue, replying and entering idle state happen under the same lock that
            // ProcessStatusChange takes. A change from another thread therefore lands either in
            // the flushed queue or after InIdleState is true, where it is written directly.
            lock (statusChanges)
            {
                CheckStatus();
                SendLine("+ idling");
                idleTag = imapCommand.Tag;
                InIdleState = true;
            }
        }

        /// <summary>
        /// Answers with the stored IDLE tag, since DONE has none. The list is reloaded outside the
        /// lock so later sequence numbers include the changes shown while idling.
        /// </summary>
        private void ProcessDoneCommand()
        {
            lock (statusChanges)
            {
                SendLine(idleTag + " OK IDLE completed");
                idleTag = "";
                InIdleState = false;
            }
            imapItems = mailHandler.GetImapItems(Account, CurrentFolder);
        }

        /// <summary>
        /// Sends an untagged line to every other session the connection list matches for this
        /// account and folder; this session is skipped because it has already sent its own reply.
        /// Errors are only logged, so a failed notification never fails the command.
        /// </summary>
        private void SendStatusChange(string info)
        {
            try
            {
                IEnumerable<ImapProtocolProcessor> processors = connectionList.GetMatchingImapProcessors(Account, CurrentFolder);
                // One is subtracted from the count because the matched list includes this session
                // itself.
                logger.LogDebug("Found {count} matching imap connections", processors.Count() - 1);
                foreach (ImapProtocolProcessor proc in processors)
                {
                    if (proc != this)
                    {
                        logger.LogDebug("Sending status change to imap connection {id:6}", proc.Id);
                        proc.ProcessStatusChange(info);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Error when notifying IMAP servers {message}", ex.Message);
            }
        }

        public void ProcessStatusChange(string info)
        {
            // Called from other connections' threads: the list and, while idling, the stream are shared
            lock (statusChanges)
            {
                // While idling the line is written to the client at once. Otherwise it waits in
                // the list until CheckStatus runs on NOOP, IDLE or CLOSE.
                if (InIdleState)
                {
                    SendLine(info);
                    return;
                }

                statusChanges.Add(info);
            }
        }

        /// <summary>
        /// If anything is queued, imapItems is reloaded before the lines are sent, so local
        /// sequence numbers match the state they describe; lines go out in arrival order and the
        /// queue is cleared. Locking again from ProcessIdleCommand is fine because C# locks are
        /// reentrant.
        /// </summary>
        private void CheckStatus()
        {
            lock (statusChanges)
            {
                if (statusChanges.Count > 0)
                {
                    imapItems = mailHandler.GetImapItems(Account, CurrentFolder);
                    foreach (string line in statusChanges)
                    {
                        SendLine(line);
                    }

                    statusChanges.Clear();
                }
            }
        }

        /// <summary>
        /// Builds "RFC822 {n}" plus CRLF for the whole message file, putting its UTF-8 bytes in
        /// literalBytes. n counts bytes, so text with a two-byte "é" is one more than its character
        /// count.
        /// </summary>
        private static string MakeRfc822(string fileName, ref byte[] literalBytes)
        {
            StringBuilder result = new StringBuilder();
            List<int> parts = new List<int>();
            string text = MakeBodyStructure(fileName, parts);
            literalBytes = Encoding.UTF8.GetBytes(text);
            result.Append($"RFC822 {{{literalBytes.Length}}}\r\n");

            return StringUtils.NormalizeText(result.ToString());
        }

        /// <summary>
        /// Like MakeRfc822 but with the body after the first blank line, labelled RFC822.TEXT.
        /// </summary>
        private static string MakeRfc822Text(string fileName, ref byte[] literalBytes)
        {
            StringBuilder result = new StringBuilder();
            List<int> parts = new List<int>();
            string text = MakeTextStructure(fileName, parts);
            literalBytes = Encoding.UTF8.GetBytes(text);
            result.Append($"RFC822.TEXT {{{literalBytes.Length}}}\r\n");

            return StringUtils.NormalizeText(result.ToString());
        }

        /// <summary>
        /// Uses the stored header text with no field list and no exclusion, so every header is
        /// returned, followed by the blank line MakeHeaderStructure adds.
        /// </summary>
        private static string MakeRfc822Header(string headers, ref byte[] literalBytes)
        {
            StringBuilder result = new StringBuilder();
            List<int> parts = new List<int>();
            List<string> pars = new List<string>();
            string text = MakeHeaderStructure(headers, parts, pars, false);
            literalBytes = Encoding.UTF8.GetBytes(text);
            result.Append($"RFC822.HEADER {{{literalBytes.Length}}}\r\n");

            return StringUtils.NormalizeText(result.ToString());
        }

        /// <summary>
        /// Encodes the text plus CRLF and writes it to the base stream directly, so Writer's
        /// NewLine and encoding play no part; logging happens after the write.
        /// </summary>
        public void SendUTF8Line(string str)
        {
            byte[] buf = Encoding.UTF8.GetBytes(str + "\r\n");
            Writer.BaseStream.Write(buf, 0, buf.Length);
            WriteToLog(str);
        }

        /// <summary>
        /// Applies a &lt;start.length&gt; partial range, counted in characters. Start -1 means no
        /// range: the whole text with an empty suffix. For 100 characters, start 90 and length 20
        /// give characters 90 to 99 and suffix "&lt;90&gt;". A start at or past the end gives an
        /// empty string but keeps the suffix.
        /// </summary>
        private static string PickPartial(string bodyText, int partialStart, int partialLength, ref string part)
        {
            if (partialStart > -1)
            {
                string result = "";
                if (partialStart < bodyText.Length)
                {
                    if (partialLength > -1)
                    {
                        if ((partialStart + partialLength) > bodyText.Length)
                        {
                            result = bodyText[partialStart..];
                        }
                        else
                        {
                            result = bodyText.Substring(partialStart, partialLength);
                        }
                    }
                    else
                    {
                        result = bodyText[partialStart..];
                    }
                }

                part = $"<{partialStart}>";
                return result;
            }

            part = "";
            return bodyText;
        }

        /// <summary>
        /// Serves BODY.PEEK[] with the file's raw bytes, without normalization or parsing. The
        /// reply is labelled BODY[] and this path sets no \Seen flag.
        /// </summary>
        private static string MakeJustBodyResponse(string fileName, ref byte[] literalBytes)
        {
            literalBytes = File.ReadAllBytes(fileName);
            return $"BODY[] {{{literalBytes.Length}}}\r\n";
        }

        private string MakeBodyResponse(string fileName, string headers, string messageDataItem, bool peek, ref byte[] literalBytes)
        {
            // The protocol answers a PEEK item under its plain name, so ".peek" is cut out.
            // "BODY.PEEK[HEADER]" becomes "BODY[HEADER]"; i > 0 skips a match at position 0.
            if (peek)
            {
                int i = messageDataItem.ToLower().IndexOf(".peek");
                if (i > 0)
                {
                    messageDataItem = messageDataItem.Remove(i, 5);
                }
            }

            StringBuilder result = new StringBuilder();
            // imapUtils splits the item into section name, numeric part path, header field names
            // and the partial range, with -1 values when no range is given.
            imapUtils.ParseBodyCommand(messageDataItem, out string section, out List<int> parts, out List<string> parameters, out int partialStart, out int partialLength);
            // No section name means a numeric part path or the whole message; the path is rebuilt
            // for the reply, so parts 1 and 2 give "BODY[1.2]".
            if (section == "")
            {
                string part = "";
                string bpart = PickPartial(MakeBodyStructure(fileName, parts), partialStart, partialLength, ref part);
                string sParts = "";
                for (int i = 0; i < parts.Count; i++)
                {
                    sParts += parts[i].ToString();
                    if (i < (parts.Count - 1))
                    {
                        sParts += ".";
                    }
                }

                literalBytes = Encoding.UTF8.GetBytes(bpart);
                result.Append($"BODY[{sParts}]{part} {{{literalBytes.Length}}}\r\n");
            }
            else if (section == "TEXT")
            {
                string part = "";
                string bpart = PickPartial(MakeTextStructure(fileName, parts), partialStart, partialLength, ref part);
                literalBytes = Encoding.UTF8.GetBytes(bpart);
                result.Append($"BODY[TEXT]{part} {{{literalBytes.Length}}}\r\n");
            }
            else if (section == "HEADER" || section == "MIME" || section == "HEADERS" || section == "HEADER.FIELDS" || section == "HEADER.FIELDS.NOT")
            {
                string part = "";
                bool headersNot = section == "HEADER.FIELDS.NOT";
                // Without a part path the stored header text is enough; with one, the whole file
                // is read so the part's own headers can be found. HEADER, HEADERS and MIME all
                // take this path, and only HEADER.FIELDS.NOT inverts the field filter.
                string bpart = PickPartial(MakeHeaderStructure((parts == null || parts.Count == 0) ? headers : GetMessageBody(fileName), parts, parameters, headersNot), partialStart, partialLength, ref part);
                literalBytes = Encoding.UTF8.GetBytes(bpart);
                // The reply label is the client's item up to ']' in uppercase, so
                // "body[header.fields (from to)]" is answered as "BODY[HEADER.FIELDS (FROM TO)]".
                // Any section not handled above adds nothing to the result.
                result.Append($"{messageDataItem[..(messageDataItem.IndexOf(']') + 1)].ToUpper()}{part} {{{literalBytes.Length}}}\r\n");
            }

            return StringUtils.NormalizeText(result.ToString());
        }

        private static string GetMessageBody(string fileName)
        {
            return File.ReadAllText(fileName);
        }

        private static MimeMessage LoadMimeMessage(string fileName)
        {
            return new MimeMessage(fileName);
        }

        /// <summary>
        /// Despite its name this returns text, not a structure. With no part path it returns the
        /// whole file. Otherwise it walks the 1-based path through SubItems, so parts 2 and 1
        /// select the first sub-item of the second. Any exception during loading or walking is
        /// reported as "Part not found".
        /// </summary>
        private static string MakeBodyStructure(string fileName, List<int> parts)
        {
            if (parts == null || parts.Count == 0)
            {
                // Reading with ReadLine and AppendLine rewrites every line end to
                // Environment.NewLine before NormalizeText runs.
                StringBuilder fullText = new StringBuilder();
                using (StreamReader sr = new StreamReader(fileName))
                while (sr.Peek() != -1)
                {
                    string s = sr.ReadLine();
                    fullText.AppendLine(s);
                }
                return StringUtils.NormalizeText(fullText.ToString());
            }

            try
            {
                MimeMessage mess = LoadMimeMessage(fileName);
                if (mess.Content.IsMultipart)
                {
                    MimeItem item = mess.Content;
                    for (int i = 0; i < parts.Count; i++)
                    {
                        item = item.SubItems[parts[i] - 1];
                        if (item == null)
                        {
                            throw new Exception("Part not found");
                        }
                    }

                    StringBuilder result = new StringBuilder();
                    result.Append(item.ContentText);
                    return StringUtils.NormalizeText(result.ToString());
                
                }
              
                // A single-part message has only part 1, its content; any other path on it returns
                // the whole message as text.
                if (parts.Count == 1 && parts[0] == 1)
                {
                    return mess.Content.ContentText;
                }
                
                return mess.ToString();
                

            }
            catch
            {
                throw new Exception("Part not found");
            }
        }


        /// <summary>
        /// Body text without headers. With no part path, the file is read past the first empty line
        /// and everything after it is copied; a file with no empty line gives an empty result. A
        /// missing file throws "The message body not found".
        /// </summary>
        private static string MakeTextStructure(string fileName, List<int> parts)
        {
            if (parts == null || parts.Count == 0)
            {
                if (!File.Exists(fileName))
                {
                    throw new Exception("The message body not found");
                }

                StringBuilder fullText = new StringBuilder();
                using (StreamReader sr = new StreamReader(fileName))
                {
                    // The loop stops at the first empty line, or at null at end of file. That
                    // blank separator line is not copied.
                    string s = sr.ReadLine();
                    while (!string.IsNullOrEmpty(s))
                    {
                        s = sr.ReadLine();
                    }

                    while (sr.Peek() != -1)
                    {
                        s = sr.ReadLine();
                        fullText.AppendLine(s);
                    }
                }

                return StringUtils.NormalizeText(fullText.ToString());
            }

            try
            {
                MimeMessage mess = LoadMimeMessage(fileName);
                if (mess.Content.IsMultipart)
                {
                    MimeItem item = mess.Content;
                    for (int i = 0; i < parts.Count; i++)
                    {
                        item = item.SubItems[parts[i] - 1];
                        if (item == null)
                        {
                            throw new Exception("Part not found");
                        }
                    }

                    return item.Text;
                
                }
                
                return mess.Content.Text;
                

            }
            catch
            {
                throw new Exception("Part not found");
            }
        }

        /// <summary>
        /// Gets the header set, then filters it by the requested field names. With no part path,
        /// data holds header text; with one, it holds the whole message, and the headers come from
        /// the part the path leads to.
        /// </summary>
        private static string MakeHeaderStructure(string data, List<int> parts, List<string> parameters, bool headersNot)
        {
            MimeHeaders headers;
            if (parts == null || parts.Count == 0)
            {
                // Tabs are replaced by spaces before the header text is parsed.
                MimeMessage mess = new MimeMessage();
                mess.Content.ReadOnlyHeaders = true;
                data = data.Replace("\t", " ");
                mess.Read(new StringReader(data));
                headers = mess.Headers;
            }
            else
            {
                headers = new MimeHeaders();
                try
                {
                    MimeMessage mess = new MimeMessage();
                    mess.Read(new StringReader(data));
                    if (mess.Content.IsMultipart)
                    {
                        MimeItem content = mess.Content;
                        for (int i = 0; i < parts.Count; i++)
                        {
                            content = content.SubItems[parts[i] - 1];
                            if (content == null)
                            {
                                throw new Exception("Part not found");
                            }
                        }

                        foreach (MimeHeader mh in content.Headers)
                        {
                            headers.Add(mh);
                        }
                    }
                    else
                    {
                        foreach (MimeHeader mh in mess.Headers)
                        {
                            headers.Add(mh);
                        }

                        foreach (MimeHeader mh in mess.Content.Headers)
                        {
                            headers.Add(mh);
                        }
                    }
                }
                catch
                {
                    throw new Exception("Part not found");
                }
            }

            StringBuilder result = new StringBuilder();
            // HEADER.FIELDS.NOT with no names returns no headers at all. With names, it returns
            // every header whose name is not in the list. The match is exact and case-sensitive,
            // as List.Contains compares strings ordinally.
            if (headersNot)
            {
                if (parameters.Count > 0)
                {
                    foreach (MimeHeader mh in headers)
                    {
                        if (!parameters.Contains(mh.FieldName))
                        {
                            result.AppendLine(mh.ToString());
                        }
                    }
                }
            }
            else
            {
                // With no names every header is returned in stored order. With names, output
                // follows the requested order and includes only what GetHeaderByFieldName finds,
                // skipping names with no header.
                if (parameters.Count == 0)
                {
                    foreach (MimeHeader mh in headers)
                    {
                        result.AppendLine(mh.ToString());
                    }
                }
                else
                {
                    foreach (string s in parameters)
                    {
                        MimeHeader header = headers.GetHeaderByFieldName(s);
                        if (header != null)
                        {
                            result.AppendLine(header.ToString());
                        }
                    }
                }
            }

            // The added empty line ends the header block, as the protocol's header sections
            // include the blank line that separates it from the body.
            result.AppendLine();
            return StringUtils.NormalizeText(result.ToString());
        }

        private static string MakeInternalDate(DateTime dateTime)
        {
            // The trailing space separates this item from the next one in the FETCH list; the
            // caller trims whatever is left at the end.
            return $"INTERNALDATE \"{MimeUtils.DateTimeToImapDateTime(dateTime)}\" ";
        }

        private static string MakeSaveDate(string fileName)
        {
            // The save date is the file's last write time in local time, formatted the same way as
            // INTERNALDATE.
            FileInfo fi = new FileInfo(fileName);
            return $"SAVEDATE \"" + MimeUtils.DateTimeToImapDateTime(fi.LastWriteTime) + "\"";
        }

        /// <summary>
        /// Flags appear in a fixed order whatever the request. Seen with Flagged gives "FLAGS
        /// (\Seen \Flagged) ", and none gives "FLAGS () ".
        /// </summary>
        private static string MakeFlags(bool seen, bool answered, bool flagged, bool deleted, bool draft)
        {
            string flags = "";
            if (seen)
            {
                flags += "\\Seen ";
            }

            if (answered)
            {
                flags += "\\Answered ";
            }

            if (flagged)
            {
                flags += "\\Flagged ";
            }

            if (deleted)
            {
                flags += "\\Deleted ";
            }

            if (draft)
            {
                flags += "\\Draft";
            }

            return $"FLAGS ({flags.Trim()}) ";
        }

        private string MakeEnvelope(FetchItem fetchItem, DateTime internalDate)
        {
            MimeMessage mess;
            // Messages over 1 MiB (1048576 bytes) are never parsed in full; only their stored
            // headers are used. Smaller ones load the whole file and fall back to the headers if
            // parsing throws.
            if (fetchItem.Size > 1024 * 1024)
            {
                mess = MimeMessage.LoadHeaders(fetchItem.Headers);
            }
            else
            {
                try
                {
                    mess = LoadMimeMessage(fetchItem.FileName);
                }
                catch
                {
                    mess = MimeMessage.LoadHeaders(fetchItem.Headers);
                }
            }

            string envelope = imapUtils.MakeEnvelope(mess, internalDate, "UTF8");
            return $"ENVELOPE ({envelope.Trim()}) ";
        }

        /// <summary>
        /// BODY and BODYSTRUCTURE share imapUtils.MakeImapBodyStructure and differ only in its
        /// flag, false here and true below.
        /// </summary>
        private string MakeBody(string fileName)
        {
            MimeMessage mess = LoadMimeMessage(fileName);
            string body = imapUtils.MakeImapBodyStructure(mess.Content, false);
            return $"BODY ({body.Trim()}) ";
        }

        private string MakeBodyStructure(string fileName)
        {
            MimeMessage mess = LoadMimeMessage(fileName);
            string body = imapUtils.MakeImapBodyStructure(mess.Content, true);
            return $"BODYSTRUCTURE ({body.Trim()}) ";
        }

        private void SendFetchData(ImapCommand imapCommand, string mailboxName, bool isUid, string sequence, List<string> messageDataItems)
        {
            // For UID FETCH the bound for "*" is the folder's next UID and no item list is passed.
            // For plain FETCH it is the message count, with imapItems passed so sequence numbers
            // can be mapped.
            int uidNext = isUid ? mailHandler.GetUidNext(Account, CurrentFolder) : imapItems.Count;
            string condition = isUid ? sequenceParser.SequenceToSql(sequence, uidNext, null) : sequenceParser.SequenceToSql(sequence, uidNext, imapItems);
            // Parentheses keep a condition joined with OR together as one expression.
            if (condition.IndexOf("OR") > -1)
            {
                condition = "(" + condition + ")";
            }

            mailboxName = SanitizeFolderName(mailboxName);
            mailHandler.GetSimpleFetchItems(condition, Account, mailboxName, imapItems, out List<FetchItem> fetchItems, out List<int> recNos);
            foreach (FetchItem fetchItem in fetchItems)
            {
                List<byte[]> literals = new List<byte[]>();
                StringBuilder result = new StringBuilder();
                // Each item adds a text fragment ending in a space. Items that carry a literal
                // also add its bytes to literals in the same order, and their fragment ends in
                // "{n}" plus CRLF, where the unbuffered path later splits the text.
                foreach (string messageDataItem in messageDataItems)
                {
                    switch (messageDataItem.ToLower())
                    {
                        case "envelope":
                            result.Append(MakeEnvelope(fetchItem, fetchItem.Received));
                            break;
                        case "flags":
                            result.Append(MakeFlags(fetchItem.Seen, fetchItem.Answered, fetchItem.Flagged, fetchItem.Deleted, fetchItem.Draft));
                            break;
                        case "uid":
                            {
                                result.Append($"UID {fetchItem.Uid} ");
                                break;
                            }

                        case "rfc822.size":
                            {
                                result.Append($"RFC822.SIZE {fetchItem.Size} ");
                                break;
                            }

                        case "internaldate":
                            result.Append(MakeInternalDate(fetchItem.Received));
                            break;
                    
                        case "savedate":
                            result.Append(MakeSaveDate(fetchItem.FileName));
                            break;
                    
                        case "bodystructure":
                            result.Append(MakeBodyStructure(fetchItem.FileName));
                            break;
            
                        case "body":
                            result.Append(MakeBody(fetchItem.FileName));
                            break;
                    
                        default:
                            // Order matters: "body[" is tested before the peek forms, and
                            // "rfc822.header" and "rfc822.text" before plain "rfc822", which would
                            // otherwise match them too. Only the non-peek BODY[...] form sets
                            // \Seen.
                            if (messageDataItem.StartsWith("body[", StringComparison.OrdinalIgnoreCase))
                            {
                                byte[] literalBytes = null;
                                result.Append(MakeBodyResponse(fetchItem.FileName, fetchItem.Headers, messageDataItem, false, ref literalBytes));
                                literals.Add(literalBytes);
                                mailHandler.SetSeenFlag(fetchItem.Uidl);
                            }
                            else if (messageDataItem.StartsWith("body.peek[]", StringComparison.OrdinalIgnoreCase))
                            {
                                byte[] literalBytes = null;
                                result.Append(MakeJustBodyResponse(fetchItem.FileName, ref literalBytes));
                                literals.Add(literalBytes);
                            }
                            else if (messageDataItem.StartsWith("body.peek[", StringComparison.OrdinalIgnoreCase))
                            {
                                byte[] literalBytes = null;
                                result.Append(MakeBodyResponse(fetchItem.FileName, fetchItem.Headers, messageDataItem, true, ref literalBytes));
                                literals.Add(literalBytes);
                            }
                            else if (messageDataItem.StartsWith("rfc822.header", StringComparison.OrdinalIgnoreCase))
                            {
                                byte[] literalBytes = null;
                                result.Append(MakeRfc822Header(fetchItem.Headers, ref literalBytes));
                                literals.Add(literalBytes);
                            }
                            else if (messageDataItem.StartsWith("rfc822.text", StringComparison.OrdinalIgnoreCase))
                            {
                                byte[] literalBytes = null;
                                result.Append(MakeRfc822Text(fetchItem.FileName, ref literalBytes));
                                literals.Add(literalBytes);
                            }
                            else if (messageDataItem.StartsWith("rfc822", StringComparison.OrdinalIgnoreCase))
                            {
                                byte[] literalBytes = null;
                                result.Append(MakeRfc822(fetchItem.FileName, ref literalBytes));
                                literals.Add(literalBytes);
                            }
                            else
                            {
                                // Unrecognized items are echoed back with empty parentheses,
                                // without any error.
                                result.Append(messageDataItem + " () ");
                            }
                            break;
                    }
                }

                // In the buffered path, each message's response goes out as a text line through
                // buffer.
                if (bufferedOutput)
                {
                    if (useUTF)
                    {
                        SendLineBufferedUTF(string.Format("* {0} FETCH ({1})", fetchItem.Number + 1, StringUtils.RemoveTrailingBlanks(StringUtils.NormalizeText(result.ToString()))));
                    }
                    else
                    {
                        SendLineBuffered(string.Format("* {0} FETCH ({1})", fetchItem.Number + 1, StringUtils.RemoveTrailingBlanks(StringUtils.NormalizeText(result.ToString()))));
                    }
                }
                else
                {
                    if (useUTF)
                    {
                        // After normalization the text is split at each CRLF, giving one chunk per
                        // literal, ending with its "{n}" header. Each chunk is sent as a line
                        // followed by its raw bytes. Text after the last literal would form an
                        // extra chunk, so the counts would differ and the exception below fires.
                        if (literals.Count > 0)
                        {
                            string[] strs = StringUtils.RemoveTrailingBlanks(StringUtils.NormalizeText(result.ToString())).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                            if (strs.Length != literals.Count)
                            {
                                throw new Exception("Error processing literals");
                            }

                            for (int i = 0; i < literals.Count; i++)
                            {
                                if (i == 0)
                                {
                                    // Only the first chunk opens the response with "* n FETCH (".
                                    // Later chunks continue it, and the ")" sent after the loop
                                    // closes it once all literals are written.
                                    SendUTF8Line(string.Format("* {0} FETCH ({1}", fetchItem.Number + 1, strs[i].Trim()));
                                }
                                else
                                {
                                    SendUTF8Line(strs[i].Trim());
                                }

                                WriteToLog($"<<buffer of {literals[i].Length} bytes>>");
                                Writer.BaseStream.Write(literals[i], 0, literals[i].Length);
                            }

                            SendUTF8Line(")");
                        }
                        else
                        {
                            // Without literals the whole response fits on one line, with Number +
                            // 1 turning the zero-based number into a sequence number.
                            SendUTF8Line(string.Format("* {0} FETCH ({1})", fetchItem.Number + 1, StringUtils.RemoveTrailingBlanks(StringUtils.NormalizeText(result.ToString()))));
                        }
                    }
                    else
                    {
                        SendLine(string.Format("* {0} FETCH ({1})", fetchItem.Number + 1, StringUtils.RemoveTrailingBlanks(StringUtils.NormalizeText(result.ToString()))));
                    }
                }
            }

            // Anything still buffered must go out before the tagged completion below, or the
            // client would see OK before the data.
            if (bufferedOutput)
            {
                FlushBufferUTF();
            }

            if (isUid)
            {
                SendLineTag(imapCommand.Tag, "OK UID FETCH completed");
            }
            else
            {
                SendLineTag(imapCommand.Tag, "OK FETCH completed");
            }
        }

        private void ProcessFetchCommand(ImapCommand imapCommand, bool isUid)
        {
            if (!RequireLoginAndFolder(imapCommand, true))
            {
                return;
            }

            try
            {
                // The argument is split into the sequence set and the item list, which imapUtils
                // expands into single item names, with isUid passed along.
                imapUtils.SplitFetchCommandArguments(imapCommand.Arguments, out string sequence, out string fetchItems);
                List<string> messageDataItems = imapUtils.FillMessageDataItems(fetchItems, isUid);
                SendFetchData(imapCommand, CurrentFolder, isUid, sequence, messageDataItems);
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        private void ProcessStoreCommand(ImapCommand imapCommand, bool isUid)
        {
            if (!RequireLoginAndFolder(imapCommand, true)) 
            {  
                return; 
            }

            try
            {
                // As in FETCH, "*" is bounded by the next UID for UID STORE and by the message
                // count otherwise, where imapItems maps the sequence numbers.
                int uidNext = isUid ? mailHandler.GetUidNext(Account, CurrentFolder) : imapItems.Count;
                imapUtils.ParseFlagsCommandArgument(imapCommand.Arguments, out string sequence, out string itemName, out List<string> flags);
                string condition = isUid ? sequenceParser.SequenceToSql(sequence, uidNext, null) : sequenceParser.SequenceToSql(sequence, uidNext, imapItems);
                // Any item name containing '-' removes flags, and every other name, "FLAGS"
                // included, is passed with sign true. ".SILENT" suppresses only this session's
                // untagged replies.
                bool sign = !itemName.Contains('-');
                bool silent = itemName.ToLower().Contains("silent");
                logger.LogDebug("SQL Condition: {cond}", condition);
                int count = mailHandler.SetTheFlags(Account, CurrentFolder, flags.ToArray(), condition, sign);
                logger.LogDebug("Updated flags for {count} messages", count);
                // The sequence is expanded to plain numbers, UIDs or sequence numbers, and the
                // list is reloaded so the flags reported are the ones now stored.
                List<long> indexes = sequenceParser.GetNumbersFromSequence(sequence, uidNext);
                imapItems = mailHandler.GetImapItems(Account, CurrentFolder);
                if (isUid)
                {
                    // In UID mode items match by Uid and the reply also carries UID. In sequence
                    // mode the match is Index + 1, so index 0 answers to message 1.
                    foreach (ImapItem item in imapItems.Where(item => indexes.Contains(item.Uid)))
                    {
                        string result = $"* {item.Index + 1} FETCH ({MakeFlags(item.Seen, item.Answered, item.Flagged, item.Deleted, item.Draft).Trim()} UID {item.Uid})";
                        if (!silent)
                        {
                            SendLine(result);
                        }

                        // Other sessions on the folder are told about every change, even under
                        // .SILENT.
                        SendStatusChange(result);
                    }

                    SendLineTag(imapCommand.Tag, "OK UID STORE completed");
                }
                else
                {
                    foreach (ImapItem item in imapItems.Where(item => indexes.Contains(item.Index + 1)))
                    {
                        string result = $"* {item.Index + 1} FETCH ({MakeFlags(item.Seen, item.Answered, item.Flagged, item.Deleted, item.Draft).Trim()})";
                        if (!silent)
                        {
                            SendLine(result);
                        }

                        SendStatusChange(result);
                    }

                    SendLineTag(imapCommand.Tag, "OK STORE completed");
                }
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        /// <summary>
        /// Removes every message flagged Deleted from disk and the database. EXPUNGE lines are sent
        /// as it goes; silent is set by CLOSE, which sends its own tagged reply.
        /// </summary>
        private void ProcessExpungeCommand(ImapCommand imapCommand, bool silent = false)
        {
            int GetDeletedMessageIndex()
            {
                for (int i = 0; i < imapItems.Count; i++)
                {
                    if (imapItems[i].Deleted)
                    {
                        return i;
                    }
                }

                return -1;
            }

            if (!RequireLoginAndFolder(imapCommand, true))
            {
                return;
            }

            try
            {
                List<int> deletedIndexes = new List<int>();
                while (true)
                {
                    // The search always starts over from the front, and RemoveAt shifts later
                    // messages down by one, so each reported number is the current sequence
                    // number. With messages 1 to 5 and 2 and 4 deleted, this sends "2 EXPUNGE" and
                    // then "3 EXPUNGE".
                    int i = GetDeletedMessageIndex();
                    if (i <= -1)
                    {
                        break;
                    }

                    // Record numbers are collected during the loop and removed in one database
                    // call afterwards, while each file is deleted right away by its Uidl.
                    deletedIndexes.Add(imapItems[i].RecNo);
                    File.Delete(helpers.GenerateEmailFileName(Account, imapItems[i].Uidl, CurrentFolder));
                    imapItems.RemoveAt(i);
                    SendLine($"* {i + 1} EXPUNGE");
                    SendStatusChange($"* {i + 1} EXPUNGE");
                }

                int deleted = mailHandler.DeleteMessagesFromDatabase(deletedIndexes);
                logger.LogDebug("Deleted {count} records from the \"messages\" table", deleted);
                // The closing EXISTS tells the client the new message count after all removals.
                SendLine($"* {imapItems.Count} EXISTS");
                if (!silent)
                {
                    SendLineTag(imapCommand.Tag, "OK EXPUNGE completed");
                }
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        private void ProcessCloseCommand(ImapCommand imapCommand)
        {
            if (!RequireLoginAndFolder(imapCommand, true))
            {
                return;
            }

            try
            {
                // Queued changes are sent before expunging, so imapItems reflects the latest flags
                // when deleted messages are picked.
                CheckStatus();
                ProcessExpungeCommand(imapCommand, true);
                imapItems.Clear();
                // Clearing the list and the folder name deselects, so later FETCH or STORE get
                // "Please select mailbox" until the next SELECT.
                CurrentFolder = "";
                SendLineTag(imapCommand.Tag, "OK CLOSE completed");
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        private void ProcessAppendCommand(ImapCommand imapCommand, string literal)
        {
            // APPEND needs only a login. The target folder comes from the arguments, and the
            // message text is the literal read together with the command line.
            if (!RequireLoginAndFolder(imapCommand, false))
            {
                return;
            }

            try
            {
                imapUtils.ParseAppendCommandArgument(imapCommand.Arguments, out string folderName, out List<string> flags, out DateTime dateTime, out int messageSize);
                folderName = SanitizeFolderName(folderName);
                // A size of -1 means no usable "{n}" was parsed, so the command is refused.
                if (messageSize == -1)
                {
                    throw new Exception("Invalid arguments");
                }

                // UIDVALIDITY and the next UID are read before delivery, so APPENDUID reports the
                // next UID as it stood just before the message was stored.
                int uidValidity = mailHandler.GetUidlValidity(Account, folderName);
                int uid = mailHandler.GetUidNext(Account, folderName);
                string uidl = mailHandler.DeliverMailToMailboxAsync(Account, folderName, literal, "").Result;
                if (flags.Count > 0)
                {
                    // Flags are applied afterwards by matching the UIDL that delivery returned.
                    mailHandler.SetTheFlags(Account, folderName, flags.ToArray(), "UIDL='" + uidl + "'", true);
                }

                SendLineTag(imapCommand.Tag, $"OK [APPENDUID {uidValidity} {uid}] APPEND completed");
                // Other sessions on this folder get the new total as an untagged EXISTS line.
                SendStatusChange($"* {mailHandler.GetCountOfMessages(Account, folderName)} EXISTS");
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        private void ProcessUidCommand(ImapCommand origImapCommand)
        {
            // The tag and the UID arguments are parsed again as a new command, so the word after
            // UID becomes the command. "a5 UID FETCH 1:* FLAGS" is dispatched as FETCH with
            // arguments "1:* FLAGS".
            ImapCommand imapCommand = new ImapCommand(origImapCommand.Tag + " " + origImapCommand.Arguments);
            switch (imapCommand.Command.ToLower())
            {
                case "fetch":
                    ProcessFetchCommand(imapCommand, true);
                    break;
                case "store":
                    ProcessStoreCommand(imapCommand, true);
                    break;
                case "copy":
                    ProcessCopyCommand(imapCommand, true);
                    break;
                case "search":
                    ProcessSearchCommand(imapCommand, true);
                    break;
                default:
                    // Only FETCH, STORE, COPY and SEARCH may follow UID; anything else gets BAD
                    // with the original tag.
                    SendLineTag(imapCommand.Tag, "BAD Unkonwn UID command");
                    break;
            }
        }

        private void ProcessRenameCommand(ImapCommand imapCommand)
        {
            if (!RequireLoginAndFolder(imapCommand, false))
            {
                return;
            }

            try
            {
                imapUtils.ParseRenameCommand(imapCommand.Arguments, out string mailbox, out string newMailbox);
                // Both names are sanitized before mailHandler.RenameMailbox does the work, and any
                // failure there becomes BAD.
                mailHandler.RenameMailbox(Account, SanitizeFolderName(mailbox), SanitizeFolderName(newMailbox));
                SendLineTag(imapCommand.Tag, "OK RENAME completed");
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        private void ProcessCopyCommand(ImapCommand imapCommand, bool isUid)
        {
            if (!RequireLoginAndFolder(imapCommand, true)) 
            { 
                return; 
            }

            try
            {
                imapUtils.ParseCopyCommand(imapCommand.Arguments, out string sequence, out string destFolder);
                destFolder = SanitizeFolderName(destFolder);
                // A missing destination is refused with BAD, and the message starts with the
                // protocol's [TRYCREATE] code.
                if (!Directory.Exists(helpers.GenerateFolderName(Account, destFolder, false)))
                {
                    throw new Exception("[TRYCREATE] Destination folder does not exist");
                }

                // The sequence is expanded with "*" bounded by the next UID or by the message
                // count, and the list is reloaded before numbers are mapped to records.
                int uidNext = isUid ? mailHandler.GetUidNext(Account, CurrentFolder) : imapItems.Count;
                List<long> indexes = sequenceParser.GetNumbersFromSequence(sequence, uidNext);
                imapItems = mailHandler.GetImapItems(Account, CurrentFolder);
                List<int> recNos = new List<int>();
                if (isUid)
                {
                    // In UID mode every cached message whose Uid is in the set is copied, so UIDs
                    // with no message are simply skipped.
                    for (int i = 0; i < imapItems.Count; i++)
                    {
                        int uid = imapItems[i].Uid;
                        if (indexes.Contains(uid))
                        {
                            recNos.Add(imapItems[i].RecNo);
                        }
                    }

                    mailHandler.CopyMessages(Account, CurrentFolder, destFolder, recNos);
                    SendLineTag(imapCommand.Tag, "OK UID COPY completed");
                }
                else
                {
                    // In sequence mode message n is taken from position n - 1 of the list, so
                    // "2:3" copies the second and third messages.
                    foreach (int i in indexes.Select(v => (int)v))
                    {
                        recNos.Add(imapItems[i - 1].RecNo);
                    }

                    mailHandler.CopyMessages(Account, CurrentFolder, destFolder, recNos);
                    SendLineTag(imapCommand.Tag, "OK COPY completed");
                }
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        private void ProcessSearchCommand(ImapCommand imapCommand, bool isUid)
        {
            if (!RequireLoginAndFolder(imapCommand, true)) 
            {
                return; 
            }

            // Maps a UID to its zero-based position in imapItems, or -1 if no cached message has
            // it.
            int GetMessageNo(int uid)
            {
                for (int i = 0; i < imapItems.Count; i++)
                {
                    if (imapItems[i].Uid == uid)
                    {
                        return i;
                    }
                }

                return -1;
            }

            try
            {
                int uidNext = isUid ? mailHandler.GetUidNext(Account, CurrentFolder) : imapItems.Count;
                List<string> lines = imapUtils.ParseSearchCommandArgument(imapCommand.Arguments, uidNext);
                var sb = new StringBuilder();
                bool simple = true;
                // A criterion line whose first word is any of these keys turns off the
                // single-query path, and every message is then checked by SearchKeysMatch. Names
                // are compared case-insensitively and the first hit ends both loops.
                string[] simpleCommands = new string[] { "charset", "bcc", "body", "text", "cc", "keyword", "or", "sentbefore", "senton", "sentsince", "to", "uid", "unkeyword", "savedbefore", "savedon", "savedsince", "savedatesupported" };
                foreach (string line in lines)
                {
                    List<string> parts = StringUtils.SplitString(line);
                    foreach (string simpleCommand in simpleCommands)
                    {
                        if (string.Compare(parts[0], simpleCommand, true) == 0)
                        {
                            simple = false;
                            break;
                        }
                    }

                    if (!simple)
                    {
                        break;
                    }
                }

                int index;
                if (simple)
                {
                    // Without such keys the criteria become one SQL condition. In UID mode results
                    // print as given; otherwise each is looked up by Uid in imapItems and printed
                    // as its sequence number.
                    string condition = imapUtils.MakeSqlString(lines, isUid, uidNext, imapItems);
                    foreach (int uidOrRecNo in mailHandler.GetSearchResults(Account, CurrentFolder, condition))
                    {
                        if (isUid)
                        {
                            sb.Append(uidOrRecNo.ToString() + " ");
                        }
                        else
                        {
                            int no = GetMessageNo(uidOrRecNo);
                            sb.Append((no + 1).ToString() + " ");
                        }
                    }

                    string resp = StringUtils.NormalizeText(sb.ToString()).Trim();
                    // An empty result still gets a bare "* SEARCH" line before the tagged OK, as
                    // the protocol expects.
                    if (resp.Length > 0)
                    {
                        SendLine("* SEARCH " + resp);
                    }
                    else
                    {
                        SendLine("* SEARCH");
                    }

                    SendLineTag(imapCommand.Tag, "OK Search completed");
                }
                else if (isUid)
                {
                    // Per-message path for UID SEARCH. SearchKeysMatch receives the message count,
                    // the UID, the 1-based sequence number, the cached item and the criteria, and
                    // matching UIDs are collected.
                    for (index = 0; index < imapItems.Count; index++)
                    {
                        var item = imapItems[index];
                        int uid = item.Uid;
                        if (imapUtils.SearchKeysMatch(Account, imapItems.Count, uid, index + 1, CurrentFolder, item, lines))
                        {
                            if (sb == null)
                            {
                                SendLine("* SEARCH " + uid.ToString());
                            }
                            else
                            {
                                sb.Append(uid.ToString() + " ");
                            }
                        }
                    }

                    if (sb != null)
                    {
                        string resp = StringUtils.NormalizeText(sb.ToString()).Trim();
                        if (resp.Length > 0)
                        {
                            SendLine("* SEARCH " + resp);
                        }
                        else
                        {
                            SendLine("* SEARCH");
                        }
                    }

                    SendLineTag(imapCommand.Tag, "OK SEARCH completed");
                }
                else
                {
                    // The same per-message check for plain SEARCH, collecting 1-based sequence
                    // numbers instead of UIDs.
                    for (index = 0; index < imapItems.Count; index++)
                    {
                        int uid = imapItems[index].Uid;
                        if (imapUtils.SearchKeysMatch(Account, imapItems.Count, uid, index + 1, CurrentFolder, imapItems[index], lines))
                        {
                            if (sb == null)
                            {
                                SendLine("* SEARCH " + (index + 1));
                            }
                            else
                            {
                                sb.Append((index + 1) + " ");
                            }
                        }
                    }

                    if (sb != null)
                    {
                        string resp = StringUtils.NormalizeText(sb.ToString()).Trim();
                        if (resp.Length > 0)
                        {
                            SendLine("* SEARCH " + resp);
                        }
                        else
                        {
                            SendLine("* SEARCH");
                        }
                    }

                    SendLineTag(imapCommand.Tag, "OK SEARCH completed");
                }
            }
            catch (Exception ex)
            {
                SendError(imapCommand.Tag, ex.Message);
            }
        }

        /// <summary>
        /// CHECK needs no login and does nothing but acknowledge.
        /// </summary>
        private void ProcessCheckCommand(ImapCommand imapCommand)
        {
            SendLineTag(imapCommand.Tag, "OK CHECK completed");
        }

        private void ProcessNoopCommand(ImapCommand imapCommand)
        {
            // NOOP is how a client that is not idling receives changes queued from other sessions;
            // CheckStatus sends them before the OK.
            CheckStatus();
            SendLineTag(imapCommand.Tag, "OK NOOP completed");
        }

        /// <summary>
        /// Refuses banned, locked-out or excess connections by sending an untagged BAD and
        /// throwing. Otherwise it greets and loops over commands until LOGOUT or a lost connection
        /// sets exit.
        /// </summary>
        public override void Execute()
        {
            if (IsBanned)
            {
                SendLine("BAD Your IP address is locked out");
                logger.LogError("Attempt to connect from a banned IP address {ipAddress}", Peer);
                throw new Exception("Connection from banned address");
            }

            if (autoLockout.IsLocked(Peer, out DateTime lockExpires))
            {
                SendLine("BAD Your IP address is locked out");
                logger.LogError("Attempt to connect from a locked out IP address {ipAddress}. Expires at {lockExpires}", Peer, lockExpires);
                throw new Exception("Connection from locked out address");
            }

            int imapLimit = services.Imap.Limit;
            // A limit of zero or less turns the connection cap off; otherwise the current IMAP
            // connection count must not exceed it.
            if (imapLimit > 0 && connectionList.GetCount(ProtocolType) > imapLimit)
            {
                SendLine("BAD Server busy, please try later");
                logger.LogWarning("IMAP server is busy: allowed {Allowed}, current {Current}", imapLimit, connectionList.GetCount(ProtocolType));
                throw new Exception("Too many IMAP connections");
            }

            SendLine("* OK " + GenerateGreeting(services.Imap.Greeting));
            bool exit = false;
            // Starts each session in plain mode, so CAPABILITY and STARTTLS can offer the upgrade.
            startTlsActive = false;
            do
            {
                ImapCmd imapCmd = ReceiveImapCommand();
                string commandData = imapCmd.CommandData;
                // A null line means the peer closed the connection. Setting exit ends the loop
                // after this pass.
                if (commandData == null)
                {
                    logger.LogError("Connection was unexpectedly interrupted by remote host");
                    exit = true;
                }

                string literal = imapCmd.Literal;
                ImapCommand imapCommand = new ImapCommand(commandData);
                // While idling, only a line equal to "done", in any case, is accepted; any other
                // line is refused with its tag and the session stays idle.
                if (InIdleState)
                {
                    if (string.Compare(imapCmd.CommandData, "done", true) == 0)
                    {
                        ProcessDoneCommand();
                    }
                    else
                    {
                        SendError(imapCommand.Tag, " Not supported in IDLE state");
                    }
                }
                else
                {
                    // Command names are matched in lower case, using the base class's culture.
                    switch (imapCommand.Command.ToLower(cultureInfo))
                    {
                        case "capability":
                            ProcessCapabilityCommand(imapCommand);
                            break;
                        case "starttls":
                            // Without a certificate, or once upgraded, STARTTLS is refused. The OK
                            // must be sent before SwitchToSSL, because the client starts the TLS
                            // handshake only after reading it.
                            if ((!startTlsActive) && (certificate.Cert != null))
                            {
                                if (IsSecure)
                                {
                                    SendError(imapCommand.Tag, "Not supported in TLS mode");
                                    break;
                                }

                                SendLineTag(imapCommand.Tag, "OK Begin TLS negotiation now");
                                SwitchToSSL();
                            }
                            else
                            {
                                SendError(imapCommand.Tag, "Not supported");
                            }
                            break;
                        case "login":
                            ProcessLoginCommand(imapCommand);
                            break;
                        // Each SASL mechanism has its own case name, and the handlers prompt for
                        // credentials with "+" lines.
                        case "authenticate_plain":
                            ProcessAuthenticatePlainCommand(imapCommand);
                            break;
                        case "authenticate_login":
                            ProcessAuthenticateLoginCommand(imapCommand);
                            break;
                        case "logout":
                            ProcessLogoutCommand(imapCommand);
                            // The loop ends after LOGOUT's BYE and OK have been flushed.
                            exit = true;
                            break;
                        case "list":
                            ProcessListCommand(imapCommand);
                            break;
                        case "obreset":
                            ProcessOBResetCommand(imapCommand);
                            break;
                        case "lsub":
                            ProcessLSubCommand(imapCommand);
                            break;
                        case "subscribe":
                            ProcessSubscribeCommand(imapCommand);
                            break;
                        case "unsubscribe":
                            ProcessUnsubscribeCommand(imapCommand);
                            break;
                        case "create":
                            ProcessCreateCommand(imapCommand);
                            break;
                        case "delete":
                            ProcessDeleteCommand(imapCommand);
                            break;
                        case "select":
                            ProcessSelectCommand(imapCommand, false);
                            break;
                        case "examine":
                            ProcessSelectCommand(imapCommand, true);
                            break;
                        case "status":
                            ProcessStatusCommand(imapCommand);
                            break;
                        case "idle":
                            ProcessIdleCommand(imapCommand);
                            break;
                        case "fetch":
                            ProcessFetchCommand(imapCommand, false);
                            break;
                        case "store":
                            ProcessStoreCommand(imapCommand, false);
                            break;
                        case "expunge":
                            ProcessExpungeCommand(imapCommand);
                            break;
                        case "close":
                            ProcessCloseCommand(imapCommand);
                            break;
                        case "append":
                            // Only APPEND uses the literal that ReceiveImapCommand read together
                            // with this command line.
                            ProcessAppendCommand(imapCommand, literal);
                            break;
                        case "rename":
                            ProcessRenameCommand(imapCommand);
                            break;
                        case "copy":
                            ProcessCopyCommand(imapCommand, false);
                            break;
                        case "search":
                            ProcessSearchCommand(imapCommand, false);
                            break;
                        case "noop":
                            ProcessNoopCommand(imapCommand);
                            break;
                        case "check":
                            ProcessCheckCommand(imapCommand);
                            break;
                        case "uid":
                            ProcessUidCommand(imapCommand);
                            break;
                        default:
                            // Unrecognized command names are answered with BAD, and the session
                            // goes on reading commands.
                            SendLineTag(imapCommand.Tag, "BAD Unknown command");
                            break;
                    }
                }
            } while (!exit);
        }        
    }
}
