using taldalio.data;

namespace taldalio.services
{
    public interface IDeliveryHandler
    {
        int Id { get; set; } // Id of the serverMessage
        /// <summary>
        /// Id identifies the server message this handler works for.
        /// </summary>
        Task DeliverItemAsync(IDeliveryItem item);
    }
}
