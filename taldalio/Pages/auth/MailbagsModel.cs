/*
 * Edits mailbags. Each mailbag holds domains, a destination server and port, an
 * accept-only-if-down flag and a user list. A GET loads the full list and one selected record,
 * while add, update and delete run as JSON POST handlers. The AcceptIfDown string carries the
 * checkbox both ways: it is "checked" when rendering and any non-empty posted value when saving.
 * SelectedRecNo binds on GET as well as POST; the other bound properties bind only on POST.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Logging;
using taldalio.models;
using taldalio.utils;

namespace taldalio.Pages.auth
{
	[Authorize]
	public class MailbagsModel : PageModel
	{
		private readonly ILogger<MailbagsModel> _logger;
		private readonly QualetroApiInterface _qualetroApiInterface;

        [BindProperty(SupportsGet = true)]
        public int? SelectedRecNo { get; set; }

		[BindProperty]
		public MailbagDto? MailbagRecord { get; set; }

		[BindProperty]
		public List<MailbagDto> Mailbags { get; set; }

		[BindProperty]
		public string? AcceptIfDown { get; set; }

		public MailbagsModel(ILogger<MailbagsModel> logger, QualetroApiInterface qualetroApiInterface)
		{
			_logger = logger;
			_qualetroApiInterface = qualetroApiInterface;
			Mailbags = new();
            AcceptIfDown = string.Empty;
		}

        /// <summary>
        /// Example: with no RecNo and mailbags numbered 7 and 9, 7 is selected. RecNo "abc" fails
        /// to parse and leaves SelectedRecNo null, and null is still passed to the lookup. An empty
        /// list with no RecNo also gives null.
        /// </summary>
        public async Task OnGetAsync(string RecNo)
        {
            try
            {
                // Load the list of mailbags
                Mailbags = await _qualetroApiInterface.GetMailbagsAsync();

                // If no RecNo is given, default to first in list
                if (string.IsNullOrEmpty(RecNo))
                {
                    SelectedRecNo = (Mailbags.Count > 0) ? Mailbags[0].RecNo : null;
                }
                else
                {
                    // Attempt to parse the incoming RecNo
                    SelectedRecNo = int.TryParse(RecNo, out var parsedRecNo) ? parsedRecNo : null;
                }

                // Now fetch the mailbag record by SelectedRecNo
                MailbagRecord = await _qualetroApiInterface.GetMailbagByRecNoAsync(SelectedRecNo);
                // When no record comes back, AcceptIfDown keeps the empty string set in the
                // constructor, and the page shows a model error instead of failing.
                if (MailbagRecord == null)
                {
                    _logger.LogWarning("No mailbag found for RecNo: {RecNo}", SelectedRecNo);
                    ModelState.AddModelError(string.Empty, "Mailbag not found.");
                    return;
                }

                AcceptIfDown = MailbagRecord.AcceptOnlyIfDown ? "checked" : "";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching mailbags");
                ModelState.AddModelError(string.Empty, "Failed to load mailbags. Please try again later.");
            }
        }


		/// <summary>
		/// Id, domains and destination server are required. The port is not checked, so a missing
		/// or unparseable port binds as 0. An unticked checkbox posts nothing, so an empty
		/// NewAcceptIfDown means false.
		/// </summary>
		public async Task<IActionResult> OnPostAddMailbagAsync(
			string NewId,
			string NewDomains,
			string NewDestinationServer,
			int NewDestinationPort,
			string NewAcceptIfDown,
			string NewValidUsers)
		{
			if (string.IsNullOrWhiteSpace(NewId)
				|| string.IsNullOrWhiteSpace(NewDomains)
				|| string.IsNullOrWhiteSpace(NewDestinationServer))
			{
				return new JsonResult(new { success = false, message = "Required fields missing." });
			}

			try
			{
				MailbagDto mailbag = new MailbagDto
				{
					Id = NewId,
					Domains = NewDomains,
					DestinationServer = NewDestinationServer,
					DestinationPort = NewDestinationPort,
					// Mark 'AcceptOnlyIfDown' if the user enabled the checkbox:
					AcceptOnlyIfDown = !string.IsNullOrEmpty(NewAcceptIfDown),
					ValidUsers = NewValidUsers ?? string.Empty
				};

				await _qualetroApiInterface.AddMailbagAsync(mailbag);
				return new JsonResult(new { success = true });
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error adding mailbag");
				return new JsonResult(new { success = false, message = StringUtils.GetExtendedExceptionMessage(ex) });
			}
		}

        /// <summary>
        /// MailbagRecord and AcceptIfDown are both filled from the posted form. The null check
        /// throws into the catch below, so the caller gets success false with that message rather
        /// than an error status.
        /// </summary>
        public async Task<IActionResult> OnPostUpdateMailbagAsync()
        {
			_logger.LogInformation("OnPostUpdateMailbagAsync was called for mailbag: {Mailbag}", SelectedRecNo);
			try
            {
                if (MailbagRecord == null)
                {
                    throw new Exception("Mailbag record cannot be null");
                }

                // If the checkbox is set, treat AcceptOnlyIfDown as true
                if (!string.IsNullOrEmpty(AcceptIfDown))
				{
					MailbagRecord.AcceptOnlyIfDown = true;
				}
				else
				{
					MailbagRecord.AcceptOnlyIfDown = false;
				}
                
                // Clean up user list
                MailbagRecord.ValidUsers = MailbagRecord.ValidUsers?.Trim() ?? string.Empty;

                // Do the actual update
                await _qualetroApiInterface.UpdateMailbagAsync(MailbagRecord);
                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                return new JsonResult(new { success = false, message = ex.Message });
            }
        }

        // Handle POST request for deleting a mailbag
        public async Task<IActionResult> OnPostDeleteMailbagAsync(int recNo)
        {
			_logger.LogInformation("OnPostDeleteMailbagAsync was called for mailbag: {RecNo}", recNo);
			try
            {
                // A missing recNo binds as 0 and is refused here before any service call.
                if (recNo <= 0)
                {
                    throw new Exception("Invalid RecNo");
                }

                await _qualetroApiInterface.DeleteMailbagAsync(recNo);
                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                return new JsonResult(new { success = false, message = StringUtils.GetExtendedExceptionMessage(ex) });
            }
        }
	}
}
