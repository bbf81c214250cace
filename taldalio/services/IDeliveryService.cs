/*
 * Holds delivery queue settings: an enable flag, queue period, attempt limits, thread count and
 * next-attempt value, plus an UpdateAsync call.
 */
namespace taldalio.services
{
    public interface IDeliveryService
    {
        int DeliveryQueuePeriod { get; set; }
        bool Enable { get; set; }
        int MaxDeliveryAttempts { get; set; }
        int MaxDeliveryThreads { get; set; }
        int MaxMailbagDeliveryAttempts { get; set; }
        int NextAttempt { get; set; }

        Task UpdateAsync();
    }
}
