using Microsoft.Extensions.Logging;
using System.Net.Sockets;

namespace taldalio.services;

/// <summary>
/// Accepts the connections of one listener until cancelled. Each connection gets its processor
/// from the factory and runs on a thread of its own, because the processors block on reads.
/// </summary>
public class ConnectionsProcessor
{
    /// <summary>
    /// Shared by all listeners, so every connection has an Id of its own for the logs and the
    /// protocol-log file names.
    /// </summary>
    private static int lastId = 0;

    private readonly IProtocolProcessorFactory factory;
    private readonly ILogger<ConnectionsProcessor> logger;

    public TcpListener? Listener { get; set; }

    public ConnectionsProcessor(IProtocolProcessorFactory factory, ILogger<ConnectionsProcessor> logger)
    {
        this.factory = factory;
        this.logger = logger;
    }

    public async Task ProcessConnectionsAsync(ServerProtocols protocol, Binding binding, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            Socket socket;
            try
            {
                socket = await Listener!.AcceptSocketAsync(token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error accepting a {Protocol} connection at {IPAddress}:{Port}", protocol, binding.IPAddress, binding.Port);
                continue;
            }
            int id = Interlocked.Increment(ref lastId);
            new Thread(() => Process(protocol, binding, socket, id, token)) { IsBackground = true }.Start();
        }
    }

    /// <summary>
    /// Runs on the connection's own thread, so a slow TLS handshake or a failing connection does
    /// not hold up the listener.
    /// </summary>
    private void Process(ServerProtocols protocol, Binding binding, Socket socket, int id, CancellationToken token)
    {
        try
        {
            var processor = factory.CreateProcessor(protocol, binding.Secondary, binding.Secure, socket, token);
            processor.Id = id;
            if (processor.SslError)
            {
                // The handshake failed and the processor has already closed the socket.
                logger.LogWarning("{Protocol} connection {Id:d6} dropped after a TLS error", protocol, id);
                return;
            }
            processor.RunService();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error processing {Protocol} connection {Id:d6}", protocol, id);
            socket.Close();
        }
    }
}
