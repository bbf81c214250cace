using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace taldalio.Tests;

/// <summary>
/// A client of a line protocol: each call sends a command and reads the answer up to its last
/// line, the lines joined by CRLF.
/// </summary>
public sealed class LineClient : IAsyncDisposable
{
    private readonly TcpClient client;
    private Stream stream = null!;
    private StreamReader reader = null!;
    private int tag;

    public string Greeting { get; private set; } = "";

    private LineClient(string source) => client = new TcpClient(new IPEndPoint(IPAddress.Parse(source), 0));

    /// <summary>source is the loopback address the client connects from, which the server sees as the peer.</summary>
    public static async Task<LineClient> OpenAsync(int port, bool tls = false, string source = "127.0.0.1")
    {
        var line = new LineClient(source);
        await line.client.ConnectAsync(IPAddress.Loopback, port);
        line.stream = line.client.GetStream();
        line.reader = new StreamReader(line.stream);
        if (tls) await line.TlsAsync();
        line.Greeting = await line.LineAsync() ?? "";
        return line;
    }

    public async Task TlsAsync()
    {
        var ssl = new SslStream(stream, false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync("localhost");
        stream = ssl;
        reader = new StreamReader(ssl);
    }

    public async Task<string?> LineAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return await reader.ReadLineAsync(timeout.Token);
    }

    public Task WriteAsync(string text) => stream.WriteAsync(Encoding.UTF8.GetBytes(text + "\r\n")).AsTask();

    private async Task<string> ReadAsync(Func<string, bool> last)
    {
        var lines = new List<string>();
        do
        {
            lines.Add(await LineAsync() ?? throw new EndOfStreamException(string.Join("\r\n", lines)));
        }
        while (!last(lines[^1]));
        return string.Join("\r\n", lines);
    }

    public async Task<string> SmtpAsync(string command)
    {
        await WriteAsync(command);
        return await ReadAsync(l => l.Length < 4 || l[3] != '-');
    }

    public async Task<string> PopAsync(string command, bool multiline = false)
    {
        await WriteAsync(command);
        var first = await ReadAsync(_ => true);
        return multiline && first.StartsWith("+OK") ? first + "\r\n" + await ReadAsync(l => l == ".") : first;
    }

    /// <summary>Tagged; a literal is sent after the server's go-ahead. last marks another last line than the tagged one.</summary>
    public async Task<string> ImapAsync(string command, string? literal = null, string? last = null)
    {
        string t = "a" + ++tag + " ";
        if (literal != null)
        {
            await WriteAsync($"{t}{command} {{{Encoding.UTF8.GetByteCount(literal)}}}");
            await ReadAsync(l => l.StartsWith('+'));
            await WriteAsync(literal);
        }
        else
        {
            await WriteAsync(t + command);
        }
        return await ReadAsync(l => l.StartsWith(last ?? t));
    }

    public async ValueTask DisposeAsync()
    {
        await stream.DisposeAsync();
        client.Dispose();
    }
}
