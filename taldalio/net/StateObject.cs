/*
 * Bundles a TcpClient with a ManualResetEvent so both travel together as one state object.
 */
using System.Net.Sockets;
using System.Threading;

namespace taldalio.net;
class StateObject
{
    // Client  socket.    
    public TcpClient client = null;
    public ManualResetEvent doneEvent = null;

    /// <summary>
    /// Stores both references as given, without null checks.
    /// </summary>
    public StateObject(TcpClient client, ManualResetEvent doneEvent)
    {
        this.client = client;
        this.doneEvent = doneEvent;
    }
}
