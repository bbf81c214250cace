/*
 * End-to-end tests that start the program through ProgramHost, create accounts by posting to the
 * Accounts page handler, and then speak SMTP, POP3 and IMAP over loopback through LineClient. Each
 * test starts its own host; some pass a SQL statement or configuration entries to StartAsync to
 * change settings. After a session, the tests read the host's SQLite database through Text and the
 * mail files under DataFolder to check what was stored, queued or deleted. The helpers at the end
 * encode SASL strings, add accounts, send messages in one SMTP session and count text in the
 * host's output.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

namespace taldalio.Tests;

/// <summary>
/// The mail jobs through the running program: SMTP in, POP3 and IMAP out, TLS, protocol logs and
/// restart, with accounts made by the Accounts page handlers and clients talking line by line.
/// </summary>
public class MailTests
{
    [Fact]
    public async Task SmtpDeliversToLocalAccountsForwardsAndKeepsCopies()
    {
        await using var host = await ProgramHost.StartAsync();
        // bob receives mail directly. carol forwards to bob and keeps copies ("on" as a checkbox
        // posts it). dave forwards to a remote address, and erin forwards to a local address with
        // no account.
        await AddAccountAsync(host, "bob");
        await AddAccountAsync(host, "carol", "bob@example.com", "on");
        await AddAccountAsync(host, "dave", "someone@remote.test");
        await AddAccountAsync(host, "erin", "nobody@example.com");

        await using (var smtp = await LineClient.OpenAsync(host.SmtpPort))
        {
            // The multi-line EHLO reply is read up to the line whose fourth character is not "-".
            Assert.Contains("250-AUTH PLAIN LOGIN", await smtp.SmtpAsync("EHLO client.test"));
            await smtp.SmtpAsync("MAIL FROM:<x@remote.test>");
            // A remote sender with no authentication cannot reach a non-local domain, and the
            // session goes on after the refusal.
            Assert.StartsWith("551 We don't relay", await smtp.SmtpAsync("RCPT TO:<y@other.test>"));
            Assert.StartsWith("250", await smtp.SmtpAsync("RCPT TO:<bob@example.com>"));
            Assert.StartsWith("354", await smtp.SmtpAsync("DATA"));
            // The stuffed "..leading dot" and the trailing spaces are sent so the stored file can
            // show exactly one dot removed and the spaces kept.
            Assert.StartsWith("250", await smtp.SmtpAsync("Subject: one\r\n\r\n..leading dot\r\ntrailing  \r\n."));
            // The second message of the session goes to its own recipients only
            await smtp.SmtpAsync("MAIL FROM:<x@remote.test>");
            // carol's forward to bob with a kept copy gives both bob and carol a copy of "two".
            await smtp.SmtpAsync("RCPT TO:<carol@example.com>");
            await smtp.SmtpAsync("RCPT TO:<dave@example.com>");
            // erin forwards to a local address that no account has: erin keeps the message
            Assert.StartsWith("250", await smtp.SmtpAsync("RCPT TO:<erin@example.com>"));
            await smtp.SmtpAsync("DATA");
            Assert.StartsWith("250", await smtp.SmtpAsync("Subject: two\r\n\r\nhello\r\n."));
            Assert.Equal("221 Goodbye", await smtp.SmtpAsync("QUIT"));
        }
        // bob holds "one" directly and "two" through carol's forward.
        Assert.Equal("one,two", Text(host, "SELECT group_concat(Subject) FROM messages WHERE UserId='bob'"));
        Assert.Equal("two", Text(host, "SELECT group_concat(Subject) FROM messages WHERE UserId='carol'"));
        Assert.Equal("two", Text(host, "SELECT group_concat(Subject) FROM messages WHERE UserId='erin'"));
        Assert.Equal("someone@remote.test", Text(host, "SELECT group_concat(ToAddress) FROM deliveryqueue"));
        // Uid 1 in bob's INBOX is the first message, "one".
        var uidl = Text(host, "SELECT UIDL FROM messages WHERE UserId='bob' AND FolderName='INBOX' AND Uid=1");
        // The stored file keeps a single leading dot and the two trailing spaces.
        Assert.EndsWith("\r\n\r\n.leading dot\r\ntrailing  \r\n", File.ReadAllText($"{host.Db.DataFolder}mail/_default/bob/INBOX/{uidl}.eml"));

        await using (var submission = await LineClient.OpenAsync(host.SubmissionPort))
        {
            // On the submission port, MAIL before authentication gets 530.
            Assert.StartsWith("530", await submission.SmtpAsync("MAIL FROM:<bob@example.com>"));
        }
        await using (var submission = await LineClient.OpenAsync(host.SubmissionPort))
        {
            // With a certificate, AUTH waits for STARTTLS
            Assert.StartsWith("538", await submission.SmtpAsync("AUTH LOGIN"));
            await submission.SmtpAsync("STARTTLS");
            await submission.TlsAsync();
            // PLAIN carries "\0login\0password" in base64, and the wrong password gets 535.
            Assert.StartsWith("535", await submission.SmtpAsync("AUTH PLAIN " + Base64("\0bob\0wrong")));
            // AUTH LOGIN takes the user name and the password as two separate base64 lines; only
            // the password line gets 235.
            await submission.SmtpAsync("AUTH LOGIN");
            await submission.SmtpAsync(Base64("bob"));
            Assert.StartsWith("235", await submission.SmtpAsync(Base64("pw-bob")));
            Assert.StartsWith("250", await submission.SmtpAsync("MAIL FROM:<bob@example.com>"));
            // Relay is off by default, so even an authenticated sender cannot reach a remote
            // recipient here.
            Assert.StartsWith("551 We don't relay", await submission.SmtpAsync("RCPT TO:<far@remote.test>"));
        }
        // Every answer ends in CRLF, QUIT's too
        using (var raw = new TcpClient())
        {
            // A raw client sends QUIT with no EHLO and reads until the server closes, so the regex
            // checks the exact bytes, both CRLFs included.
            await raw.ConnectAsync(IPAddress.Loopback, host.SmtpPort);
            await raw.GetStream().WriteAsync(Encoding.ASCII.GetBytes("QUIT\r\n"));
            Assert.Matches("^220 [^\r\n]*\r\n221 Goodbye\r\n$", await new StreamReader(raw.GetStream()).ReadToEndAsync());
        }
    }

    [Fact]
    public async Task Pop3ListsRetrievesAndDeletesOnQuit()
    {
        await using var host = await ProgramHost.StartAsync();
        await AddAccountAsync(host, "bob");
        // Two messages in one session: the first has a dot-stuffed line and no final CRLF of its
        // own.
        await SendAsync(host, "bob@example.com", "Subject: one\r\n\r\n..leading dot\r\nline 2", "Subject: two\r\n\r\nsecond");
        // The UIDLs are split in row order, which the UIDL listing below must follow as messages 1
        // and 2.
        var uidls = Text(host, "SELECT group_concat(UIDL) FROM messages").Split(',');

        await using (var pop = await LineClient.OpenAsync(host.PopPort))
        {
            // This first session ends without QUIT, and the second still finds both messages, so
            // nothing was deleted.
            Assert.StartsWith("+OK", await pop.PopAsync("AUTH PLAIN " + Base64("\0bob\0pw-bob")));
            Assert.StartsWith("+OK 2 ", await pop.PopAsync("STAT"));
        }
        await using (var pop = await LineClient.OpenAsync(host.PopPort))
        {
            await pop.PopAsync("USER bob");
            Assert.StartsWith("+OK", await pop.PopAsync("PASS pw-bob"));
            // Each LIST line is "number size", closed by a lone ".".
            Assert.Matches(@"^\+OK\r\n1 \d+\r\n2 \d+\r\n\.$", await pop.PopAsync("LIST", true));
            Assert.Equal($"+OK\r\n1 {uidls[0]}\r\n2 {uidls[1]}\r\n.", await pop.PopAsync("UIDL", true));
            // TOP 1 1 returns the headers and one body line; the stored ".leading dot" is stuffed
            // again on the wire.
            var top = await pop.PopAsync("TOP 1 1", true);
            Assert.Contains("\r\nSubject: one\r\n", top);
            Assert.EndsWith("\r\n\r\n..leading dot\r\n.", top);
            Assert.EndsWith("\r\n\r\n..leading dot\r\nline 2\r\n.", await pop.PopAsync("RETR 1", true));
            // RSET clears the deletion mark on message 1, so only message 2 stays marked.
            await pop.PopAsync("DELE 1");
            await pop.PopAsync("RSET");
            Assert.StartsWith("+OK", await pop.PopAsync("DELE 2"));
            // QUIT applies the deletion and the server closes the connection, which the null read
            // confirms.
            Assert.StartsWith("+OK", await pop.PopAsync("QUIT"));
            Assert.Null(await pop.LineAsync());
        }
        // Both the row and the .eml file of message 2 are gone; message 1 remains.
        Assert.Equal(uidls[0], Text(host, "SELECT group_concat(UIDL) FROM messages"));
        Assert.Equal(uidls[0] + ".eml", Path.GetFileName(Assert.Single(Directory.GetFiles($"{host.Db.DataFolder}mail/_default/bob/INBOX", "*.eml"))));
    }

    [Fact]
    public async Task ImapReadsAndFilesMessagesAndIdleHearsOfNewMail()
    {
        // Limiting IMAP to one connection lets the end of the test check that a second client is
        // turned away.
        await using var host = await ProgramHost.StartAsync("UPDATE services SET LimitConnections=1 WHERE ServiceType='imap';");
        await AddAccountAsync(host, "bob");
        await SendAsync(host, "bob@example.com", "From: X <x@remote.test>\r\nSubject: one\r\n\r\nfirst body");

        await using var imap = await LineClient.OpenAsync(host.ImapPort);
        // Before login no command takes a literal: the command answers without asking for it
        await imap.WriteAsync("a0 LOGIN bob {6}");
        Assert.Equal("a0 NO LOGIN failed", await imap.LineAsync());
        Assert.EndsWith("OK LOGIN Completed", await imap.ImapAsync("LOGIN bob pw-bob"));
        Assert.Contains("* LIST (\\HasNoChildren) \".\" \"INBOX\"", await imap.ImapAsync("LIST \"\" *"));
        Assert.Contains("* 1 EXISTS", await imap.ImapAsync("SELECT INBOX"));
        // BODY[TEXT] is not a PEEK, so the fetch sets \Seen, while the FLAGS reported in this same
        // response are still empty.
        var fetch = await imap.ImapAsync("FETCH 1 (FLAGS ENVELOPE BODYSTRUCTURE BODY.PEEK[HEADER.FIELDS (SUBJECT)] BODY[TEXT])");
        Assert.Contains("FLAGS ()", fetch);
        Assert.Contains("\"one\" ((\"X\" NIL \"x\" \"remote.test\"))", fetch);
        Assert.Contains("BODYSTRUCTURE (\"TEXT\" \"PLAIN\"", fetch);
        Assert.Contains("Subject: one\r\n\r\n", fetch);
        Assert.Contains("first body", fetch);
        // The STORE response shows \Seen from the earlier fetch together with the new \Flagged.
        Assert.Contains("FLAGS (\\Seen \\Flagged)", await imap.ImapAsync("STORE 1 +FLAGS (\\Flagged)"));
        Assert.Contains("* SEARCH 1", await imap.ImapAsync("SEARCH FLAGGED"));

        Assert.EndsWith("OK CREATE completed", await imap.ImapAsync("CREATE Work"));
        Assert.EndsWith("OK COPY completed", await imap.ImapAsync("COPY 1 Work"));
        // COPY gave the message UID 1 in Work, so the appended message gets UID 2.
        Assert.Contains("[APPENDUID 1 2]", await imap.ImapAsync("APPEND Work", "Subject: appended\r\n\r\nbody"));
        Assert.EndsWith("OK RENAME completed", await imap.ImapAsync("RENAME Work Job"));
        // RENAME keeps both messages, so STATUS on Job counts 2.
        Assert.Contains("(MESSAGES 2)", await imap.ImapAsync("STATUS Job (MESSAGES)"));
        await imap.ImapAsync("SELECT Job");
        // Marking UID 1 deleted and expunging it leaves only UID 2, which UID SEARCH ALL returns.
        await imap.ImapAsync("UID STORE 1 +FLAGS (\\Deleted)");
        Assert.Contains("* 1 EXPUNGE", await imap.ImapAsync("EXPUNGE"));
        Assert.Contains("* SEARCH 2", await imap.ImapAsync("UID SEARCH ALL"));
        // A folder under INBOX is named the same way by every command
        Assert.EndsWith("OK CREATE completed", await imap.ImapAsync("CREATE INBOX.Work"));
        Assert.Contains("APPEND completed", await imap.ImapAsync("APPEND INBOX.Work", "Subject: filed\r\n\r\nbody"));
        Assert.Contains("* 1 EXISTS", await imap.ImapAsync("SELECT INBOX.Work"));
        Assert.Contains("\".\" \"INBOX.Work\"", await imap.ImapAsync("LIST \"\" *"));
        // INBOX is selected, so Job is no longer the selected folder when it is deleted.
        await imap.ImapAsync("SELECT INBOX");
        Assert.EndsWith("OK DELETE completed", await imap.ImapAsync("DELETE Job"));
        Assert.DoesNotContain("Job", await imap.ImapAsync("LIST \"\" *"));
        // An empty mailbox name is rejected with BAD.
        Assert.Contains("BAD", await imap.ImapAsync("DELETE \"\""));

        // last: "+" makes ImapAsync return at the continuation line instead of waiting for a
        // tagged reply.
        Assert.StartsWith("+", await imap.ImapAsync("IDLE", last: "+"));
        await SendAsync(host, "bob@example.com", "Subject: two\r\n\r\nnew");
        // A delivery during IDLE makes the server push an untagged EXISTS without being asked.
        Assert.Equal("* 2 EXISTS", await imap.LineAsync());
        await imap.WriteAsync("DONE");
        // DONE ends IDLE, and the tagged OK is read directly because ImapAsync is not used for it.
        Assert.EndsWith("OK IDLE completed", await imap.LineAsync());
        Assert.Contains("Subject: two", await imap.ImapAsync("FETCH * (BODY[HEADER.FIELDS (SUBJECT)])"));

        // The limit of one IMAP connection turns a second one away
        await using var second = await LineClient.OpenAsync(host.ImapPort);
        Assert.StartsWith("BAD Server busy", second.Greeting);
    }

    [Fact]
    public async Task TlsOnEveryServiceAndRelayAfterAuth()
    {
        // AllowRelay=1 allows relay, but only for authenticated senders, as the RCPT replies show.
        await using var host = await ProgramHost.StartAsync("UPDATE options SET AllowRelay=1;");
        await AddAccountAsync(host, "bob");

        await using (var smtp = await LineClient.OpenAsync(host.SmtpPort))
        {
            // STARTTLS is advertised before TLS is set up and, as checked below, no longer
            // advertised after it.
            Assert.Contains("250-STARTTLS", await smtp.SmtpAsync("EHLO client.test"));
            Assert.StartsWith("220", await smtp.SmtpAsync("STARTTLS"));
            await smtp.TlsAsync();
            Assert.DoesNotContain("STARTTLS", await smtp.SmtpAsync("EHLO client.test"));
            await smtp.SmtpAsync("MAIL FROM:<x@remote.test>");
            Assert.StartsWith("551 Authentication required for relay", await smtp.SmtpAsync("RCPT TO:<far@remote.test>"));
            await smtp.SmtpAsync("RCPT TO:<bob@example.com>");
            await smtp.SmtpAsync("DATA");
            Assert.StartsWith("250", await smtp.SmtpAsync("Subject: over tls\r\n\r\nhi\r\n."));
            await smtp.SmtpAsync("QUIT");
        }
        // The true argument starts TLS before the greeting is read, as implicit-TLS ports need.
        await using (var smtps = await LineClient.OpenAsync(host.SmtpsPort, true))
        {
            Assert.StartsWith("220", smtps.Greeting);
            Assert.StartsWith("235", await smtps.SmtpAsync("AUTH PLAIN " + Base64("\0bob\0pw-bob")));
            await smtps.SmtpAsync("MAIL FROM:<bob@example.com>");
            // After AUTH, the remote recipient is accepted and ends up as the only deliveryqueue
            // row.
            Assert.StartsWith("250", await smtps.SmtpAsync("RCPT TO:<far@remote.test>"));
            await smtps.SmtpAsync("DATA");
            Assert.StartsWith("250", await smtps.SmtpAsync("Subject: out\r\n\r\nhi\r\n."));
            await smtps.SmtpAsync("QUIT");
        }
        Assert.Equal("far@remote.test", Text(host, "SELECT group_concat(ToAddress) FROM deliveryqueue"));

        await using (var pop = await LineClient.OpenAsync(host.PopPort))
        {
            // POP3 upgrades with STLS and IMAP with a tagged STARTTLS; each client then calls
            // TlsAsync before sending anything more.
            Assert.StartsWith("+OK", await pop.PopAsync("STLS"));
            await pop.TlsAsync();
            await pop.PopAsync("USER bob");
            await pop.PopAsync("PASS pw-bob");
            Assert.StartsWith("+OK 1 ", await pop.PopAsync("STAT"));
        }
        await using (var imap = await LineClient.OpenAsync(host.ImapPort))
        {
            Assert.Contains(" OK", await imap.ImapAsync("STARTTLS"));
            await imap.TlsAsync();
            Assert.EndsWith("OK LOGIN Completed", await imap.ImapAsync("LOGIN bob pw-bob"));
            Assert.Contains("* 1 EXISTS", await imap.ImapAsync("SELECT INBOX"));
        }
        await using (var imaps = await LineClient.OpenAsync(host.ImapsPort, true))
        {
            Assert.EndsWith("OK LOGIN Completed", await imaps.ImapAsync("LOGIN bob pw-bob"));
        }
    }

    [Fact]
    public async Task ProtocolLogsAndRestartFromServicesPage()
    {
        // A binding whose port is out of range (mistyped on the Services page) fails at every start;
        // the restart still brings the other listeners back
        await using var host = await ProgramHost.StartAsync("INSERT INTO bindings (ServiceType, IPAddress, Port, Secure, DualMode, Secondary) VALUES ('pop3', '127.0.0.1', 70000, 0, 0, 0);",
            new() { ["Storage:UseProtocolLogs"] = "true" });
        // Storage:UseProtocolLogs makes the server write session logs under proto/, and this
        // session must produce exactly one Smtp-*.txt.
        await using (var smtp = await LineClient.OpenAsync(host.SmtpPort))
        {
            await smtp.SmtpAsync("EHLO client.test");
            await smtp.SmtpAsync("QUIT");
            // The null read shows that the server closed the session, so the log is read after it
            // has ended.
            Assert.Null(await smtp.LineAsync());
        }
        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(host.Db.DataFolder + "proto/", "Smtp-*.txt")));
        // Each log line ends its prefix with "] ", and both the server's 220 and the client's EHLO
        // are logged.
        Assert.Contains("] 220 ", log);
        Assert.Contains("] EHLO client.test", log);

        // The RestartServer handler is posted with no form fields.
        Assert.Contains("\"success\":true", await host.PostAsync("/auth/Services", "RestartServer", new()));
        // Polls up to 100 times at 100 ms, about 10 seconds, until the IMAPS start line has
        // appeared twice in the output: once for the first start and once for the restart.
        for (int i = 0; i < 100 && CountOf(host.Output, "Starting Imap service at 127.0.0.1:" + host.ImapsPort) < 2; i++)
        {
            await Task.Delay(100);
        }
        await using var pop = await LineClient.OpenAsync(host.PopPort);
        Assert.StartsWith("+OK", pop.Greeting);
        await using var imaps = await LineClient.OpenAsync(host.ImapsPort, true);
        Assert.StartsWith("* OK", imaps.Greeting);
        // After the restart, proto/ has no Smtp-*.txt file left.
        Assert.Empty(Directory.GetFiles(host.Db.DataFolder + "proto/", "Smtp-*.txt"));
    }

    /// <summary>
    /// Splitting on the part gives one more piece than there are matches; for example, "xAyAz"
    /// split on "A" gives 3 pieces, so the count is 2.
    /// </summary>
    private static int CountOf(string text, string part) => text.Split(part).Length - 1;

    private static string Base64(string text) => Convert.ToBase64String(Encoding.ASCII.GetBytes(text));

    private static string Text(ProgramHost host, string sql)
    {
        using var cmd = new SqliteCommand(sql, host.Db.Conn);
        // ExecuteScalar gives the first column of the first row; group_concat over no rows yields
        // DBNull, whose ToString is "", and a null result also becomes "".
        return cmd.ExecuteScalar()?.ToString() ?? "";
    }

    /// <summary>An account of the _default group (domain example.com) whose password is "pw-" + login.</summary>
    private static async Task AddAccountAsync(ProgramHost host, string login, string forwardTo = "", string keepCopies = "")
    {
        Assert.Contains("\"success\":true", await host.PostAsync("/auth/Accounts", "AddAccount", new()
        {
            ["groupId"] = "_default", ["logins"] = login, ["password"] = "pw-" + login, ["confirmPassword"] = "pw-" + login,
            ["forwardTo"] = forwardTo, ["keepCopies"] = keepCopies,
        }));
    }

    /// <summary>Sends the messages to one recipient in one SMTP session.</summary>
    private static async Task SendAsync(ProgramHost host, string to, params string[] messages)
    {
        await using var smtp = await LineClient.OpenAsync(host.SmtpPort);
        foreach (var message in messages)
        {
            // Each message gets its own MAIL, RCPT and DATA, and the lone "." added after it ends
            // the data.
            await smtp.SmtpAsync("MAIL FROM:<x@remote.test>");
            await smtp.SmtpAsync($"RCPT TO:<{to}>");
            await smtp.SmtpAsync("DATA");
            Assert.StartsWith("250", await smtp.SmtpAsync(message + "\r\n."));
        }
        // QUIT ends the session only after every message has had its 250.
        await smtp.SmtpAsync("QUIT");
    }
}
