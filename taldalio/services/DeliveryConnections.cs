/*
 * Shared list of delivery items currently in progress across delivery threads.
 */
using taldalio.data;
using System.Collections.Generic;


namespace taldalio.services;


public class DeliveryConnections : IDeliveryConnections
{
    public List<IDeliveryItem> DeliveryItems { get; set; } = new List<IDeliveryItem>();
}
