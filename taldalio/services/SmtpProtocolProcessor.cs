/*
 * Runs one SMTP session from admission to QUIT. Execute first turns away locked-out,
 * AbuseIPDB-listed, banned or over-limit peers, then greets and loops over commands until QUIT or
 * a lockout ends the loop. MAIL FROM resets the envelope held in instance fields and a local
 * reverse path. RCPT TO sorts each address into one of three recipient lists: local accounts (with
 * forwarding), remote relay addresses or mailbag recipients. DATA reads the dot-terminated text
 * and checks it for local recipients with spam filters and DKIM, SPF and DMARC. It then adds trace
 * headers, signs for remote recipients, inserts Authentication-Results and hands the text to the
 * mail handler for mailbox delivery or queueing.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using taldalio.abuseipdb;
using taldalio.data;
using taldalio.dkim;
using taldalio.dmarc;
using taldalio.utils;
using taldalio.mime;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Security;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using taldalio.net;
using taldalio.spf;
using taldalio.openai;

namespace taldalio.services
{
    /// <summary>
    /// Instance fields carry the envelope and check results from one command to the next, so the
    /// command loop in Execute and the helpers it calls share them rather than passing them as
    /// arguments.
    /// </summary>
    public class SmtpProtocolProcessor : ProtocolProcessorBase
    {
        readonly ISpamAssassin spamAssassin;
        readonly IDomainKeys domainKeys;
        readonly ISpfHandler spfHandler;
        readonly IDMARCProcessor dmarcProcessor;
        /// <summary>
        /// Set by EHLO and not cleared afterwards; MakeReceivedHeader uses it to choose between
        /// "with ESMTP (EHLO" and "with SMTP (HELO".
        /// </summary>
        bool esmtp = false;
        /// <summary>
        /// Sentinel value for the reverse path in Execute meaning no MAIL FROM has been accepted in
        /// the current transaction; RCPT TO and DATA refuse to run while it is in place.
        /// </summary>
        const string nullReversePath = "null";
        string heloParameter = string.Empty;
        /// <summary>
        /// These defaults are what Authentication-Results reports when no check ran, for example
        /// for trusted peers. The DKIM, SPF and DMARC calls overwrite them through ref or out, and
        /// ResetTransaction restores them.
        /// </summary>
        string spfResultForAuthResultHeader = "spf=none (no checking performed)";
        string dkimResultForAuthResultHeader = "dkim=none (no checking performed)";
        /// <summary>
        /// Empty means no DMARC line is written into Authentication-Results at all.
        /// </summary>
        string dmarcResultForAuthResultHeader = "";
        /// <summary>
        /// Local accounts that receive the message in a mailbox. Entries are not deduplicated, so
        /// the same account named twice by RCPT TO is delivered to twice.
        /// </summary>
        readonly List<Account> rcptTo = new();
        /// <summary>
        /// Addresses that go to the outbound delivery queue: relayed recipients and remote forward
        /// targets of local accounts.
        /// </summary>
        readonly List<string> remoteRcptTo = new();
        /// <summary>
        /// Mailbag recipients, paired with their mailbag, that go to the mailbag delivery queue.
        /// </summary>
        readonly List<MailbagRecipient> mailbagRcptTo = new();
        readonly IMailbagsData mailbags;
        readonly IDKIMSigner dkimSigner;
        readonly IServerStats serverStats;
        public SmtpProtocolProcessor(
            ILogger<IProtocolProcessor> logger,
            IConfiguration config,
            ConnectionList connections,
            IHelpers helpers,
            IAddressFilters addressFilters,
            IMailHandler mailHandler,
            IAutoLockout autoLockout,
            ISpamAssassin spamAssassin,
            IDomainKeys domainKeys,
            ISpfHandler spfHandler,
            IDMARCProcessor dmarcProcessor,
            IDKIMSigner dkimSigner,
            ICertificate certificate,
            IAccountList accountList,
            IAbuseIPDbSettings abSettings,
            IOptions options,
            IServices services,
            IMailbagsData mailbags,
            ISpamAssassinSettings saSettings,
            IOpenAISettings openAISettings,
            IAbuseIPDBHandler abuseIPDBHandler,
            IOpenAIProcessor openAIProcessor,
            IServerStats serverStats,
            IConnectionStats connectionStats
        ) :
            base(
                logger,
                config,
                connections,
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
                connectionStats
            )
        {
            // ProtocolType is what the connection limit in Execute counts against and what the
            // success counter is incremented for.
            ProtocolType = ServerProtocols.Smtp;
            this.dkimSigner = dkimSigner;
            this.spamAssassin = spamAssassin;
            this.domainKeys = domainKeys;
            this.spfHandler = spfHandler;
            this.dmarcProcessor = dmarcProcessor;
            this.mailbags = mailbags;
            this.serverStats = serverStats;
        }

        protected static string PickAddress(string argument)
        {
            string result = argument;
            int n = result.IndexOf('<');
            if (n > -1)
            {
                // Cutting at '<' first makes the '>' search start after it, so a '>' that appears
                // earlier in the argument is not used.
                result = result[n..];
                var i = result.IndexOf('>');
                if (i == -1)
                {
                    throw new System.Data.SyntaxErrorException("Unbalanced angle brackets");
                }
                result = result[1..i];
                return result.Trim();
            }
            return result.Trim();
        }

        /// <summary>
        /// Collects the DATA payload line by line until a line holding only "." arrives. A null
        /// from ReceiveLine, meaning the peer is gone, also ends the loop, and the text gathered so
        /// far is returned.
        /// </summary>
        protected string ReceiveDotEndString()
        {
            StringBuilder sb = new();
            while (true)
            {
                var line = ReceiveLine(true);
                if (line == null || line == ".")
                {
                    break;
                }
                // Undoes dot-stuffing from RFC 5321: a client doubles a leading dot so that a
                // content line cannot look like the terminator. For example "..signature" becomes
                // ".signature".
                if (line.StartsWith(".."))
                {
                    line = line[1..];
                }
                sb.AppendLine(line);
            }
            return sb.ToString().NormalizeText();
        }

        /// <summary>
        /// Splits the text at the first empty line into header lines and body lines. If there is no
        /// empty line, every line is treated as body and headers comes back empty.
        /// </summary>
        protected static void SplitMessage(string msgData, out List<string> headers, out List<string> body)
        {
            headers = new List<string>();
            body = new List<string>();
            using (StringReader reader = new(msgData))
            {
                bool isHeader = true;
                while (reader.Peek() > -1)
                {
                    var line = reader.ReadLine();
                    // The separating empty line itself falls into the body list, because isHeader
                    // is switched off before the line is added; the loop at the end strips it
                    // again.
                    if (isHeader && string.IsNullOrEmpty(line))
                    {
                        isHeader = false;
                    }
                    if (isHeader)
                    {
                        headers.Add(line ?? "");
                    }
                    else
                    {
                        body.Add(line ?? "");
                    }
                }
                // No blank separator was seen, so what was collected as headers is moved over as
                // body. PreProcess then writes a header block made only of the headers it adds
                // itself.
                if (body.Count == 0)
                {
                    foreach (var line in headers)
                    {
                        body.Add(line);
                    }
                    headers.Clear();
                    return;
                }
                // Drops the separator and any further blank lines at the top of the body. For
                // "Subject: x", "", "Hi" the body goes from ["", "Hi"] to ["Hi"].
                while (body.Count > 0 && body[0].Trim() == "")
                {
                    body.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Counts header lines beginning with "received:" in any case. Folded continuation lines
        /// are separate list entries and are not counted. PreProcess uses the count to detect mail
        /// loops.
        /// </summary>
        protected static int CountReceivedHeaders(List<string> headers)
        {
            int result = 0;
            foreach (var item in headers)
            {
                if (item.StartsWith("received:", StringComparison.CurrentCultureIgnoreCase))
                {
                    result++;
                }
            }
            return result;
        }

        /// <summary>
        /// Case-insensitive prefix test. Callers pass the name with its colon, so that "date:"
        /// matches only a header named Date and not a longer name that merely starts with it.
        /// </summary>
        protected static bool AnyItemBeginsWith(List<string> headers, string itemName)
        {
            foreach (var item in headers)
            {
                if (item.StartsWith(itemName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the trimmed text after the prefix on the first matching line, or "" when none
        /// matches. For example "Message-ID: &lt;x@host&gt;" with "message-id:" gives
        /// "&lt;x@host&gt;". Folded continuation lines are not joined.
        /// </summary>
        protected static string GetHeaderValue(List<string> headers, string itemName)
        {
            foreach (var item in headers)
            {
                if (item.StartsWith(itemName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return item[itemName.Length..].Trim();
                }
            }
            return "";
        }

        /// <summary>
        /// Builds a one-line trace header of the form "Received: from [peer] by localhost (server)
        /// with ESMTP (EHLO name, Protocol=..., Cypher=...); date". The peer shown is the
        /// connection address, and the HELO name is the last one the client sent.
        /// </summary>
        protected string MakeReceivedHeader()
        {
            StringBuilder sb = new($"Received: from [{Peer}] by {helpers.GetLocalhost()} ({GenerateHeaderParameter(options.ServerName)}) ");
            if (esmtp)
            {
                sb.Append("with ESMTP (EHLO");
            }
            else
            {
                sb.Append("with SMTP (HELO");
            }
            if (heloParameter != "")
            {
                sb.Append(" " + heloParameter);
            }
            // sslStream is read only when the connection is secure, so plain sessions never touch
            // it.
            if (IsSecure)
            {
                sb.Append(", ");
                sb.Append($"Protocol={sslStream.SslProtocol}, Cypher={sslStream.CipherAlgorithm}");
            }
            sb.Append("); ");
            sb.Append(MimeUtils.DateTimeToRfc822DateTime(DateTime.Now));
            return sb.ToString();
        }

        /// <summary>
        /// Builds the Authentication-Results header as a folded header, with each result on its own
        /// continuation line indented by four spaces. It then places the header as the last line of
        /// the header block.
        /// </summary>
        protected string InsertAuthResultHeader(string msgText)
        {
            StringBuilder sb = new();
            sb.AppendFormat(
                "Authentication-Results: " + helpers.GetLocalhost() + ";\r\n"
            );
            sb.AppendLine($"    {spfResultForAuthResultHeader};");
            sb.AppendLine($"    {dkimResultForAuthResultHeader};");
            if (dmarcResultForAuthResultHeader != "")
            {
                sb.AppendLine($"    {dmarcResultForAuthResultHeader}");
            }

            // Every result line is written with a trailing ';', so the trailing ones are stripped.
            // Without DMARC, for example, the header ends in "dkim=...", not "dkim=...;".
            var authenticationResults = sb.ToString().NormalizeText().Trim();
            while (authenticationResults.EndsWith(';'))
            {
                authenticationResults = authenticationResults[..^1];
            }
            authenticationResults += "\r\n";

            // Expects the header block to end in CRLF CRLF. Inserting at ix + 2 puts the new
            // header after the CRLF of the last header line and in front of the empty line, so it
            // stays inside the header block.
            int ix = msgText.IndexOf("\r\n\r\n");
            msgText = msgText.Insert(ix + 2, authenticationResults);
            return msgText;
        }

        /// <summary>
        /// Picks the domain that DKIM, SPF, DMARC and DKIM signing are keyed on, taken from the
        /// message headers rather than the envelope. A Sender header wins over From. Only the first
        /// From is kept. The result is "" when neither header is found or no address parses.
        /// </summary>
        protected static string IdentifySenderDomain(string msgData)
        {
            string sender = "";
            string from = "";
            using (StringReader reader = new StringReader(msgData))
            {
                bool done = false;
                while (!done)
                {
                    var line = reader.ReadLine();
                    // Scanning stops at the first empty line, so only the header block is
                    // searched, or at a Sender line, which already decides the result.
                    done = string.IsNullOrEmpty(line);
                    if (!done)
                    {
                        if ((line ?? "").StartsWith("sender:", StringComparison.CurrentCultureIgnoreCase))
                        {
                            sender = line ?? "";
                            done = true;
                        }
                        else if ((line ?? "").StartsWith("from:", StringComparison.CurrentCultureIgnoreCase) && from == "")
                        {
                            from = line ?? "";
                        }
                    }
                }
            }
            string header;
            if (sender != "")
            {
                header = sender;
                // header[7..] skips "sender:" and header[5..] below skips "from:". Both lengths
                // match the prefixes tested above, so the name and colon are cut off before
                // parsing.
                EmailAddress ea = new(header[7..].Trim());
                if (ea.Email != "")
                {
                    return ea.Email.PickDomain().Trim();
                }
                else
                {
                    return "";
                }
            }
            if (!string.IsNullOrEmpty(from))
            {
                header = from;
                EmailAddresses eas = new EmailAddresses(header[5..].Trim());
                if (eas.Count > 0)
                {
                    // When From lists several addresses, only the first one decides the domain.
                    return eas[0].Email.PickDomain().Trim();
                }
                else
                {
                    return "";
                }
            }
            return "";
        }
        /// <summary>
        /// Asks the OpenAI processor about the message text and blocks on the result. A positive
        /// verdict is reported to AbuseIPDB when that is enabled. Any exception is logged and
        /// counted as not spam, so a failing service lets the message continue.
        /// </summary>
        protected bool OpenAIDetectedSpam(string msgData)
        {
            try
            {
                if (openAIProcessor.IsSpam(msgData).Result)
                {
                    logger.LogDebug("OpenAI detected spam");
                    if (abSettings.Enable)
                    {
                        logger.LogDebug("Reporting to AbuseIPDB: IP address {ipAddress} category {category}", Peer, LockReason.InvalidContent);
                        // The report blocks on the task as well; a null response is simply not
                        // logged as success.
                        ReportResponse? response = abuseIPDBHandler.ReportAddress(Peer, LockReason.InvalidContent, "Spam reported by OpenAI.").Result;
                        if (response is not null)
                        {
                            logger.LogDebug("Reporting to AbuseIPDB was successful {response}", response.ToString());
                        }
                    }
                    return true;
                }
                else
                {
                    logger.LogDebug("OpenAI did not detect spam");
                    return false;
                }
            }
            catch (Exception ex)
            {
                logger.LogError("OpenAI error: {message}", ex.Message);
                return false;
            }
        }

        // We pass the message data as a reference, because the received headers may have been
        // added to the data already, since this may have been an esmtp connection
        protected bool SpamAssassinDetectedSpam(ref string msgData)
        {
            // When SpamAssassin is disabled this returns false without calling it, so Execute
            // falls through to the OpenAI check. Errors also count as not spam.
            if (saSettings.Enable)
            {
                try
                {
                    if (spamAssassin.IsSpam(ref msgData, out string score))
                    {

                        logger.LogDebug("Spamassassin detected spam: {score}", score);
                        if (abSettings.Enable)
                        {
                            logger.LogDebug("Reporting to AbuseIPDB: IP address {ipAddress} category {category}", Peer, LockReason.InvalidContent);
                            // The score text goes into the AbuseIPDB comment, so the report shows
                            // how strongly the message was rated.
                            ReportResponse? response = abuseIPDBHandler.ReportAddress(Peer, LockReason.InvalidContent, "Spam reported by SpamAssassin. " + score).Result;
                            if (response is not null)
                            {
                                logger.LogDebug("Reporting to AbuseIPDB was successful {response}", response.ToString());
                            }
                        }
                        return true;
                    }
                    else
                    {
                        logger.LogDebug("Spamassassin did not detect spam: score {score}", score);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    logger.LogError("Spamassassin error: {message}", ex.Message);
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes a SASL PLAIN response, which is authzid NUL authcid NUL password. Trimming NUL
        /// first removes the empty leading authzid, so "\0user\0pass" splits into two values.
        /// "user\0user\0pass" splits into three, and those are accepted only when authzid equals
        /// authcid. Any other shape yields empty credentials.
        /// </summary>
        private static void GetAuthPlainUserNamePassword(string argument, out string userName, out string password)
        {
            var bytes = Convert.FromBase64String(argument);
            string[] values = Encoding.ASCII.GetString(bytes).Trim('\0').Split('\0');
            // Shortest string could be "\0u\0p"
            if (values.Length == 3)
            {
                if (values[0] == values[1])
                {
                    userName = values[0];
                    password = values[2];
                }
                else
                {
                    userName = "";
                    password = "";
                }
            }
            else if (values.Length == 2)
            {
                userName = values[0];
                password = values[1];
            }
            else
            {
                userName = "";
                password = "";
            }
        }

        private static long GetSizeParameter(ServerCommand smtpCommand)
        {
            if (smtpCommand.Arguments.Count > 1)
            {
                foreach (var item in smtpCommand.Arguments)
                {
                    string argument = item.ToLower().Trim();
                    if (argument.StartsWith("size="))
                    {
                        try
                        {
                            return Convert.ToInt64(argument[5..]);
                        }
                        catch
                        {
                            return -1;
                        }
                    }
                }
            }
            return -1;
        }

        private string ReceiveDotEndString(int maxAllowedMessageSize)
        {
            StringBuilder sb = new();
            do
            {
                var line = ReceiveLine(true);
                if (line != null && line != ".")
                {
                    sb.Append((line.StartsWith("..") ? line[1..] : line) + "\r\n");
                }
                else
                {
                    return sb.ToString();
                }
            }
            while (maxAllowedMessageSize <= 0 || sb.Length <= maxAllowedMessageSize);
            SendLine("552 Message size exceeds fixed maximum message size");
            logger.LogWarning("Message size exceeds fixed maximum message size {size}", sb.Length);
            return null!;
        }

        /// <summary>
        /// Pushes an untagged "* n EXISTS" line to every IMAP session that connectionList matches
        /// for this account and folder, with n taken from the INBOX message count. Errors are
        /// logged and swallowed, so a notification failure does not change the SMTP reply.
        /// </summary>
        private void NotifyImapConnections(Account account, string folder)
        {
            try
            {
                IEnumerable<ImapProtocolProcessor> list = connectionList.GetMatchingImapProcessors(account, folder);
                logger.LogDebug("Found {count} matching imap connections", list.Count());
                foreach (var item in list)
                {
                    logger.LogDebug("Sending status change to imap connection {id:6}", item.Id);
                    item.ProcessStatusChange($"* {mailHandler.GetCountOfMessages(account, "INBOX")} EXISTS");
                }
            }
            catch (Exception ex)
            {
                logger.LogError("Error when notifying IMAP servers {message}", ex.Message);
            }
        }

        /// <summary>
        /// Admission checks come first and each one throws after its reply, which ends the session
        /// before any greeting. The loop then handles one command per line until
        /// quitCommandReceived is set by QUIT or by an auto-lockout that trips.
        /// </summary>
        public override void Execute()
        {
            // A locked-out peer gets a 500 reply and the throw; expires is used only for logging.
            if (autoLockout.IsLocked(Peer, out DateTime expires))
            {
                this.SendLine("500 Your IP address is locked out");
                logger.LogError("Attempt to connect from a locked out IP address {ipAddress}. Expires at {lockExpires}", Peer, expires);
                throw new Exception("Connection from locked out address");
            }
            // The AbuseIPDB lookup blocks on its task and runs only when the integration is
            // enabled.
            if (abSettings.Enable && abuseIPDBHandler.InAbuseIPDB(Peer).Result)
            {
                this.SendLine("550 You are not allowed to talk. Pleace leave");
                logger.LogError("IP {ipAddress} is listed in AbuseIPDB. Rejecting", Peer);
                throw new Exception("Connection from AbuseIPDB address");
            }
            if (IsBanned)
            {
                this.SendLine("500 Your IP address is locked out");
                logger.LogError("Attempt to connect from a banned IP address {ipAddress}", Peer);
                throw new Exception("Connection from banned address");
            }
            // Trusted peers are only logged here. Later they skip spam, DKIM, SPF and DMARC checks
            // and may relay without authenticating.
            if (IsTrusted)
            {
                logger.LogInformation("Connection from trusted IP address {ipAddress}", Peer);
            }
            int maxConnections = services.Smtp.Limit;
            // A limit of 0 or less disables the check. Otherwise the current SMTP connection count
            // must not exceed the limit; with a limit of 10, an eleventh counted connection is
            // refused.
            if (maxConnections > 0 && connectionList.GetCount(ProtocolType) > maxConnections)
            {
                this.SendLine("500 Server busy, please try later");
                logger.LogWarning("SMTP server is busy: allowed {Allowed}, current {Current}", maxConnections, connectionList.GetCount(ProtocolType));
                throw new Exception("Too many SMTP connections");
            }

            SendLine("220 " + GenerateGreeting(services.Smtp.Greeting));
            commandsReceived = 0;
            // The reverse path is local to this session, so it is reset by hand at RSET and after
            // DATA, apart from ResetTransaction.
            string reversePath = nullReversePath;

            ResetTransaction();
            bool quitCommandReceived = false;
            startTlsActive = false;

            do
            {
                // A null line means the peer closed the connection. Throwing ends the session
                // instead of spinning on an empty read.
                string? nextLine = ReceiveLine(false) ?? throw new Exception("Connection was unexpectedly interrupted by remote host");
                commandsReceived++;
                ServerCommand cmd = new ServerCommand(nextLine, cultureInfo);
                // Multi-word verbs arrive from ServerCommand in forms such as "mail_from:" and
                // "auth_login", which is what these labels match.
                switch (cmd.Command.ToLower(cultureInfo))
                {
                    case "helo":
                        SendLine($"250 Welcome {Peer}, nice to meet you...");
                        if (cmd.Arguments.Count > 0)
                        {
                            heloParameter = cmd.Arguments[0];
                        }
                        break;
                    // Lines starting with "250-" continue a multi-line reply and the final "250 "
                    // line ends it. The "AUTH=" line is the legacy form some older clients look
                    // for.
                    case "ehlo":
                        SendLine($"250-Welcome {Peer}, nice to meet you...");
                        if (cmd.Arguments.Count > 0)
                        {
                            heloParameter = cmd.Arguments[0];
                        }
                        SendLine("250-AUTH=PLAIN LOGIN");
                        SendLine("250-AUTH PLAIN LOGIN");
                        // STARTTLS is offered only when a certificate is loaded and the channel is
                        // not already encrypted.
                        if (certificate.Cert is not null && !IsSecure && !startTlsActive)
                        {
                            SendLine("250-STARTTLS");
                        }
                        SendLine("250 HELP");
                        esmtp = true;
                        if (cmd.Arguments.Count > 0)
                        {
                            heloParameter = cmd.Arguments[0];
                        }
                        break;
                    // The when guard covers both patterns. This section must stay above the
                    // unguarded auth cases, because otherwise those would match first and the
                    // guarded section would be unreachable.
                    case "auth_login" or "auth_plain" when certificate.Cert is not null && !IsSecure && !startTlsActive:
                        // Where TLS is to be had, the plain-text mechanisms wait for it (RFC 4954)
                        SendLine("538 Encryption required for requested authentication mechanism");
                        break;
                    // Supports an optional initial response carrying the user name; otherwise the
                    // client is prompted. The prompts are "Username:" and "Password:"
                    // base64-encoded, and the replies are base64-decoded as ASCII.
                    case "auth_login":
                        // This may carry a value
                        string user = "";
                        string passw = "";
                        if (cmd.Arguments.Count > 0)
                        {
                            string u = cmd.Arguments[0];
                            if (!string.IsNullOrEmpty(u))
                            {
                                user = Encoding.ASCII.GetString(Convert.FromBase64String(u));
                            }
                        }
                        else
                        {
                            SendLine("334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes("Username:")));
                            string? u = ReceiveLine(false);
                            if (!string.IsNullOrEmpty(u))
                            {
                                user = Encoding.ASCII.GetString(Convert.FromBase64String(u ?? ""));
                            }
                        }
                        SendLine("334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes("Password:")));
                        var p = ReceiveLine(false);
                        if (!string.IsNullOrEmpty(p))
                        {
                            passw = Encoding.ASCII.GetString(Convert.FromBase64String(p ?? ""));
                        }
                        // Account takes the result even on failure, so a failed attempt after a
                        // successful login leaves the session unauthenticated.
                        Account = accountList.AuthenticateAccount(user, passw);
                        if (Account is not null)
                        {
                            SendLine("235 Authentication successful");
                            logger.LogInformation("User {AccountId}/{GroupId} has been logged in as {UserName}", Account.Id, Account.ParentGroupId, user);
                        }
                        else
                        {
                            SendLine("535 Authentication failed");
                            logger.LogInformation("Authentication failed {UserName}", user);
                            // Failed logins count toward auto-lockout; when the lockout trips, the
                            // loop ends after this reply.
                            if (autoLockout.HandleAutoLockout(Peer, LockReason.Attempts, "Attempts to hack a password", true))
                            {
                                quitCommandReceived = true;
                            }
                        }
                        break;
                    case "auth_plain":
                        string plainUser;
                        string plainPassword;
                        string encodedPlain;
                        // Without an initial response the client is asked with a 334 continuation,
                        // and the next line is taken as the base64 credentials.
                        if (cmd.Arguments.Count == 0)
                        {
                            SendLine("334 Go on...");
                            encodedPlain = ReceiveLine(false) ?? "";
                        }
                        else
                        {
                            encodedPlain = cmd.Arguments[0];
                        }
                        GetAuthPlainUserNamePassword(encodedPlain, out plainUser, out plainPassword);
                        Account = accountList.AuthenticateAccount(plainUser, plainPassword);
                        if (Account is not null)
                        {
                            SendLine("235 Authentication successful");
                            logger.LogInformation("User {AccountId}/{GroupId} has been logged in as {UserName}", Account.Id, Account.ParentGroupId, plainUser);
                        }
                        else
                        {
                            SendLine("535 Authentication failed");
                            logger.LogInformation("Authentication failed {UserName}", plainUser);
                            if (autoLockout.HandleAutoLockout(Peer, LockReason.Attempts, "Attempts to hack a password", true))
                            {
                                quitCommandReceived = true;
                            }
                        }
                        break;
                    case "starttls":
                        // Refused when STARTTLS already ran or no certificate is loaded;
                        // SwitchToSSL wraps the connection after the 220 reply has gone out in the
                        // clear.
                        if (!startTlsActive && certificate.Cert is not null)
                        {
                            SendLine("220 Go ahead");
                            SwitchToSSL();
                        }
                        else
                        {
                            SendLine("501 Sorry, there appears to be a problem with starting TLS");
                        }
                        break;
                    case "mail_from:":
                        // A secondary connection must authenticate before it may start a
                        // transaction; the session ends after the 530 reply.
                        if (IsSecondary && Account is null)
                        {
                            SendLine("530 Must authenticate first");
                            quitCommandReceived = true;
                            break;
                        }
                        // Every MAIL FROM starts a new envelope, clearing recipients and check
                        // results left by any earlier transaction.
                        ResetTransaction();
                        if (cmd.Arguments.Count > 0)
                        {
                            try
                            {
                                reversePath = PickAddress(cmd.Arguments[0]);
                                SendLine($"250 Sender \"{reversePath}\" OK...");
                            }
                            catch (System.Data.SyntaxErrorException ex)
                            {
                                SendLine("501 Syntax Error: " + ex.Message);
                                // A malformed address answers 501 and counts toward auto-lockout,
                                // as does any other failure answered with 550.
                                autoLockout.HandleAutoLockout(Peer, LockReason.Invalid, "Attempts to hack a password", true);
                            }
                            catch (Exception ex)
                            {
                                SendLine("550 " + ex.Message);
                                autoLockout.HandleAutoLockout(Peer, LockReason.Invalid, "Attempts to hack a password", true);
                            }
                        }
                        else
                        {
                            SendLine("501 Invalid argument");
                        }
                        break;
                    case "rcpt_to:":
                        // RCPT TO before an accepted MAIL FROM is a sequence error and is not
                        // counted toward lockout.
                        if (reversePath == nullReversePath)
                        {
                            SendLine("502 Bad sequence of commands");
                            break;
                        }
                        bool allowRelayForThisConnection = options.AllowRelay;
                        if (cmd.Arguments.Count > 0)
                        {
                            var email = PickAddress(cmd.Arguments[0]);
                            // Recipients are routed in a fixed order: existing local account,
                            // unknown local address, mailbag address, relay when allowed, and
                            // otherwise refusal.
                            var recipientAccount = accountList.FindAccountByEmailAddress(email);
                            if (recipientAccount is not null)
                            {
                                // This is a local account
                                if (string.IsNullOrEmpty(recipientAccount.ForwardTo))
                                {
                                    rcptTo.Add(recipientAccount);
                                    logger.LogDebug("Local recipient {id} ", recipientAccount.Id);
                                }
                                else
                                {
                                    // This is a local account with a forward address
                                    if (accountList.IsLocalAddress(recipientAccount.ForwardTo))
                                    {
                                        var accountTo = accountList.FindAccountByEmailAddress(recipientAccount.ForwardTo);
                                        if (accountTo is not null)
                                        {
                                            rcptTo.Add(accountTo);
                                            logger.LogDebug("Will be forwarding to local account {id}", accountTo.Id);
                                        }
                                        else if (!recipientAccount.KeepCopies)
                                        {
                                            // No account has the forward address: the account keeps the message instead
                                            rcptTo.Add(recipientAccount);
                                        }
                                    }
                                    else
                                    {
                                        // A remote forward target joins the relay list, so the
                                        // message is queued for outbound delivery and DKIM-signed
                                        // like relayed mail.
                                        remoteRcptTo.Add(recipientAccount.ForwardTo);
                                        logger.LogDebug("Will be forwarding to remote address {address}", recipientAccount.ForwardTo);
                                    }
                                    // If "Keep copies" is set, a copy is delivered
                                    if (recipientAccount.KeepCopies)
                                    {
                                        rcptTo.Add(recipientAccount);
                                        logger.LogDebug("Copy will be delivered to local account {id}", recipientAccount.Id);
                                    }
                                }
                                SendLine("250 Recipient OK");
                            }
                            else if (accountList.IsLocalAddress(email))
                            {
                                // This is a non existant local account
                                SendLine("551 Local user not found");
                                // Probing for unknown local users counts toward lockout, and the
                                // session ends when it trips.
                                if (autoLockout.HandleAutoLockout(Peer, LockReason.Attempts, "Attempts to hack a password", true))
                                {
                                    quitCommandReceived = true;
                                }
                            }
                            else if (mailbags.IsMailbagAddress(email, out Mailbag? mailbag) && mailbag is not null)
                            {
                                // This is a mail bag address
                                logger.LogDebug("Mailbag recipient {address}", email);
                                if (rcptTo.Count > 0)
                                {
                                    // We should not get here, since no result is sent after the first recipient
                                    // if part of a mailbag delivery...
                                    SendLine("500 One recipient at a time, please");
                                    break;
                                }
                                // Each check below ends the command with its own reply before the
                                // recipient is recorded. Only an invalid mailbag user counts
                                // toward lockout.
                                if (!mailbags.UserValid(mailbag, email))
                                {
                                    SendLine("550 Invalid mailbag user");
                                    if (autoLockout.HandleAutoLockout(Peer, LockReason.Invalid, "Attempts to hack a password", true))
                                    {
                                        quitCommandReceived = true;
                                    }
                                    break;
                                }
                                // Mailbag mail is accepted only while the mailbag's delivery
                                // server is down; otherwise the sender is told to use that server.
                                if (mailbags.DeliveryServerIsUp(mailbag))
                                {
                                    SendLine("550 We don't deliver when the relay server is up");
                                    // We do not lock out for that...
                                    break;
                                }
                                mailbagRcptTo.Add(new MailbagRecipient { EmailAddress = email, Mailbag = mailbag });
                                SendLine("250 Recipient OK");
                                logger.LogDebug("Mailbag recipient {address}", email);
                            }
                            else if (allowRelayForThisConnection)
                            {
                                // Relaying needs an authenticated account unless the peer is
                                // trusted.
                                if (Account is null && !IsTrusted)
                                {
                                    SendLine("551 Authentication required for relay");
                                    break;
                                }
                                if (Account is null && IsSecondary && !IsTrusted)
                                {
                                    SendLine("551 Authentication required for secondary connections");
                                    if (autoLockout.HandleAutoLockout(Peer, LockReason.Attempts, "Attempts to hack a password", true))
                                    {
                                        quitCommandReceived = true;
                                    }
                                    break;
                                }
                                remoteRcptTo.Add(email);
                                SendLine("250 Recipient OK");
                            }
                            else
                            {
                                // Relay is not allowed
                                SendLine("551 We don't relay");
                                // Relay attempts where relaying is switched off count toward
                                // lockout.
                                if (autoLockout.HandleAutoLockout(Peer, LockReason.Invalid, "Attempts to hack a password", true))
                                {
                                    quitCommandReceived = true;
                                }
                            }

                        }
                        break;
                    case "data":
                        // DATA needs a reverse path and at least one recipient in any of the three
                        // lists.
                        if (reversePath == nullReversePath || (rcptTo.Count == 0 && remoteRcptTo.Count ==0 && mailbagRcptTo.Count ==0))
                        {
                            SendLine("502 Incomplete envelope information.");
                            break;
                        }
                        SendLine("354 Enter mail, end with \".\" on a line by itself");
                        string? msgData = ReceiveDotEndString();
                        if (msgData is null)
                        {
                            SendLine("554 Message not accepted for delivery");
                            break;
                        }
                        WriteToLog($"Received {msgData.Length} bytes");
                        // A tiny body that is only "QUIT", once dots are removed, is refused and
                        // counted toward lockout. "QUIT\r\n" is one example.
                        if (msgData.Length < 20 && string.Compare(msgData.Trim().Replace(".", ""), "QUIT", true) == 0)
                        {
                            SendLine("550 Message contains single word \"QUIT\". Rejecting.");
                            autoLockout.HandleAutoLockout(Peer, LockReason.InvalidContent, "Invalid message body", true);
                            break;
                        }
                        if (msgData.Length == 0)
                        {
                            SendLine("550 Blank messages are not accepted");
                            autoLockout.HandleAutoLockout(Peer, LockReason.InvalidContent, "Invalid message body", true);
                            break;
                        }
                        var deliverToSpam = false;
                        // Content checks run only when local mailboxes receive the message and the
                        // peer is not trusted. OpenAI is asked only when SpamAssassin did not flag
                        // the message.
                        if (rcptTo.Count > 0 && !IsTrusted)
                        {
                            // Do spam checking
                            if (SpamAssassinDetectedSpam(ref msgData))
                            {
                                // Reject ends DATA with no delivery. Quarantine routes local
                                // delivery to the spam folder. Any other action delivers normally,
                                // and all non-reject outcomes still pass through the lockout
                                // handler with false.
                                if (saSettings.SpamAction == SpamAction.Reject)
                                {
                                    SendLine("550 SpamAssassin reported spam. Rejecting.");
                                    break;
                                }
                                else if (saSettings.SpamAction == SpamAction.Quarantine) {
                                    deliverToSpam = true;
                                }
                                autoLockout.HandleAutoLockout(Peer, LockReason.Attempts, "Attempts to hack a password", false);
                            }
                            else if (OpenAIDetectedSpam(msgData))
                            {
                                if (openAISettings.SpamAction == SpamAction.Reject)
                                {
                                    SendLine("550 OpenAI reported spam. Rejecting.");
                                    break;
                                }
                                else if (openAISettings.SpamAction == SpamAction.Quarantine) {
                                    deliverToSpam = true;
                                }
                                autoLockout.HandleAutoLockout(Peer, LockReason.Attempts, "Attempts to hack a password", false);
                            }
                        }
                        // The header sender domain is computed for every message, because DKIM
                        // signing below needs it even when no checks run.
                        var senderDomain = IdentifySenderDomain(msgData);
                        if (rcptTo.Count > 0 && !IsTrusted)
                        {
                            // DKIM
                            var dkimResult = domainKeys.CheckDomainKeysStatus(msgData, senderDomain, ref dkimResultForAuthResultHeader);
                            // SPF
                            var spfResult = spfHandler.CheckSpfStatus(Peer, senderDomain, reversePath, ref spfResultForAuthResultHeader);
                            // DMARC
                            dmarcProcessor.CheckDMARC(spfResult, dkimResult, senderDomain, out string dmarcAction, out dmarcResultForAuthResultHeader);
                            // A non-empty DMARC action is sent verbatim as the reply and the
                            // message is dropped.
                            if (dmarcAction != "")
                            {
                                SendLine(dmarcAction);
                                break;
                            }
                        }

                        // PreProcess throws when the Received count exceeds its limit. Nothing
                        // here catches that exception, so it leaves Execute.
                        msgData = PreProcess(msgData, out string msgId);
                        // Signing happens after PreProcess, so the signer sees the added Received,
                        // Date and Message-ID headers. Authentication-Results is added afterwards
                        // and is not in the text that was signed.
                        if (remoteRcptTo.Count > 0)
                        {
                            msgData = InsertDKIM(msgData, senderDomain);
                        }
                        // Local recipients get Authentication-Results even from trusted peers; in
                        // that case it carries the "none (no checking performed)" defaults.
                        if (rcptTo.Count > 0 || (mailbagRcptTo.Count > 0 && !IsTrusted))
                        {
                            msgData = InsertAuthResultHeader(msgData);
                        }
                        foreach (var item in rcptTo)
                        {
                            // Each local delivery blocks on its task before the next recipient,
                            // and open IMAP sessions on that folder are told about the new
                            // message.
                            var folder = deliverToSpam ? options.SpamFolderName : "INBOX";
                            var deliveryOk = mailHandler.DeliverMailToMailboxAsync(item, folder, msgData, reversePath).Result;
                            logger.LogInformation("The message has been delivered to local user {Id}", item.Id);
                            NotifyImapConnections(item, folder);
                        }
                        foreach (string item in remoteRcptTo)
                        {
                            mailHandler.AppendToDeliveryQueue(reversePath, item, msgData);
                            logger.LogInformation("The message for {Address} has been appended to delivery queue", item);
                        }
                        foreach (var item in mailbagRcptTo)
                        {
                            mailHandler.AppendToMailbagDeliveryQueue(reversePath, item, msgData);
                            logger.LogInformation("The message for mailbag {Address} has been appended to delivery queue", item.EmailAddress);
                        }
                        // Accepted only once stored: a failed delivery throws before this and ends the session
                        SendLine($"250 Message accepted for delivery ({msgData.Length} bytes)");
                        connectionStats.IncrementSuccessful(ProtocolType).GetAwaiter().GetResult();
                        // Clearing the reverse path makes the next DATA need a new MAIL FROM. The
                        // recipient lists stay filled until that MAIL FROM or an RSET resets them.
                        reversePath = nullReversePath;
                        break;
                    case "noop":
                        SendLine("250 OK");
                        break;
                    case "rset":
                        // RSET clears the envelope and the reverse path but keeps authentication,
                        // the HELO name and TLS state.
                        ResetTransaction();
                        reversePath = nullReversePath;
                        SendLine("250 Reset state");
                        break;
                    case "help":
                        SendLine("214 Welcome to " + GenerateGreeting(services.Smtp.Greeting));
                        SendLine("214-Following commands are supported:");
                        SendLine("214-HELO    EHLO   MAIL    RCPT   DATA");
                        SendLine("214-RSET    NOOP   AUTH-LOGIN     AUTH-PLAIN");
                        SendLine("214-STARTTLS       QUIT");
                        SendLine("214-To report bugs, send mail to support@mailserver.example");
                        SendLine("214 End of HELP");
                        break;
                    case "quit":
                        // QUIT uses the synchronous send and a 200 ms pause before the loop ends.
                        SendLineSync("221 Goodbye");
                        Thread.Sleep(200);
                        quitCommandReceived = true;
                        break;
                    default:
                        SendLine("502 Unknown command");
                        // Unknown commands count toward auto-lockout as well as getting a 502.
                        autoLockout.HandleAutoLockout(Peer, LockReason.Invalid, "Attempts to hack a password", true);
                        break;
                }
            } while (!quitCommandReceived);
        }

        // A new mail transaction has no recipients and no check results yet
        private void ResetTransaction()
        {
            // These values match the field initializers, so a reset transaction reports exactly
            // like a fresh connection.
            spfResultForAuthResultHeader = "spf=none (no checking performed)";
            dkimResultForAuthResultHeader = "dkim=none (no checking performed)";
            dmarcResultForAuthResultHeader = "";
            rcptTo.Clear();
            remoteRcptTo.Clear();
            mailbagRcptTo.Clear();
        }

        /// <summary>
        /// Returns the text unchanged when it is empty, when there are no remote recipients, when
        /// no sender domain was found, when the domain has no enabled DKIM record or when signing
        /// throws. A signing problem therefore never stops delivery.
        /// </summary>
        private string InsertDKIM(string msgData, string senderDomain)
        {
            logger.LogInformation("Inserting DKIM signature for domain {domain} {DataSize} {RemoteRcptTo}", senderDomain, msgData.Length, remoteRcptTo.Count);
            if (string.IsNullOrEmpty(msgData) || remoteRcptTo.Count == 0 || string.IsNullOrEmpty(senderDomain))
            {
                return msgData;
            }
            // The DKIM record is looked up by the header sender domain, and the lookup blocks on
            // its task.
            DKIM? dkim = accountList.FindDKIMByDomainNameAsync(senderDomain).Result;
            logger.LogInformation("DKIM for domain {domain} found: {Enable}", senderDomain, dkim?.Enable);
            if (dkim is not null && dkim.Enable)
            {
                try
                {
                    return dkimSigner.InsertDKIMSignature(msgData, senderDomain, dkim);
                }
                catch (Exception ex)
                {
                    logger.LogError("Error inserting DKIM signature {message}", ex.Message);
                    return msgData;
                }
            }
            return msgData;
        }

        /// <summary>
        /// Rebuilds the message with trace headers. A Received header is placed first, and Date and
        /// Message-ID are appended to the end of the headers if missing. msgId returns either the
        /// generated id or the existing header value. For a body-only message such as "Hello", the
        /// output headers are just Received, Date and Message-ID, followed by an empty line and
        /// "Hello".
        /// </summary>
        private string PreProcess(string msgBody, out string msgId)
        {
            int MAX_HOPS = 100;
            msgId = "";
            SplitMessage(
                msgBody,
                out List<string> headers,
                out List<string> body
            );
            // More than 100 Received headers is taken as a forwarding loop and the message is
            // refused by throwing.
            if (CountReceivedHeaders(headers) > MAX_HOPS)
            {
                throw new Exception($@"Too many ""RECEIVED"" headers (Over {MAX_HOPS}). Loop suspected...");
            }
            // Inserting at index 0 puts the new hop above earlier Received lines, the usual
            // newest-first order of trace headers.
            headers.Insert(0, MakeReceivedHeader());

            if (!AnyItemBeginsWith(headers, "date:"))
            {
                headers.Add("Date: " + MimeUtils.DateTimeToRfc822DateTime(DateTime.Now));
            }
            if (!AnyItemBeginsWith(headers, "message-id:"))
            {
                msgId = StringUtils.GenerateMessageId(helpers.GetLocalhost());
                headers.Add("Message-ID: " + msgId);
            }
            else
            {
                msgId = GetHeaderValue(headers, "message-id:");
            }

            StringBuilder sb = new StringBuilder();
            foreach (var item in headers)
            {
                // Empty header entries are skipped, so the only empty line in the result is the
                // separator added below.
                if (item != "")
                {
                    sb.AppendLine(item);
                }
            }
            // Add end of headers, i.e. empty line
            sb.AppendLine();
            // Add body
            foreach (var item in body)
            {
                sb.AppendLine(item);
            }
            return sb.ToString().NormalizeText();
        }
    }
}
