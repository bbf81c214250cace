/*
 * Holds the delivery settings, loading them from the delivery table when created and writing them
 * back on request. The property initialisers are the values used when the table has no row.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;


namespace taldalio.services;


public class DeliveryService : IDeliveryService
{
    private readonly SqliteConnection conn;
    private readonly ILogger<DeliveryService> logger;

    public bool Enable { get; set; }

    /// <summary>
    /// Minutes between retries of a temporarily failed item.
    /// </summary>
    public int NextAttempt { get; set; } = 10;

    /// <summary>
    /// Seconds between queue polls.
    /// </summary>
    public int DeliveryQueuePeriod { get; set; } = 3;

    /// <summary>
    /// Most items delivered at the same time.
    /// </summary>
    public int MaxDeliveryThreads { get; set; } = 3;

    public int MaxDeliveryAttempts { get; set; } = 10;

    public int MaxMailbagDeliveryAttempts { get; set; } = 50;

    public DeliveryService(ILogger<DeliveryService> logger, SqliteConnection connection)
    {
        conn = connection;
        this.logger = logger;
        Load();
    }

    private void Load()
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT Enable, NextAttempt, DeliveryQueuePeriod, MaxDeliveryThreads, MaxDeliveryAttempts, MaxMailbagDeliveryAttempts FROM delivery";
        using var dr = cmd.ExecuteReader();
        {
            // Only the first row is read; when there is none, the defaults stay.
            if (dr.Read())
            {
                Enable = dr.GetBoolean(0);
                NextAttempt = dr.GetInt32(1);
                DeliveryQueuePeriod = dr.GetInt32(2);
                MaxDeliveryThreads = dr.GetInt32(3);
                MaxDeliveryAttempts = dr.GetInt32(4);
                MaxMailbagDeliveryAttempts = dr.GetInt32(5);
            }
        }
    }

    public async Task UpdateAsync()
    {
        // A failure is logged and not rethrown, so the caller cannot tell whether the update was
        // saved.
        try
        {
            using var cmd = conn.CreateCommand();
            // Writes every setting to the row with RecNo 1.
            cmd.CommandText = "UPDATE delivery SET Enable=@enable, NextAttempt=@nextAttempt, DeliveryQueuePeriod=@deliveryQueuePeriod, MaxDeliveryThreads=@maxDeliveryThreads, MaxDeliveryAttempts=@maxDeliveryAttempts, MaxMailbagDeliveryAttempts=@maxMailbagDeliveryAttempts WHERE RecNo=1";
            cmd.Parameters.AddWithValue("@enable", Enable);
            cmd.Parameters.AddWithValue("@nextAttempt", NextAttempt);
            cmd.Parameters.AddWithValue("@deliveryQueuePeriod", DeliveryQueuePeriod);
            cmd.Parameters.AddWithValue("@maxDeliveryThreads", MaxDeliveryThreads);
            cmd.Parameters.AddWithValue("@maxDeliveryAttempts", MaxDeliveryAttempts);
            cmd.Parameters.AddWithValue("@maxMailbagDeliveryAttempts", MaxMailbagDeliveryAttempts);
            await cmd.ExecuteNonQueryAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error updating delivery service configuration");
        }
    }
}
