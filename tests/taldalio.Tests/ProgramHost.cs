using Microsoft.Extensions.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Data.Sqlite;

namespace taldalio.Tests;

/// <summary>
/// The built program started as a process of its own, as `dotnet run` starts it, with its own data
/// folder (made first by DbManager through TestDb), a self-signed certificate, and loopback
/// bindings on free ports in place of the seeded ones. Http is signed in to the admin site.
/// </summary>
public sealed class ProgramHost : IAsyncDisposable
{
    public static readonly string RepoRoot = FindRepoRoot();

    public TestDb Db { get; }
    public int HttpPort { get; } = FreePort();
    public int SmtpPort { get; } = FreePort();
    public int SubmissionPort { get; } = FreePort();
    public int SmtpsPort { get; } = FreePort();
    public int PopPort { get; } = FreePort();
    public int ImapPort { get; } = FreePort();
    public int ImapsPort { get; } = FreePort();
    public HttpClient Http { get; }
    public string Output => output.ToString();

    private readonly Process process = new();
    private readonly System.Text.StringBuilder output = new();

    private ProgramHost(TestDb db)
    {
        Db = db;
        Http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false })
        {
            BaseAddress = new Uri($"http://127.0.0.1:{HttpPort}")
        };
    }

    /// <summary>
    /// prepare runs SQL of the test's own on the new database before the program starts.
    /// </summary>
    public static async Task<ProgramHost> StartAsync(string prepare = "", Dictionary<string, string?>? settings = null)
    {
        var host = new ProgramHost(await TestDb.CreateAsync(settings));
        var db = host.Db;
        // Settings that name Certificate:Path (empty: none) stand in for the self-signed certificate
        if (settings?.ContainsKey("Certificate:Path") != true) host.MakeCertificate();
        using (var cmd = new SqliteCommand($@"DELETE FROM bindings;
INSERT INTO bindings (ServiceType, IPAddress, Port, Secure, DualMode, Secondary) VALUES
 ('smtp', '127.0.0.1', {host.SmtpPort}, 0, 0, 0), ('smtp', '127.0.0.1', {host.SubmissionPort}, 0, 0, 1),
 ('smtp', '127.0.0.1', {host.SmtpsPort}, 1, 0, 1), ('pop3', '127.0.0.1', {host.PopPort}, 0, 0, 0),
 ('imap', '127.0.0.1', {host.ImapPort}, 0, 0, 0), ('imap', '127.0.0.1', {host.ImapsPort}, 1, 0, 0);
UPDATE options SET DnsServers='127.0.0.2';
{prepare}", db.Conn))
        {
            cmd.ExecuteNonQuery();
        }

        // The program looks host addresses up through the OS: in a mount namespace of its own,
        // the OS resolver asks the test DNS too.
        File.WriteAllText(db.DataFolder + "resolv.conf", "nameserver 127.0.0.2\n");
        var psi = new ProcessStartInfo("unshare")
        {
            WorkingDirectory = db.DataFolder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in new[] { "-m", "sh", "-c", "mount --bind \"$0\" /etc/resolv.conf && exec dotnet \"$@\"", db.DataFolder + "resolv.conf" })
        {
            psi.ArgumentList.Add(arg);
        }
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "taldalio.dll"));
        psi.ArgumentList.Add($"--contentRoot={Path.Combine(RepoRoot, "taldalio")}");
        psi.ArgumentList.Add($"--Urls=http://127.0.0.1:{host.HttpPort}");
        foreach (var kv in db.Config.AsEnumerable().Where(kv => kv.Value != null))
        {
            psi.ArgumentList.Add($"--{kv.Key}={kv.Value}");
        }
        host.process.StartInfo = psi;
        host.process.OutputDataReceived += (_, e) => { lock (host.output) host.output.AppendLine(e.Data); };
        host.process.ErrorDataReceived += (_, e) => { lock (host.output) host.output.AppendLine(e.Data); };
        host.process.Start();
        host.process.BeginOutputReadLine();
        host.process.BeginErrorReadLine();

        // Started when the site answers and the last binding listens
        for (int i = 0; ; i++)
        {
            try
            {
                await host.Http.GetAsync("/Index");
                using var probe = new TcpClient();
                await probe.ConnectAsync(IPAddress.Loopback, host.ImapsPort);
                break;
            }
            catch (Exception) when (i < 300 && !host.process.HasExited)
            {
                await Task.Delay(200);
            }
        }
        await host.SignInAsync("Admin", "admin");
        await host.SendTokenAsync();
        return host;
    }

    /// <summary>
    /// The admin pages check the antiforgery token on every post: Http sends it as the pages' scripts do.
    /// </summary>
    public async Task SendTokenAsync()
    {
        var overview = await Http.GetStringAsync("/auth/Index");
        Http.DefaultRequestHeaders.Remove("RequestVerificationToken");
        Http.DefaultRequestHeaders.Add("RequestVerificationToken", System.Text.RegularExpressions.Regex.Match(overview, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value);
    }

    public Task<HttpResponseMessage> SignInAsync(string userName, string password) =>
        Http.PostAsync("/Index", new FormUrlEncodedContent(new Dictionary<string, string> { ["UserName"] = userName, ["Password"] = password }));

    /// <summary>Posts form fields to a page handler and returns the answer's text.</summary>
    public async Task<string> PostAsync(string page, string handler, Dictionary<string, string> form)
    {
        var response = await Http.PostAsync($"{page}?handler={handler}", new FormUrlEncodedContent(form));
        return await response.Content.ReadAsStringAsync();
    }

    private void MakeCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
        File.WriteAllText(Db.DataFolder + "cert.pem", cert.ExportCertificatePem());
        File.WriteAllText(Db.DataFolder + "key.pem", key.ExportPkcs8PrivateKeyPem());
        Db.Config["Certificate:Path"] = Db.DataFolder + "cert.pem";
        Db.Config["Certificate:KeyPath"] = Db.DataFolder + "key.pem";
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "taldalio", "taldalio.csproj")))
        {
            dir = dir.Parent!;
        }
        return dir.FullName;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        if (!process.HasExited)
        {
            process.Kill(true);
            await process.WaitForExitAsync();
        }
        process.Dispose();
        Db.Dispose();
    }
}
