/*
 * Runs the mail services page through the Qualetro API interface. OnGet gathers the service
 * settings and bindings for SMTP, POP and IMAP, the addresses a binding may listen on, and the
 * delivery settings. Each post handler takes plain form parameters and maps them to a DTO or
 * service object. It passes that object to one async call on the interface and answers with JSON
 * holding success and, on failure, the exception message. Checkbox fields arrive as strings and
 * count as true only when they equal "on". The restart handler starts the restart in the
 * background and replies at once.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using taldalio.models;
using taldalio.net;

namespace taldalio.Pages.auth
{
    [Authorize]
    public class ServicesModel : PageModel
    {
        private QualetroApiInterface _qualetroApiInterface;
        private ILogger<ServicesModel> _logger;

        public ServicesModel(QualetroApiInterface qualetroApiInterface, ILogger<ServicesModel> logger)
        {
            _qualetroApiInterface = qualetroApiInterface;
            _logger = logger;

            // The collections start empty, so none of these properties is null before OnGet or
            // model binding fills them.
            ServicesList = new List<ServiceDto>();
            BindingsList = new List<List<BindingDto>>();
            LocalIPAddresses = new List<string>();
            Delivery = new DeliveryServiceDto();
        }

        [BindProperty]
        public List<ServiceDto> ServicesList { get; set; }
        /// <summary>
        /// Holds one inner list of bindings per protocol, in the same order as ServicesList.
        /// </summary>
        [BindProperty]
        public List<List<BindingDto>> BindingsList { get; set; }
        public List<string> LocalIPAddresses { get; set; }
        [BindProperty]
        public DeliveryServiceDto Delivery { get; set; }

        public void OnGet()
        {
            // The protocol order here, SMTP then POP then IMAP, must match the BindingsList order
            // below, because the two lists are paired by index. Index 0 is SMTP, 1 is POP and 2 is
            // IMAP in both.
            ServicesList.Clear();
            ServicesList.Add(_qualetroApiInterface.GetServiceByProtocol(services.ServerProtocols.Smtp));
            ServicesList.Add(_qualetroApiInterface.GetServiceByProtocol(services.ServerProtocols.Pop));
            ServicesList.Add(_qualetroApiInterface.GetServiceByProtocol(services.ServerProtocols.Imap));

            BindingsList.Clear();
            BindingsList.Add(_qualetroApiInterface.GetBindingsByProtocol(services.ServerProtocols.Smtp));
            BindingsList.Add(_qualetroApiInterface.GetBindingsByProtocol(services.ServerProtocols.Pop));
            BindingsList.Add(_qualetroApiInterface.GetBindingsByProtocol(services.ServerProtocols.Imap));

            // The offered listen addresses start with the IPv6 and IPv4 wildcard addresses and
            // their loopbacks. Whatever NetworkUtils.GetLocalIPAddresses returns is added after
            // them.
            LocalIPAddresses.Add("::");
            LocalIPAddresses.Add("0.0.0.0");
            LocalIPAddresses.Add("::1");
            LocalIPAddresses.Add("127.0.0.1");
            LocalIPAddresses.AddRange(NetworkUtils.GetLocalIPAddresses());

            Delivery = _qualetroApiInterface.GetDeliveryService();
        }

        public async Task<ActionResult> OnPostUpdateServiceAsync(string serviceType, string enable, string greeting, int limit)
        {
            try
            {
                _logger.LogInformation("Updating {ServiceType} services.", serviceType);

                // serviceType is lowered, so "SMTP" and "smtp" name the same service. A null
                // serviceType makes ToLower throw, and the catch reports that as a failed update.
                // Enable accepts "on" in any letter case.
                services.Service service = new services.Service()
                {
                    ServiceType = serviceType.ToLower(),
                    Enable = !string.IsNullOrEmpty(enable) && enable.Equals("on", StringComparison.CurrentCultureIgnoreCase),
                    Greeting = greeting,
                    Limit = limit
                };

                await _qualetroApiInterface.UpdateServiceAsync(service);

                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating Services settings.");
                return new JsonResult(new { success = false, message = ex.Message });
            }
        }

        public async Task<ActionResult> OnPostAddBindingAsync(string serviceType, string ipAddress, int port, string dualMode, string secure,
            string secondary)
        {
            try
            {
                _logger.LogInformation("Adding a binding for {ServiceType}", serviceType);

                // Unlike the service handlers, these checkboxes compare with ==, so they are true
                // only for lowercase "on". RecNo keeps its default here; the update handler below
                // sets it to choose the record.
                BindingDto binding = new BindingDto()
                {
                    ServiceType = serviceType.ToLower(),
                    IPAddress = ipAddress,
                    Port = port,
                    DualMode = dualMode == "on",
                    Secure = secure == "on",
                    Secondary = secondary == "on"
                };

                await _qualetroApiInterface.AddBindingAsync(binding);

                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating Bindings settings.");
                return new JsonResult(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// recNo is the record number of the binding to remove, the same number UpdateBinding uses.
        /// If the form omits it, it binds as 0 and 0 is passed on.
        /// </summary>
        public async Task<ActionResult> OnPostDeleteBindingAsync(int recNo)
        {
            try
            {
                _logger.LogInformation("Deleting a binding {RecNo}", recNo);

                await _qualetroApiInterface.DeleteBindingAsync(recNo);

                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting Bindings settings.");
                return new JsonResult(new { success = false, message = ex.Message });
            }
        }

        public async Task<ActionResult> OnPostUpdateBindingAsync(int recNo, string serviceType, string ipAddress, int port, string dualMode, string secure,
            string secondary)
        {
            try
            {
                _logger.LogInformation("Updating a binding {RecNo}", recNo);

                // Uses the same mapping as AddBinding, plus RecNo to identify which stored binding
                // the new values replace.
                BindingDto binding = new BindingDto()
                {
                    RecNo = recNo,
                    ServiceType = serviceType.ToLower(),
                    IPAddress = ipAddress,
                    Port = port,
                    DualMode = dualMode == "on",
                    Secure = secure == "on",
                    Secondary = secondary == "on"
                };

                await _qualetroApiInterface.UpdateBindingAsync(binding);

                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating Bindings.");
                return new JsonResult(new { success = false, message = ex.Message });
            }
        }

        public async Task<ActionResult> OnPostUpdateDeliveryAsync(string enable, int nextAttempt, int deliveryQueuePeriod,
            int maxDeliveryThreads, int maxDeliveryAttempts, int maxMailbagDeliveryAttempts)

        {
            try
            {
                _logger.LogInformation("Updating Delivery services.");

                // The numbers are passed on as bound, with no range check or default. A field
                // missing from the form arrives as 0.
                DeliveryServiceDto delivery = new DeliveryServiceDto()
                {
                    Enable = !string.IsNullOrEmpty(enable) && enable.Equals("on", StringComparison.CurrentCultureIgnoreCase),
                    NextAttempt = nextAttempt,
                    DeliveryQueuePeriod = deliveryQueuePeriod,
                    MaxDeliveryThreads = maxDeliveryThreads,
                    MaxDeliveryAttempts = maxDeliveryAttempts,
                    MaxMailbagDeliveryAttempts = maxMailbagDeliveryAttempts
                };

                await _qualetroApiInterface.UpdateDeliveryServiceAsync(delivery);

                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating Delivery settings.");
                return new JsonResult(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Razor Pages drops the Async suffix from handler names, so this method answers the
        /// RestartServer handler.
        /// </summary>
        public IActionResult OnPostRestartServerAsync()
        {
            _logger.LogInformation("Restarting server");

            try
            {
                // Task.Run queues RestartServerAsync on the thread pool, and the returned task is
                // not awaited. The "Restart in progress" reply therefore goes out before the
                // restart finishes, and errors raised inside the restart do not reach this catch.
                Task.Run(_qualetroApiInterface.RestartServerAsync);

                return new JsonResult(new { success = true, message = "Restart in progress" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error restarting server");
                return new JsonResult(new { success = false, message = ex.Message });
            }
        }
    }
}
