/*
 * Drives the admin pages of a running instance through ProgramHost's HTTP client. A test posts
 * form fields to a named handler, then checks the result in the rendered page, in the JSON answer
 * or directly in the database. Handlers that succeed are expected to answer with exactly the body
 * in Ok, which is why most posts use Assert.Equal rather than Contains.
 */
using System.Net;
using System.Net.Http.Json;

namespace taldalio.Tests;

/// <summary>
/// The admin pages that have a page model and a view of their own, through the running program:
/// each page opens after sign-in and its main handler does its work.
/// </summary>
public class PagesTests
{
    private const string Ok = "{\"success\":true}";

    /// <summary>
    /// Posts with no body, so the handler and all its parameters travel in the query string.
    /// </summary>
    private static async Task<string> PostUrlAsync(ProgramHost host, string url) =>
        await (await host.Http.PostAsync(url, null)).Content.ReadAsStringAsync();

    [Fact]
    public async Task AccountIsAddedAndShownButNotItsPassword()
    {
        await using var host = await ProgramHost.StartAsync();
        // The confirmation differs on purpose; the first AddAccount must be rejected.
        var account = new Dictionary<string, string> { ["groupId"] = "_default", ["logins"] = "bob, robert", ["password"] = "Secret-1", ["confirmPassword"] = "Secret-2", ["firstName"] = "Bob" };

        Assert.Contains("\"message\":\"Passwords do not match.\"", await host.PostAsync("/auth/Accounts", "AddAccount", account));
        account["confirmPassword"] = "Secret-1";
        Assert.Equal(Ok, await host.PostAsync("/auth/Accounts", "AddAccount", account));

        var page = await host.Http.GetStringAsync("/auth/Accounts?groupId=_default");
        // Logins are listed as entered, comma-separated, while the password text must not appear
        // anywhere in the page.
        Assert.Contains("<td>bob, robert</td>", page);
        Assert.DoesNotContain("Secret-1", page);
    }

    [Fact]
    public async Task DeletedDomainGroupLeavesNoLoginsSoItsLoginsCanBeAddedAgain()
    {
        await using var host = await ProgramHost.StartAsync();
        // The second round re-adds the same group, domain and login. It can pass only if deleting
        // the group removed every row that would block them.
        for (int i = 0; i < 2; i++)
        {
            Assert.Equal(Ok, await host.PostAsync("/auth/Accounts", "AddDomainGroup", new() { ["domainGroupId"] = "team" }));
            Assert.Equal(Ok, await host.PostAsync("/auth/Accounts", "AddDomain", new() { ["groupId"] = "team", ["domainName"] = "team.test" }));
            Assert.Equal(Ok, await host.PostAsync("/auth/Accounts", "AddAccount", new() { ["groupId"] = "team", ["logins"] = "al", ["password"] = "Secret-1", ["confirmPassword"] = "Secret-1" }));
            Assert.Equal(1, host.Db.Count("SELECT COUNT(*) FROM accounts WHERE GroupId='team' AND AccountId='al'"));
            Assert.Equal(Ok, await PostUrlAsync(host, "/auth/Accounts?handler=DeleteDomainGroup&groupId=team"));
            Assert.Equal(0, host.Db.Count("SELECT COUNT(*) FROM logins WHERE GroupId='team'"));
        }
    }

    [Fact]
    public async Task MailbagIsAddedAndDeletedOnlyByPostsWithTheToken()
    {
        await using var host = await ProgramHost.StartAsync();
        // Without the verification token header, the first post must get 400 before SendTokenAsync
        // sets the token again.
        host.Http.DefaultRequestHeaders.Remove("RequestVerificationToken");
        var mailbag = new Dictionary<string, string> { ["NewId"] = "backup", ["NewDomains"] = "backup.test", ["NewDestinationServer"] = "127.0.0.1", ["NewDestinationPort"] = "2525" };

        Assert.Equal(HttpStatusCode.BadRequest, (await host.Http.PostAsync("/auth/Mailbags?handler=AddMailbag", new FormUrlEncodedContent(mailbag))).StatusCode);
        await host.SendTokenAsync();
        Assert.Equal(Ok, await host.PostAsync("/auth/Mailbags", "AddMailbag", mailbag));
        Assert.Contains("value=\"backup.test\"", await host.Http.GetStringAsync("/auth/Mailbags"));

        // Count reads the single scalar, here the RecNo of the only mailbag row.
        long recNo = host.Db.Count("SELECT RecNo FROM mailbags");
        string delete = $"/auth/Mailbags?handler=DeleteMailbag&recNo={recNo}";
        // A GET to the delete handler must not delete; the mailbag is still shown afterwards.
        await host.Http.GetAsync(delete);
        Assert.Contains("value=\"backup.test\"", await host.Http.GetStringAsync("/auth/Mailbags"));
        Assert.Equal(Ok, await PostUrlAsync(host, delete));
        Assert.DoesNotContain("backup.test", await host.Http.GetStringAsync($"/auth/Mailbags?RecNo={recNo}"));
        // The page for a deleted RecNo must render without logging a fetch error.
        Assert.DoesNotContain("Error fetching mailbags", host.Output);
    }

    [Fact]
    public async Task ServiceAndBindingAreSavedAndShown()
    {
        await using var host = await ProgramHost.StartAsync();

        // "on" is the value a checked checkbox posts.
        Assert.Equal(Ok, await host.PostAsync("/auth/Services", "UpdateService", new() { ["serviceType"] = "pop3", ["enable"] = "on", ["greeting"] = "Hello from POP", ["limit"] = "5" }));
        Assert.Equal(Ok, await host.PostAsync("/auth/Services", "AddBinding", new() { ["serviceType"] = "imap", ["ipAddress"] = "127.0.0.1", ["port"] = "1" }));

        var page = await host.Http.GetStringAsync("/auth/Services");
        Assert.Contains("value=\"Hello from POP\"", page);
        Assert.Contains("name=\"port\" value=\"1\"", page);
    }

    [Theory]
    [InlineData("/auth/SpamAssassin", "SaSettings.Server", "spamd.test")]
    [InlineData("/auth/OpenAI", "OaSettings.Model", "gpt-test")]
    [InlineData("/auth/AutoLockout", "AutoLockout.ErrorCount", "42")]
    public async Task SettingIsSavedAndShownAgain(string page, string field, string value)
    {
        await using var host = await ProgramHost.StartAsync();

        Assert.Equal(Ok, await host.PostAsync(page, "UpdateSettings", new() { [field] = value }));
        Assert.Contains($"name=\"{field}\" value=\"{value}\"", await host.Http.GetStringAsync(page));
    }

    [Fact]
    public async Task ChosenLockedOutAddressIsDeleted()
    {
        // LockedUntil lies far ahead, so both addresses stay locked throughout the test.
        await using var host = await ProgramHost.StartAsync("INSERT INTO autolockout (IpAddress, FailedAt, LockedUntil) VALUES ('127.0.0.7', '2026-01-01 10:00:00', '2099-01-01 10:00:00'), ('127.0.0.8', '2026-01-01 11:00:00', '2099-01-01 11:00:00');");

        // The filter must restrict the list to the matching address.
        Assert.DoesNotContain("127.0.0.8", await host.Http.GetStringAsync("/auth/AutoLockoutDb?Filter=127.0.0.7"));
        // This handler takes a JSON body with a recNos array rather than form fields.
        var response = await host.Http.PostAsJsonAsync("/auth/AutoLockoutDb?handler=DeleteIpAddresses", new { recNos = new[] { host.Db.Count("SELECT RecNo FROM autolockout WHERE IpAddress='127.0.0.7'") } });
        Assert.Equal(Ok, await response.Content.ReadAsStringAsync());

        var page = await host.Http.GetStringAsync("/auth/AutoLockoutDb");
        Assert.DoesNotContain("127.0.0.7", page);
        Assert.Contains("127.0.0.8", page);
    }

    [Fact]
    public async Task QueuedItemShowsItsHistoryAndIsDeleted()
    {
        // NextAttemptTime lies far ahead, so the item is not due during the test, and the file it
        // names does not exist.
        await using var host = await ProgramHost.StartAsync("INSERT INTO deliveryqueue (Created, NextAttemptTime, FromAddress, ToAddress, Subject, FileName, History) VALUES ('2026-01-01 10:00:00', '2099-01-01 10:00:00', 'a@example.com', 'b@remote.test', 'Queued subject', 'none.eml', '451 try later');");
        long recNo = host.Db.Count("SELECT RecNo FROM deliveryqueue");

        Assert.Contains("Queued subject", await host.Http.GetStringAsync("/auth/DeliveryQueue"));
        // ViewHistory answers with JSON carrying the stored History text.
        Assert.Contains("\"history\":\"451 try later\"", await host.Http.GetStringAsync($"/auth/DeliveryQueue?handler=ViewHistory&recNo={recNo}"));
        Assert.Equal(Ok, await PostUrlAsync(host, $"/auth/DeliveryQueue?handler=DeleteItem&recNo={recNo}"));
        Assert.DoesNotContain("Queued subject", await host.Http.GetStringAsync("/auth/DeliveryQueue"));
    }

    [Fact]
    public async Task LogFileIsListedAndDownloads()
    {
        await using var host = await ProgramHost.StartAsync();

        var page = await host.Http.GetStringAsync("/auth/ViewLogs");
        // Takes the first download link for a log file; HtmlDecode turns the rendered &amp; back
        // into & before the request.
        var link = System.Text.RegularExpressions.Regex.Match(page, "href=\"(/auth/ViewLogs\\?[^\"]*handler=LogContent)\"").Groups[1].Value;
        var response = await host.Http.GetAsync(System.Net.WebUtility.HtmlDecode(link));

        Assert.StartsWith("taldalio-", response.Content.Headers.ContentDisposition!.FileName);
        Assert.Contains("[INF]", await response.Content.ReadAsStringAsync());
        // A file name that is not a listed log must get 404.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Http.GetAsync("/auth/ViewLogs?handler=LogContent&fileName=resolv.conf")).StatusCode);
    }
}
