/*
 * Declares the per-connection contract that each protocol handler meets. The socket, account,
 * protocol type, peer and local endpoints, TLS and trust flags, timeouts and a cancellation token
 * are exposed as settable state. SendLine and ReceiveLine move text over the connection, with an
 * option to skip logging on receive, and WriteToLog records a message. Execute and RunService are
 * the two parameterless entry points.
 */
using taldalio.data;
using System.Data.SqlTypes;
using System.Net.Sockets;
using System;
using System.Security.Authentication;
using System.Threading;

namespace taldalio.services
{
    // Define an interface for protocol processors
    public interface IProtocolProcessor
    {
        ServerProtocols ProtocolType { get; set; }
        Account Account { get; set; }
        SslProtocols SslProtocols { get; set; }
        Socket ASocket { get; set; }
        CancellationToken CancellationToken { get; set; }
        int Id { get; set; }
        bool SslError { get; set; }
        bool InIdleState { get; set; }
        void WriteToLog(string message);
        string ReceiveLine(bool skipLog = false);
        int Timeout { get; set; }
        int ImapIdleTimeout { get; set; }
        string Peer { get; set; }
        bool IsIPv6 { get; set; }
        int RemotePort { get; set; }
        DateTime StartDateTime { get; }
        string LocalPeer { get; set; }
        int LocalPort { get; set; }
        bool IsSecure { get; set; }
        bool IsSecondary { get; set; }
        bool IsTrusted { get; set; }
        bool IsBanned { get; set; }
        void SendLine(string str);
        double Span { get; }

        void Execute();

        void RunService();

    }
}
