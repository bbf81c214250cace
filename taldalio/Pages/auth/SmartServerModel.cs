/*
 * Backs the smart server settings page through the Qualetro API interface. OnGet loads the
 * settings and renders the enable flag as "checked". The UpdateSettings post reads the bound
 * SmartServer and SsEnable, builds a tidied DTO and saves it through the same interface, answering
 * with JSON.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using taldalio.models;

namespace taldalio.Pages.auth
{
    [Authorize]
    public class SmartServerModel : PageModel
    {
        private ILogger<SmartServerModel> _logger;
        private QualetroApiInterface _qualetroApiInterface;

        public SmartServerModel(ILogger<SmartServerModel> logger, QualetroApiInterface qualetroApiInterface)
        {
            _logger = logger;
            _qualetroApiInterface = qualetroApiInterface;
            // SsEnable starts empty, and the post reads empty as disabled when no checkbox value
            // is sent.
            SsEnable = string.Empty;
        }
        [BindProperty]
        public SmartServerDto SmartServer { get; set; }
        [BindProperty]
        public string SsEnable { get; set; }

        public void OnGet()
        {
            _logger.LogInformation("Loading Smart Server settings");

            SmartServer = _qualetroApiInterface.GetSmartServerSettings();
            SsEnable = SmartServer.Enable ? "checked" : "";
        }

        public async Task<ActionResult> OnPostUpdateSettingsAsync()
        {
            try
            {
                _logger.LogInformation("Updating Smart Server settings");

                // A null SmartServer becomes a thrown exception, and the catch below turns it into
                // a JSON failure.
                if (SmartServer == null)
                {
                    throw new Exception("SmartServer object is null");
                }

                // Text fields are trimmed and nulls become empty strings, so "  host  " is saved
                // as "host". The password is trimmed too, which drops any leading or trailing
                // spaces in it. Port is passed unchanged.
                var smartServerDto = new SmartServerDto
                {
                    Enable = SsEnable == "on",
                    Domains = SmartServer.Domains?.Trim() ?? string.Empty,
                    Host = SmartServer.Host?.Trim() ?? string.Empty,
                    Port = SmartServer.Port,
                    UserName = SmartServer.UserName?.Trim() ?? string.Empty,
                    Password = SmartServer.Password?.Trim() ?? string.Empty
                };

                await _qualetroApiInterface.UpdateSmartServerSettingsAsync(smartServerDto);

                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating Smart Server settings");
                // The exception message goes back to the caller in the JSON body, and the full
                // exception is logged.
                return new JsonResult(new { success = false, message = ex.Message });
            }
        }
    }
}
