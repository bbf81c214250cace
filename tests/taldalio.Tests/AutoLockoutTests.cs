/*
 * Tests AutoLockout over a test database, with an AbuseIPDB handler that only records the reports
 * it is sent. Setup fixes the limit at 3 failures within 10 minutes and the lock at 60 minutes.
 * The tests check the count that locks an address, when a report is sent, the passed and rejected
 * counts, and how expired rows stop counting and are removed by cleanup. With lockout off, nothing
 * is stored.
 */
using taldalio.abuseipdb;
using taldalio.data;
using taldalio.services;

namespace taldalio.Tests;

public class AutoLockoutTests
{
    /// <summary>
    /// Each ReportAddress call is recorded as "address categories comment" and answered with null.
    /// Every other member throws, so a test fails if AutoLockout calls one of them.
    /// </summary>
    private sealed class FakeAbuseIPDBHandler : IAbuseIPDBHandler
    {
        public List<string> Reports { get; } = new();
        public Task<ReportResponse?> ReportAddress(string ipAddress, string categories, string comment = "")
        {
            Reports.Add($"{ipAddress} {categories} {comment}");
            return Task.FromResult<ReportResponse?>(null);
        }
        public Task<BlacklistResponse?> GetBlacklist(int confidenceMinimum = 80) => throw new NotImplementedException();
        public Task<CheckResponse?> GetCheckResponse(string ipAddress) => throw new NotImplementedException();
        public Task<bool> InAbuseIPDB(string ipAddress) => throw new NotImplementedException();
        public Task RecreateAbuseDB(BlacklistResponse blacklistResponse) => throw new NotImplementedException();
        public Task<string?> ReportAddressStr(string ipAddress, string categories, string comment = "") => throw new NotImplementedException();
        public Task<ReportsResponse?> GetReports(string ipAddress, int maxAgeInDays = 30, int page = 1, int perPage = 25) => throw new NotImplementedException();
        public Task<CheckBlockResponse?> CheckBlock(string network, int maxAgeInDays = 30) => throw new NotImplementedException();
        public Task UpdateAbuseDb() => throw new NotImplementedException();
    }

    /// <summary>
    /// Builds one AutoLockout with ErrorCount 3, TimePeriod 10 and LockOutFor 60. Disposing it
    /// disposes the test database.
    /// </summary>
    private sealed class Setup : IDisposable
    {
        public TestDb Db { get; }
        public FakeAbuseIPDBHandler Handler { get; } = new();
        public ServerStats Stats { get; }
        public Helpers Helpers { get; }
        public AutoLockout Lockout { get; }

        public Setup(TestDb db, bool enable, bool abuseIPDBEnable = true)
        {
            Db = db;
            var settings = new AutoLockoutSettings(TestDb.Log<AutoLockoutSettings>(), db.Conn) { Enable = enable, ErrorCount = 3, TimePeriod = 10, LockOutFor = 60 };
            var abSettings = new AbuseIPDbSettings(TestDb.Log<AbuseIPDbSettings>(), db.Conn) { Enable = abuseIPDBEnable };
            Stats = new ServerStats(db.Conn);
            Helpers = new Helpers(TestDb.Log<IHelpers>(), db.Config, new Options(TestDb.Log<Options>(), db.Conn), db.Conn);
            Lockout = new AutoLockout(TestDb.Log<IAutoLockout>(), db.Conn, settings, abSettings, Handler, Helpers, Stats);
        }

        public void Dispose() => Db.Dispose();
    }

    /// <summary>
    /// The cases are the report flag, whether AbuseIPDB is enabled, and the expected number of
    /// reports: only when both are true is one report sent.
    /// </summary>
    [Theory]
    [InlineData(true, true, 1)]
    [InlineData(false, true, 0)]
    [InlineData(true, false, 0)]
    public async Task ThresholdWithinPeriodLocksAndReportsOnlyWhenAsked(bool report, bool abuseIPDBEnable, int reports)
    {
        using var s = new Setup(await TestDb.CreateAsync(), true, abuseIPDBEnable);

        Assert.False(s.Lockout.HandleAutoLockout("10.0.0.1", "18", "two", report));
        Assert.False(s.Lockout.HandleAutoLockout("10.0.0.1", "18", "two", report));
        Assert.False(s.Lockout.IsLocked("10.0.0.1", out _));
        // The third failure reaches ErrorCount 3 and locks the address. The fourth also returns
        // true, but the report list holds only the "three" entry, so the report goes out once, at
        // locking.
        Assert.True(s.Lockout.HandleAutoLockout("10.0.0.1", "18", "three", report));
        Assert.True(s.Lockout.HandleAutoLockout("10.0.0.1", "18", "four", report));

        Assert.True(s.Lockout.IsLocked("10.0.0.1", out DateTime expires));
        // The lock lasts LockOutFor (60) minutes, so it ends between 59 and 60 minutes from now.
        Assert.InRange(expires, DateTime.Now.AddMinutes(59), DateTime.Now.AddMinutes(60));
        Assert.False(s.Lockout.IsLocked("10.0.0.2", out _));
        Assert.Equal(Enumerable.Repeat("10.0.0.1 18 three", reports), s.Handler.Reports);
        Assert.Equal("10.0.0.1", Assert.Single(await s.Lockout.GetLockedOutIpAddressesAsync()).IpAddress);
        // The first two failures count as passed and the locking one as rejected. The fourth call,
        // on an address already locked, adds to neither count.
        Assert.Equal(1, await s.Stats.SpamStats["AutoLockout"].GetRejectedAsync());
        Assert.Equal(2, await s.Stats.SpamStats["AutoLockout"].GetPassedAsync());
    }

    [Fact]
    public async Task ExpiredLocksAndOldFailuresNoLongerCountAndAreCleanedUp()
    {
        using var s = new Setup(await TestDb.CreateAsync(), true);
        for (int i = 0; i < 3; i++) s.Lockout.HandleAutoLockout("10.0.0.1");
        using (var cmd = s.Db.Conn.CreateCommand())
        {
            // Moves every failure, and every lock that is set, two hours back, past both the
            // 10-minute period and the 60-minute lock. Rows with no lock keep NULL.
            cmd.CommandText = "UPDATE autolockout SET FailedAt=@past, LockedUntil=CASE WHEN LockedUntil IS NULL THEN NULL ELSE @past END";
            cmd.Parameters.AddWithValue("@past", DateTime.Now.AddHours(-2));
            cmd.ExecuteNonQuery();
        }

        Assert.False(s.Lockout.IsLocked("10.0.0.1", out _));
        // The old failures are outside the period, so this new one counts alone, 1 of 3.
        Assert.False(s.Lockout.HandleAutoLockout("10.0.0.1"));
        await s.Lockout.CleanUpAsync();

        // Only the failure added just now is left; the three old rows are gone, and the cleanup
        // time is recorded.
        Assert.Equal(1, s.Db.Count("SELECT COUNT(*) FROM autolockout"));
        Assert.True(await s.Helpers.GetLastAutolockoutCleanupDateAsync() > DateTime.Now.AddMinutes(-1));
    }

    [Fact]
    public async Task DisabledNeverLocks()
    {
        using var s = new Setup(await TestDb.CreateAsync(), false);
        // With Enable false, five failures lock nothing and no row is written.
        for (int i = 0; i < 5; i++) Assert.False(s.Lockout.HandleAutoLockout("10.0.0.1"));

        Assert.False(s.Lockout.IsLocked("10.0.0.1", out _));
        Assert.Equal(0, s.Db.Count("SELECT COUNT(*) FROM autolockout"));
    }
}
