/*
 * Tests the sending side of mail: SmtpClient against a scripted loopback server, bounce messages,
 * cleanup of the delivery queue, and the mailbag reachability probe. Listen starts a server task
 * for a single connection and returns a client aimed at its port. Each test drives the client and
 * then awaits the recorded session lines with a timeout. MakeBouncer wires Options, Helpers,
 * DbAccountList and MailHandler over one TestDb connection. The bounce tests then inspect the
 * INBOX files on disk or the deliveryqueue table.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using taldalio.data;
using taldalio.net;
using taldalio.services;

namespace taldalio.Tests;

public class DeliveryTests
{
    /// <summary>
    /// Base64 of the SASL PLAIN string with an empty authorization id, user "user" and password
    /// "pass". The scripted server answers 235 only to exactly this token, so the token pins the
    /// client's PLAIN encoding.
    /// </summary>
    static readonly string AuthPlain = Convert.ToBase64String(Encoding.ASCII.GetBytes("\0user\0pass"));

    // A small SMTP server on a loopback port for one session: answers each command with
    // reply(command), takes DATA up to "." and returns every line it received.
    static (SmtpClient client, Task<List<string>> session) Listen(string rcptReply = "250 OK")
    {
        // Port 0 lets the operating system pick a free port, which is read back from LocalEndpoint
        // when the client is built.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var session = Task.Run(async () =>
        {
            var lines = new List<string>();
            using var tcp = await listener.AcceptTcpClientAsync();
            // The listener stops after the first accept, so there is only one session; the
            // accepted connection stays open.
            listener.Stop();
            var reader = new StreamReader(tcp.GetStream());
            // AutoFlush sends each reply at once. A CRLF NewLine matches SMTP's line ending, and
            // it also ends the two-line EHLO reply correctly.
            var writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            await writer.WriteLineAsync("220 test ready");
            bool inData = false;
            string? line;
            // The loop ends only when the client closes the connection, so awaiting the session
            // waits for LogoutAsync to finish.
            while ((line = await reader.ReadLineAsync()) != null)
            {
                lines.Add(line);
                if (inData)
                {
                    // Inside DATA, every line is recorded as sent, including dot-stuffed lines,
                    // and only a lone "." ends the data and gets "250 Queued".
                    inData = line != ".";
                    if (!inData) await writer.WriteLineAsync("250 Queued");
                    continue;
                }
                string reply = line.Split(' ')[0] switch
                {
                    "EHLO" => "250-test\r\n250 AUTH PLAIN",
                    "AUTH" => line == "AUTH PLAIN " + AuthPlain ? "235 OK" : "535 Bad credentials",
                    "RCPT" => rcptReply,
                    "DATA" => "354 Go on",
                    "QUIT" => "221 Bye",
                    _ => "250 OK"
                };
                // Only the 354 reply to DATA switches the loop into data mode for the lines that
                // follow.
                inData = reply.StartsWith("354");
                await writer.WriteLineAsync(reply);
            }
            return lines;
        });
        var client = new SmtpClient(NullLogger<ClientBase>.Instance) { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
        return (client, session);
    }

    [Fact]
    public async Task SmtpClient_SendsMessage()
    {
        var (client, session) = Listen();
        await client.LoginAsync(5000);
        // The body line ".dot line" checks dot-stuffing: the client must send it as "..dot line".
        await client.SendAsync("a@sender.test", "b@dest.test", "Subject: Hi\r\n\r\n.dot line\r\nbody");
        await client.LogoutAsync();

        // The timeout makes a hung session fail the test instead of blocking it.
        var lines = await session.WaitAsync(TimeSpan.FromSeconds(10));
        // The transcript has no AUTH line because Auth is unset.
        Assert.Equal(["EHLO localhost", "MAIL FROM:<a@sender.test>", "RCPT TO:<b@dest.test>", "DATA",
            "Subject: Hi", "", "..dot line", "body", ".", "QUIT"], lines);
    }

    // DeliveryHandler tells a temporary error from a permanent one by the reply's first digit.
    [Theory]
    [InlineData("550 No such user")]
    [InlineData("451 Try again later")]
    public async Task SmtpClient_RefusalThrowsWithReply(string reply)
    {
        // Only RCPT gets the refusal; every other command is still accepted.
        var (client, _) = Listen(reply);
        await client.LoginAsync(5000);
        var ex = await Assert.ThrowsAsync<ServerException>(() => client.SendAsync("a@sender.test", "b@dest.test", "body"));
        await client.LogoutAsync();
        // The exception message is the server's whole reply line, code included.
        Assert.Equal(reply, ex.Message);
    }

    [Fact]
    public async Task SmtpClient_AuthPlain()
    {
        var (client, session) = Listen();
        // Setting Auth before LoginAsync makes the client send AUTH PLAIN after the EHLO that
        // advertised it.
        client.Auth = new AuthInfo("user", "pass");
        await client.LoginAsync(5000);
        await client.LogoutAsync();
        Assert.Contains("AUTH PLAIN " + AuthPlain, await session.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// Every part is built over the same db.Conn, so the bouncer's mail handler and account list
    /// see the seeded accounts and write to the same tables the tests query.
    /// </summary>
    static Bouncer MakeBouncer(TestDb db)
    {
        var options = new Options(TestDb.Log<Options>(), db.Conn);
        var helpers = new Helpers(TestDb.Log<IHelpers>(), db.Config, options, db.Conn);
        var accounts = new DbAccountList(db.Conn, helpers);
        var mailHandler = new MailHandler(db.Config, helpers, TestDb.Log<MailHandler>(), accounts, db.Conn);
        return new Bouncer(TestDb.Log<IBouncer>(), options, mailHandler, accounts, helpers);
    }

    /// <summary>
    /// History holds the server reply after a CRLF, and the bounce text is expected to carry it.
    /// </summary>
    static DeliveryItem Failed(string from) => new() { FromAddress = from, ToAddress = "nobody@remote.test", Attempts = 1, History = "\r\n550 No such user" };

    [Fact]
    public async Task BounceReachesLocalSenderInbox()
    {
        using var db = await TestDb.CreateAsync();
        await MakeBouncer(db).BounceMessageAsync(Failed("admin@example.com"), DeliveryStatus.PermError);

        // Assert.Single requires exactly one .eml file, the bounce, in that folder.
        string text = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(db.DataFolder, "mail/_default/admin/INBOX"), "*.eml")));
        Assert.Contains("nobody@remote.test", text);
        Assert.Contains("550 No such user", text);
    }

    // A remote sender's bounce is queued with an empty reverse path; a message without a sender is not bounced.
    [Fact]
    public async Task BounceToRemoteSenderIsQueuedWithoutSender()
    {
        using var db = await TestDb.CreateAsync();
        // The outbox folder is created first because a queued message is kept there as a file.
        Directory.CreateDirectory(Path.Combine(db.DataFolder, "outbox"));
        var bouncer = MakeBouncer(db);
        await bouncer.BounceMessageAsync(Failed("joe@remote.test"), DeliveryStatus.TempError);
        // The failure with an empty sender comes second, and the count below shows that it added
        // no row.
        await bouncer.BounceMessageAsync(Failed(""), DeliveryStatus.TempError);

        // One row in total proves the second call queued nothing.
        Assert.Equal(1, db.Count("SELECT COUNT(*) FROM deliveryqueue"));
        Assert.Equal(1, db.Count("SELECT COUNT(*) FROM deliveryqueue WHERE FromAddress='' AND ToAddress='joe@remote.test' AND Subject='Undeliverable message'"));
    }

    [Fact]
    public async Task DeliveryItemEndedWithDeletingLeavesNoOutboxFile()
    {
        using var db = await TestDb.CreateAsync();
        string outbox = Path.Combine(db.DataFolder, "outbox");
        Directory.CreateDirectory(outbox);
        var (_, mailHandler) = db.Store();
        // Appending writes both a deliveryqueue row and a file in outbox.
        mailHandler.AppendToDeliveryQueue("admin@example.com", "joe@remote.test", "Subject: Hi\r\n\r\nBody\r\n");

        // The true argument ends the delivery with deleting, which must remove both the row and
        // the outbox file.
        await mailHandler.EndDeliveryAsync(Assert.Single(await mailHandler.GetDeliveryItemsAsync(5)), true);

        Assert.Empty(Directory.GetFiles(outbox));
        Assert.Equal(0, db.Count("SELECT COUNT(*) FROM deliveryqueue"));
    }

    // A mailbag destination that takes the connection but never greets counts as down.
    [Fact]
    public async Task MailbagProbeOfSilentServerEndsAsDown()
    {
        // The listener never accepts, so the probe's connection is left in the backlog and no
        // greeting ever comes.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var mailbag = new Mailbag { AcceptOnlyIfDown = true, DestinationServer = "127.0.0.1", DestinationPort = ((IPEndPoint)listener.LocalEndpoint).Port };

        // Task.Run moves the synchronous probe off the test thread so WaitAsync can time it out;
        // the second dependency is passed as null!, so the probe must not use it.
        var probe = Task.Run(() => new MailbagsData(NullLogger<MailbagsData>.Instance, null!).DeliveryServerIsUp(mailbag));

        // The probe has 20 seconds to give up and report down; a probe that hangs fails the test
        // by timeout.
        Assert.False(await probe.WaitAsync(TimeSpan.FromSeconds(20)));
        listener.Stop();
    }
}
