/*
 * A line-based TCP client base for text protocols whose replies start with a three-digit code.
 * Connect or ConnectAsync opens a TcpClient and wraps its stream in a SimpleReader and a
 * SimpleWriter. StartTls or StartTlsAsync later replaces Stream, reader and writer with an
 * SslStream over the same socket. The send methods write encoded bytes straight to the writer's
 * BaseStream. The ReceiveLine family reads one reply, follows continuation lines whose fourth
 * character is a hyphen, and keeps every line of the last reply in receivedLines. A connection
 * must be open before any send or receive, since those dereference SimpleReader or SimpleWriter.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;

namespace taldalio.net;

public class ClientBase
{
    #region Properties

    public AuthType AuthType { get; set; }

    public AuthInfo? Auth { get; set; }

    /// <summary>
    /// Only the TLS handshake trims this and drops a trailing dot. Connecting uses it exactly as
    /// set.
    /// </summary>
    public string Host { get; set; } = "localhost";

    public int Port { get; set; } = 25;

    public IPAddress BindAddress { get; set; } = IPAddress.Any;

    /// <summary>
    /// In seconds. ReadLineFromStreamAsync and SendLineNoLogging multiply it by 1000. The timeout
    /// argument to Connect is a separate value in milliseconds.
    /// </summary>
    public int Timeout { get; set; } = 90;

    /// <summary>
    /// Used by SendLineNoLogging, and by the message-body senders when MimeUtils.IsUnicode reports
    /// false for the text.
    /// </summary>
    public Encoding DefaultEncoding { get; set; } = Encoding.Default;

    /// <summary>
    /// Set at the start of either StartTls method, before the socket check and the handshake run.
    /// </summary>
    public bool TlsUsed { get; private set; } = false;

    /// <summary>
    /// OR'ed with Tls13 into the protocol set for the handshake. With both false, SslProtocols.None
    /// is passed, which lets the operating system choose.
    /// </summary>
    public bool Tls12 { get; set; } = true;

    public bool Tls13 { get; set; } = true;

    /// <summary>
    /// Offered to the server during the TLS handshake.
    /// </summary>
    public X509Certificate2Collection ClientCertificates { get; set; } = [];

    #endregion

    #region Fields

    /// <summary>
    /// Holds every line of the most recent reply. Each ReceiveLine call clears it first.
    /// </summary>
    public List<string> ReceivedLines { get => receivedLines; set => receivedLines = value; }

    protected TcpClient? Client { get; set; }

    protected Stream? Stream { get; set; }

    /// <summary>
    /// Replaced on every connect and again after TLS starts, so code that holds an earlier
    /// reference keeps the plain-text reader.
    /// </summary>
    public SimpleReader? SimpleReader { get; set; }

    public SimpleWriter? SimpleWriter { get; set; }

    protected List<string> receivedLines = [];

    protected readonly ILogger<ClientBase> logger;

    #endregion

    /// <summary>
    /// Most methods call the logger without a null check, so it must be supplied.
    /// </summary>
    public ClientBase([DisallowNull] ILogger<ClientBase> logger)
    {
        this.logger = logger;
    }

    #region Protocol Commands

    /// <summary>
    /// An empty virtual method; calling it on this class does nothing.
    /// </summary>
    public virtual void Login(int timeout = 0)
    {
    
    }

    public virtual void Logout()
    {
        
    }

    /// <summary>
    /// Builds a PLAIN credential: NUL, user, NUL, password, then Base64. Auth must be set
    /// before calling.
    /// </summary>
    protected string MakeAuthPlainString()
    {
        // Example: user "a" and password "b" give the bytes 00 61 00 62, which encode to
        // "AGEAYg==". Encoding.ASCII turns any non-ASCII character into '?'.
        string credentials = $"{'\0'}{Auth.UserName}{'\0'}{Auth.Password}";
        return Convert.ToBase64String(Encoding.ASCII.GetBytes(credentials));
    }

    #endregion

    #region TLS

    private bool CertificateValidationCallback(object? sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors sslPolicyErrors)
    {
        // The certificate is accepted only when there are no policy errors. A name mismatch, a
        // chain error or a missing certificate fails the handshake.
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    private async Task AuthenticateAsClientAsync(SslStream stream, string host, SslProtocols protocols)
    {
        // The false argument turns off the certificate revocation check.
        await stream.AuthenticateAsClientAsync(host, ClientCertificates, protocols, false);
    }

    public async Task StartTlsAsync()
    {
        TlsUsed = true;
        // The host name is used for SNI and for certificate name checks. Example:
        // "mail.example.com." is sent as "mail.example.com".
        string host = Host.Trim();
        if (host.EndsWith("."))
        {
            host = host.Substring(0, host.Length - 1);
        }

        if (Client == null)
        {
            return;
        }

        // With leaveInnerStreamOpen set to false, closing this SslStream also closes the network
        // stream. The earlier plain reader and writer are replaced, not closed.
        Stream = new SslStream(Client.GetStream(), false, new RemoteCertificateValidationCallback(CertificateValidationCallback));

        SslProtocols SSLProtocols = SslProtocols.None;
        if(Tls12)
        {
            SSLProtocols |= SslProtocols.Tls12;
        }

        if(Tls13)
        {
            SSLProtocols |= SslProtocols.Tls13;
        }

        // The cast cannot fail, because Stream was assigned an SslStream just above.
        await AuthenticateAsClientAsync((SslStream)Stream, host, SSLProtocols);

        #pragma warning disable CS8625 // Cannot convert null literal to non-nullable reference type.
        // A new reader and writer are needed so that later reads and writes pass through
        // encryption. The writer flushes after each write.
        SimpleReader = new SimpleReader(Stream);
        SimpleWriter = new SimpleWriter(Stream) { AutoFlush = true };
        #pragma warning restore CS8625 // Cannot convert null literal to non-nullable reference type.
    
        logger.LogInformation("Switched to secure channel");
    }

    public void StartTls()
    {
        TlsUsed = true;
        string host = Host.Trim();
        if (host.EndsWith("."))
        {
            host = host.Substring(0, host.Length - 1);
        }

        if (Client == null)
        {
            throw new Exception("Client socket is null");
        }

        Stream = new SslStream(Client.GetStream(), false, new RemoteCertificateValidationCallback(CertificateValidationCallback));

        SslProtocols SSLProtocols = SslProtocols.None;
        if (Tls12)
        {
            SSLProtocols |= SslProtocols.Tls12;
        }

        if (Tls13)
        {
            SSLProtocols |= SslProtocols.Tls13;
        }

        // Waits at most 5 seconds whatever Timeout is set to. A failed handshake surfaces from
        // Wait as an AggregateException.
        if (AuthenticateAsClientAsync((SslStream)Stream, host, SSLProtocols).Wait(5000))
        {
            #pragma warning disable CS8625 // Cannot convert null literal to non-nullable reference type.
            SimpleReader = new SimpleReader(Stream);
            SimpleWriter = new SimpleWriter(Stream) { AutoFlush = true };
            #pragma warning restore CS8625 // Cannot convert null literal to non-nullable reference type.

            logger?.LogInformation("Switched to secure channel");
        }
        else
        {
            throw new TimeoutException("Timeout during authentication.");
        }
    }

    #endregion

    public void Cancel()
    {
        // Disconnects only while the socket reports that it is connected. Otherwise nothing is
        // closed.
        if (Client != null && Client.Connected == true)
        {
            Disconnect();
        }
    }

    /// <summary>
    /// Races one read against a delay of Timeout seconds; for example, 90 gives 90000 ms. When the
    /// read wins, cts stops the delay and the line is returned. When the delay wins, a
    /// TimeoutException is thrown.
    /// </summary>
    private async Task<string> ReadLineFromStreamAsync()
    {
        CancellationTokenSource cts = new();
        try
        {
            Task<string> task = SimpleReader.ReadLineAsync();
            if (await Task.WhenAny(task, Task.Delay(1000 * Timeout, cts.Token)) == task)
            {
                cts.Cancel();
                return await task;
            }
            else
            {
                throw new TimeoutException("Timeout when waiting from data");
            }
        }
        finally
        {
            cts.Dispose();
        }
    }

    protected string ReadLineFromStream()
    {
        // Blocks the caller. A timeout or read failure arrives wrapped in an AggregateException.
        return ReadLineFromStreamAsync().Result;
    }

    public virtual string ReceiveLine()
    {
        receivedLines.Clear();

        // A null first line is treated as a failure. Null returns below happen only after the
        // first line is stored.
        string str = ReadLineFromStream() ?? throw new Exception("Error receiving data - empty string received");
        receivedLines.Add(str);
        logger.LogInformation(str);

        //in multiline scenarios, loop till we get a line starting with <code> <space>    
        if (str.Length > 3)
        {
            if (str.Substring(3, 1) == "-")
            {
                string end_code = str.Substring(0, 3) + " ";
                bool endFound = false;
                do
                {
                    // Continuation lines are read directly, without the Timeout limit. If the
                    // stream ends, null is returned and receivedLines keeps the lines read so far.
                    str = SimpleReader?.ReadLine();
                    if (str == null)
                    {
                        return null;
                    }

                    logger.LogInformation(str);

                    if (str != null && str.Length >= 4)
                    {
                        endFound = (str.Substring(0, 4) == end_code);
                    }

                    receivedLines.Add(str);

                } while (endFound == false);
            }
        }

        // For a multi-line reply this is the final line, for example "250 done".
        return str;
    }

    public virtual async Task<string> ReceiveLineAsync()
    {
        receivedLines.Clear();

        // Same reply handling as ReceiveLine, but the first line is awaited.
        string? str = await ReadLineFromStreamAsync();

        if (str == null)
        {
            throw new Exception("Error receiving data - empty string received");
        }

        receivedLines.Add(str);
        logger.LogInformation(str);

        //in multiline scenarios, loop till we get a line starting with <code> <space>    
        if (str.Length > 3)
        {
            if (str.Substring(3, 1) == "-")
            {
                string end_code = str.Substring(0, 3) + " ";
                bool endFound = false;
                do
                {
                    // A blocking read inside the async method, so continuation lines hold up the
                    // calling thread.
                    str = SimpleReader.ReadLine();
                    if (str == null)
                    {
                        return null;
                    }

                    logger.LogInformation(str);

                    if (str != null && str.Length >= 4)
                    {
                        endFound = (str.Substring(0, 4) == end_code);
                    }

                    receivedLines.Add(str);

                } while (endFound == false);
            }
        }

        return str;
    }

    public virtual void SendLine(string s)
    {
        // Always UTF-8, whatever DefaultEncoding is set to. The CRLF is appended here.
        byte[] bytes = Encoding.UTF8.GetBytes(s+"\r\n");
        SimpleWriter.BaseStream.Write(bytes, 0, bytes.Length);
        SimpleWriter.Flush();

        logger.LogInformation(s);
    }

    public virtual async Task SendLineAsync(string s)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(s + "\r\n");
        // Writes the bytes to the stream, then flushes before logging.
        await WriteBytesAsync(SimpleWriter.BaseStream, bytes, 0, bytes.Length);

        logger.LogInformation(s);
    }

    private static async Task WriteBytesAsync(Stream stream, byte[] buffer, int offset, int count)
    {
        await stream.WriteAsync(buffer, offset, count);
        await stream.FlushAsync();
    }

    protected void SendMessageBody(string str, Encoding defaultEncoding)
    {
        Encoding encoding = Encoding.UTF8;
        // The body is UTF-8 unless MimeUtils.IsUnicode reports false, in which case the caller's
        // encoding is used.
        if (mime.MimeUtils.IsUnicode(str) == false)
        {
            encoding = defaultEncoding;
        }

        //escape lines starting with .
        str = str.Replace("\r\n.", "\r\n..");

        // Example: "hi" is sent as "hi\r\n.\r\n". The appended CRLF . CRLF marks the end of the
        // data.
        byte[] bytes = encoding.GetBytes(str + "\r\n.\r\n");
        SimpleWriter.BaseStream.Write(bytes, 0, bytes.Length);
        SimpleWriter.BaseStream.Flush();
    }

    protected async Task SendMessageBodyAsync(string str, Encoding defaultEncoding)
    {
        Encoding encoding = Encoding.UTF8;
        if (mime.MimeUtils.IsUnicode(str) == false)
        {
            encoding = defaultEncoding;
        }

        //First remove any \r\n
        str = str.Replace("\r\n", "##%%##");

        //Now replace any \n with \r\n
        str = str.Replace("\n", "\r\n");
        // The placeholder keeps existing CRLF pairs from becoming CR CR LF. Example: "a\nb\r\nc"
        // becomes "a\nb##%%##c", then "a\r\nb##%%##c", then "a\r\nb\r\nc".
        str = str.Replace("##%%##", "\r\n");

        //escape lines starting with .
        str = str.Replace("\r\n.", "\r\n..");

        byte[] bytes = encoding.GetBytes(str);
        await WriteBytesAsync(SimpleWriter.BaseStream, bytes, 0, bytes.Length);
        // The terminator byte count equals the string length only because it is pure ASCII. Data
        // that ends in CRLF already ends its last line.
        string terminator = str.EndsWith("\r\n") ? ".\r\n" : "\r\n.\r\n";
        await SimpleWriter.BaseStream.WriteAsync(Encoding.UTF8.GetBytes(terminator), 0, terminator.Length);
        await SimpleWriter.BaseStream.FlushAsync();
    }

    protected void SendLineNoLogging(string s)
    {
        byte[] bytes = DefaultEncoding.GetBytes(s);
        // No line ending is added, so the caller must include one. The write and flush together
        // are limited to Timeout seconds.
        if (WriteBytesAsync(SimpleWriter.BaseStream, bytes, 0, bytes.Length).Wait(1000 * Timeout) == false)
        {
            throw new TimeoutException("Timed out when sending data.");
        }
    }

    private static async Task WriteLineAsync(StreamWriter writer, string str)
    {
        await writer.WriteLineAsync(str);
    }

    protected void SendLineNoLoggingSimple(string s)
    {
        // Sends the same bytes as SendLine, but does not write the text to the log.
        byte[] bytes = Encoding.UTF8.GetBytes(s + "\r\n");
        SimpleWriter.BaseStream.Write(bytes, 0, bytes.Length);
        SimpleWriter.Flush();
    }

    protected static int GetCode(string s)
    {
        // Example: "250 OK" gives 250. A first three characters that are not digits throw
        // FormatException. A string shorter than three characters throws
        // ArgumentOutOfRangeException.
        return Convert.ToInt32(s.Substring(0, 3));
    }

    public void ReceiveLine(int code)
    {
        string str = ReceiveLine();
        // Only the hundreds digit is compared. With code 250, reply 251 passes (2 equals 2) and
        // reply 354 fails. A null reply short-circuits before GetCode runs.
        if ((str == null) || (GetCode(str) / 100 != code / 100))
        {
            if (str == null && receivedLines.Count > 0)
            {
                // When the reply stream ended partway, the exception message is the partial reply
                // lines joined with spaces.
                throw new ServerException(string.Join(' ', receivedLines));
            }
            else
            {
                throw new ServerException(str);
            }
        }
    }

    public async Task ReceiveLineAsync(int code)
    {
        string str = await ReceiveLineAsync();
        if ((str == null) || (GetCode(str) / 100 != code / 100))
        {
            if (str == null && receivedLines.Count > 0)
            {
                throw new ServerException(string.Join(' ', receivedLines));
            }
            else
            {
                throw new ServerException(str);
            }
        }
    }

    /// <summary>
    /// An empty or null reply returns without error. Otherwise the first character must match; for
    /// example, '+' accepts "+OK".
    /// </summary>
    protected void ReceiveLine(char ch)
    {
        string str = ReceiveLine();
        if (string.IsNullOrEmpty(str))
        {
            return;
        }

        if (str[0] != ch)
        {
            throw new ServerException(str);
        }
    }

    #region Connect/Disconnect

    /// <summary>
    /// A timeout of 0 means no limit and tries Host as an IP literal first. Any other timeout, in
    /// milliseconds, resolves a host name through DNS.
    /// </summary>
    public void Connect(int timeout = 0)
    {
        if (timeout == 0)
        {
            ConnectWithoutTimeout();
        }
        else
        {
            ConnectWithTimeout(timeout);
        }
    }

    public async Task ConnectAsync(int timeout = 0)
    {
        if (timeout == 0)
        {
            await ConnectWithoutTimeoutAsync();
        }
        else
        {
            await ConnectWithTimeoutAsync(timeout);
        }
    }

    private static async Task ConnectClientAsync(TcpClient client, string host, int port, int timeout)
    {
        CancellationTokenSource cts = new();
        try
        {
            // A synchronous lookup that only uses the first address, so other addresses are never
            // tried. The lookup itself does not count toward the timeout. An IP literal is taken as
            // it is, without looking its name up.
            Task connectTask = client.ConnectAsync(Dns.GetHostAddresses(host)[0], port);
            // The timeout is in milliseconds; for example, 5000 allows five seconds for the
            // connect. cts stops the delay once the connect finishes first.
            if (await Task.WhenAny(connectTask, Task.Delay(timeout, cts.Token)) == connectTask)
            {
                cts.Cancel();
                return;
            }
            else
            {
                throw new TimeoutException("Timed out when establishing connection.");
            }
        }
        finally
        {
            cts.Dispose();
        }
    }

    private void ConnectWithoutTimeout()
    {
        Client = new TcpClient();
        try
        {
            // Any exception, whether from parsing or from connecting to the parsed address, falls
            // through to a second connect by host name.
            IPAddress ipAddress = IPAddress.Parse(Host);
            Client.Connect(ipAddress, Port);
        }
        catch
        {
            Client.Connect(Host, Port);
        }

        // The reader and writer share one network stream. Sends bypass the writer's buffer by
        // writing to BaseStream.
        Stream = Client.GetStream();
        SimpleWriter = new SimpleWriter(Stream);
        SimpleReader = new SimpleReader(Stream);
    }

    private async Task ConnectWithoutTimeoutAsync()
    {
        Client = new TcpClient();
        try
        {
            IPAddress ipAddress = IPAddress.Parse(Host);
            await Client.ConnectAsync(ipAddress, Port);
        }
        catch
        {
            await Client.ConnectAsync(Host, Port);
        }

        Stream = Client.GetStream();
        SimpleWriter = new SimpleWriter(Stream);
        SimpleReader = new SimpleReader(Stream);
    }

    private void ConnectWithTimeout(int timeout)
    {
        Client = new TcpClient();

        // Blocks until the connect completes. A timeout or socket error arrives wrapped in an
        // AggregateException.
        ConnectClientAsync(Client, Host, Port, timeout).Wait();
        Stream = Client.GetStream();

        SimpleWriter = new SimpleWriter(Stream);
        SimpleReader = new SimpleReader(Stream);
    }

    private async Task ConnectWithTimeoutAsync(int timeout)
    {
        Client = new TcpClient();
        await ConnectClientAsync(Client, Host, Port, timeout);

        Stream = Client.GetStream();

        SimpleWriter = new SimpleWriter(Stream);
        SimpleReader = new SimpleReader(Stream);
    }

    public void Disconnect()
    {
        // Each null check allows this to be called before any connection exists. The order closes
        // the writer, then the reader, then the stream, then the socket.
        if (SimpleWriter != null)
        {
            SimpleWriter.Close();
        }

        if (SimpleReader != null)
        {
            SimpleReader.Close();
        }

        if (Stream != null)
        {
            Stream.Close();
        }

        if (Client != null)
        {
            Client.Close();
        }
    }

    #endregion
}
