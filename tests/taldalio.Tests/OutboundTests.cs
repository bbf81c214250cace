using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using taldalio.net;

namespace taldalio.Tests;

/// <summary>
/// Outgoing delivery through the running program: mail submitted to one instance is delivered by
/// its queue to a second instance (or a test's listener) through MX, the smart host or a mailbag.
/// </summary>
public class OutboundTests
{
    // Delivery on, the queue checked every second; relay for signed-in users
    const string Delivery = "UPDATE delivery SET Enable=1, DeliveryQueuePeriod=1; UPDATE options SET AllowRelay=1;";
    // An instance without a certificate: the delivery accepts only a valid one over STARTTLS, and the
    // tests' SmtpClient signs in to a sending instance without TLS (with a certificate, AUTH waits for STARTTLS)
    static readonly Dictionary<string, string?> NoTls = new() { ["Certificate:Path"] = "" };

    /// <summary>SQL for an account with password "secret" in the default group (and its domain).</summary>
    static string Account(string login, string domain) => $@"INSERT OR IGNORE INTO domains (GroupId, DomainName) VALUES ('_default', '{domain}');
INSERT INTO accounts (AccountId, GroupId, Logins, Password, FirstName, LastName, KeepCopies, ForwardTo) VALUES ('{login}', '_default', '{login}', 'secret', '', '', 0, '');
INSERT INTO logins (Login, GroupId, AccountId) VALUES ('{login}', '_default', '{login}');";

    /// <summary>Sends a message to a port of the host, signed in as the sender when it is local.</summary>
    static async Task SendAsync(int port, string from, string to, string subject, bool auth = true)
    {
        var client = new SmtpClient(NullLogger<ClientBase>.Instance) { Host = "127.0.0.1", Port = port, Auth = auth ? new AuthInfo(from, "secret") : null };
        await client.LoginAsync(5000);
        await client.SendAsync(from, to, $"From: <{from}>\r\nTo: <{to}>\r\nSubject: {subject}\r\n\r\nHello\r\n");
        await client.LogoutAsync();
    }

    static async Task WaitAsync(Func<bool> done)
    {
        for (int i = 0; i < 100 && !done(); i++) await Task.Delay(200);
    }

    /// <summary>Waits for a message in the INBOX of the account with this login; returns the file's text.</summary>
    static async Task<string> InboxAsync(ProgramHost host, string login, ProgramHost? other = null)
    {
        using var cmd = new SqliteCommand("SELECT m.GroupId, m.UserId, m.UIDL FROM messages m JOIN logins l ON l.AccountId=m.UserId AND l.GroupId=m.GroupId WHERE l.Login=@login AND m.FolderName='INBOX'", host.Db.Conn);
        cmd.Parameters.AddWithValue("@login", login);
        for (int i = 0; i < 150; i++)
        {
            await Task.Delay(200);
            using var dr = cmd.ExecuteReader();
            // The row comes first, then the file
            string file = dr.Read() ? Path.Combine(host.Db.DataFolder, "mail", dr.GetString(0), dr.GetString(1), "INBOX", dr.GetString(2) + ".eml") : "";
            if (File.Exists(file))
            {
                return File.ReadAllText(file);
            }
        }
        throw new Xunit.Sdk.XunitException($"No message for {login}:\n{host.Output}\n=== other:\n{other?.Output}");
    }

    [Fact]
    public async Task DeliversThroughMxSignedWithDkim()
    {
        // dns.conf: remote.test's exchanger mx.remote.test is 127.0.0.25 (delivery by MX uses port 25),
        // and sel._domainkey.example.test publishes the public half of tests/dkim-test.key
        await using var remote = await ProgramHost.StartAsync(Account("bob", "remote.test") + "UPDATE options SET CheckDKIM=1;" +
            "INSERT INTO bindings (ServiceType, IPAddress, Port, Secure, DualMode, Secondary) VALUES ('smtp', '127.0.0.25', 25, 0, 0, 0);", NoTls);
        await using var host = await ProgramHost.StartAsync(Delivery + Account("alice", "example.test") +
            "INSERT INTO dkim (DomainName, Enable, Algorithm, Canonicalization, PrivateKey, Selector) VALUES ('example.test', 1, 'rsa-sha256', 'relaxed/relaxed', '" +
            File.ReadAllText(Path.Combine(ProgramHost.RepoRoot, "tests", "dkim-test.key")) + "', 'sel');", NoTls);

        await SendAsync(host.SubmissionPort, "alice@example.test", "bob@remote.test", "By MX");

        var text = await InboxAsync(remote, "bob", host);
        Assert.Contains("Subject: By MX", text);
        Assert.Contains("dkim=pass", text);
        Assert.EndsWith("\r\n\r\nHello\r\n", text);
    }

    [Fact]
    public async Task DeliversThroughSmartHostWithAuth()
    {
        // smart.test has no MX record: only the smart host (its submission binding needs AUTH) takes it
        await using var smart = await ProgramHost.StartAsync(Account("bob", "smart.test"), NoTls);
        await using var host = await ProgramHost.StartAsync(Delivery + Account("alice", "example.com"), NoTls);
        Assert.Contains("true", await host.PostAsync("/auth/SmartServer", "UpdateSettings", new()
        {
            ["SsEnable"] = "on", ["SmartServer.Domains"] = "smart.test", ["SmartServer.Host"] = "127.0.0.1",
            ["SmartServer.Port"] = smart.SubmissionPort.ToString(), ["SmartServer.UserName"] = "bob@smart.test", ["SmartServer.Password"] = "secret"
        }));

        await SendAsync(host.SubmissionPort, "alice@example.com", "bob@smart.test", "By smart host");

        Assert.Contains("Subject: By smart host", await InboxAsync(smart, "bob", host));
    }

    [Fact]
    public async Task MailbagHoldsMailUntilDestinationIsUp()
    {
        int port = ProgramHost.FreePort();
        await using var host = await ProgramHost.StartAsync(Delivery + "UPDATE delivery SET NextAttempt=0;" +
            $"INSERT INTO mailbags (Id, DomainNames, DestinationServer, DestinationPort, AcceptOnlyIfDown, ValidUsers) VALUES ('bag', 'bag.test', '127.0.0.1', {port}, 1, '');");

        // The destination is down: the backup MX takes the mail from anyone, queues it and retries
        await SendAsync(host.SmtpPort, "joe@sender.test", "carol@bag.test", "Held", false);
        const string failed = "SELECT COUNT(*) FROM deliveryqueue WHERE IsMailbagDelivery=1 AND Attempts>0";
        await WaitAsync(() => host.Db.Count(failed) == 1);
        Assert.Equal(1, host.Db.Count(failed));

        await using var destination = await ProgramHost.StartAsync(Account("carol", "bag.test") +
            $"INSERT INTO bindings (ServiceType, IPAddress, Port, Secure, DualMode, Secondary) VALUES ('smtp', '127.0.0.1', {port}, 0, 0, 0);", NoTls);
        Assert.Contains("Subject: Held", await InboxAsync(destination, "carol", host));

        // The destination is up: the backup MX refuses
        var refused = await Assert.ThrowsAsync<ServerException>(() => SendAsync(host.SmtpPort, "joe@sender.test", "carol@bag.test", "Up", false));
        Assert.StartsWith("550", refused.Message);
    }

    [Fact]
    public async Task RetriesOn4xxAndBouncesOn5xx()
    {
        // The smart host is the test's own listener, at an address without a name: 451 for later@, 550 for nobody@
        var listener = new TcpListener(IPAddress.Parse("127.0.0.26"), 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var tcp = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using var _ = tcp;
                    var reader = new StreamReader(tcp.GetStream());
                    var writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                    await writer.WriteLineAsync("220 test ready");
                    string? line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        await writer.WriteLineAsync(line.StartsWith("RCPT TO:<later") ? "451 Try again later"
                            : line.StartsWith("RCPT TO:<nobody") ? "550 No such user" : line == "QUIT" ? "221 Bye" : "250 OK");
                    }
                });
            }
        });
        await using var host = await ProgramHost.StartAsync(Delivery + Account("alice", "example.com") +
            $"UPDATE smartserver SET Enable=1, Host='127.0.0.26', Port={((IPEndPoint)listener.LocalEndpoint).Port};", NoTls);

        await SendAsync(host.SubmissionPort, "alice@example.com", "later@remote.test", "Later");
        await SendAsync(host.SubmissionPort, "alice@example.com", "nobody@remote.test", "Nobody");

        var bounce = await InboxAsync(host, "alice");
        Assert.Contains("Your message to nobody@remote.test could not be delivered.", bounce);
        Assert.Contains("550 No such user", bounce);
        await WaitAsync(() => host.Db.Count("SELECT COUNT(*) FROM deliveryqueue WHERE Attempts=1") == 1);
        using var cmd = new SqliteCommand("SELECT ToAddress, NextAttemptTime, History FROM deliveryqueue WHERE Attempts=1", host.Db.Conn);
        using var dr = cmd.ExecuteReader();
        Assert.True(dr.Read(), host.Output);
        Assert.Equal("later@remote.test", dr.GetString(0));
        Assert.True(dr.GetDateTime(1) > DateTime.Now.AddMinutes(9));
        Assert.Contains("451 Try again later", dr.GetString(2));
        listener.Stop();
    }
}
