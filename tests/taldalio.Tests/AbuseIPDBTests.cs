using taldalio.abuseipdb;
using taldalio.data;

namespace taldalio.Tests;

/// <summary>Needs the AbuseIPDB stand-in (stubs/abuseipdb) on 127.0.0.1:18082, as tests/run.sh starts it.</summary>
public class AbuseIPDBTests
{
    /// <summary>
    /// Builds the database with its base URL set to the local server, then the settings, helpers
    /// and handler. The database is returned so that the caller disposes it.
    /// </summary>
    static async Task<(TestDb, AbuseIPDBHandler, AbuseIPDbSettings)> Handler()
    {
        var db = await TestDb.CreateAsync(new() { ["AbuseIPDB:BaseUrl"] = "http://127.0.0.1:18082/api/v2/" });
        var settings = new AbuseIPDbSettings(TestDb.Log<AbuseIPDbSettings>(), db.Conn) { Key = "test-key" };
        var helpers = new Helpers(TestDb.Log<IHelpers>(), db.Config, new Options(TestDb.Log<Options>(), db.Conn), db.Conn);
        return (db, new AbuseIPDBHandler(TestDb.Log<AbuseIPDBHandler>(), settings, db.Conn, new ServerStats(db.Conn), new HttpClient(), helpers, db.Config), settings);
    }

    [Fact]
    public async Task ReportedAddressIsFoundByTheCheck()
    {
        var (db, handler, settings) = await Handler();
        using var _ = db;
        settings.MinConfidenceScore = 0;
        // The random address lies in 2001:db8::/32, for example 2001:db8::1a2b:3c4d, so that
        // reports kept from earlier runs do not make the first check true.
        string ip = $"2001:db8::{Random.Shared.Next(1, 0xffff):x}:{Random.Shared.Next(1, 0xffff):x}";

        Assert.False(await handler.InAbuseIPDB(ip));
        Assert.Equal(ip, (await handler.ReportAddress(ip, "11", "Spam reported by OpenAI."))?.data.ipAddress);
        Assert.True(await handler.InAbuseIPDB(ip));
    }

    [Fact]
    public async Task BlacklistDownloadFillsAbusedb()
    {
        var (db, handler, settings) = await Handler();
        using var _ = db;
        settings.Enable = true;

        await handler.UpdateAbuseDb();

        // stubs/abuseipdb/data.json scores 192.0.2.10 at 100, 192.0.2.11 at 90, 198.51.100.20 at 40;
        // the download asks for MinConfidenceScore (80) and up.
        Assert.Equal(2, db.Count("SELECT COUNT(*) FROM abusedb"));
        Assert.Equal(1, db.Count("SELECT COUNT(*) FROM abusedb WHERE ipaddress = '192.0.2.11' AND abuseconfidencescore = 90"));
    }
}
