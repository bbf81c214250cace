/*
 * Declares bouncing a delivery item, given the status its delivery attempt reached.
 */
using taldalio.data;

namespace taldalio.services;
public interface IBouncer
{
    Task BounceMessageAsync(IDeliveryItem item, DeliveryStatus deliveryStatus);
}
