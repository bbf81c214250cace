using Microsoft.Extensions.DependencyInjection;
using System;
using System.Net.Sockets;
using System.Threading;

namespace taldalio.services;
public class ProtocolProcessorFactory : IProtocolProcessorFactory
{
    private readonly IServiceProvider _serviceProvider;

    public ProtocolProcessorFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    private IProtocolProcessor CreateInstance(ServerProtocols protocolType)
    {
        return protocolType switch
        {
            ServerProtocols.Pop => _serviceProvider.GetRequiredService<PopProtocolProcessor>(),
            ServerProtocols.Smtp => _serviceProvider.GetRequiredService<SmtpProtocolProcessor>(),
            ServerProtocols.Imap => _serviceProvider.GetRequiredService<ImapProtocolProcessor>(),
            _ => throw new ArgumentOutOfRangeException(nameof(protocolType), $"Unsupported protocol: {protocolType}")
        };
    }

    /// <summary>
    /// ASocket is assigned after IsSecondary and IsSecure and before CancellationToken. Its setter builds the
    /// streams and may run the TLS handshake, so a failed handshake shows only as SslError on the
    /// returned processor.
    /// </summary>
    public IProtocolProcessor CreateProcessor(ServerProtocols protocol, bool isSecondary, bool isSecure, Socket socket, CancellationToken cancellationToken)
    {
        var instance = CreateInstance(protocol);
        instance.IsSecondary = isSecondary;
        instance.IsSecure = isSecure;
        instance.ASocket = socket;
        instance.CancellationToken = cancellationToken;
        return instance;
    }
}
