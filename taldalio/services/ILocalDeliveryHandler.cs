/*
 * Declares delivering raw mail data to a local account, which returns a string.
 */
using taldalio.data;

namespace taldalio.services
{
    public interface ILocalDeliveryHandler
    {
        public string Deliver(Account account, string mailData);
    }
}
