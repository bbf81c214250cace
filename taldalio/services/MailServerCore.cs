/*
 * Runs as a hosted background service that prepares mailboxes, protocol logs, lockouts, the
 * AbuseIPDB data and the last start time, then starts one listener per binding of each enabled
 * protocol, plus the delivery server. Every started task goes into one shared list, and all of
 * them share one cancellation source, so cancelling it stops them together. ExecuteAsync does the
 * first start. RestartAsync cancels that source, waits for the old tasks, clears the list, and
 * repeats the same preparation and start with a new source.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using taldalio.data;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace taldalio.services
{
    public class MailServerCore(IServiceProvider serviceProvider, ILogger<MailServerCore> logger, IServices services, IDeliveryService deliveryService, IDeliveryServer deliveryServer, IMailHandler mailHandler, IAutoLockout autoLockout, abuseipdb.IAbuseIPDBHandler abuseIPDBHandler, IHelpers helpers, IBindings bindings) : BackgroundService, IMailServerCore
    {
        private readonly IServiceProvider serviceProvider = serviceProvider;
        private readonly ILogger<MailServerCore> logger = logger;
        private readonly IServices services = services;
        private readonly IDeliveryService deliveryService = deliveryService;
        private readonly IDeliveryServer deliveryServer = deliveryServer;
        private readonly IMailHandler mailHandler = mailHandler;
        private readonly IAutoLockout autoLockout = autoLockout;
        private readonly abuseipdb.IAbuseIPDBHandler abuseIPDBHandler = abuseIPDBHandler;
        private readonly IHelpers helpers = helpers;
        private readonly IBindings bindings = bindings;

        /// <summary>
        /// Holds every listener and delivery task started by the current run. ExecuteAsync and
        /// RestartAsync both await all of it, and RestartAsync clears it only after the old tasks
        /// have ended.
        /// </summary>
        private readonly List<Task> tasks = [];
        /// <summary>
        /// Source of the token passed to every task. It is replaced at each start, so
        /// CancelRunningTasks cancels the newest run.
        /// </summary>
        private CancellationTokenSource _cts = new ();

        /// <summary>
        /// Starts nothing for a disabled protocol. For an enabled one it asks the service provider
        /// for a Server for each binding and adds that server's RunAsync task, so two bindings give
        /// two tasks. An empty or null binding list only logs a warning.
        /// </summary>
        private void InitializeService(ServerProtocols protocolType, CancellationToken token)
        {
            if (services.GetServiceByProtocol(protocolType).Enable)
            {
                var b = bindings.GetBindingsByProtocol(protocolType);

                if (b != null && b.Count > 0)
                {
                    foreach (var binding in b)
                    {
                        tasks.Add(serviceProvider.GetRequiredService<Server>().RunAsync(token, binding, protocolType));
                    }
                }
                else
                {
                    logger.LogWarning("No bindings found for {ProtocolType} service", protocolType);
                }
            }
        }
        private void InitializeDelivery(CancellationToken token)
        {
            if (deliveryService.Enable)
            {
                tasks.Add(deliveryServer.StartAsync(token));
            }
            else
            {
                logger.LogInformation("Delivery service is disabled");
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
          
            // Linking to the host's stopping token lets both host shutdown and CancelRunningTasks
            // cancel the tasks started below.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            var token = _cts.Token;

            // All preparation is awaited before any listener is started, so no listener runs until
            // it has finished.
            await mailHandler.AdjustMailboxesAsync();
            mailHandler.CreateProtocolLogsDirectory();
            mailHandler.ClearProtocolLogs();

            await autoLockout.CleanUpAsync();
            await abuseIPDBHandler.UpdateAbuseDb();
            await helpers.SetLastServerStartDateTimeAsync(DateTime.Now);

            var outbox = await mailHandler.GetDisplayDeliveryItemsAsync();
            logger.LogInformation("There are {count} delivery items in outbox", outbox.Count);

            // Every protocol value is tried, and InitializeService skips the disabled ones.
            foreach (var protocolType in Enum.GetValues<ServerProtocols>())
            {
                InitializeService(protocolType, token);
            }

            InitializeDelivery(token);

            try
            {
                // A failing task is logged instead of rethrown, so ExecuteAsync ends normally once
                // all tasks have ended.
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "One or more background tasks failed.");
            }
        }
        public async override Task StopAsync(CancellationToken stoppingToken)
        {
            await base.StopAsync(stoppingToken);
            logger.LogInformation("Application stopped...");
        }

        public async Task RestartAsync()
        {
            logger.LogInformation("Stopping services...");
            CancelRunningTasks();

            // The old tasks must end before the list is cleared and new listeners take the same
            // bindings. A task that ended in failure or cancellation is only logged, so the
            // restart goes on.
            try
            {
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "One or more background tasks failed before restart.");
            }
            tasks.Clear();

            logger.LogInformation("Restarting mail server core...");

            // The old source is already cancelled, so the restarted tasks need a new one.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            await mailHandler.AdjustMailboxesAsync();
            mailHandler.ClearProtocolLogs();

            await autoLockout.CleanUpAsync();
            await abuseIPDBHandler.UpdateAbuseDb();
            await helpers.SetLastServerStartDateTimeAsync(DateTime.Now);

            foreach (var protocolType in Enum.GetValues<ServerProtocols>())
            {
                InitializeService(protocolType, token);
            }

            InitializeDelivery(token);


            try
            {
                // RestartAsync returns only when the restarted tasks have all ended.
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "One or more background tasks failed during restart.");
            }
        }

        public void CancelRunningTasks()
        {
            _cts.Cancel();
        }
    }
}
