/*
 * Shows and saves the automatic lockout settings through the Qualetro API interface. OnGet loads
 * them and renders the enabled state as "checked". OnPostUpdateSettingsAsync copies the posted
 * error count, time period and lockout duration into a new DTO, takes Enable from the separate
 * checkbox string, and reports success or the exception message as JSON.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using taldalio.models;

namespace taldalio.Pages.auth;

[Authorize]
public class AutoLockoutModel : PageModel
{
   private readonly QualetroApiInterface _qualetroApiInterface;
   private readonly ILogger<AutoLockoutModel> _logger;

   public AutoLockoutModel( QualetroApiInterface qualetroApiInterface, ILogger<AutoLockoutModel> logger )
   {
      _qualetroApiInterface = qualetroApiInterface;
      _logger = logger;
      // The value starts empty, so a POST without the checkbox field leaves it empty, and that
      // saves as disabled.
      AutoLockoutEnabled = string.Empty;
   }

   [BindProperty] public string AutoLockoutEnabled { get; set; }
   [BindProperty] public AutoLockoutDto AutoLockout { get; set; }


   public void OnGet()
   {
      AutoLockout = _qualetroApiInterface.GetAutoLockoutSettings();
      AutoLockoutEnabled = AutoLockout.Enable ? "checked" : "";

   }

   public async Task<ActionResult> OnPostUpdateSettingsAsync()
   {
      try
      {
         _logger.LogInformation( "Updating AutoLockout settings" );
         if( AutoLockout == null )
            throw new Exception( "AutoLockout object is null" );

         // Only an exact "on" enables lockout; the three numbers are passed on without range
         // checks.
         var autoLockoutSettings = new AutoLockoutDto()
         {
            Enable = AutoLockoutEnabled == "on",
            ErrorCount = AutoLockout.ErrorCount,
            TimePeriod = AutoLockout.TimePeriod,
            LockOutFor = AutoLockout.LockOutFor
         };

         await _qualetroApiInterface.UpdateAutoLockoutSettingsAsync( autoLockoutSettings );
      }
      catch( Exception ex )
      {
         _logger.LogError( ex, "Error updating AutoLockout settings." );
         return new JsonResult( new { success = false, message = ex.Message } );
      }

      return new JsonResult( new { success = true } );
   }
}
