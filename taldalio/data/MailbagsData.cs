/*
 * Stores mailbag records in a SQLite table named mailbags and answers lookups about them. Each
 * read turns the comma-separated DomainNames and ValidUsers columns into trimmed lists, and each
 * write joins the lists back with commas, so the two forms round-trip. Address checks go from an
 * email to its domain, then to the first row whose list holds that domain. A separate probe opens
 * a TCP connection to a mailbag's destination server, reads the greeting and sends QUIT to judge
 * whether the server is up. All queries share the one connection passed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using taldalio.utils;

namespace taldalio.data
{
    public class MailbagsData: IMailbagsData
    {
        private ILogger<MailbagsData> m_logger = null;
        /// <summary>
        /// Shared by every query here and never opened or closed by this class, so it must already
        /// be open when any method runs.
        /// </summary>
        private SqliteConnection m_conn = null;
        public MailbagsData(ILogger<MailbagsData> logger, SqliteConnection conn)
        {
            m_logger = logger;
            m_conn = conn;
        }

        /// <summary>
        /// Scans every row in table order and returns the first whose domain list holds the given
        /// domain, compared ordinally and ignoring case, so an upper-case query matches a
        /// lower-case stored entry with spaces around it. With no match the out value is null and
        /// the result false. The reader runs synchronously, unlike the Async methods below.
        /// </summary>
        public bool IsMailbagDomain(string domain, out Mailbag mailbag)
        {
            using (SqliteCommand cmd = m_conn.CreateCommand())
            {
                cmd.CommandText = "SELECT RecNo, Id, DomainNames, DestinationServer, DestinationPort, AcceptOnlyIfDown, ValidUsers FROM mailbags";
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Splitting "x, y," gives "x" and "y": RemoveEmptyEntries drops the empty
                        // piece after the trailing comma and Trim removes the space.
                        List<string> domains = reader["DomainNames"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()).ToList();
                        foreach (string d in domains)
                        {
                            if (string.Compare(d, domain, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                mailbag = new Mailbag();
                                mailbag.RecNo = System.Convert.ToInt32(reader["RecNo"]);
                                mailbag.Id = reader["Id"].ToString();
                                // The matched row's full domain list is kept, not just the domain
                                // that matched.
                                mailbag.Domains = domains;
                                mailbag.DestinationServer = reader["DestinationServer"].ToString();
                                mailbag.DestinationPort = System.Convert.ToInt32(reader["DestinationPort"]);
                                // Written as an integer by UpdateMailbagAsync and InsertMailbag;
                                // any nonzero value reads back as true.
                                mailbag.AcceptOnlyIfDown = System.Convert.ToBoolean(reader["AcceptOnlyIfDown"]);
                                // The whole string is trimmed before the split and each name after
                                // it, so " sales , support " becomes "sales" and "support"; an
                                // empty column gives an empty list, which UserValid treats as
                                // accepting every user.
                                mailbag.ValidUsers = reader["ValidUsers"].ToString().Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).ToList();
                                return true;
                            }
                        }
                    }
                }
            }
            mailbag = null;
            return false;
        }

        public bool IsMailbagAddress(string email, out Mailbag mailbag)
        {
            // The domain StringUtils.PickDomain takes from the address is matched exactly as in
            // IsMailbagDomain.
            string domain = StringUtils.PickDomain(email);
            return this.IsMailbagDomain(domain, out mailbag);
        }

        /// <summary>
        /// Makes a single read of up to 1024 bytes, so a longer or split server reply is cut to
        /// whatever arrived in that read. Zero bytes, as on a closed stream, yields an empty
        /// string. The read is bounded at 5000 ms, as the connect in CheckMailServer is.
        /// </summary>
        internal static async Task<string> ReceiveMessageAsync(Stream stream)
        {
            byte[] buffer = new byte[1024];
            using (var cts = new CancellationTokenSource(5000))
            {
                // If the 5000 ms token fires first, the read throws instead of returning, and
                // CheckMailServer's catch turns that into its result.
                int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cts.Token);
                return Encoding.UTF8.GetString(buffer, 0, bytesRead).Trim();
            }
        }

        internal static async Task SendMessageAsync(Stream stream, string str)
        {
            // CRLF ends the command line as SMTP requires; flushing pushes it out before the
            // caller waits for the reply.
            await stream.WriteAsync(Encoding.UTF8.GetBytes(str + "\r\n"));
            await stream.FlushAsync();
        }

        /// <summary>
        /// Counts the server as online once its greeting has been read. A failure after that point,
        /// such as during QUIT, still returns true. A failure before it, including the connect
        /// or greeting timeout, returns false.
        /// </summary>
        private async Task<bool> CheckMailServer(string host, int port)
        {

            m_logger.LogDebug("Checking connection with server {host}:{port}", host, port);
            using (TcpClient client = new TcpClient())
            {
                try
                {
                    bool responseReceived = false;

                    try
                    {
                        using (var cts = new CancellationTokenSource())
                        {
                            Task connectTask = client.ConnectAsync(host, port);
                            // The connect races a 5000 ms delay; when the connect finishes first,
                            // the token cancels the pending delay so its timer is released.
                            if (await Task.WhenAny(connectTask, Task.Delay(5000, cts.Token)) == connectTask)
                            {
                                cts.Cancel();
                            }
                            else
                            {
                                // Thrown before any greeting, so the catch below returns false.
                                throw new TimeoutException("Timed out when establishing connection.");
                            }
                        }

                        // A connect that fails also wins the race above, and its exception is not
                        // awaited there; the failure shows up here instead, since GetStream throws
                        // on an unconnected client, and ends in false.
                        Stream stream = client.GetStream();
                        string str = await ReceiveMessageAsync(stream);
                        m_logger.LogDebug("Received: {str}", str);
                        // From here on the server counts as up, whatever happens during QUIT.
                        responseReceived = true;

                        // send QUIT command
                        m_logger.LogDebug("Sending QUIT");
                        await SendMessageAsync(stream, "QUIT");
                        // The QUIT reply is only logged; its content does not affect the result.
                        str = await ReceiveMessageAsync(stream);
                        m_logger.LogDebug("Received: {str}", str);
                        client.Close();
                        m_logger.LogDebug("Server {host}:{port} is online", host, port);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        m_logger.LogError("There was an error {error}", StringUtils.GetExtendedExceptionMessage(ex));
                        if (responseReceived)
                        {
                            m_logger.LogError("But returning a positive result, because response was received");
                            return true;
                        }
                        else
                        {
                            m_logger.LogError("Response was not received.  Returning negative result");
                            return false;
                        }

                    }
                }
                finally
                {
                    client.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns false without probing when AcceptOnlyIfDown is off, so such a mailbag's server
        /// is never reported up even if reachable. Otherwise it blocks on the async probe, which in
        /// the worst case takes about 15 seconds: 5 s for the connect, 5 s for the greeting and 5 s
        /// for the QUIT reply.
        /// </summary>
        public bool DeliveryServerIsUp(Mailbag mailbag)
        {
            if (mailbag.AcceptOnlyIfDown == false) return false;
            return CheckMailServer(mailbag.DestinationServer, mailbag.DestinationPort).Result;
        }

        /// <summary>
        /// The mailbag argument is not used as input: it is replaced by the lookup from the email's
        /// domain, and that local value drives the checks; the caller's variable is not changed.
        /// </summary>
        public bool UserValid(Mailbag mailbag, string email)
        {
            string userName, toHost;
            // Only userName is used; the domain is matched through the lookup below instead.
            StringUtils.SplitAddress(email, out userName, out toHost);
            if (!this.IsMailbagAddress(email, out mailbag))
            {
                return false;
            }
            // An empty list means no user restriction: any user at a mailbag domain passes.
            if (mailbag.ValidUsers.Count == 0)
            {
                return true;
            }
            foreach (string v in mailbag.ValidUsers)
            {
                // Compares the local part only, ignoring case, so "Sales" matches a stored
                // "sales".
                if (string.Compare(v, userName, StringComparison.OrdinalIgnoreCase) == 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Reads every row with the same column parsing as IsMailbagDomain; with an empty table the
        /// list is empty, not null.
        /// </summary>
        public async Task<List<Mailbag>> GetMailbagsAsync()
        {
            List<Mailbag> mailbags = new List<Mailbag>();
            using (SqliteCommand cmd = m_conn.CreateCommand())
            {
                cmd.CommandText = "SELECT RecNo, Id, DomainNames, DestinationServer, DestinationPort, AcceptOnlyIfDown, ValidUsers FROM mailbags";
                using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        List<string> domains = reader["DomainNames"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()).ToList();
                        Mailbag mailbag = new Mailbag
                        {
                            RecNo = System.Convert.ToInt32(reader["RecNo"]),
                            Id = reader["Id"].ToString(),
                            Domains = domains,
                            DestinationServer = reader["DestinationServer"].ToString(),
                            DestinationPort = System.Convert.ToInt32(reader["DestinationPort"]),
                            AcceptOnlyIfDown = System.Convert.ToBoolean(reader["AcceptOnlyIfDown"]),
                            ValidUsers = reader["ValidUsers"].ToString().Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).ToList()
                        };
                        mailbags.Add(mailbag);


                    }
                }
            }
            return mailbags;
        }

        /// <summary>
        /// Matches by RecNo and overwrites every other column, Id included. The result is the
        /// number of rows changed, 0 when no row has that RecNo. Lists are joined with bare commas,
        /// so ["x", "y"] becomes "x,y" and an empty list becomes an empty string, which the readers
        /// parse back into the same lists.
        /// </summary>
        public async Task<int> UpdateMailbagAsync(Mailbag mailbag)
        {
            using (SqliteCommand cmd = m_conn.CreateCommand())
            {
                cmd.CommandText = "UPDATE mailbags SET Id=@Id, DomainNames=@DomainNames, DestinationServer=@DestinationServer, DestinationPort=@DestinationPort, AcceptOnlyIfDown=@AcceptOnlyIfDown, ValidUsers=@ValidUsers WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@RecNo", mailbag.RecNo);
                cmd.Parameters.AddWithValue("@Id", mailbag.Id);
                cmd.Parameters.AddWithValue("@DomainNames", string.Join(",", mailbag.Domains));
                cmd.Parameters.AddWithValue("@DestinationServer", mailbag.DestinationServer);
                cmd.Parameters.AddWithValue("@DestinationPort", mailbag.DestinationPort);
                cmd.Parameters.AddWithValue("@AcceptOnlyIfDown", mailbag.AcceptOnlyIfDown);
                cmd.Parameters.AddWithValue("@ValidUsers", string.Join(",", mailbag.ValidUsers));
                return await cmd.ExecuteNonQueryAsync();
            }

        }

        /// <summary>
        /// RecNo is not in the column list, so the object's value is ignored and the row's RecNo
        /// comes from the table; the new RecNo is neither returned nor written back to the object.
        /// The result is the count of inserted rows.
        /// </summary>
        public async Task<int> InsertMailbag(Mailbag mailbag)
        {
            using (SqliteCommand cmd = m_conn.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO mailbags (Id, DomainNames, DestinationServer, DestinationPort, AcceptOnlyIfDown, ValidUsers) VALUES (@Id, @DomainNames, @DestinationServer, @DestinationPort, @AcceptOnlyIfDown, @ValidUsers)";
                cmd.Parameters.AddWithValue("@Id", mailbag.Id);
                cmd.Parameters.AddWithValue("@DomainNames", string.Join(",", mailbag.Domains));
                cmd.Parameters.AddWithValue("@DestinationServer", mailbag.DestinationServer);
                cmd.Parameters.AddWithValue("@DestinationPort", mailbag.DestinationPort);
                cmd.Parameters.AddWithValue("@AcceptOnlyIfDown", mailbag.AcceptOnlyIfDown);
                cmd.Parameters.AddWithValue("@ValidUsers", string.Join(",", mailbag.ValidUsers));
                return await cmd.ExecuteNonQueryAsync();
            }

        }


        /// <summary>
        /// Returns the number of rows removed, 0 when no row has that RecNo.
        /// </summary>
        public async Task<int> DeleteMailbagAsync(int recNo)
        {
            using (SqliteCommand cmd = m_conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM mailbags WHERE RecNo=@recNo";
                cmd.Parameters.AddWithValue("@recNo", recNo);
                return await cmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Ids come back in whatever order SQLite returns rows, since the query has no ORDER BY.
        /// </summary>
        public async Task<List<string>> GetMailbagIdsAsync()
        {
            List<string> mailbagIds = new List<string>();
            using (SqliteCommand cmd = m_conn.CreateCommand())
            {
                cmd.CommandText = "SELECT Id FROM mailbags";
                using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    while (await reader.ReadAsync())
                    {
                        mailbagIds.Add(reader["Id"].ToString());
                    }
                }
            }
            return mailbagIds;
        }

        /// <summary>
        /// Only the first matching row is read, so if several rows share an Id the rest are
        /// ignored; null when none matches.
        /// </summary>
        public async Task<Mailbag> GetMailbagByIdAsync(string id)
        {
            using (SqliteCommand cmd = m_conn.CreateCommand())
            {
                cmd.CommandText = "SELECT RecNo, Id, DomainNames, DestinationServer, DestinationPort, AcceptOnlyIfDown, ValidUsers FROM mailbags WHERE Id=@Id";
                cmd.Parameters.AddWithValue("@Id", id);
                using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {
                        List<string> domains = reader["DomainNames"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()).ToList();
                        Mailbag mailbag = new Mailbag
                        {
                            RecNo = System.Convert.ToInt32(reader["RecNo"]),
                            Id = reader["Id"].ToString(),
                            Domains = domains,
                            DestinationServer = reader["DestinationServer"].ToString(),
                            DestinationPort = System.Convert.ToInt32(reader["DestinationPort"]),
                            AcceptOnlyIfDown = System.Convert.ToBoolean(reader["AcceptOnlyIfDown"]),
                            ValidUsers = reader["ValidUsers"].ToString().Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).ToList()
                        };
                        return mailbag;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// A null recNo returns null without touching the database; otherwise the row is parsed as
        /// in the other readers, and null means no row has that RecNo.
        /// </summary>
        public async Task<Mailbag> GetMailbagByRecNoAsync(int? recNo)
        {
            if (!recNo.HasValue)
            {
                return null;
            }

            using (SqliteCommand cmd = m_conn.CreateCommand())
            {
                cmd.CommandText = "SELECT RecNo, Id, DomainNames, DestinationServer, DestinationPort, AcceptOnlyIfDown, ValidUsers FROM mailbags WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@RecNo", recNo);
                using (SqliteDataReader reader = await cmd.ExecuteReaderAsync())
                {
                    if (await reader.ReadAsync())
                    {

                        List<string> domains = reader["DomainNames"].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()).ToList();
                        Mailbag mailbag = new Mailbag
                        {
                            RecNo = System.Convert.ToInt32(reader["RecNo"]),
                            Id = reader["Id"].ToString(),
                            Domains = domains,
                            DestinationServer = reader["DestinationServer"].ToString(),
                            DestinationPort = System.Convert.ToInt32(reader["DestinationPort"]),
                            AcceptOnlyIfDown = System.Convert.ToBoolean(reader["AcceptOnlyIfDown"]),
                            ValidUsers = reader["ValidUsers"].ToString().Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(u => u.Trim()).ToList()
                        };
                        return mailbag;
                    }
                }
            }
            return null;
        }

    }
}
