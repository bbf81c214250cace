/*
 * Serves the SpamAssassin settings page through the Qualetro API interface. OnGet loads the
 * settings and renders the enable flag as "checked". The UpdateSettings post validates the bound
 * values and saves them. The TestConnection GET handler asks the interface to check a given server
 * and port. Both handlers reply with JSON carrying success and a message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using taldalio.models;

namespace taldalio.Pages.auth
{
    [Authorize]
    public class SpamAssassinModel : PageModel
    {
        private readonly ILogger<SpamAssassinModel> logger;
        private readonly QualetroApiInterface qualetroApiInterface;

        public SpamAssassinModel(ILogger<SpamAssassinModel> logger, QualetroApiInterface qualetroApiInterface)
        {
            this.qualetroApiInterface = qualetroApiInterface;
            this.logger = logger;
        }

        /// <summary>
        /// Holds "checked" or empty on GET and the submitted checkbox value on a post, where only
        /// "on" means enabled. It has no initial value, so a post that omits it leaves it null,
        /// which also reads as disabled.
        /// </summary>
        [BindProperty]
        public string SaEnable { get; set; }

        [BindProperty]
        public SpamAssassinDto SaSettings { get; set; }

        public void OnGet()
        {
            SaSettings = qualetroApiInterface.GetSpamAssassinSettings();
            SaEnable = SaSettings.Enable ? "checked" : "";
        }

        public async Task<ActionResult> OnPostUpdateSettingsAsync()
        {
            try
            {
                logger.LogInformation("Updating AbuseIPDb settings");
                if (SaSettings == null)
                {
                    throw new Exception("SaSettings object is null");
                }

                // Server must not be empty. Port and MaxSize are not checked and are passed on as
                // bound.
                if (string.IsNullOrEmpty(SaSettings.Server))
                {
                    throw new Exception("Server cannot be empty");
                }

                // The DTO is rebuilt from the listed fields. Enable comes from SaEnable, not from
                // SaSettings.
                var spamAssassinSettingsDto = new SpamAssassinDto
                {
                    Enable = SaEnable == "on",
                    SpamAction = SaSettings.SpamAction,
                    Server = SaSettings.Server,
                    Port = SaSettings.Port,
                    MaxSize = SaSettings.MaxSize,
                };

                await qualetroApiInterface.UpdateSpamAssassinSettingsAsync(spamAssassinSettingsDto);

                return new JsonResult(new { success = true });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error updating SpamAssassin settings");
                return new JsonResult(new { success = false, message = ex.Message });
            }
        }

        /// <summary>
        /// Tests the server and port given in the request, which need not match the saved settings.
        /// The text returned by CheckSpamAssassinAsync becomes the message, and any exception
        /// becomes success false with its message.
        /// </summary>
        public async Task<ActionResult> OnGetTestConnectionAsync(string server, int port)
        {
            try
            {
                logger.LogInformation("Testing SpamAssassin connection at {Server}:{Port}", server, port);
                var msg = await qualetroApiInterface.CheckSpamAssassinAsync(server, port);
                return new JsonResult(new { success = true, message = msg });
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error testing SpamAssassin connection");
                return new JsonResult(new { success = false, message = ex.Message });
            }
        }
    }
}
