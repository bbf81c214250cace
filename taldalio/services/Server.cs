/*
 * Runs the listener for one binding of one protocol. It builds a TcpListener from the binding's IP
 * address, starts it with a backlog of 10, hands it to a ConnectionsProcessor taken from the
 * service provider, and awaits that processor until it returns. Errors while starting or serving
 * are logged rather than rethrown, and the listener is stopped on the way out.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace taldalio.services;
public class Server: IServer
{
    public TcpListener Listener { get; set; }

    private readonly IServiceProvider serviceProvider;
    private readonly ILogger<IServer> logger;

    public Server(IServiceProvider serviceProvider,
        ILogger<IServer> logger)
    {
        this.serviceProvider = serviceProvider;
        this.logger = logger;
    }

    public async Task RunAsync(CancellationToken stopToken, Binding binding, ServerProtocols protocolType)
    {
        // Check if the IP address is IPv6
        if (IPAddress.TryParse(binding.IPAddress, out var ipAddress))
        {
            // For an IPv6 literal the listener binds to that exact address, and DualMode is
            // touched only when the binding asks for it.
            if (ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
            {
                // Create the TcpListener with IPv6 address
                Listener = new TcpListener(ipAddress, binding.Port);
                logger.LogInformation("Using IPv6 address {IPAddress} at {Port} for {Protocol}", binding.IPAddress, binding.Port, protocolType);

                // Enable dual mode only if it's IPAddress.IPv6Any
                if (binding.DualMode)
                {
                    // Only the IPv6 wildcard gets DualMode, which lets IPv4 clients reach the same
                    // socket through IPv4-mapped addresses; a specific IPv6 address stays
                    // IPv6-only.
                    if (ipAddress.Equals(IPAddress.IPv6Any)) // Allow dual mode for the wildcard address
                    {
                        // If using IPv6Any (allows both IPv4 and IPv6)
                        Listener.Server.DualMode = true;
                        logger.LogInformation("Dual mode enabled for IPv6 address {IPAddress} at {Port} for {Protocol}", binding.IPAddress, binding.Port, protocolType);
                    }
                    else
                    {
                        // For specific IPv6 address, only listen on IPv6, don't enable dual mode
                        Listener.Server.DualMode = false;
                        logger.LogInformation("Dual mode disabled for specific IPv6 address {IPAddress} at {Port} for {Protocol}", binding.IPAddress, binding.Port, protocolType);
                    }
                }
            }
            else if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                Listener = new TcpListener(ipAddress, binding.Port);
                logger.LogInformation("Using IPv4 address {IPAddress} at {Port} for {Protocol}", binding.IPAddress, binding.Port, protocolType);
            }
        }

        try
        {
            logger.LogInformation("Starting {ProtocolName} service at {ipAddress}:{Port}", protocolType, binding.IPAddress, binding.Port);
            // 10 is the backlog of pending connections the OS may queue before they are accepted.
            Listener.Start(10);
            var connectionsProcessor = serviceProvider.GetRequiredService<ConnectionsProcessor>();
            // The processor accepts from this same listener, so it must be assigned before
            // ProcessConnectionsAsync starts.
            connectionsProcessor.Listener = Listener;
            // Handle connections asynchronously
            await connectionsProcessor.ProcessConnectionsAsync(protocolType, binding, stopToken);
        }
        catch (Exception ex)
        {
            // Logged and swallowed, so a failing binding ends this method normally instead of
            // faulting the caller's await.
            this.logger.LogError(ex, "Error starting the {ProtocolName} service at {ipAddress}:{Port} - {Message}", protocolType, binding.IPAddress, binding.Port, ex.Message);
        }
        finally
        {
            try
            {
                // Runs after the processor returns or fails; an error from Stop is logged as well.
                Listener.Stop();
                logger.LogInformation("Stopped {ProtocolName} service at {ipAddress}:{Port}", protocolType, binding.IPAddress, binding.Port);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Error stopping the {ProtocolName} service at {ipAddress}:{Port} - {Message}", protocolType, binding.IPAddress, binding.Port, ex.Message);
            }
        }
    }
}
