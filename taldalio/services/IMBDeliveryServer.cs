/*
 * Declares a server started asynchronously under a cancellation token.
 */
namespace taldalio.services
{
    public interface IMBDeliveryServer
    {
        Task StartAsync(CancellationToken stopToken);
    }
}
