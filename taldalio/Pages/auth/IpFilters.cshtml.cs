/*
 * Lists trusted and banned address filters on page load, with one service call per list. Single
 * entries are added or removed through JSON handlers that the page's scripts call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using taldalio.models;
using taldalio.net;
using taldalio.utils;

namespace taldalio.Pages.auth
{
	[Authorize]
	public class IpFiltersModel : PageModel
	{
		private readonly ILogger<IpFiltersModel> _logger;
		private readonly QualetroApiInterface _qualetroApiInterface;

		[BindProperty]
		public List<AddressFilter> TrustedAddresses { get; set; }
		[BindProperty]
		public List<AddressFilter> BannedAddresses { get; set; }
		public string DateTimeFormat => _qualetroApiInterface.GetDateTimeFormat();


		public IpFiltersModel(ILogger<IpFiltersModel> logger, QualetroApiInterface qualetroApiInterface)
		{
			_logger = logger;
			_qualetroApiInterface = qualetroApiInterface;
			TrustedAddresses = new();
			BannedAddresses = new();
		}

		public async Task OnGetAsync()
		{
			_logger.LogInformation("Loading IP Filters page");

			TrustedAddresses = await _qualetroApiInterface.GetTrustedAddressesAsync();
			BannedAddresses = await _qualetroApiInterface.GetBannedAddressesAsync();
		}

		/// <summary>
		/// FilterType 1 marks the entry as trusted; any other value, including 0 when the field is
		/// missing, is passed as false. Blank or whitespace-only entries are rejected before the
		/// service is called.
		/// </summary>
		public async Task<IActionResult> OnPostAddEntryAsync(int FilterType, string Entry)

		{
			if (string.IsNullOrWhiteSpace(Entry))
            {
                return new JsonResult(new { success = false, message = "The filter cannot be empty." });
            }

            try
			{
				await _qualetroApiInterface.AddAddressFilterAsync(Entry, FilterType == 1);
				return new JsonResult(new { success = true });
			}
			catch (Exception ex)
			{
				return new JsonResult(new { success = false, message = StringUtils.GetExtendedExceptionMessage(ex) });
			}
		}

		// Handle POST request for deleting an item
		public async Task<IActionResult> OnPostDeleteEntryAsync(int recNo)
		{
			// recNo is not checked here, so a missing value binds as 0 and goes to the service.
			// Any failure comes back as success false with the exception message.
			try
			{
				await _qualetroApiInterface.RemoveAddressFilterAsync(recNo);
				return new JsonResult(new { success = true });
			}
			catch (Exception ex)
			{
				return new JsonResult(new { success = false, message = ex.Message });
			}
		}

	}
}
