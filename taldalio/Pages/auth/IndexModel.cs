/*
 * Serves the signed-in dashboard. A full page load fills server info, spam statistics and
 * per-protocol connection counters from the QualetroApiInterface service, while the other handlers
 * answer script calls with JSON. Handler names follow the Razor Pages convention, so
 * OnGetLogoutAsync answers a GET with handler=Logout. The model keeps no state between requests.
 * The JSON handlers report failures as a success flag plus a message rather than an error status,
 * so callers must read the flag.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;

using taldalio.models;
using taldalio.services;
using taldalio.utils;


namespace taldalio.Pages.auth
{
    [Authorize]
	public class IndexModel : PageModel
    {
        private readonly ILogger<IndexModel> _logger;
		private readonly QualetroApiInterface _qualetroApiInterface;
        
		/// <summary>
		/// The bound properties start as empty objects so they are non-null even in handlers that
		/// never run OnGet, such as the JSON endpoints.
		/// </summary>
		public IndexModel(ILogger<IndexModel> logger, QualetroApiInterface qualetroApiInterface)
        {
            _logger = logger;
			_qualetroApiInterface = qualetroApiInterface;
			ServerInfo = new ServerInfoDto();
			SpamStats = new();
			PopConnectionStats = new ConnStatsItem();
			SmtpConnectionStats = new ConnStatsItem();
			ImapConnectionStats = new ConnStatsItem();

		}

		[BindProperty]
        public ServerInfoDto ServerInfo { get; set; }

		[BindProperty]
		public List<SpamStatsDto> SpamStats { get; set; }

		[BindProperty]
		public ConnStatsItem PopConnectionStats { get; set; }

		[BindProperty]
		public ConnStatsItem SmtpConnectionStats { get; set; }

		[BindProperty]
		public ConnStatsItem ImapConnectionStats { get; set; }

        /// <summary>
        /// This property and CertificateInfo read through to the service on every access; the model
        /// caches nothing.
        /// </summary>
        public string DateTimeFormat => _qualetroApiInterface.GetDateTimeFormat();

        public string CertificateInfo => _qualetroApiInterface.GetCertificateInfo();

		/// <summary>
		/// The calls are awaited one after another in a fixed order: server info, spam stats, then
		/// POP, SMTP and IMAP. No exception is caught here, so one failing service call fails the
		/// whole page request.
		/// </summary>
		public async Task OnGet()
        {
			_logger.LogInformation("Accessing auth index page");

			ServerInfo = _qualetroApiInterface.GetServerInfo();
            SpamStats = await _qualetroApiInterface.GetSpamStatsAsync();
            PopConnectionStats = await _qualetroApiInterface.GetConnectionStatsAsync(ServerProtocols.Pop);
			SmtpConnectionStats = await _qualetroApiInterface.GetConnectionStatsAsync(ServerProtocols.Smtp);
			ImapConnectionStats = await _qualetroApiInterface.GetConnectionStatsAsync(ServerProtocols.Imap);

		}

		/// <summary>
		/// The session is cleared before signing out of the "Cookies" scheme, so both the session
		/// data and the authentication cookie are dropped before the redirect to the public index
		/// page.
		/// </summary>
		public async Task<IActionResult> OnGetLogoutAsync()
        {
			_logger.LogInformation("Logging out");

			HttpContext.Session.Clear();
			await HttpContext.SignOutAsync("Cookies");
			return RedirectToPage("/Index");
		}

		public async Task<IActionResult> OnPostResetSpamStatsAsync(string serviceName)
        {
			_logger.LogInformation("Resetting spam stats for service: {ServiceName}", serviceName);
			// An empty or missing name returns HTTP 400, unlike the service failures below, which
			// return 200 with success false.
			if (string.IsNullOrEmpty(serviceName))
            {
                return BadRequest("Service name cannot be null or empty.");
            }

            try {
                await _qualetroApiInterface.ResetSpamStatsAsync(serviceName);
                return new JsonResult(new { success = true });
            } catch (Exception ex) {
                _logger.LogError(ex, "Error resetting spam stats for service: {ServiceName}", serviceName);
                return new JsonResult(new { success = false, message = ex.Message });
            }

        }

		/// <summary>
		/// Re-reads the three protocol counters so the page can refresh them without reloading. The
		/// single resetdate value comes from the SMTP counters' LastReset only and is sent
		/// alongside all three.
		/// </summary>
		public async Task<IActionResult> OnGetUpdateConnectionStats()
        {
			_logger.LogInformation("Retrieving connection stats");

            try
            {
				ConnStatsItem popConnectionStats = await _qualetroApiInterface.GetConnectionStatsAsync(ServerProtocols.Pop);
				ConnStatsItem smtpConnectionStats = await _qualetroApiInterface.GetConnectionStatsAsync(ServerProtocols.Smtp);
				ConnStatsItem imapConnectionStats = await _qualetroApiInterface.GetConnectionStatsAsync(ServerProtocols.Imap);
				return new JsonResult(new
				{
					success = true, 
					smtp = smtpConnectionStats,
					imap = imapConnectionStats,
					pop = popConnectionStats,
					resetdate = StringUtils.GetAgoString(smtpConnectionStats.LastReset, true)
				});
			}
			catch (Exception ex)
            {
				_logger.LogError(ex, "Error retrieving connection stats");
				return new JsonResult(new { success = false, message = ex.Message});
			}
		}

		/// <summary>
		/// The counters are reset first and then read back, so the reply shows their state after
		/// the reset, in the same shape as OnGetUpdateConnectionStats. If the reset throws, nothing
		/// is read and success is false.
		/// </summary>
		public async Task<IActionResult> OnGetResetConnectionStats()
		{
			_logger.LogInformation("Retrieving connection stats");

			try
			{
				await _qualetroApiInterface.ResetConnectionStatsAsync();
				ConnStatsItem popConnectionStats = await _qualetroApiInterface.GetConnectionStatsAsync(ServerProtocols.Pop);
				ConnStatsItem smtpConnectionStats = await _qualetroApiInterface.GetConnectionStatsAsync(ServerProtocols.Smtp);
				ConnStatsItem imapConnectionStats = await _qualetroApiInterface.GetConnectionStatsAsync(ServerProtocols.Imap);
				return new JsonResult(new
                {
					success = true,
					smtp = smtpConnectionStats,
					imap = imapConnectionStats,
					pop = popConnectionStats,
					resetdate = StringUtils.GetAgoString(smtpConnectionStats.LastReset, true)
				});
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error retrieving connection stats");
				return new JsonResult(new { success = false, message = ex.Message});
			}
		}

        /// <summary>
        /// Only reads one service's stats and returns them with a short "ago" string for their last
        /// reset. Nothing on the server is changed.
        /// </summary>
        public async Task<IActionResult> OnPostUpdateSpamStatsAsync(string serviceName)
        {
            _logger.LogInformation("Updating spam stats for service: {ServiceName}", serviceName);

            if (string.IsNullOrEmpty(serviceName))
            {
                return BadRequest("Service name cannot be null or empty.");
            }

            try
            {
                SpamStatsDto stats = await _qualetroApiInterface.GetSpamStatsAsync(serviceName);

                return new JsonResult(new
                {
					success = true,
					spamstats = stats,
                    lastReset = StringUtils.GetShortAgoString(stats.LastResetDateTime, true)
				});
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating spam stats for service: {ServiceName}", serviceName);
                return new JsonResult(new { success = false, message = ex.Message });
            }
        }


    }

}
