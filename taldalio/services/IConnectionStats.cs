/*
 * Holds connection counters keyed by ServerProtocols. It has async increments for total and
 * successful connections, loading, and resets with or without a protocol.
 */
using taldalio.data;

namespace taldalio.services
{
    public interface IConnectionStats
    {
        Dictionary<ServerProtocols, ConnStatsItem> ConnStats { get; set; }

        Task IncrementSuccessful(ServerProtocols protocol);
        Task IncrementTotal(ServerProtocols protocol);
        Task LoadAsync();
        Task ResetAsync();
        Task ResetAsync(ServerProtocols protocol);
    }
}
