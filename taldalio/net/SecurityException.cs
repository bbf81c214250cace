/*
 * An ApplicationException subtype whose only constructor takes a message.
 */
namespace taldalio.net;

public class SecurityException : System.ApplicationException
{
    public SecurityException(string message) : base(message)
    {
    }
}
