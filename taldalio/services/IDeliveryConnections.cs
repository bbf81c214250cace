using taldalio.data;

namespace taldalio.services
{
    // Message being received by serivce and delivered to user
    public interface IDeliveryConnections
    {
        // Items waiting for final delivery to a server
        List<IDeliveryItem> DeliveryItems { get; set; }
    }
}
