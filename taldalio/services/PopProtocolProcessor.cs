/*
 * Serves one POP3 session. It refuses banned, locked-out or over-limit peers, sends a greeting,
 * and then reads one command per line until QUIT, or an automatic lockout, ends the loop. A login
 * by USER and PASS or by AUTH PLAIN sets Account and loads the message list into popItems; every
 * mailbox command checks Account first and maps a client message number n to popItems[n - 1]. DELE
 * and RSET only change the Deleted flag on items, and PurgeMessages applies the flags to storage
 * when QUIT is received. Message text is read from the stored file for the message's UIDL in the
 * account's INBOX.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using taldalio.abuseipdb;
using taldalio.data;
using taldalio.net;
using taldalio.openai;
using taldalio.utils;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace taldalio.services
{
    public class PopProtocolProcessor : ProtocolProcessorBase
    {
        #region Variables
        /// <summary>
        /// Message list of the logged-in account, filled at login and reused by every later
        /// command. It is null before login, which PurgeMessages treats as nothing to purge.
        /// </summary>
        private List<IPopItem> popItems = null;
        #endregion

        #region Construction, destruction
        public PopProtocolProcessor(
            ILogger<IProtocolProcessor> logger,
            IConfiguration config,
            ConnectionList connectionList,
            IHelpers helpers,
            IAddressFilters addressFilters,
            IMailHandler mailHandler,
            IAutoLockout autoLockout,
            ICertificate certificate,
            IAccountList accountList,
            IServices services,
            ISpamAssassinSettings saSettings,
            IOpenAISettings openAISettings,
            IAbuseIPDbSettings abSettings,
            IOptions options,
            IAbuseIPDBHandler abuseIPDBHandler,
            IOpenAIProcessor openAIProcessor,
            IConnectionStats connectionStats) :
            base(logger,
                 config, 
                 connectionList,
                 helpers,
                 addressFilters,
                 mailHandler,
                 autoLockout,
                 certificate,
                 accountList,
                 abSettings,
                 options,
                 services,
                 saSettings,
                 openAISettings,
                 abuseIPDBHandler,
                 openAIProcessor,
                 connectionStats)
        {
            // The protocol type selects the connection count checked against the POP limit in
            // Execute and the successful-login counter.
            ProtocolType = ServerProtocols.Pop;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Sends the headers, the empty line and at most linesCount lines of the body of the stored
        /// message, lines beginning with a dot byte-stuffed. For example, TOP 1 5 on a message with
        /// a 3-line body sends all of it. The caller writes the "+OK" before this and the closing
        /// "." after it.
        /// </summary>
        private void SendTopNLines(string uidl, int linesCount)
        {
            var fileName = helpers.GenerateEmailFileName(Account, uidl, "INBOX");

            int count = 0;
            bool inBody = false;
            var sb = new StringBuilder();

            using (var sr = new StreamReader(fileName))
            {
                // Header lines are sent without counting; only lines after the first empty line
                // are counted. For example, with linesCount 2 the loop sends every header line,
                // the empty line, then two body lines, and stops once count reaches 2. With
                // linesCount 0, or a negative number, it stops right after the empty line, so only
                // the headers go out. A file with no empty line is sent whole, and the end of the
                // file stops the loop early.
                while ((!inBody || count < linesCount) && !sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    // Stuffing is done before the header or body test, so header lines that begin
                    // with a dot are stuffed as well.
                    sb.AppendLine(line.StartsWith('.') ? "." + line : line);
                    if (inBody)
                        count++;
                    // The empty line is appended before inBody turns true, so it is sent but not
                    // counted as a body line.
                    inBody = inBody || line == "";
                }
            }

            // The lines are collected in memory first and written to the stream in a single call
            // after NormalizeText.
            var bytes = Encoding.UTF8.GetBytes(sb.ToString().NormalizeText());

            WriteToLog($"Sending {bytes.Length} bytes");

            Writer.BaseStream.Write(bytes, 0, bytes.Length);
        }
        /// <summary>
        /// Reads the message's stored file whole, converts it and sends it as a multi-line reply:
        /// +OK, the text, then the closing dot line.
        /// </summary>
        private void SendMessageBody(string uidl)
        {
            var fileName = helpers.GenerateEmailFileName(Account, uidl, "INBOX");

            byte[] bytes = File.ReadAllBytes(fileName);

            string text = Encoding.UTF8.GetString(bytes);
            // Line endings are converted only when the file holds no CRLF at all. For example,
            // "a\nb" becomes "a\r\nb", while a file that already has one CRLF keeps any bare LF it
            // also has.
            if (!text.Contains("\r\n"))
            {
                text = text.Replace("\n", "\r\n");
            }
            // Byte-stuffs lines that begin with a dot, so the client does not read them as the end
            // of the message. For example, "a\r\n.\r\nb" becomes "a\r\n..\r\nb". The CRLF put
            // before the text for the match makes the first line count too.
            text = ("\r\n" + text).Replace("\r\n.", "\r\n..")[2..];

            bytes = Encoding.UTF8.GetBytes(text);

            // +OK goes out only after the file has been read and converted. A missing or
            // unreadable file therefore throws before any reply, and the catch in RETR can still
            // answer with -ERR.
            SendLine("+OK");

            WriteToLog($"Sending {bytes.Length} bytes...");
            Writer.BaseStream.Write(bytes, 0, bytes.Length);
            SendLine(".");
        }
        /// <summary>
        /// Asks the mail handler to remove the items flagged Deleted and logs the count it reports.
        /// The store is called only when at least one item is flagged. A null or empty list, as
        /// when QUIT comes before login, or a list with no flags, just logs that there is nothing
        /// to purge.
        /// </summary>
        private void PurgeMessages(List<IPopItem> popItems)
        {
            bool PurgeNeeded()
            {
                foreach (var popItem in popItems)
                {
                    if (popItem.Deleted)
                        return true;
                }

                return false;
            }

            if (popItems == null || popItems.Count == 0 || !PurgeNeeded())
            {
                logger.LogInformation("Nothing to purge");
                return;
            }

            int count = mailHandler.PurgePopMessages(Account, popItems);

            logger.LogInformation("{Count} messages have been purged", count);
        }
        #endregion

        /// <summary>
        /// Runs the session loop on the calling thread. Refusals before the greeting send an -ERR
        /// line and then throw, which ends Execute, and a null line from ReceiveLine also throws.
        /// The loop ends normally on QUIT or after a failed login that triggers an automatic
        /// lockout.
        /// </summary>
        public override void Execute()
        {
            // USER stores the name here for the next PASS. It lives for the whole session, so
            // after a failed PASS the client can send PASS again without repeating USER.
            string userName = "";

            if (IsBanned)
            {
                SendLine("-ERR Your IP address is locked out");
                logger.LogError("Attempt to connect from a banned IP address {ipAddress}", Peer);
                throw new Exception("Connection from banned address");
            }

            // The lockout is looked up by peer address, and lockExpires is used only in the log
            // entry.
            if (autoLockout.IsLocked(Peer, out DateTime lockExpires))
            {
                SendLine("-ERR Your IP address is locked out");
                logger.LogError("Attempt to connect from a locked out IP address {ipAddress}. Expires at {lockExpires}", Peer, lockExpires);
                throw new Exception("Connection from locked out address");
            }
            if (IsTrusted)
            {
                logger.LogInformation("Connection from trusted IP address {ipAddress}", Peer);
            }

            // A limit of 0 or less means no limit. The check is a strict greater-than, so with a
            // limit of 2 a count of 2 still passes and a count of 3 is refused.
            var allowed = services.Pop.Limit;

            if (allowed > 0 && connectionList.GetCount(ProtocolType) > allowed)
            {
                SendLine("-ERR Server busy, please try later");
                logger.LogWarning("POP server is busy: allowed {Allowed}, current {Current}", allowed, connectionList.GetCount(ProtocolType));
                throw new Exception("Too many POP3 connections");
            }

            SendLine("+OK " + GenerateGreeting(services.Pop.Greeting));

            bool disconnect = false;
            // startTlsActive starts false for each session, and CAPA and STLS read it to decide
            // whether STLS is offered.
            startTlsActive = false;

            do
            {
                string cmd = ReceiveLine(false) ?? throw new Exception("Connection was unexpectedly interrupted by remote host");

                // "AUTH PLAIN" is rewritten to the single word auth_plain so that ServerCommand
                // parses it as one command and takes any initial response as its argument.
                // Substring(10) drops the ten characters of "auth plain", so "AUTH PLAIN dXNlcg=="
                // becomes "auth_plain dXNlcg==". The prefix match ignores case, and the rest of
                // the line is kept as sent.
                if (cmd.ToLower().StartsWith("auth plain"))
                {
                    // Translate to SASL (AUTH=) PLAIN format
                    cmd = "auth_plain" + cmd.Substring(10);
                }

                commandsReceived++;
                var command = new ServerCommand(cmd, cultureInfo);

                // Commands are matched in lower case, so "Retr" and "RETR" are the same. NOOP,
                // CAPA, STLS and QUIT work before login, while every mailbox command answers "-ERR
                // Not yet authenticated" until Account is set.
                switch (command.Command.ToLower(cultureInfo))
                {
                    case "capa":
                        SendLine("+OK Capability list follows");
                        SendLine("USER");
                        SendLine("SASL PLAIN");
                        SendLine("TOP");
                        SendLine("UIDL");
                        // STLS is offered only when a certificate is loaded and the connection is
                        // neither marked secure nor already switched by STLS.
                        if (certificate.Cert != null && !IsSecure && !startTlsActive)
                        {
                            SendLine("STLS");
                        }
                        SendLine(".");
                        break;
                    case "stls":
                        if (!startTlsActive && certificate.Cert != null)
                        {
                            // A connection already marked secure is refused. Otherwise +OK is sent
                            // before SwitchToSSL, so the client starts the handshake after reading
                            // that reply.
                            if (IsSecure)
                            {
                                SendLine("-ERR Not supported in secure mode");
                            }
                            else
                            {
                                SendLine("+OK Begin TLS negotiation now");
                                SwitchToSSL();
                            }
                        }
                        else
                        {
                            SendLine("-ERR Not supported");
                        }
                        break;
                    case "auth_plain":
                        if (Account == null)
                        {
                            string data = null;

                            // With no argument, the server sends the "+ " continuation and reads
                            // the credentials from the next line. More than one argument leaves
                            // data null, and the reply is "-ERR Invalid parameters".
                            if (command.Arguments.Count == 0)
                            {
                                SendLine("+ ");
                                data = ReceiveLine(false);
                            }
                            else if (command.Arguments.Count == 1)
                            {
                                data = command.Arguments[0];
                            }

                            if (data != null)
                            {
                                var bytes = Convert.FromBase64String(data);
                                // The decoded text is split on NUL after leading and trailing NULs
                                // are trimmed. For example, NUL bob NUL secret, with an empty
                                // authorization identity, trims to bob NUL secret and splits into
                                // two parts, which takes the second branch. bob NUL bob NUL secret
                                // gives three parts with equal first two, which takes the first
                                // branch. Any other shape leaves both strings empty for
                                // AuthenticateAccount.
                                var ss = Encoding.ASCII.GetString(bytes).Trim('\0').Split('\0');
                                string ssUserName = "";
                                string ssPassword = "";
                                
                                if (ss.Length == 3 && ss[0] == ss[1])   // RFC 4616 standard.
                                {
                                    ssUserName = ss[0];
                                    ssPassword = ss[2];
                                }
                                else if (ss.Length == 2)    // Simplied non-compliant version (but should be quite safe due to TLS?).
                                {
                                    ssUserName = ss[0];
                                    ssPassword = ss[1];
                                }

                                Account = accountList.AuthenticateAccount(ssUserName, ssPassword);

                                if (Account != null)
                                {
                                    SendLine("+OK Mailbox ready");
                                    // GetResult blocks until the counter update completes, since
                                    // Execute is synchronous.
                                    connectionStats.IncrementSuccessful(ProtocolType).GetAwaiter().GetResult();
                                    // The message list is loaded once at login, and the numbers
                                    // the client uses afterwards refer to this list.
                                    popItems = mailHandler.RetrievePopItems(Account);

                                    logger.LogInformation("User {AccountId}/{GroupId} has been logged in as {UserName}. Mailbox contains {Count} messages", Account.Id, Account.ParentGroupId, ssUserName, popItems.Count);
                                }
                                else
                                {
                                    SendLine("-ERR LOGIN failed");

                                    // Each failed login reports an attempt to the lockout handler.
                                    // When the handler returns true, the loop ends after this
                                    // reply.
                                    if (autoLockout.HandleAutoLockout(Peer, LockReason.Attempts, "Attempts to hack a password", true))
                                        disconnect = true;
                                }
                            }
                            else
                            {
                                SendLine("-ERR Invalid parameters");
                            }
                        }
                        else
                        {
                            SendLine("-ERR Already authenticated");
                        }
                        break;
                    case "user":
                        if (Account == null)
                        {
                            if (command.Arguments.Count == 0)
                            {
                                SendLine("-ERR Invalid parameters");
                            }
                            else
                            {
                                userName = command.Arguments[0];
                                SendLine("+OK Send password...");
                            }
                        }
                        else
                        {
                            SendLine("-ERR Already authenticated");
                        }
                        break;
                    case "pass":
                        if (Account == null)
                        {
                            if (command.Arguments.Count == 0)
                            {
                                SendLine("-ERR Invalid parameters");
                            }
                            else
                            {
                                // PASS before USER is answered with an error and is reported to
                                // the lockout handler like a wrong password.
                                if (userName == "")
                                {
                                    SendLine("-ERR Send User Name first");

                                    if (autoLockout.HandleAutoLockout(Peer, LockReason.Attempts, "Attempts to hack a password", true))
                                        disconnect = true;
                                }
                                else
                                {
                                    var password = command.Arguments[0];
                                    Account = accountList.AuthenticateAccount(userName, password);

                                    if (Account != null)
                                    {
                                        SendLine("+OK Mailbox ready");
                                        connectionStats.IncrementSuccessful(ProtocolType).GetAwaiter().GetResult();

                                        popItems = mailHandler.RetrievePopItems(Account);

                                        logger.LogInformation("User {AccountId}/{GroupId} has been logged in as {UserName}. Mailbox contains {Count} messages", Account.Id, Account.ParentGroupId, userName, popItems.Count);
                                    }
                                    else
                                    {
                                        SendLine("-ERR Invalid credentials");

                                        if (autoLockout.HandleAutoLockout(Peer, LockReason.Attempts, "Attempts to hack a password", true))
                                            disconnect = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            SendLine("-ERR Already authenticated");
                        }
                        break;
                    case "stat":
                        if (Account != null)
                        {
                            // STAT sums the sizes of every item, including ones flagged Deleted.
                            // For two items of 100 and 250 octets it answers "+OK 2 350".
                            int size = 0;

                            if (popItems != null)
                            {
                                foreach (var popItem in popItems)
                                    size += popItem.Size;

                                SendLine($"+OK {popItems.Count} {size}");
                            }
                            else
                            {
                                SendLine("+OK 0 0");
                            }
                        }
                        else
                        {
                            SendLine("-ERR Not yet authenticated");
                        }
                        break;
                    case "list":
                        if (Account != null)
                        {
                            if (command.Arguments.Count == 0)
                            {
                                SendLine("+OK");
                                // Message numbers are 1-based, so the first item is listed as 1.
                                for (int i = 0; i < popItems.Count; i++)
                                {
                                    SendLine($"{i + 1} {popItems[i].Size}");
                                }

                                SendLine(".");
                            }
                            else
                            {
                                try
                                {
                                    // A non-numeric argument makes Convert.ToInt32 throw, and the
                                    // catch turns that into "-ERR Invalid parameters". A number
                                    // outside 1 to the item count, such as 3 with two items, gets
                                    // the out-of-range reply.
                                    var n = Convert.ToInt32(command.Arguments[0]);

                                    if (n > 0 && n <= popItems.Count)
                                        SendLine($"+OK {n} {popItems[n - 1].Size}");
                                    else
                                        SendLine("-ERR Parameter out of range");
                                }
                                catch
                                {
                                    SendLine("-ERR Invalid parameters");
                                }
                            }
                        }
                        else
                        {
                            SendLine("-ERR Not yet authenticated");
                        }
                        break;
                    case "uidl":
                        if (Account != null)
                        {
                            if (command.Arguments.Count == 0)
                            {
                                SendLine("+OK");

                                for (int i = 0; i < popItems.Count; i++)
                                {
                                    SendLine($"{ i + 1 } {popItems[i].UIDL}");
                                }

                                SendLine(".");
                            }
                            else
                            {
                                try
                                {
                                    var n = Convert.ToInt32(command.Arguments[0]);

                                    if (n > 0 && n <= popItems.Count)
                                        SendLine($"+OK {n} {popItems[n - 1].UIDL}");
                                    else
                                        SendLine("-ERR Parameter out of range");
                                }
                                catch
                                {
                                    SendLine("-ERR Invalid parameters");
                                }
                            }
                        }
                        else
                        {
                            SendLine("-ERR Not yet authenticated");
                        }
                        break;
                    case "top":
                        if (Account != null)
                        {
                            if (command.Arguments.Count == 2)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(command.Arguments[0]);

                                    if (n >= 1 && n <= popItems.Count)
                                    {
                                        // The line count is parsed before +OK is sent. A bad count
                                        // therefore still gets a single -ERR reply instead of a
                                        // multi-line reply cut short.
                                        int linesCount = Convert.ToInt32(command.Arguments[1]);
                                        SendLine("+OK");

                                        SendTopNLines(popItems[n - 1].UIDL, linesCount);

                                        SendLine(".");
                                    }
                                    else
                                    {
                                        SendLine($"-ERR Message no {n} does not exist");
                                    }
                                }
                                catch
                                {
                                    SendLine("-ERR Invalid parameters");
                                }
                            }
                            else
                            {
                                SendLine("-ERR Invalid parameters");
                            }
                        }
                        else
                        {
                            SendLine("-ERR Not yet authenticated");
                        }
                        break;
                    case "rset":
                        if (Account != null)
                        {
                            int size = 0;

                            // RSET clears every Deleted flag and reports the count and total size
                            // of all items. Because flagged items stay in the list, these are the
                            // same figures STAT gives.
                            foreach (var popItem in popItems)
                            {
                                if (popItem.Deleted)
                                {
                                    popItem.Deleted = false;
                                }
                                size += popItem.Size;
                            }

                            SendLine($"+OK Mailbox has {popItems.Count} messages ({size} octets)");
                        }
                        else
                        {
                            SendLine("-ERR Not yet authenticated");
                        }
                        break;
                    case "retr":
                        if (Account != null)
                        {
                            if (command.Arguments.Count == 1)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(command.Arguments[0]);

                                    if (n >= 1 && n <= popItems.Count)
                                    {
                                        string inbox = helpers.GenerateFolderName(Account, "INBOX", true);

                                        // The Seen flag is set only after the message has been
                                        // sent. If sending throws, the catch reports the exception
                                        // text and the flag is not set.
                                        SendMessageBody(popItems[n - 1].UIDL);
                                        mailHandler.SetSeenFlag(popItems[n - 1].UIDL);
                                    }
                                    else
                                    {
                                        SendLine($"-ERR Message no {n} does not exist");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    SendLine($"-ERR Invalid parameters ({ex.Message})");
                                }
                            }
                            else
                            {
                                SendLine("-ERR Invalid parameters");
                            }
                        }
                        else
                        {
                            SendLine("-ERR Not yet authenticated");
                        }
                        break;
                    case "noop":
                        SendLine("+OK");
                        break;
                    case "dele":
                        if (Account != null)
                        {
                            if (command.Arguments.Count == 1)
                            {
                                try
                                {
                                    int n = Convert.ToInt32(command.Arguments[0]);

                                    if (n >= 1 && n <= popItems.Count)
                                    {
                                        // DELE only flags the item. The message stays until QUIT
                                        // purges it, and RSET can clear the flag.
                                        popItems[n - 1].Deleted = true;
                                        SendLine($"+OK Message no {n} marked for deletion");
                                    }
                                    else
                                    {
                                        SendLine($"-ERR Message no {n} does not exist");
                                    }
                                }
                                catch
                                {
                                    SendLine("-ERR Invalid parameters");
                                }
                            }
                            else
                            {
                                SendLine("-ERR Invalid parameters");
                            }
                        }
                        else
                        {
                            SendLine("-ERR Not yet authenticated");
                        }
                        break;
                    case "quit":
                        // The goodbye is sent first, and then the flagged messages are purged.
                        // Purging happens only here, so a session that ends by a lost connection
                        // or by lockout leaves every Deleted flag unapplied.
                        SendLineSync("+OK Goodbye");
                        PurgeMessages(popItems);
                        Thread.Sleep(200);
                        disconnect = true;
                        break;
                    default:
                        SendLine("-ERR Unknown command");
                        break;
                }
            } while (!disconnect);

            Account = null;
        }
    }
}
