// SKELETON: placeholder so the build compiles; replaced by the real class in its issue.
using System.Net.Sockets;
namespace taldalio.services;
public class ConnectionsProcessor
{
    public TcpListener? Listener { get; set; }
    public Task ProcessConnectionsAsync(ServerProtocols protocol, Binding binding, CancellationToken token) => throw new NotImplementedException();
}
