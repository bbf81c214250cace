using System.Net.Sockets;

namespace taldalio.services
{

    /// <summary>
    /// Contains all received email messages and calls protocol processing for the received email message
    /// </summary>
    public interface IServer
    {
        TcpListener? Listener { get; set; }

        /// <summary>
        /// Runs the listener for one binding and protocol until stopToken is cancelled.
        /// </summary>
        Task RunAsync(CancellationToken stopToken, Binding binding, ServerProtocols protocolType);
    }
}
