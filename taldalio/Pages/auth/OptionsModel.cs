/*
 * Shows and saves general server options. OnGet loads them from the service and turns the four
 * boolean flags into "checked" strings for checkboxes. The update handler copies the posted fields
 * into a new options object, turns each checkbox string back into a flag, and sends the object to
 * the service.
 */
using taldalio.models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace taldalio.Pages.auth
{
	[Authorize]
	public class OptionsModel : PageModel
	{
		private readonly QualetroApiInterface _qualetroApiInterface;
		private readonly ILogger<OptionsModel> _logger;

		/// <summary>
		/// Holds checkbox state for the page: "checked" or empty after OnGet, and the posted value
		/// on save.
		/// </summary>
		[BindProperty]
		public string AllowRelay { get; set; }

		[BindProperty]
		public string CheckSpf { get; set; }

		[BindProperty]
		public string CheckDKIM { get; set; }

		[BindProperty]
		public string CheckDMARC { get; set; }

		[BindProperty]
		public OptionsDto Options { get; set; }

		public OptionsModel(QualetroApiInterface qualetroApiInterface, ILogger<OptionsModel> logger)
		{
			_qualetroApiInterface = qualetroApiInterface;
			_logger = logger;
		}

        public void OnGet()
        {
            Options = _qualetroApiInterface.GetOptions();
            AllowRelay = Options.AllowRelay ? "checked" : "";
            CheckSpf = Options.CheckSpf ? "checked" : "";
            CheckDKIM = Options.CheckDKIM ? "checked" : "";
            CheckDMARC = Options.CheckDMARC ? "checked" : "";
        }

		public async Task<ActionResult> OnPostUpdateSettingsAsync()
		{
			try
			{
				_logger.LogInformation("Updating OpenAI settings");
				if (Options == null)
				{
					throw new Exception("Options object is null");
				}
				
				// Each flag is true only when its posted value is exactly "on". An unticked box
				// posts nothing, which leaves the string null and the flag false. Text and numeric
				// fields pass through as bound, with no checks here.
				var optionsDto = new OptionsDto{
					LocalHost = Options.LocalHost,
					DnsServers = Options.DnsServers,
					ServerName = Options.ServerName,
					Timeout = Options.Timeout,
					ImapIdleTimeout = Options.ImapIdleTimeout,
					AllowRelay = AllowRelay == "on",
					CheckSpf = CheckSpf == "on",
					CheckDKIM = CheckDKIM == "on",
					CheckDMARC = CheckDMARC == "on",
					BouncesFromEmail = Options.BouncesFromEmail,
					BouncesFromName = Options.BouncesFromName,
					SslProtocols = Options.SslProtocols,
                    SpamFolderName = Options.SpamFolderName
                };
				
				await _qualetroApiInterface.UpdateOptionsAsync(optionsDto);
				return new JsonResult(new { success = true });
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error updating Options");
				return new JsonResult(new { success = false, message = ex.Message});
			}
		}
	}
}
