/*
 * An ApplicationException subtype whose only constructor takes a message.
 */
namespace taldalio.net;

public class FatalSmtpException : System.ApplicationException
{
    public FatalSmtpException(string message) : base(message)
    {
    }
}
