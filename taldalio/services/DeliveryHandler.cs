/*
 * Delivers a single queued message and settles its queue record. DeliverItemAsync marks the row as
 * processing and picks a route: the item's mailbag server, a configured smart server, or the
 * recipient domain's mail exchangers. It then reads the message text from the outbox folder and
 * hands it to an SMTP client. Each attempt is reduced to Success, PermError or TempError, and
 * FinalizeDelivery uses that to delete the row and file, bounce the message, or reschedule it.
 */
using System;
using Microsoft.Data.Sqlite;
using DnsClient.Protocol;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using taldalio.data;
using taldalio.net;
using taldalio.utils;


namespace taldalio.services;


public class DeliveryHandler : IDeliveryHandler
{
    private ILogger<IDeliveryHandler> log;
    private readonly IServiceProvider serviceProvider;
    private readonly IDeliveryConnections deliveryConnections;
    private readonly IDnsResolver dnsProcessor;
    private readonly ICertificate certificate;
    private readonly IBouncer bouncer;
    private readonly IHelpers helpers;
    private readonly ISmartServer smartServer;
    private readonly SqliteConnection conn;
    /// <summary>
    /// Minutes to wait before a retry; it is copied, along with the two attempt limits, from the
    /// delivery settings when the handler is built.
    /// </summary>
    private readonly int nextAttempt;
    private readonly int maxDeliveryAttempts;
    private readonly int maxMailbagDeliveryAttempts;
    /// <summary>
    /// Reset to empty before each route and overwritten by every failed server, so the history
    /// receives only the last failure text of this run.
    /// </summary>
    private string lastError;
    private readonly string proto;
    private readonly string outbox;


    public DeliveryHandler(ILogger<IDeliveryHandler> logger, IConfiguration config, IServiceProvider serviceProvider, IDeliveryConnections deliveryConnections,
        IDnsResolver dnsProcessor, ICertificate certificate, IBouncer bouncer, IHelpers helpers, IDeliveryService deliveryService, ISmartServer smartServer, SqliteConnection conn)
    {
        this.log = logger;
        this.serviceProvider = serviceProvider;
        this.deliveryConnections = deliveryConnections;
        this.dnsProcessor = dnsProcessor;
        this.certificate = certificate;
        this.bouncer = bouncer;
        this.helpers = helpers;
        this.smartServer = smartServer;
        this.conn = conn;
        nextAttempt = deliveryService.NextAttempt;
        maxDeliveryAttempts = deliveryService.MaxDeliveryAttempts;
        maxMailbagDeliveryAttempts = deliveryService.MaxMailbagDeliveryAttempts;
        lastError = string.Empty;
        proto = "Dlvr";
        // Outbox directory is Storage:Data from configuration, or data/ when that is unset, with
        // outbox/ appended; every message file is read and deleted relative to it.
        outbox = Path.Combine((config.GetValue<string>("Storage:Data") ?? "data/").NormalizePath(false), "outbox/");
    }

    /// <summary>
    /// Tag that prefixes this handler's log lines, assigned by the delivery server before delivery
    /// starts.
    /// </summary>
    public int Id { get; set; }

    private async Task<List<string>> GetDestServersAsync(string domain)
    {
        // Delivering by MX

        var servers = new List<string>();

        // Servers are tried in the order the resolver returns them; preferences are only logged
        // here, not used to sort.
        var list = await dnsProcessor.GetMXRecordsAsync(domain);
        if (list.Count > 0)
        {
            log.LogInformation("{id:d6} {proto} Found {count} exhangers for domain {domain}", Id, proto, list.Count, domain);
            foreach (MxRecord mx in list)
            {
                log.LogInformation("{id:d6} {proto} Exchanger {exchanger} preference {preference}", Id, proto, mx.Exchange, mx.Preference);
                servers.Add(mx.Exchange);
            }
        }
        else
        {
            log.LogInformation("{id:d6} {proto} Exchanger for the domain {domain} was not found.  The domain name by itself will be used.", Id, proto, domain);
            servers.Add(domain);
        }

        return servers;
    }

    private void AddToSmtpLog(object sender, string message, params object[] args)
    {
        log.LogInformation(message, args);
    }

    private async Task<DeliveryStatus> DeliverMailToServerAsync(string server, int port, string userName, string password, IDeliveryItem item, string data)
    {
        log.LogInformation("Trying the server {server}", server);
        var client = serviceProvider.GetRequiredService<SmtpClient>();
        client.Host = server;
        client.Port = port;
        client.LocalHost = helpers.GetLocalhost();
        client.HonorStartTls = true;
        client.Tls12 = true;
        client.Tls13 = true;
        // Authentication is set only when a user name is given; direct MX and mailbag deliveries
        // pass empty credentials and so connect without it.
        if (!string.IsNullOrEmpty(userName))
        {
            client.Auth = new AuthInfo(userName, password);
        }
        if (certificate.Cert != null)
        {
            client.ClientCertificates.Add(certificate.Cert);
        }
        try
        {
            await client.LoginAsync(5000);
            // Logout runs in finally so the session is closed even when sending fails; the send
            // error still reaches the catch blocks below.
            try
            {
                await client.SendAsync(item.FromAddress, item.ToAddress, data);
            }
            finally
            {
                await client.LogoutAsync();
            }
            return DeliveryStatus.Success;
        }
        catch (ServerException ex)
        {
            // A server error whose text begins with a 4xx reply code is transient and retried
            // later; any other server error is treated as permanent and leads to a bounce.
            if (ex.Message.StartsWith('4'))
            {
                lastError = ex.GetExtendedExceptionMessage();
                log.LogError("Temporary error: {message}", lastError);
                return DeliveryStatus.TempError;
            }

            lastError = ex.GetExtendedExceptionMessage();
            log.LogError("Permanent error: {message}", lastError);
            return DeliveryStatus.PermError;
        }
        catch (Exception ex)
        {
            // Failures that are not server replies, such as connection problems, count as
            // temporary so the item is rescheduled.
            lastError = ex.GetExtendedExceptionMessage();
            log.LogError("Temporary error: {message}", lastError);
            return DeliveryStatus.TempError;
        }
    }

    private async Task<DeliveryStatus> DeliverMailUsingSmartServerAsync(ISmartServer smartServer, IDeliveryItem item)
    {
        log.LogInformation("Using smart server {host}:{port}", smartServer.Host, smartServer.Port);

        lastError = string.Empty;

        string data = File.ReadAllText(Path.Combine(outbox, item.FileName));

        var status = await DeliverMailToServerAsync(smartServer.Host, smartServer.Port, smartServer.UserName, smartServer.Password, item, data);
        // Only the one smart server is tried; Success and PermError pass through, and anything
        // else becomes TempError.
        if (status == DeliveryStatus.Success || status == DeliveryStatus.PermError)
        {
            return status;
        }

        return DeliveryStatus.TempError;
    }

    private async Task<DeliveryStatus> DeliverMailAsync(IDeliveryItem item)
    {
        lastError = string.Empty;

        // Getting the destination Hostnames.
        var servers = await GetDestServersAsync(item.ToAddress.PickDomain());

        var data = File.ReadAllText(Path.Combine(outbox, item.FileName));

        // Each exchanger is tried on port 25 without authentication, and the loop stops at the
        // first Success or PermError. With servers a and b, if a returns TempError and b succeeds,
        // the result is Success; if both return TempError, so does the method.
        foreach (var server in servers)
        {
            var status = await DeliverMailToServerAsync(server, 25, "", "", item, data);
            if (status == DeliveryStatus.Success || status == DeliveryStatus.PermError)
            {
                return status;
            }
        }

        return DeliveryStatus.TempError;
    }

    private async Task<DeliveryStatus> DeliverMailToMailbagAsync(IDeliveryItem item)
    {
        lastError = string.Empty;

        var data = File.ReadAllText(Path.Combine(outbox, item.FileName));

        // Mailbag items go to their own server and port, again without authentication.
        var status = await DeliverMailToServerAsync(item.MailbagServer, item.MailbagPort, "", "", item, data);
        if (status == DeliveryStatus.Success || status == DeliveryStatus.PermError)
        {
            return status;
        }

        return DeliveryStatus.TempError;
    }

    private async Task InitializeDelivery(IDeliveryItem item)
    {
        // Mark record as processing...
        using (var cmd = conn.CreateCommand())
        {
            // Sets Processing=1 and the start time before any network work; HandleTempError clears
            // Processing again when the item is rescheduled.
            cmd.CommandText = "UPDATE deliveryqueue SET ProcessingStarted=@ProcessingStarted,Processing=1 WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@ProcessingStarted", DateTime.Now);
            cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
            await cmd.ExecuteNonQueryAsync();

            log.LogInformation("{id:d6} {proto} Initializing delivery of item {recNo}", Id, proto, item.RecNo);
        }
    }

    private async Task HandleSuccessfulDelivery(IDeliveryItem item)
    {
        // Delete it from the queue.  It has been delivered...
        using (var cmd = conn.CreateCommand())
        {
            // On success the queue row and then the outbox file are removed, which ends the item's
            // life in the queue.
            cmd.CommandText = "DELETE FROM deliveryqueue WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
            await cmd.ExecuteNonQueryAsync();

            File.Delete(Path.Combine(outbox, item.FileName));
            log.LogInformation("{id:d6} {proto} Successfully delivered item {recNo} has been deleted", Id, proto, item.RecNo);
        }
    }

    private async Task HandlePermError(IDeliveryItem item)
    {
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "DELETE FROM deliveryqueue WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
            await cmd.ExecuteNonQueryAsync();

            File.Delete(Path.Combine(outbox, item.FileName));
            log.LogInformation("{id:d6} {proto} Permanent error. Item {recNo} has been deleted. Will bounce.", Id, proto, item.RecNo);

            // The row and file are already gone, so the bounce is built from the in-memory item.
            // Its history now ends with the failure text, and its attempt count includes this try.
            item.History += "\r\n" + lastError;
            item.Attempts++;
            await bouncer.BounceMessageAsync(item, DeliveryStatus.PermError);
        }
    }

    private async Task HandleTempError(IDeliveryItem item)
    {
        item.History += "\r\n" + lastError;
        item.Attempts++;

        // Mailbag items use their own retry limit. With a limit of 10, an item arriving with 9
        // attempts reaches 10 here and is deleted and bounced; one arriving with 8 reaches 9 and
        // is rescheduled.
        int maxAttempts = item.IsMailbagDelivery ? maxMailbagDeliveryAttempts : maxDeliveryAttempts;

        if (item.Attempts >= maxAttempts)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM deliveryqueue WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
                await cmd.ExecuteNonQueryAsync();

                File.Delete(Path.Combine(outbox, item.FileName));

                log.LogInformation("{id:d6} {proto} Number of delivery attempts ({attempts}) exceeded. Item {recNo} has been deleted. Will bounce.", 
                    Id, proto, maxAttempts, item.RecNo);

                await bouncer.BounceMessageAsync(item, DeliveryStatus.TempError);
            }
        }
        else
        {
            // Rescheduling moves NextAttemptTime forward by nextAttempt minutes, clears Processing
            // and Processed, and stores the longer history and the new attempt count on the row.
            item.NextAttemptTime = DateTime.Now.AddMinutes(nextAttempt);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE deliveryqueue SET NextAttemptTime=@NextAttemptTime,History=@History,Attempts=@Attempts,Processing=0,Processed=0 WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@NextAttemptTime", item.NextAttemptTime);
            cmd.Parameters.AddWithValue("@Attempts", item.Attempts);
            cmd.Parameters.AddWithValue("@History", item.History);
            cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
            await cmd.ExecuteNonQueryAsync();

            log.LogInformation("{id:d6} {proto} Temporary delivery error.  Current attempts {count} Will reschedule after {min} minutes", 
                Id, proto, item.Attempts - 1, nextAttempt);
        }
    }

    private async Task FinalizeDelivery(IDeliveryItem item, DeliveryStatus status)
    {
        // A status outside these three, including None, leaves the row as InitializeDelivery
        // marked it.
        switch (status)
        {
            case DeliveryStatus.Success:
                await HandleSuccessfulDelivery(item);
                break;
            case DeliveryStatus.PermError:
                await HandlePermError(item);
                break;
            case DeliveryStatus.TempError:
                await HandleTempError(item);
                break;
        }
    }

    private bool UseSmartServer(IDeliveryItem item)
    {
        if (!smartServer.Enable)
        {
            return false;
        }

        // An enabled smart server with an empty domain list takes all non-mailbag mail.
        if (smartServer.Domains.Count == 0)
        {
            return true;
        }

        string recipientDomain = item.ToAddress.PickDomain().ToLower();

        foreach (string domain in smartServer.Domains)
        {
            if (string.Compare(domain, recipientDomain, true)==0)
            {
                return true;
            }
        }

        return false;
    }

    public async Task DeliverItemAsync(IDeliveryItem item)
    {
        // Registered before any work so the delivery loop counts it against the thread limit. The
        // finally block removes it even when a step throws. Items are delivered on threads of their
        // own, so each change of the shared list holds its lock.
        lock (deliveryConnections.DeliveryItems)
            deliveryConnections.DeliveryItems.Add(item);
        try
        {
            DeliveryStatus status = DeliveryStatus.None;

            await InitializeDelivery(item);

            // Mailbag items skip the smart server check and go straight to their own server.
            if (item.IsMailbagDelivery)
            {
                log.LogInformation("{id:d6} {proto} Mailbag delivery for item {recNo}", Id, proto, item.RecNo);
                status = await DeliverMailToMailbagAsync(item);
            }
            else
            {
                status = UseSmartServer(item) ? await DeliverMailUsingSmartServerAsync(smartServer, item) : await DeliverMailAsync(item);
                log.LogInformation("{id:d6} {proto} Delivery ended with status {status}", Id, proto, status);
            }

            // Finalizing runs inside the try, so the item leaves the shared list only after its
            // row and file are settled.
            await FinalizeDelivery(item, status);
        }
        finally
        {
            lock (deliveryConnections.DeliveryItems)
                deliveryConnections.DeliveryItems.Remove(item);
        }
    }
}
