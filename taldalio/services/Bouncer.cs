using System;
using System.Text;
using Microsoft.Extensions.Logging;
using taldalio.data;
using taldalio.mime;
using taldalio.utils;

namespace taldalio.services;

/// <summary>
/// Tells the sender that a queued message could not be delivered. The notice comes from
/// Options.BouncesFromName/BouncesFromEmail and is put straight into a local sender's INBOX, or
/// queued for delivery with an empty reverse path, so a notice that fails is never bounced again.
/// </summary>
public class Bouncer : IBouncer
{
    private readonly ILogger<IBouncer> log;
    private readonly IOptions options;
    private readonly IMailHandler mailHandler;
    private readonly IAccountList accountList;
    private readonly IHelpers helpers;

    public Bouncer(ILogger<IBouncer> logger, IOptions options, IMailHandler mailHandler, IAccountList accountList, IHelpers helpers)
    {
        this.log = logger;
        this.options = options;
        this.mailHandler = mailHandler;
        this.accountList = accountList;
        this.helpers = helpers;
    }

    public async Task BounceMessageAsync(IDeliveryItem item, DeliveryStatus deliveryStatus)
    {
        // A message with an empty reverse path (such as a bounce itself) is never bounced.
        if (string.IsNullOrEmpty(item.FromAddress))
        {
            log.LogInformation("Item {recNo} has no sender. It is not bounced.", item.RecNo);
            return;
        }

        string reason = deliveryStatus == DeliveryStatus.PermError
            ? "The recipient's server refused it permanently."
            : $"Delivery was given up after {item.Attempts} attempts.";

        var sb = new StringBuilder();
        sb.AppendLine($"From: {MimeUtils.QuoteString(options.BouncesFromName)} <{options.BouncesFromEmail}>");
        sb.AppendLine($"To: <{item.FromAddress}>");
        sb.AppendLine("Subject: Undeliverable message");
        sb.AppendLine("Date: " + MimeUtils.DateTimeToRfc822DateTime(DateTime.Now));
        sb.AppendLine("Message-ID: " + StringUtils.GenerateMessageId(helpers.GetLocalhost()));
        sb.AppendLine("MIME-Version: 1.0");
        sb.AppendLine("Content-Type: text/plain; charset=utf-8");
        sb.AppendLine();
        sb.AppendLine($"Your message to {item.ToAddress} could not be delivered.");
        sb.AppendLine(reason);
        sb.AppendLine();
        sb.AppendLine($"Attempts: {item.Attempts}");
        sb.AppendLine("Errors:");
        sb.AppendLine(item.History.Trim());
        string msgData = sb.ToString().NormalizeText();

        var account = accountList.FindAccountByEmailAddress(item.FromAddress);
        if (account != null)
        {
            await mailHandler.DeliverMailToMailboxAsync(account, "INBOX", msgData, "");
            log.LogInformation("Bounce for item {recNo} has been delivered to local user {id}", item.RecNo, account.Id);
        }
        else
        {
            mailHandler.AppendToDeliveryQueue("", item.FromAddress, msgData);
            log.LogInformation("Bounce for item {recNo} has been appended to delivery queue for {address}", item.RecNo, item.FromAddress);
        }
    }
}
