/*
 * Checks message text with a spamd server over TCP and records spam statistics. IsSpam normalizes
 * the text and skips messages over the size limit. It then sends a PROCESS request with the
 * message as body and replaces data with the message spamd returns. Finally it reads the verdict
 * and score from the X-Spam-Status header. Along the way it bumps the shared SpamAssassin stats
 * counters by blocking on each async increment. CheckServerAsync sends a PING and returns the
 * first reply line.
 */
using System;
using System.Net.Sockets;
using System.IO;
using Microsoft.Extensions.Logging;
using taldalio.data;
using System.Text;
using taldalio.utils;
using System.Xml.Linq;

namespace taldalio.services
{
    public class SpamAssassin : ISpamAssassin
    {
        private ILogger<ISpamAssassin> _logger;
        private ISpamAssassinSettings _settings;
        /// <summary>
        /// Looked up once under the "SpamAssassin" key and reused for every call.
        /// </summary>
        private readonly SpamStatsItem spamStatsItem;

        public SpamAssassin(ILogger<ISpamAssassin> logger, ISpamAssassinSettings saSettings, IServerStats serverStats)
        {
            _logger = logger;
            _settings = saSettings;
            spamStatsItem = serverStats.SpamStats["SpamAssassin"];
        }
        /// <summary>
        /// Returns true only when the status header's verdict contains YES. Score is empty when
        /// disabled, a skip note when oversize, "?" when no usable header is found, and otherwise
        /// the third header token.
        /// </summary>
        public bool IsSpam(ref string data, out string score)
        {
            score = string.Empty;

            if (!_settings.Enable)
            {
                _logger.LogDebug("Spamassassin is not enabled");
                return false;
            }

            var server = _settings.Server;
            var port = _settings.Port;

            data = StringUtils.NormalizeText(data);

            // MaxSize is in kilobytes, and zero or less disables the limit. For example, MaxSize
            // 500 skips data longer than 512000 characters; Length counts characters, not encoded
            // bytes.
            if (_settings.MaxSize > 0 && data.Length > _settings.MaxSize * 1024)
            {
                score = $"skipped because > {_settings.MaxSize}k";
                _logger.LogInformation("Message is too big for SpamAssassin (>{size}k)", _settings.MaxSize);
                // Oversize skips are counted as errors, and the message is passed on as not spam.
                spamStatsItem.IncrementErrorAsync().Wait();
                // Its too big so send this on
                return false;
            }
            bool isSpam = false;
            // This score remains if the reply carries no usable status header.
            score = "?";

            _logger.LogInformation("Communicating with SpamAssassin at {server}:{port}", server, port);

            // Connection failures throw from here to the caller, before the try block.
            Socket socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            // Connect to spamd server
            socket.Connect(server, port);

            try
            {
                // Content-length must count encoded bytes, not characters, so the body is encoded
                // once up front.
                byte[] utf8Data = Encoding.UTF8.GetBytes(data);
                NetworkStream stream = new(socket);

                // UTF-8 without a byte order mark, which would come before the request line
                using (StreamWriter writer = new(stream, new UTF8Encoding(false)))
                {
                    using StreamReader reader = new(stream, Encoding.UTF8);

                    // Send the PROCESS request header
                    writer.Write("PROCESS SPAMC/1.2\r\n");
                    writer.Write(string.Format("Content-length: {0}", utf8Data.Length) + "\r\n\r\n");
                    // The header must be flushed before the body goes straight to the stream;
                    // otherwise buffered header text would land after the body.
                    writer.Flush();

                    // Send the message as the request body
                    stream.Write(utf8Data, 0, utf8Data.Length);

                    // Read the response status line
                    string? response = reader.ReadLine();
                    // The status line carries EX_OK on success; any other reply is counted as an
                    // error and aborts the check.
                    if (!response!.Contains("EX_OK"))
                    {
                        spamStatsItem.IncrementErrorAsync().Wait();
                        throw new Exception("Error talking to SpamAssassin: " + response);
                    }

                    // Skip the response headers
                    do
                    {
                    } while (!string.IsNullOrEmpty(reader.ReadLine()));

                    // Everything after the blank line is the processed message, read until spamd
                    // closes the connection.
                    StringBuilder sb = new();
                    while (true)
                    {
                        response = reader.ReadLine();
                        if (response == null)
                            break;
                        sb.AppendLine(response);
                    }
                    // Data is overwritten with spamd's copy, so the caller's ref string now holds
                    // the message with the headers spamd added.
                    data = StringUtils.NormalizeText(sb.ToString());
                }
            }
            finally
            {
                // Runs on the exception paths too, after the using blocks have disposed the reader
                // and writer.
                socket.Close();
            }

            // Upper-casing finds the header in any letter case; the index is then applied to data
            // itself.
            int pos = data.ToUpper().IndexOf("X-SPAM-STATUS");
            if (pos > -1)
            {
                // If no CRLF follows the header, it is ignored and the result stays not spam.
                int eol = data.IndexOf("\r\n", pos);
                if (eol > pos)
                {
                    // For example, "X-Spam-Status: Yes, score=7.2 required=5.0" splits into
                    // "X-Spam-Status:", "Yes,", "score=7.2", "required=5.0", so parts[1] is the
                    // verdict and parts[2] the score.
                    string[] parts = data.Substring(pos, eol - pos).Split([' '], StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length > 2)
                    {
                        isSpam = parts[1].Contains("YES", StringComparison.CurrentCultureIgnoreCase);

                        if (isSpam)
                        {
                            // Spam is counted under the configured action; this method only counts
                            // and does not apply the action.
                            if (_settings.SpamAction == SpamAction.Reject)
                                spamStatsItem.IncrementRejectedAsync().Wait();
                            else if (_settings.SpamAction == SpamAction.Quarantine)
                                spamStatsItem.IncrementQuarantinedAsync().Wait();
                            else
                                spamStatsItem.IncrementPassedAsync().Wait();
                        }
                        else
                        {
                            spamStatsItem.IncrementPassedAsync().Wait();
                        }
                        score = parts[2];
                    }
                }
            }
            return isSpam;
        }

        /// <summary>
        /// Socket errors are logged and rethrown. A connection that closes without replying logs a
        /// message and throws a plain Exception.
        /// </summary>
        public async Task<string> CheckServerAsync(string server, int port)
        {
            try
            {
                using TcpClient client = new(server, port);
                using var networkStream = client.GetStream();
                using var reader = new StreamReader(networkStream);
                using var writer = new StreamWriter(networkStream);

                // The blank line ends the request header block.
                await writer.WriteAsync("PING SPAMC/1.5\r\n\r\n");
                await writer.FlushAsync();

                string? response = await reader.ReadLineAsync();

                if (response == null)
                {
                    string m = "Connection was made, but the serer did not respond properly on PING command.";
                    _logger.LogInformation("Status {status}", m);
                    throw new Exception(m);
                }
                return response;
            }
            catch (SocketException e)
            {
                _logger.LogError("Error: {status}", e.Message);
                throw;
            }
        }
    }
}
