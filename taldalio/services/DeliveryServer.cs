/*
 * Polls the delivery queue in a loop and starts a separate thread for each message it fetches.
 * Each pass waits DeliveryQueuePeriod seconds and finds the free delivery slots by comparing
 * MaxDeliveryThreads with the shared list of items in progress. It then asks the mail handler for
 * at most that many items. Each item gets its own DeliveryHandler, tagged with a running Id for
 * its log lines.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using taldalio.data;

namespace taldalio.services;


public class DeliveryServer : IDeliveryServer
{
    private readonly IServiceProvider serviceProvider;
    private readonly ILogger<IDeliveryServer> log;
    private readonly IDeliveryConnections deliveryConnections;
    private readonly IMailHandler mailHandler;
    private readonly IDeliveryService deliveryService;
    private bool queueProcessorBusy;


    public DeliveryServer(IServiceProvider serviceProvider, ILogger<IDeliveryServer> logger, IDeliveryConnections deliveryConnections, IMailHandler mailHandler, IDeliveryService deliveryService)
    {
        this.serviceProvider = serviceProvider;
        this.log = logger;
        this.deliveryConnections = deliveryConnections;
        this.mailHandler = mailHandler;
        this.deliveryService = deliveryService;
    }

    public int Id { get; set; }

    /// <summary>
    /// Main loop
    /// </summary>
    public async Task StartAsync(CancellationToken stopToken)
    {
        log.LogInformation("Starting the delivery service");

        // Both settings are read once when the loop starts; later changes to the delivery settings
        // do not reach a loop already running.
        int deliveryQueuePeriod = deliveryService.DeliveryQueuePeriod; 
        int maxDeliveryThreads = deliveryService.MaxDeliveryThreads;

        while (!stopToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(1000 * deliveryQueuePeriod, stopToken);
                log.LogDebug("{{del}} Checking delivery queue");
                // With 3 threads allowed and 1 item in progress, up to 2 items are requested.
                if (maxDeliveryThreads > deliveryConnections.DeliveryItems.Count)
                    await ProcessQueueAsync(maxDeliveryThreads - deliveryConnections.DeliveryItems.Count);
                else
                    log.LogDebug("{{del}} Skipping delivery check. Allowed {MaxDeliveryThreads} active {Count}", maxDeliveryThreads, deliveryConnections.DeliveryItems.Count);
            }
            catch (TaskCanceledException)
            {
                // Cancelling the stop token ends the delay with this exception, which is the only
                // way out of the loop; any other error is logged below and polling continues.
                log.LogInformation("Delivery service stopped");
                break;
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Error in delivery service");
            }
        }
    }

    private async Task ProcessQueueAsync(int maxDeliveryThreads)
    {
        if (queueProcessorBusy)
        {   
            log.LogInformation("Queue processor is busy");
            return;
        }

        queueProcessorBusy = true;

        try
        {
            List<IDeliveryItem> deliveryItems = await mailHandler.GetDeliveryItemsAsync(maxDeliveryThreads);

            log.LogDebug("{{del}} Found {count} delivery items", deliveryItems.Count);

            foreach (var item in deliveryItems)
            {
                DeliverMail(item);
            }
        }
        finally
        {
            queueProcessorBusy = false;
        }
    }

    private void DeliverMail(IDeliveryItem item)
    {
        // A new handler is resolved for each item, given the current Id, and the counter advanced;
        // the thread is started without waiting, so the loop does not block on delivery.
        DeliveryHandler deliveryHandler = serviceProvider.GetRequiredService<DeliveryHandler>();
        deliveryHandler.Id = Id;
        Id++;

        Thread thread = new Thread(async() =>
        {
            await deliveryHandler.DeliverItemAsync(item);
        });
        thread.Start();
    }
}
