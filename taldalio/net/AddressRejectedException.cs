/*
 * An ApplicationException subtype whose only constructor takes a message.
 */
namespace taldalio.net;

public class AddressRejectedException : System.ApplicationException
{
    public AddressRejectedException(string message) : base(message)
    {
    }
}
