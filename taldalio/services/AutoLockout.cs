/*
 * Records failed attempts per IP address in the autolockout table over one shared SQLite
 * connection and turns them into time-limited locks. HandleAutoLockout inserts a failure and
 * counts the recent ones. Once the count reaches ErrorCount, it marks the newest row with
 * LockedUntil and may report the address to AbuseIPDB. IsLocked reads the latest LockedUntil still
 * in the future. CleanUpAsync prunes old rows and stores the cleanup date through helpers, and the
 * remaining methods list locks and remove them by RecNo. All times come from local DateTime.Now,
 * so stored and compared values share that clock.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using taldalio.abuseipdb;
using taldalio.data;

namespace taldalio.services;

/// <summary>
/// Locks out an address after ErrorCount failures within TimePeriod minutes, for LockOutFor
/// minutes. The autolockout table holds one row per failure; the row that locked the address
/// carries LockedUntil. Disabled, nothing is recorded and nothing is locked. Each IsLocked check
/// counts in the "AutoLockout" spam stats.
/// </summary>
public class AutoLockout : IAutoLockout
{
    private readonly ILogger<IAutoLockout> logger;
    private readonly SqliteConnection conn;
    private readonly IAutoLockoutSettings settings;
    private readonly IAbuseIPDbSettings abSettings;
    private readonly IAbuseIPDBHandler abuseIPDBHandler;
    private readonly IHelpers helpers;
    private readonly SpamStatsItem spamStatsItem;

    public AutoLockout(ILogger<IAutoLockout> logger, SqliteConnection conn, IAutoLockoutSettings settings, IAbuseIPDbSettings abSettings,
        IAbuseIPDBHandler abuseIPDBHandler, IHelpers helpers, IServerStats serverStats)
    {
        this.logger = logger;
        this.conn = conn;
        this.settings = settings;
        this.abSettings = abSettings;
        this.abuseIPDBHandler = abuseIPDBHandler;
        this.helpers = helpers;
        spamStatsItem = serverStats.SpamStats["AutoLockout"];
    }

    public async Task CleanUpAsync()
    {
        try
        {
            // One now value serves both bounds, so the two conditions of the delete agree.
            DateTime now = DateTime.Now;
            using var cmd = conn.CreateCommand();
            // Expired locks, and failures too old to count that did not lock.
            cmd.CommandText = "DELETE FROM autolockout WHERE LockedUntil <= @now OR (LockedUntil IS NULL AND FailedAt <= @since)";
            cmd.Parameters.AddWithValue("@now", now);
            cmd.Parameters.AddWithValue("@since", now.AddMinutes(-settings.TimePeriod));
            int count = await cmd.ExecuteNonQueryAsync();
            // The cleanup date is stored only after the delete succeeds. Any error is logged and
            // swallowed, and the date then stays unchanged.
            await helpers.SetLastAutolockoutCleanupDateAsync(now);
            logger.LogInformation("AutoLockout cleanup removed {Count} rows", count);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error cleaning up AutoLockout");
        }
    }

    /// <summary>
    /// Returns true when the address is locked after this failure, including when it was already
    /// locked. It returns false when disabled, below the threshold, or on error. For example, with
    /// ErrorCount 3 and TimePeriod 10, the third failure within ten minutes brings the count to 3
    /// and sets the lock.
    /// </summary>
    public bool HandleAutoLockout(string ipAddress, string category = LockReason.Attempts, string comment = "Attempts to hack a password", bool report = true)
    {
        if (!settings.Enable)
            return false;
        try
        {
            DateTime now = DateTime.Now;
            using var cmd = conn.CreateCommand();
            // Both statements run as one command. ExecuteScalar returns the COUNT from the second
            // statement, and that count includes the row just inserted.
            cmd.CommandText = "INSERT INTO autolockout (IpAddress, FailedAt) VALUES (@ip, @now); " +
                "SELECT COUNT(*) FROM autolockout WHERE IpAddress=@ip AND FailedAt > @since";
            cmd.Parameters.AddWithValue("@ip", ipAddress);
            cmd.Parameters.AddWithValue("@now", now);
            // Only failures strictly later than now minus TimePeriod minutes are counted.
            cmd.Parameters.AddWithValue("@since", now.AddMinutes(-settings.TimePeriod));
            if (Convert.ToInt32(cmd.ExecuteScalar()) < settings.ErrorCount)
                return false;

            // The latest failure carries the lock, unless the address is locked already.
            cmd.CommandText = "UPDATE autolockout SET LockedUntil=@until WHERE RecNo=(SELECT MAX(RecNo) FROM autolockout WHERE IpAddress=@ip) " +
                "AND NOT EXISTS (SELECT 1 FROM autolockout WHERE IpAddress=@ip AND LockedUntil > @now)";
            // The command is reused, so @ip and @now keep their values and only @until is added.
            cmd.Parameters.AddWithValue("@until", now.AddMinutes(settings.LockOutFor));
            // Zero rows updated means an earlier lock is still running. No new lock or report
            // follows, yet the method still returns true.
            if (cmd.ExecuteNonQuery() > 0)
            {
                logger.LogWarning("IP address {ipAddress} is locked out until {until}", ipAddress, now.AddMinutes(settings.LockOutFor));
                if (report && abSettings.Enable)
                {
                    logger.LogDebug("Reporting to AbuseIPDB: IP address {ipAddress} category {category}", ipAddress, category);
                    // The report is waited on synchronously. If it throws, the catch below logs
                    // it, counts an error and returns false, though the lock row is already
                    // stored.
                    abuseIPDBHandler.ReportAddress(ipAddress, category, comment).Wait();
                }
            }
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error handling AutoLockout for {ipAddress}", ipAddress);
            spamStatsItem.IncrementErrorAsync().Wait();
            return false;
        }
    }

    public bool IsLocked(string ipAddress, out DateTime lockExpires)
    {
        // lockExpires stays MinValue whenever false is returned.
        lockExpires = DateTime.MinValue;
        if (!settings.Enable)
            return false;
        try
        {
            using var cmd = conn.CreateCommand();
            // If several rows hold active locks, MAX picks the latest expiry. Rows with a null or
            // past LockedUntil fail the comparison and are ignored.
            cmd.CommandText = "SELECT MAX(LockedUntil) FROM autolockout WHERE IpAddress=@ip AND LockedUntil > @now";
            cmd.Parameters.AddWithValue("@ip", ipAddress);
            cmd.Parameters.AddWithValue("@now", DateTime.Now);
            object? result = cmd.ExecuteScalar();
            // MAX over no rows yields NULL, which arrives as DBNull.
            if (result == null || result == DBNull.Value)
            {
                spamStatsItem.IncrementPassedAsync().Wait();
                return false;
            }
            lockExpires = Convert.ToDateTime(result);
            spamStatsItem.IncrementRejectedAsync().Wait();
            return true;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error checking AutoLockout for {ipAddress}", ipAddress);
            spamStatsItem.IncrementErrorAsync().Wait();
            return false;
        }
    }

    public async Task<List<LockedOutIpAddress>> GetLockedOutIpAddressesAsync(string? filter = null)
    {
        List<LockedOutIpAddress> list = new List<LockedOutIpAddress>();
        using var cmd = conn.CreateCommand();
        // Only rows that carry a lock are listed, expired ones too until cleanup removes them. The
        // filter is a LIKE substring match, so an empty filter matches every address.
        cmd.CommandText = "SELECT RecNo, IpAddress, FailedAt, LockedUntil FROM autolockout WHERE LockedUntil IS NOT NULL AND IpAddress LIKE '%' || @filter || '%' ORDER BY FailedAt DESC";
        cmd.Parameters.AddWithValue("@filter", filter ?? string.Empty);
        using var reader = await cmd.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // LockedAt is the failure time of the row that set the lock.
            list.Add(new LockedOutIpAddress
            {
                RecNo = reader.GetInt32(0),
                IpAddress = reader.GetString(1),
                LockedAt = reader.GetDateTime(2),
                LockedUntil = reader.GetDateTime(3)
            });
        }
        return list;
    }

    /// <summary>
    /// Unlocks the address of that lock: its failures go too, so it starts counting afresh.
    /// </summary>
    public async Task DeleteLockedOutIpAddressAsync(int recNo)
    {
        using var cmd = conn.CreateCommand();
        // The subquery maps the record number to its address, and an unknown RecNo deletes
        // nothing.
        cmd.CommandText = "DELETE FROM autolockout WHERE IpAddress=(SELECT IpAddress FROM autolockout WHERE RecNo=@recNo)";
        cmd.Parameters.AddWithValue("@recNo", recNo);
        await cmd.ExecuteNonQueryAsync();
    }

    public async Task DeleteLockedOutIpAddressesAsync(List<int> recNos)
    {
        // Each record number is handled by its own statement. A second number for the same address
        // finds nothing, because the first delete already removed all of that address's rows.
        foreach (var recNo in recNos)
        {
            await DeleteLockedOutIpAddressAsync(recNo);
        }
    }
}
