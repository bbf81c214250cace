/*
 * Starts the built program through ProgramHost and checks it from outside, over HTTP and raw
 * connections. An anonymous client is redirected to sign-in and a wrong password is refused. The
 * signed-in client reaches the admin pages. The SMTP, POP3 and IMAPS listeners answer on their
 * bindings.
 */
using System.Net;

namespace taldalio.Tests;

/// <summary>
/// The program as it starts: the admin site's sign-in and pages, and the listeners on the bindings.
/// </summary>
public class StartTests
{
    [Fact]
    public async Task SignInReachesOverviewAndPages()
    {
        await using var host = await ProgramHost.StartAsync();
        // This client shares the host's address but has no cookies or antiforgery header, so only
        // the sign-in differs from host.Http. Redirects are not followed, so the 302 itself can be
        // checked.
        using var anonymous = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = host.Http.BaseAddress };

        var denied = await anonymous.GetAsync("/auth/Index");
        Assert.Equal(HttpStatusCode.Redirect, denied.StatusCode);
        Assert.StartsWith("/Index", denied.Headers.Location!.PathAndQuery);

        var wrong = await anonymous.PostAsync("/Index", new FormUrlEncodedContent(new Dictionary<string, string> { ["UserName"] = "Admin", ["Password"] = "wrong" }));
        Assert.Contains("Invalid username or password.", await wrong.Content.ReadAsStringAsync());

        var overview = await host.Http.GetStringAsync("/auth/Index");
        Assert.Contains("Server Version", overview);
        Assert.Contains("id=\"smtp-total\"", overview);
        Assert.Contains("SsEnable", await host.Http.GetStringAsync("/auth/SmartServer"));
        Assert.Contains("DnsServers", await host.Http.GetStringAsync("/auth/Options"));
        Assert.Contains("help-content", await host.Http.GetStringAsync("/auth/DkimHelp"));
    }

    [Fact]
    public async Task ListenersGreetOnTheirBindings()
    {
        // The SQL runs on the database before the program starts, so the POP3 service comes up
        // with no greeting set and a limit of one connection.
        await using var host = await ProgramHost.StartAsync("UPDATE services SET Greeting=NULL, LimitConnections=1 WHERE ServiceType='pop3';");

        await using var smtp = await LineClient.OpenAsync(host.SmtpPort);
        await using var pop = await LineClient.OpenAsync(host.PopPort);
        await using var imaps = await LineClient.OpenAsync(host.ImapsPort, tls: true);

        Assert.StartsWith("220 ", smtp.Greeting);
        Assert.StartsWith("+OK Welcome", pop.Greeting);
        Assert.StartsWith("* OK", imaps.Greeting);
        // A service without a greeting keeps its limit, here of one connection
        await using var second = await LineClient.OpenAsync(host.PopPort);
        Assert.StartsWith("-ERR Server busy", second.Greeting);
    }
}
