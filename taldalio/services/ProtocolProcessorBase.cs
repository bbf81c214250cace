/*
 * Base for one client connection of a mail protocol. It records the peer and local endpoints and
 * wraps the accepted socket in a reader and writer, using TLS at once when IsSecure is set or
 * later through SwitchToSSL. It also offers line I/O with timeouts and per-connection logging.
 * RunService drives the lifetime: it registers the connection and counts it in the stats, marks it
 * banned or trusted, runs the subclass's Execute, then closes the socket and removes the
 * connection from the shared list. IsSecure must be set before ASocket, because the socket setter
 * reads it to choose plain or TLS streams.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using taldalio.abuseipdb;
using taldalio.data;
using taldalio.net;
using taldalio.openai;
using taldalio.utils;
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace taldalio.services;
public abstract class ProtocolProcessorBase : IProtocolProcessor
{
    public ServerProtocols ProtocolType { get; set; }

    public int Id { get; set; }

    public bool SslError { get; set; } = false;

    public bool InIdleState { get; set; } = false;
    /// <summary>
    /// Read timeout in seconds for ReceiveLine, also used as the send timeout in SendLine; the
    /// constructor replaces this default with options.Timeout.
    /// </summary>
    public int Timeout { get; set; } = 180;

    /// <summary>
    /// Seconds to wait for a line while InIdleState is true, used instead of Timeout; e.g. 300
    /// gives a 300000 ms read wait.
    /// </summary>
    public int ImapIdleTimeout { get; set; } = 300;

    private bool fIsSecure = false;

    private string peer = string.Empty;
    /// <summary>
    /// Stored through IpUtils.NormalizeIp, so readers see the normalized form rather than the raw
    /// endpoint text.
    /// </summary>
    public string Peer
    {
        get
        {
            return peer;
        }
        set
        {
            peer = IpUtils.NormalizeIp(value);
        }
    }

    public bool IsIPv6 { get; set; }

    public int RemotePort { get; set; } = 0;

    /// <summary>
    /// Default handshake protocols; replaced in the constructor when options list any protocol
    /// names.
    /// </summary>
    public SslProtocols SslProtocols { get; set; } = SslProtocols.Tls12 | SslProtocols.Tls13;

    public DateTime StartDateTime { get; } = DateTime.Now;

    private string localPeer = string.Empty;
    public string LocalPeer
    {
        get
        {
            return localPeer;
        }
        set
        {
            localPeer = IpUtils.NormalizeIp(value);
        }
    }

    public int LocalPort { get; set; } = 0;

    public Account Account { get; set; } = null;

    /// <summary>
    /// Set by SwitchToSSL after a successful STARTTLS handshake and cleared again if the handshake
    /// fails.
    /// </summary>
    protected bool startTlsActive = false;

    protected int commandsReceived;

    /// <summary>
    /// Backing field for ASocket; SwitchToSSL and the failure cleanup also use it directly.
    /// </summary>
    private Socket aSocket;
    protected SslStream sslStream;

    protected NetworkStream networkStream;

    protected readonly CultureInfo cultureInfo;

    protected readonly IConfiguration config;
    protected readonly ILogger<IProtocolProcessor> logger;
    protected readonly ConnectionList connectionList;
    protected readonly IAddressFilters addressFilters;
    protected readonly IHelpers helpers;
    protected readonly IMailHandler mailHandler;
    protected readonly IAutoLockout autoLockout;
    protected readonly ICertificate certificate;
    protected readonly IAccountList accountList;
    protected readonly IAbuseIPDbSettings abSettings;
    protected readonly IOptions options;
    protected readonly IServices services;
    protected readonly ISpamAssassinSettings saSettings;
    protected readonly IOpenAISettings openAISettings;
    protected readonly IAbuseIPDBHandler abuseIPDBHandler;
    protected readonly IOpenAIProcessor openAIProcessor;
    protected readonly IConnectionStats connectionStats;

    /// <summary>
    /// Both are read from the Storage section in the constructor; when UseProtocolLogs is true,
    /// WriteToLog appends every line to a file under ProtocolLogsPath.
    /// </summary>
    protected readonly bool UseProtocolLogs = false;
    protected readonly string ProtocolLogsPath = "logs/";

    public ProtocolProcessorBase(ILogger<IProtocolProcessor> logger,
        IConfiguration config,
        ConnectionList connectionList,
        IHelpers helpers,
        IAddressFilters addressFilters,
        IMailHandler mailHandler,
        IAutoLockout autoLockout,
        ICertificate certificate,
        IAccountList accountList,
        IAbuseIPDbSettings abSettings,
        IOptions options,
        IServices services,
        ISpamAssassinSettings saSettings,
        IOpenAISettings openAISettings,
        IAbuseIPDBHandler abuseIPDBHandler,
        IOpenAIProcessor openAIProcessor,
        IConnectionStats connectionStats
        )
    {
        this.logger = logger;
        this.config = config;
        this.connectionList = connectionList;
        this.addressFilters = addressFilters;
        this.helpers = helpers;
        this.mailHandler = mailHandler;
        this.autoLockout = autoLockout;
        this.certificate = certificate;
        this.accountList = accountList;
        this.abSettings = abSettings;
        this.options = options;
        this.services = services;
        this.abuseIPDBHandler = abuseIPDBHandler;
        this.saSettings = saSettings;
        this.openAISettings = openAISettings;
        this.openAIProcessor = openAIProcessor;
        // Fixed en-US culture available to subclasses, independent of the host's regional
        // settings.
        this.cultureInfo = new CultureInfo("en-US");

        this.UseProtocolLogs = config.GetValue<bool?>("Storage:UseProtocolLogs") ?? false;
        this.ProtocolLogsPath = config.GetValue<string>("Storage:ProtocolLogsPath") ?? "logs/";

        // The configured names are OR-ed together starting from None, and names Enum.TryParse
        // cannot read are skipped. E.g. ["Tls12","Tls13"] gives Tls12|Tls13, while a list in which
        // nothing parses leaves None.
        if (options.SslProtocols != null &&  options.SslProtocols.Count > 0)
        {
            this.SslProtocols = SslProtocols.None;
            foreach ( var protocol in options.SslProtocols)
            {
                if (Enum.TryParse<SslProtocols>(protocol, out var result))
                {
                    this.SslProtocols |= result;
                }
            }
        }
        this.Timeout = options.Timeout;
        this.ImapIdleTimeout = options.ImapIdleTimeout;

        this.connectionStats = connectionStats;
    }

    /// <summary>
    /// Setting true takes effect only when a certificate is loaded; otherwise the flag stays false
    /// and an error is logged, so ASocket then builds plain streams.
    /// </summary>
    public bool IsSecure
    {
        get { return fIsSecure; }
        set
        {
            if (value == true)
            {
                if (this.certificate.Cert == null)
                {
                    fIsSecure = false;
                    logger.LogError("The processor can not be secure, because certificate is not specified");
                }
                else
                {
                    fIsSecure = true;
                }
            }
            else
            {
                fIsSecure = false;
            }
        }
    }
    public bool IsTrusted { get; set; }

    public bool IsBanned { get; set; }

    public bool IsSecondary { get; set; }

    /// <summary>
    /// Assigning the socket captures both endpoints, then builds Reader and Writer over a
    /// NetworkStream that owns the socket, so disposing the stream also closes the socket.
    /// </summary>
    public Socket ASocket
    {
        get
        {
            return aSocket;
        }
        set
        {
            aSocket = value;
            IPEndPoint remoteEndPoint = (IPEndPoint)aSocket.RemoteEndPoint;
            IPEndPoint localEndPoint = (IPEndPoint)aSocket.LocalEndPoint;
            Peer = remoteEndPoint.Address.ToString();
            LocalPeer = localEndPoint.Address.ToString();
            RemotePort = remoteEndPoint.Port;
            LocalPort = localEndPoint.Port;
            IsIPv6 = remoteEndPoint.Address.AddressFamily == AddressFamily.InterNetworkV6;

            Encoding encode = Encoding.Default;
            networkStream = new NetworkStream(aSocket, true);
            // Implicit TLS: the handshake gets 5 seconds. On a timeout or failure the socket is
            // shut down and closed and SslError is set instead of an exception being thrown. In
            // that case Reader and Writer are not assigned here, so callers must check SslError.
            if (IsSecure && certificate.Cert != null)
            {
                sslStream = new SslStream(networkStream);
                try
                {
                    if (AuthenticateAsServerAsync(certificate.Cert, sslStream, SslProtocols).Wait(5000)) //5 Seconds for the secure authentication.
                    {
                        Reader = new StreamReader(sslStream, encode);
                        // AutoFlush sends each write immediately, which SendLineSync relies on
                        // since it never flushes itself.
                        Writer = new StreamWriter(sslStream, encode) { AutoFlush = true };
                        logger.LogInformation("Switching to secure channel. Using {SslProtocol}.", sslStream.SslProtocol);
                    }
                    else
                    {
                        throw new TimeoutException("Secure authentication timeout");
                    }
                }
                catch (Exception x)
                {
                    logger.LogError("Secure authentication error: {Message}", StringUtils.GetExtendedExceptionMessage(x));
                    sslStream.Close();
                    sslStream.Dispose();
                    sslStream = null;
                    try
                    {
                        aSocket.Shutdown(SocketShutdown.Both);
                    }
                    catch
                    { }
                    try
                    {
                        aSocket.Close();
                    }
                    catch
                    { }
                    SslError = true;
                }
            }
            else
            {
                Reader = new StreamReader(networkStream, encode);
                Writer = new StreamWriter(networkStream, encode) { AutoFlush = true };
            }
        }
    }

    /// <summary>
    /// Server-side handshake limited to the given protocol set; it asks for no client certificate
    /// and skips revocation checks.
    /// </summary>
    private static async Task AuthenticateAsServerAsync(X509Certificate2 cert, SslStream stream, SslProtocols protocols)
    {
        await stream.AuthenticateAsServerAsync(cert, clientCertificateRequired: false, enabledSslProtocols: protocols, checkCertificateRevocation: false);
    }

    /// <summary>
    /// Fills {datetime} with the current UTC time in RFC 1123 format, plus {version}, {servername}
    /// and {localhost}; placeholders not present are simply left out of the result.
    /// </summary>
    protected string GenerateGreeting(string greeting)
    {
        return greeting.Replace("{datetime}", DateTime.UtcNow.ToString("R"))
                            .Replace("{version}", StringUtils.GetVersionNumber())
                            .Replace("{servername}", options.ServerName)
                            .Replace("{localhost}", helpers.GetLocalhost());
    }

    /// <summary>
    /// Strips the dots from the version, so server name "mail" with version "1.2.3" yields "mail
    /// v.123".
    /// </summary>
    protected static string GenerateHeaderParameter(string serverName)
    {
        string version = StringUtils.GetVersionNumber();
        version = version.Replace(".", "");
        return $"{serverName} v.{version}";
    }

    /// <summary>
    /// STARTTLS upgrade: wraps the same socket in a new NetworkStream and SslStream and, on
    /// success, replaces Reader and Writer. Unlike the ASocket setter, a failed handshake closes
    /// the socket and rethrows.
    /// </summary>
    protected void SwitchToSSL()
    {
        networkStream = new NetworkStream(this.aSocket, true);
        sslStream = new SslStream(networkStream);
        try
        {
            if (AuthenticateAsServerAsync(certificate.Cert, sslStream, SslProtocols).Wait(5000)) //5 Seconds for the secure authentication.
            {
                startTlsActive = true;
                logger.LogInformation("Switching to secure channel. Using {Protocol}.", sslStream.SslProtocol);
                Encoding encode = Encoding.Default;
                Reader = new StreamReader(sslStream, encode);
                Writer = new StreamWriter(sslStream, encode);
            }
            else
            {
                throw new TimeoutException("Secure authentication timeout");
            }
            // Reached only after a successful handshake, since the timeout path throws first.
            Writer.AutoFlush = true;
        }
        catch (Exception x)
        {
            logger.LogError("Secure authentication error: {Message}", StringUtils.GetExtendedExceptionMessage(x));
            sslStream.Close();
            sslStream.Dispose();
            sslStream = null;
            startTlsActive = false;
            try
            {
                aSocket.Shutdown(SocketShutdown.Both);
            }
            catch
            { }
            try
            {
                aSocket.Close();
            }
            catch
            { }
            // Rethrown after cleanup so the caller sees the failure instead of continuing on a
            // closed socket.
            throw;
        }
    }

    /// <summary>
    /// Races the line read against a delay of Timeout seconds, or ImapIdleTimeout while idling;
    /// e.g. Timeout 180 gives 180000 ms. If the delay finishes first, a TimeoutException is thrown.
    /// A null line at end of stream is passed through unchanged.
    /// </summary>
    private async Task<string> ReadLineAsync()
    {
        int waitTime = 1000 * (InIdleState ? ImapIdleTimeout : Timeout); // Configurable timeout
        
        Task<string> readTask = Reader.ReadLineAsync(CancellationToken).AsTask();
        Task timeoutTask = Task.Delay(waitTime, CancellationToken); // Timeout for the ReadLine operation

        if (await Task.WhenAny(readTask, timeoutTask) == readTask)
        {
            return await readTask;
        }

        throw new TimeoutException("Timeout when waiting for data.");
    }

    /// <summary>
    /// Synchronous wrapper: it throws if cancellation was already requested, then blocks on
    /// ReadLineAsync, so timeouts surface wrapped in an AggregateException. skipLog keeps the line
    /// out of WriteToLog.
    /// </summary>
    public string ReceiveLine(bool skipLog = false)
    {
        if (CancellationToken.IsCancellationRequested)
        {
            throw new Exception("Operation has been cancelled");
        }
        var str = ReadLineAsync().Result;
        
        if (!skipLog)
        {
            WriteToLog(str);
        }

        return str;
    }

    public abstract void Execute();

    /// <summary>
    /// Registration and the stats increment come first. The address checks run before Execute so
    /// subclasses can read IsBanned and IsTrusted. Errors from Execute are only logged, and the
    /// finally block closes the socket and deregisters the connection.
    /// </summary>
    public void RunService()
    {
        // Add this connection to the connection list
        //
        connectionList.Add(this);

        connectionStats.IncrementTotal(this.ProtocolType).Wait();

        logger.LogInformation("Received {ProtocolType} Connection {Id:d6} on {LocalPeer} ({LocalPort}) from {Peer} ({RemotePort})", this.ProtocolType, Id, LocalPeer, LocalPort, Peer, RemotePort);
        logger.LogInformation("S Number of current {ProtocolType} connections: {TotalSmtp}", this.ProtocolType, connectionList.GetCount(this.ProtocolType));
        try
        {
            IsBanned = addressFilters.IsBanned(Peer);
            if (IsBanned)
            {
                logger.LogInformation("{ProtocolType} {Id:d6} Banned IP address {Peer}", this.ProtocolType, Id, Peer);
            }
            // A banned address is never treated as trusted; a banned peer still reaches Execute,
            // which decides how to respond.
            IsTrusted = !IsBanned && addressFilters.IsTrusted(Peer);
            if (IsTrusted)
            {
                logger.LogInformation("{ProtocolType} {Id:d6} Trusted IP address {Peer}", this.ProtocolType, Id, Peer);
            }
            
            Execute();
        }
        catch (Exception ex)
        {
            logger.LogError("Error: {ProtocolType} {Id:d6} {Message}", this.ProtocolType, Id, StringUtils.GetExtendedExceptionMessage(ex));
        }
        finally
        {
            try
            {
                this.ASocket.Close();
            }
            catch (Exception x)
            {
                logger.LogError("Error closing the socket: {Message}", StringUtils.GetExtendedExceptionMessage(x));
            }
            logger.LogInformation("{ProtocolType} Connection {Id:d6} on {LocalPeer} ({LocalPort}) with {Peer} ({RemotePort}) ended after {Span:f4} seconds", this.ProtocolType, Id, LocalPeer, LocalPort, Peer, RemotePort, Span);
            // Removal is guarded by Contains; a missing entry is only logged.
            if (connectionList.Contains(this))
            {
                connectionList.Remove(this);
            }
            else
            {
                logger.LogError("Current connection was not found in {ProtocolType} connections", this.ProtocolType);
            }
            logger.LogInformation("E Number of current {ProtocolType} connections: {TotalSmtp}", this.ProtocolType, connectionList.GetCount(this.ProtocolType));
            // Debug listing of the connections of this protocol that are still open after this one
            // ends.
            foreach (var connection in connectionList.GetList(this.ProtocolType))
            {
                logger.LogDebug("Still active: {ProtocolType} - {id:d6} - {Span:f4}", connection.ProtocolType, connection.Id, connection.Span);
            }
        }
    }

    /// <summary>
    /// True on Unix-like platforms, where the default newline is a bare LF.
    /// </summary>
    private static bool IsLinux
    {
        get { return Environment.OSVersion.Platform == PlatformID.Unix; }
    }

    private static async Task WriteLineAsync(StreamWriter writer, string str)
    {
        await writer.WriteLineAsync(str); // Write the full line asynchronously
        await writer.FlushAsync(); // Ensure all data is sent immediately
    }

    /// <summary>
    /// On Unix the writer's default NewLine is "\n", so appending '\r' makes each line end in CRLF
    /// as the mail protocols require; on Windows WriteLineAsync already adds CRLF. The send waits
    /// up to Timeout seconds and throws TimeoutException otherwise.
    /// </summary>
    public void SendLine(string str)
    {
        if (IsLinux)
        {
            str += '\r';
        }

        // Wait for the line to be sent within the configured timeout
        if (!WriteLineAsync(Writer, str).Wait(1000 * Timeout))
        {
            throw new TimeoutException("Timeout when sending data.");
        }
        // Log after the line has been written
        WriteToLog(str);
    }

    /// <summary>
    /// Writes CRLF explicitly on every platform and has no timeout; the data leaves at once only
    /// because Writer has AutoFlush set.
    /// </summary>
    public void SendLineSync(string str)
    {
        // Send the response to the client
        Writer.Write(str + "\r\n");

        // Log the response
        WriteToLog(str);
    }

    /// <summary>
    /// One file per protocol, connection and day: Smtp with Id 42 gives "Smtp-000042-", then the
    /// local date as yyyyMMdd, then ".txt", inside ProtocolLogsPath.
    /// </summary>
    private string MakeProtocolFileName()
    {
        string filename = string.Concat(this.ProtocolType.ToString(), $"-{Id:d6}-", DateTime.Today.ToString("yyyyMMdd"), ".txt");
        return Path.Combine(ProtocolLogsPath, filename);
    }

    public void WriteToLog(string message)
    {
        // The doubled braces leave {id:d6}, {proto} and {message} as structured-log placeholders,
        // filled from the arguments that follow.
        logger.LogDebug($"{{id:d6}} [{{proto}}] {{message}}", Id, this.ProtocolType, message);
        // The file is opened in append mode and closed again for every line.
        if (UseProtocolLogs)
        {
            using StreamWriter sw = new(path: MakeProtocolFileName(), append: true);
            sw.WriteLine($"{DateTime.Now} - {Peer} [{Id:d6}] {message}");
        }
    }

    public System.IO.StreamReader Reader
    {
        get; set;
    }
    public System.IO.StreamWriter Writer
    {
        get; set;
    }
    /// <summary>
    /// Seconds elapsed since construction, with fractions; e.g. 1500 ms elapsed gives 1.5.
    /// </summary>
    public double Span
    {
        get
        {
            TimeSpan span = new TimeSpan(DateTime.Now.Ticks - this.StartDateTime.Ticks);
            return span.TotalMilliseconds / 1000.0;
        }
    }

    /// <summary>
    /// Checked by ReceiveLine before each read, and passed both to the read and to its timeout
    /// delay.
    /// </summary>
    public CancellationToken CancellationToken { get; set; }
}
