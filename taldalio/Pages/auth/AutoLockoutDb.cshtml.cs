/*
 * Lists locked-out IP addresses and deletes selected entries by record number. OnGetAsync fetches
 * the list using the bound Filter. OnPostDeleteIpAddressesAsync takes a JSON body of record
 * numbers and passes all of them to the API in one call.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using taldalio.models;
using taldalio.services;

namespace taldalio.Pages.auth;

[Authorize]
public class AutoLockoutDbModel : PageModel
{
   private readonly ILogger<AutoLockoutDbModel> _logger;
   private readonly QualetroApiInterface _qualetroApiInterface;

   public AutoLockoutDbModel( ILogger<AutoLockoutDbModel> logger, QualetroApiInterface qualetroApiInterface )
   {
      _logger = logger;
      _qualetroApiInterface = qualetroApiInterface;
   }

   [BindProperty]
   public List<LockedOutIpAddress> LockedOutIPs { get; set; }

   [BindProperty( SupportsGet = true )]
   public string Filter { get; set; }

   public int Count { get; set; }

   public string DateTimeFormat
   {
      // The format is asked of the API on each read, not stored.
      get { return _qualetroApiInterface.GetDateTimeFormat(); }
   }

   public class RecNoListModel
   {
      public List<int> RecNos { get; set; } = new List<int>();
   }

   public async Task OnGetAsync()
   {
      _logger.LogInformation("AutoLockoutDbModel OnGet called");
      // The call uses the fixed arguments 1 and 1000. Count treats a null result as 0.
      LockedOutIPs = await _qualetroApiInterface.GetLockedOutIpAddressesAsync( Filter, 1, 1000 );
      Count = LockedOutIPs?.Count ?? 0;
   }

   /// <summary>
   /// The model is bound from the JSON request body. A null body or an empty list returns failure
   /// without an API call, and exceptions from the delete call are not turned into JSON here.
   /// </summary>
   public async Task<IActionResult> OnPostDeleteIpAddressesAsync( [FromBody] RecNoListModel model )
   {
      _logger.LogInformation( "AutoLockoutDbModel OnPostDeleteIpAddressesAsync called with filter {Filter}", Filter );

      if( model?.RecNos == null || !model.RecNos.Any() )
      {
         return new JsonResult( new { success = false, message = "No IPs selected." } );
      }

      await _qualetroApiInterface.DeleteLockedOutIpAddressesAsync(model.RecNos );
      return new JsonResult( new { success = true } );
   }
}
