/*
 * Each test starts its own program through ProgramHost and switches a check on by posting that
 * admin page's settings form. It then sends mail over SMTP with LineClient from a chosen 127.x
 * source address. It checks the SMTP replies, the delivered .eml files and the per-check counts
 * the overview page returns. SendMailAsync, Delivered and SpamStatsAsync are the shared steps, and
 * settings do not carry from one test to the next because each host is new.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using taldalio.data;
using taldalio.dkim;
using taldalio.dmarc;
using taldalio.utils;

namespace taldalio.Tests;

/// <summary>
/// The checks on incoming SMTP mail, each switched on through the admin site of a started program,
/// with the servers tests/run.sh starts: dnsmasq on 127.0.0.2 (tests/dns.conf), spamd on
/// 127.0.0.1:7830, the OpenAI and AbuseIPDB stand-ins on 127.0.0.1:18081 and :18082. A client may
/// connect from any 127.x.y.z address, which the program sees as the peer.
/// </summary>
public class ChecksTests
{
    /// <summary>
    /// The GTUBE test string, which the SpamAssassin and OpenAI tests send as a body that the
    /// checks are expected to call spam.
    /// </summary>
    const string Gtube = "XJS*C4JDBQADN1.NSBN3*2IDNEN*GTUBE-STANDARD-ANTI-UBE-TEST-EMAIL*C.34X";
    const string AbuseIPDB = "http://127.0.0.1:18082";
    /// <summary>
    /// The OpenAI page form: the check on, Reject as the spam action and the endpoint on the local
    /// server. Two tests share it.
    /// </summary>
    static readonly Dictionary<string, string> OpenAI = new()
    {
        ["OaEnable"] = "on", ["OaSettings.SpamAction"] = "Reject", ["OaSettings.Model"] = "gpt-4", ["OaSettings.ApiKey"] = "test-key",
        ["OaSettings.EndPoint"] = "http://127.0.0.1:18081/v1/chat/completions", ["OaSettings.MaxSize"] = "200",
    };

    [Fact]
    public async Task SpfDkimAndDmarcReachAuthenticationResultsAndDmarcRejects()
    {
        await using var host = await ProgramHost.StartAsync();
        await SaveAsync(host, "/auth/Options", new()
        {
            ["Options.LocalHost"] = "localhost", ["Options.DnsServers"] = "127.0.0.2", ["Options.ServerName"] = "taldalio",
            ["Options.Timeout"] = "30", ["Options.ImapIdleTimeout"] = "1800", ["Options.BouncesFromName"] = "Bounces",
            ["Options.BouncesFromEmail"] = "bounce@example.com", ["Options.SslProtocols"] = "Tls12, Tls13", ["Options.SpamFolderName"] = "Spam",
            ["CheckSpf"] = "on", ["CheckDKIM"] = "on", ["CheckDMARC"] = "on",
        });
        // The private key from tests/dkim-test.key is flattened to its one-line body by
        // StringifyKey before the signer uses it.
        var dkim = new DKIM { Selector = "sel", Canonicalization = "relaxed/relaxed", Algorithm = "rsa-sha256",
            PrivateKey = Security.StringifyKey(File.ReadAllText(Path.Combine(ProgramHost.RepoRoot, "tests", "dkim-test.key"))) };
        // Sign always signs for domain example.test, whatever address is in the From header.
        string Sign(string message) => new DKIMSigner(TestDb.Log<DKIMSigner>()).InsertDKIMSignature(message, "example.test", dkim);
        string signed = Sign(Message("ann@example.test", "Signed", "Hello"));

        // pass.checks.test allows 127.0.0.0/8 and has no DMARC record; example.test allows only
        // 192.0.2.0/24 and publishes p=reject, so its mail passes on the DKIM signature alone
        // The next message of the session, unsigned, gets no DKIM result of the first; mx.checks.test
        // allows its mail exchangers, the first of which has an IPv6 address as well
        Assert.StartsWith("250 ", await SendMailAsync(host, Sign(Message("bob@pass.checks.test", "Altered", "Hello")).Replace("Hello", "Changed"),
            next: Message("cid@mx.checks.test", "Unsigned", "Hello")));
        Assert.StartsWith("250 ", await SendMailAsync(host, signed));
        // The same signed message with its body changed breaks the body hash. SPF also fails, so
        // DMARC fails and p=reject gives 554.
        Assert.Equal("554 Rejecting according by DMARC policy for domain example.test", await SendMailAsync(host, signed.Replace("Hello", "Changed")));
        // nospf.checks.test publishes p=reject and no SPF record: its unsigned mail fails DMARC
        Assert.Equal("554 Rejecting according by DMARC policy for domain nospf.checks.test", await SendMailAsync(host, Message("eve@nospf.checks.test", "Spoofed", "Hello")));

        // The altered message fails DKIM but passes SPF, so it is delivered with both results in
        // its Authentication-Results header.
        Assert.Matches(@"\r\n    spf=pass \(.*\) smtp.mailfrom=bob@pass.checks.test;\r\n    dkim=fail \(body hash did not verify\)", Delivered(host, "INBOX", "Altered"));
        // The \r\n after the dkim line shows that no dmarc line follows, since mx.checks.test has
        // no DMARC record.
        Assert.Matches(@"\r\n    spf=pass \(.*\) smtp.mailfrom=cid@mx.checks.test;\r\n    dkim=none \(no checking performed\)\r\n", Delivered(host, "INBOX", "Unsigned"));
        Assert.Matches(@"\r\n    spf=fail \(.*\) smtp.mailfrom=ann@example.test;\r\n    dkim=pass \(good signature\) header.d=example.test header.s=sel;\r\n" +
            @"    dmarc=pass \(p=reject dis=none\) header.from=example.test\r\n", Delivered(host, "INBOX", "Signed"));
        // DMARC counts one pass (the signed message) and two rejections (the altered copy and the
        // nospf.checks.test message). Mail from domains without a DMARC record is not counted.
        Assert.Equal("1/2/0/0", await SpamStatsAsync(host, "DMARC"));

        string error = "";
        // Both mailto entries of rua, separated by a comma, come out as plain addresses.
        Assert.Equal(new[] { "a@example.test", "b@example.test" },
            DMARCRecord.Parse("v=DMARC1; p=none; rua=mailto:a@example.test, mailto:b@example.test", ref error)!.AggregateRecipients);
    }

    [Fact]
    public async Task SpamAssassinSendsGtubeToSpamOrRejectsItPerSpamAction()
    {
        await using var host = await ProgramHost.StartAsync();
        // The dictionary is kept so that the second save changes only SpamAction.
        var settings = new Dictionary<string, string>
        {
            ["SaEnable"] = "on", ["SaSettings.SpamAction"] = "Quarantine", ["SaSettings.Server"] = "127.0.0.1", ["SaSettings.Port"] = "7830", ["SaSettings.MaxSize"] = "200",
        };
        await SaveAsync(host, "/auth/SpamAssassin", settings);
        // The page's TestConnection handler reaches spamd, which answers a ping with PONG.
        Assert.Contains("PONG", await host.Http.GetStringAsync("/auth/SpamAssassin?handler=TestConnection&server=127.0.0.1&port=7830"));

        // With Quarantine, the GTUBE message is accepted with 250 and filed in the Spam folder, as
        // checked below.
        Assert.StartsWith("250 ", await SendMailAsync(host, Message("bob@pass.checks.test", "Spam", Gtube)));
        Assert.StartsWith("250 ", await SendMailAsync(host, Message("bob@pass.checks.test", "Clean", "See you at lunch.")));
        settings["SaSettings.SpamAction"] = "Reject";
        await SaveAsync(host, "/auth/SpamAssassin", settings);
        Assert.Equal("550 SpamAssassin reported spam. Rejecting.", await SendMailAsync(host, Message("bob@pass.checks.test", "Spam", Gtube)));

        Assert.Contains("X-Spam-Flag: YES", Delivered(host, "Spam", "Spam"));
        Assert.Contains("X-Spam-Status: No", Delivered(host, "INBOX", "Clean"));
        // One clean message passed, one GTUBE message was rejected after the switch to Reject, and
        // one was quarantined.
        Assert.Equal("1/1/1/0", await SpamStatsAsync(host, "SpamAssassin"));
    }

    [Fact]
    public async Task OpenAIRejectsWhatTheStandInCallsSpam()
    {
        await using var host = await ProgramHost.StartAsync();
        await SaveAsync(host, "/auth/OpenAI", OpenAI);

        Assert.Equal("550 OpenAI reported spam. Rejecting.", await SendMailAsync(host, Message("bob@pass.checks.test", "Spam", Gtube)));
        Assert.StartsWith("250 ", await SendMailAsync(host, Message("bob@pass.checks.test", "Clean", "See you at lunch.")));
        // One message rejected, one passed, none quarantined, no errors.
        Assert.Equal("1/1/0/0", await SpamStatsAsync(host, "OpenAI"));
    }

    [Fact]
    public async Task AbuseIPDBListedAddressIsRefusedLockoutIsReportedAndBlacklistFillsAbusedb()
    {
        // The configuration value AbuseIPDB:BaseUrl is pointed at the local server for this host.
        await using var host = await ProgramHost.StartAsync("", new() { ["AbuseIPDB:BaseUrl"] = AbuseIPDB + "/api/v2/" });
        await SaveAsync(host, "/auth/AbuseIPDb", new()
        {
            ["AbEnable"] = "on", ["AbuseIPDbSettings.Key"] = "checks-key", ["AbuseIPDbSettings.UpdateFrequency"] = "1", ["AbuseIPDbSettings.MinConfidenceScore"] = "40",
        });
        // ErrorCount 2: the second failed AUTH within 10 minutes locks the address.
        await SaveAsync(host, "/auth/AutoLockout", new()
        {
            ["AutoLockoutEnabled"] = "on", ["AutoLockout.ErrorCount"] = "2", ["AutoLockout.TimePeriod"] = "10", ["AutoLockout.LockOutFor"] = "60",
        });
        // The stand-in's data.json scores 127.0.0.66 at 50. The locked address is of this run alone, as
        // the stand-in keeps the reports it is sent (25 points each).
        string locked = $"127.{Random.Shared.Next(1, 255)}.{Random.Shared.Next(256)}.{Random.Shared.Next(1, 255)}";
        // A direct client to the AbuseIPDB server, used to read the reports it received for the
        // locked address.
        using var stub = new HttpClient { BaseAddress = new Uri(AbuseIPDB) };
        stub.DefaultRequestHeaders.Add("Key", "reporter-key");

        // The listed address is refused at connect, before any command.
        await using (var smtp = await LineClient.OpenAsync(host.SmtpPort, source: "127.0.0.66"))
        {
            Assert.Equal("550 You are not allowed to talk. Pleace leave", smtp.Greeting);
        }
        // The address is random within 127/8: second and last octets 1 to 254, third 0 to 255, for
        // example 127.12.200.7.
        await using (var smtp = await LineClient.OpenAsync(host.SmtpPort, source: locked))
        {
            await smtp.SmtpAsync("STARTTLS");
            await smtp.TlsAsync();
            Assert.StartsWith("535 ", await smtp.SmtpAsync(AuthPlain("admin", "wrong")));
            Assert.StartsWith("535 ", await smtp.SmtpAsync(AuthPlain("admin", "wrong")));
            // The second failure locks the address and the server closes the connection, so the
            // next read gives null.
            Assert.Null(await smtp.LineAsync());
        }
        // Locking sent exactly one report for this address; the address is new to this run, so the
        // total counts no older reports.
        Assert.Contains("\"total\":1,", await stub.GetStringAsync($"/api/v2/reports?ipAddress={locked}"));
        Assert.Equal("1/1/0/0", await SpamStatsAsync(host, "AbuseIPDb"));

        // The blacklist is downloaded when the server starts, here from the Services page
        Assert.Contains("\"success\":true", await host.PostAsync("/auth/Services", "RestartServer", new()));
        // Polls every 100 ms, at most 100 times (about 10 s), until both listed addresses, scored
        // 50 and 100, are in abusedb.
        for (int i = 0; host.Db.Count("SELECT COUNT(*) FROM abusedb WHERE ipaddress IN ('127.0.0.66', '192.0.2.10')") < 2; i++)
        {
            Assert.True(i < 100, "abusedb was not filled");
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task BannedAddressIsRefusedAndTrustedOneSkipsTheChecks()
    {
        await using var host = await ProgramHost.StartAsync();
        await SaveAsync(host, "/auth/OpenAI", OpenAI);
        foreach (var (type, entry) in new[] { ("0", "2001:db8::/32"), ("0", "127.0.9.0/24"), ("1", "127.0.8.1") })
        {
            Assert.Contains("\"success\":true", await host.PostAsync("/auth/IpFilters", "AddEntry", new() { ["FilterType"] = type, ["Entry"] = entry }));
        }

        await using (var smtp = await LineClient.OpenAsync(host.SmtpPort, source: "127.0.9.9"))
        {
            Assert.Equal("500 Your IP address is locked out", smtp.Greeting);
        }
        Assert.StartsWith("250 ", await SendMailAsync(host, Message("bob@pass.checks.test", "Spam", Gtube), "127.0.8.1"));
        Assert.Equal("550 OpenAI reported spam. Rejecting.", await SendMailAsync(host, Message("bob@pass.checks.test", "Spam", Gtube), "127.0.8.2"));
    }

    [Fact]
    public async Task FailedAuthsLockTheAddressUntilDeletedOnTheAutoLockoutDbPage()
    {
        await using var host = await ProgramHost.StartAsync();
        await SaveAsync(host, "/auth/AutoLockout", new()
        {
            ["AutoLockoutEnabled"] = "on", ["AutoLockout.ErrorCount"] = "3", ["AutoLockout.TimePeriod"] = "10", ["AutoLockout.LockOutFor"] = "60",
        });

        await using (var smtp = await LineClient.OpenAsync(host.SmtpPort))
        {
            await smtp.SmtpAsync("STARTTLS");
            await smtp.TlsAsync();
            // Three failed AUTH PLAIN attempts reach ErrorCount 3.
            for (int i = 0; i < 3; i++)
            {
                Assert.StartsWith("535 ", await smtp.SmtpAsync(AuthPlain("admin", "wrong")));
            }
            // Locked: the server hangs up
            Assert.Null(await smtp.LineAsync());
        }
        // A new connection from the locked address is refused in the greeting.
        await using (var smtp = await LineClient.OpenAsync(host.SmtpPort))
        {
            Assert.Equal("500 Your IP address is locked out", smtp.Greeting);
        }
        string page = await host.Http.GetStringAsync("/auth/AutoLockoutDb");
        Assert.Contains("<td>127.0.0.1</td>", page);
        // The RecNo of the row is read from the value of its checkbox and posted as JSON recNos to
        // DeleteIpAddresses.
        int recNo = int.Parse(Regex.Match(page, "select-ip\" type=\"checkbox\" value=\"(\\d+)\"").Groups[1].Value);
        var deleted = await host.Http.PostAsync("/auth/AutoLockoutDb?handler=DeleteIpAddresses", JsonContent.Create(new { recNos = new[] { recNo } }));
        Assert.Contains("\"success\":true", await deleted.Content.ReadAsStringAsync());
        Assert.Contains("No locked out addresses", await host.Http.GetStringAsync("/auth/AutoLockoutDb"));
        await using (var smtp = await LineClient.OpenAsync(host.SmtpPort))
        {
            // Once the row is deleted, the address gets a normal 220 greeting again.
            Assert.StartsWith("220 ", smtp.Greeting);
        }
        // The first and last connections passed; the connection refused while locked counts as
        // rejected.
        Assert.Equal("2/1/0/0", await SpamStatsAsync(host, "AutoLockout"));
    }

    /// <summary>
    /// Posts the form to the page's UpdateSettings handler and requires a success reply.
    /// </summary>
    static async Task SaveAsync(ProgramHost host, string page, Dictionary<string, string> form) =>
        Assert.Contains("\"success\":true", await host.PostAsync(page, "UpdateSettings", form));

    /// <summary>The counts the overview page shows for one check: passed/rejected/quarantined/error.</summary>
    static async Task<string> SpamStatsAsync(ProgramHost host, string name)
    {
        // The Index page's UpdateSpamStats handler returns the counts under "spamstats".
        using var json = JsonDocument.Parse(await host.PostAsync("/auth/Index", "UpdateSpamStats", new() { ["serviceName"] = name }));
        var stats = json.RootElement.GetProperty("spamstats");
        return string.Join("/", new[] { "passed", "rejected", "quarantined", "error" }.Select(n => stats.GetProperty(n).GetInt32()));
    }

    /// <summary>
    /// Builds a CRLF message whose From address is in angle brackets, as SendMailAsync expects. The
    /// random Message-ID keeps each message distinct.
    /// </summary>
    static string Message(string from, string subject, string body) =>
        $"From: Sender <{from}>\r\nTo: <admin@example.com>\r\nSubject: {subject}\r\nDate: {DateTime.UtcNow:R}\r\n" +
        $"Message-ID: <{Guid.NewGuid():n}@checks.test>\r\n\r\n{body}\r\n";

    /// <summary>Sends the message (and the next one, in the same session) from its From address to the seeded
    /// admin@example.com; returns the answer to the last one's end.</summary>
    static async Task<string> SendMailAsync(ProgramHost host, string message, string source = "127.0.0.1", string? next = null)
    {
        await using var smtp = await LineClient.OpenAsync(host.SmtpPort, source: source);
        Assert.StartsWith("250 ", await smtp.SmtpAsync("HELO client.test"));
        string reply = "";
        // Both messages share one session, each with its own MAIL, RCPT and DATA. The reply is
        // overwritten, so only the last one is returned.
        foreach (string m in next is null ? new[] { message } : new[] { message, next })
        {
            // The envelope sender is the first <...> of the message, which is the From header
            // address, because From comes before To.
            Assert.StartsWith("250 ", await smtp.SmtpAsync($"MAIL FROM:<{Regex.Match(m, "<(.+?)>").Groups[1].Value}>"));
            Assert.StartsWith("250 ", await smtp.SmtpAsync("RCPT TO:<admin@example.com>"));
            Assert.StartsWith("354 ", await smtp.SmtpAsync("DATA"));
            // The message already ends in CRLF, so the appended dot starts the end-of-data line.
            reply = await smtp.SmtpAsync(m + ".");
        }
        Assert.StartsWith("221 ", await smtp.SmtpAsync("QUIT"));
        return reply;
    }

    /// <summary>The one message in the folder of admin@example.com that contains text.</summary>
    static string Delivered(ProgramHost host, string folder, string text) =>
        Assert.Single(Directory.GetFiles(Path.Combine(host.Db.DataFolder, "mail"), "*.eml", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(Path.GetDirectoryName(f)) == folder).Select(File.ReadAllText), m => m.Contains(text));

    /// <summary>
    /// PLAIN credentials are base64 of NUL, user, NUL, password with an empty authorization
    /// identity; admin/wrong encodes "\0admin\0wrong".
    /// </summary>
    static string AuthPlain(string user, string password) => "AUTH PLAIN " + Convert.ToBase64String(Encoding.ASCII.GetBytes($"\0{user}\0{password}"));
}
