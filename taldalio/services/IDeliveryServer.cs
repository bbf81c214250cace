/*
 * Declares a delivery server that has an Id and starts under a cancellation token.
 */
namespace taldalio.services
{
    public interface IDeliveryServer
    {
        int Id { get; set; }
        Task StartAsync(CancellationToken stopToken);
    }
}
