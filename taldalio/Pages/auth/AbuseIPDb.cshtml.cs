/*
 * Loads and saves the AbuseIPDb settings through the injected Qualetro API interface. OnGet fills
 * the bound settings object and turns its Enable flag into the string the checkbox uses.
 * OnPostUpdateSettingsAsync validates the posted settings, takes the enabled state from the
 * separate AbEnable string, sends a newly built DTO and answers with JSON success or the error
 * message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using taldalio.models;

namespace taldalio.Pages.auth;

[Authorize]
public class AbuseIPDbModel : PageModel
{
   private readonly ILogger<AbuseIPDbModel> _logger;
   private readonly QualetroApiInterface _qualetroApiInterface;

   public AbuseIPDbModel( ILogger<AbuseIPDbModel> logger, QualetroApiInterface qualetroApiInterface )
   {
      _logger = logger;
      _qualetroApiInterface = qualetroApiInterface;
   }

   [BindProperty] public string AbEnable { get; set; }
   [BindProperty] public AbuseIPDbSettingsDto AbuseIPDbSettings { get; set; }

   public void OnGet()
   {
      AbuseIPDbSettings = _qualetroApiInterface.GetAbuseIPDbSettings();
      // The value is either "checked" or an empty string, so it can be written straight into the
      // checkbox markup.
      AbEnable = AbuseIPDbSettings.Enable ? "checked" : "";
   }

   public async Task<ActionResult> OnPostUpdateSettingsAsync()
   {
      try
      {
         _logger.LogInformation( "Updating AbuseIPDb settings" );

         if( AbuseIPDbSettings == null )
            throw new Exception( "AbuseIPDbSettings object is null" );

         if( AbuseIPDbSettings.UpdateFrequency == 0 )
            throw new Exception( "Update Frequency cannot be 0" );

         // The range is inclusive, so 0 and 100 pass while -1 and 101 fail; like the checks above,
         // the thrown message is caught below and returned as JSON.
         if( AbuseIPDbSettings.MinConfidenceScore < 0 || AbuseIPDbSettings.MinConfidenceScore > 100 )
            throw new Exception( "Minimum Confidence Score must be between 0 and 100" );

         // Enable comes only from AbEnable, compared case-sensitively with "on", and the posted
         // object's own Enable is ignored; a missing checkbox value means disabled.
         var abuseIpDbDto = new AbuseIPDbSettingsDto
         {
            Enable = AbEnable == "on",
            Key = AbuseIPDbSettings.Key,
            UpdateFrequency = AbuseIPDbSettings.UpdateFrequency,
            MinConfidenceScore = AbuseIPDbSettings.MinConfidenceScore
         };

         await _qualetroApiInterface.UpdateAbuseIPDbSettingsAsync( abuseIpDbDto );
         return new JsonResult( new { success = true } );
      }
      catch( Exception ex )
      {
         _logger.LogError( ex, "Error updating AbuseIPDb settings" );
         return new JsonResult( new { success = false, message = ex.Message } );
      }
   }
}
