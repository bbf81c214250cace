using System.Text;
using Microsoft.Extensions.Logging;

namespace taldalio.net;

/// <summary>
/// Sends outgoing mail to another SMTP server. LoginAsync greets the server (upgrading to TLS and
/// authenticating when asked), SendAsync hands over one message, LogoutAsync says goodbye. Any
/// reply other than the expected one throws a ServerException with the reply text.
/// </summary>
public class SmtpClient : ClientBase
{
    public SmtpClient(ILogger<ClientBase> logger) : base(logger)
    {
    }

    public string LocalHost { get; set; } = "localhost";

    public bool HonorStartTls { get; set; }

    /// <summary>
    /// Returns false when the server refuses EHLO, so the caller can fall back to HELO.
    /// </summary>
    private async Task<bool> EhloAsync()
    {
        await SendLineAsync($"EHLO {LocalHost}");
        string reply = await ReceiveLineAsync();
        return reply != null && reply.StartsWith('2');
    }

    private bool HasExtension(string name)
    {
        // Extension lines look like "250-STARTTLS" or "250 AUTH PLAIN LOGIN".
        return receivedLines.Any(line => line.Length > 4 && line.Substring(4).StartsWith(name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The timeout is in milliseconds and applies to establishing the connection.
    /// </summary>
    public async Task LoginAsync(int timeout)
    {
        await ConnectAsync(timeout);
        await ReceiveLineAsync(220);

        if (!await EhloAsync())
        {
            await SendLineAsync($"HELO {LocalHost}");
            await ReceiveLineAsync(250);
        }
        else if (HonorStartTls && HasExtension("STARTTLS"))
        {
            await SendLineAsync("STARTTLS");
            await ReceiveLineAsync(220);
            await StartTlsAsync();
            // The extensions must be asked for again over the secure channel.
            await SendLineAsync($"EHLO {LocalHost}");
            await ReceiveLineAsync(250);
        }

        // The credentials are sent without logging them.
        if (Auth != null)
        {
            if (AuthType == AuthType.Plain)
            {
                SendLineNoLoggingSimple("AUTH PLAIN " + MakeAuthPlainString());
            }
            else
            {
                await SendLineAsync("AUTH LOGIN");
                await ReceiveLineAsync(334);
                SendLineNoLoggingSimple(Convert.ToBase64String(Encoding.UTF8.GetBytes(Auth.UserName)));
                await ReceiveLineAsync(334);
                SendLineNoLoggingSimple(Convert.ToBase64String(Encoding.UTF8.GetBytes(Auth.Password)));
            }
            await ReceiveLineAsync(235);
        }
    }

    public async Task SendAsync(string from, string to, string data)
    {
        await SendLineAsync($"MAIL FROM:<{from}>");
        await ReceiveLineAsync(250);
        await SendLineAsync($"RCPT TO:<{to}>");
        await ReceiveLineAsync(250);
        await SendLineAsync("DATA");
        await ReceiveLineAsync(354);
        await SendMessageBodyAsync(data, DefaultEncoding);
        await ReceiveLineAsync(250);
    }

    /// <summary>
    /// The reply to QUIT is read but not checked: the message has already been handed over.
    /// </summary>
    public async Task LogoutAsync()
    {
        try
        {
            await SendLineAsync("QUIT");
            await ReceiveLineAsync();
        }
        finally
        {
            Disconnect();
        }
    }
}
