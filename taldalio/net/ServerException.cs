/*
 * A message-only ApplicationException; ClientBase throws it carrying the server's reply text.
 */
namespace taldalio.net;

public class ServerException : System.ApplicationException
{
    public ServerException(string message) : base(message)
    {
    }
}
