/*
 * Shows and saves the OpenAI settings. OnGet reads them from the service and turns the Enable flag
 * into a "checked" string for the checkbox. The update handler rebuilds a settings object from the
 * posted form and sends it back.
 */
using taldalio.models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace taldalio.Pages.auth
{
	[Authorize]
	public class OpenAIModel : PageModel
	{
		private readonly QualetroApiInterface _qualetroApiInterface;
		private readonly ILogger<OpenAIModel> _logger;

		[BindProperty]
		public string OaEnable { get; set; }
		[BindProperty]
		public OpenAIDto OaSettings { get; set; }

		public OpenAIModel(QualetroApiInterface qualetroApiInterface, ILogger<OpenAIModel> logger)
		{
			_qualetroApiInterface = qualetroApiInterface;
			_logger = logger;
		}

        public void OnGet()
        {
			OaSettings = _qualetroApiInterface.GetOpenAISettings();
			OaEnable = OaSettings.Enable ? "checked" : "";
		}

		public async Task<ActionResult> OnPostUpdateSettingsAsync()
		{
			try
			{
				_logger.LogInformation("Updating OpenAI settings");
				if (OaSettings == null)
				{
					throw new Exception("OaSettings object is null");
				}
				
				// A fresh object is built so only these fields are sent. Enable is true only when
				// the posted checkbox value is exactly "on", which browsers send for a ticked box
				// that has no value attribute.
				var openAIDto = new OpenAIDto{
					Enable = OaEnable == "on",
					SpamAction = OaSettings.SpamAction,
					Model = OaSettings.Model,
					ApiKey = OaSettings.ApiKey,
					EndPoint = OaSettings.EndPoint,
					MaxSize = OaSettings.MaxSize
				};
				
				await _qualetroApiInterface.UpdateOpenAISettingsAsync(openAIDto);
				return new JsonResult(new { success = true });
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Error updating OpenAI settings");
				return new JsonResult(new { success = false, message = ex.Message});
			}
		}
	}
}
