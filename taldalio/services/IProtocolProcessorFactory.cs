using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace taldalio.services
{
    // Define an interface for the protocol processor factory
    public interface IProtocolProcessorFactory
    {
        /// <summary>
        /// Builds a processor for an accepted socket; isSecondary marks a connection on a secondary
        /// binding, isSecure one on an implicit-TLS (Secure) binding.
        /// </summary>
        IProtocolProcessor CreateProcessor(ServerProtocols protocol, bool isSecondary, bool isSecure, Socket socket, CancellationToken cancellationToken);
    }
}
