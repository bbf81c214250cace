/*
 * Reads and saves AbuseIPDb settings for a Razor page through the Qualetro API interface. OnGet
 * loads the stored settings and turns the enable flag into "checked" for the view. The
 * UpdateSettings post handler reads the bound AbuseIPDbSettings and AbEnable, validates them,
 * fills in defaults and sends a DTO back through the same interface, replying with JSON.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using taldalio.models;

namespace taldalio.Pages.auth
{
    [Authorize]
    [IgnoreAntiforgeryToken]
    public class AbuseIPDbModel : PageModel
    {
        private ILogger<AbuseIPDbModel> _logger;
        private QualetroApiInterface _qualetroApiInterface;

        /// <summary>
        /// Initializes a new instance of the <see cref="AbuseIPDbModel"/> class.
        /// </summary>
        public AbuseIPDbModel(ILogger<AbuseIPDbModel> logger, QualetroApiInterface qualetroApiInterface)
        {
            _logger = logger;
            _qualetroApiInterface = qualetroApiInterface;
        }
        [BindProperty]
        public AbuseIPDbSettings? AbuseIPDbSettings { get; set; }
        /// <summary>
        /// Carries the checkbox state both ways: OnGet sets "checked" or empty for rendering, and
        /// the post compares the submitted value with "on". An unchecked box posts nothing, so
        /// AbEnable keeps its empty default and Enable is saved as false.
        /// </summary>
        [BindProperty]
        public string AbEnable { get; set; } = string.Empty;

        /// <summary>
        /// Handles the HTTP GET request for the AbuseIPDb page.
        /// </summary>
        public void OnGet()
        {
            _logger.LogInformation("Loading AbuseIPDb settings");

            AbuseIPDbSettings = _qualetroApiInterface.GetAbuseIPDbSettings();
            AbEnable = AbuseIPDbSettings.Enable ? "checked" : "";
        }

        public async Task<ActionResult> OnPostUpdateSettingsAsync()
        {
            // Every failure, including the validation throws below, ends in the catch. It is
            // returned as JSON with success false and the exception message, not as an error
            // status.
            try
            {
                _logger.LogInformation("Updating AbuseIPDb settings");
                if (AbuseIPDbSettings == null)
                {
                    throw new Exception("AbuseIPDbSettings object is null");
                }

                if (string.IsNullOrEmpty(AbuseIPDbSettings.Key))
                {
                    throw new Exception("Key cannot be empty");
                }

                // Values of zero or below become 90, so an UpdateFrequency of 0 or -3 is sent as
                // 90 and one of 30 is sent as 30. MinConfidenceScore follows the same rule.
                var abuseIPDbSettingsDto = new AbuseIPDbSettingsDto
                {
                    AbEnable = AbEnable == "on",
                    Key = AbuseIPDbSettings.Key,
                    UpdateFrequency = AbuseIPDbSettings.UpdateFrequency > 0 ? AbuseIPDbSettings.UpdateFrequency : 90,
                    MinConfidenceScore = AbuseIPDbSettings.MinConfidenceScore > 0 ? AbuseIPDbSettings.MinConfidenceScore : 90
                };

                await _qualetroApiInterface.UpdateAbuseIPDbSettingsAsync(abuseIPDbSettingsDto);

                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating AbuseIPDb settings");
                return new JsonResult(new { success = false, message = ex.Message });
            }
        }
    }
}
