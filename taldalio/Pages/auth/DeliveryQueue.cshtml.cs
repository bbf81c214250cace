/*
 * Shows the outgoing delivery queue and lets the page remove items or view an item's delivery
 * history. OnGet fills the list synchronously. The two other handlers both take a record number
 * and return JSON with success plus either data or an error message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using taldalio.data;
using taldalio.models;

namespace taldalio.Pages.auth;

[Authorize]
public class DeliveryQueueModel : PageModel
{
   private readonly ILogger<DeliveryQueueModel> _logger;
   private readonly QualetroApiInterface _qualetroApiInterface;

   public DeliveryQueueModel( ILogger<DeliveryQueueModel> logger, QualetroApiInterface qualetroApiInterface )
   {
      _logger = logger;
      _qualetroApiInterface = qualetroApiInterface;
      // If loading fails in OnGet, the page still renders with this empty list.
      DeliveryQueue = new List<DisplayDeliveryItem>();
   }

   [BindProperty]
   public List<DisplayDeliveryItem> DeliveryQueue { get; set; }

   public string DateTimeFormat
   {
      get { return _qualetroApiInterface.GetDateTimeFormat(); }
   }

   public void OnGet()
   {
      _logger.LogInformation("DeliveryQueueModel OnGet called");
      try
      {
         // The call blocks on the task's Result. A failure surfaces as an exception caught below,
         // which adds a model-wide error for the page to show.
         DeliveryQueue = _qualetroApiInterface.GetDisplayDeliveryItemsAsync().Result;
      }
      catch (Exception ex)
      {
         _logger.LogError(ex, "Error retrieving delivery queue");
         ModelState.AddModelError(string.Empty, "An error occurred while retrieving the delivery queue.");
      }
   }

   public async Task<IActionResult> OnPostDeleteItemAsync(int recNo)
   {
      try
      {
         await _qualetroApiInterface.RemoveDisplayDeliveryItemAsync(recNo);
         return new JsonResult(new { success = true });
      }
      catch (Exception ex)
      {
         return new JsonResult(new { success = false, message = ex.Message });
      }
   }

   /// <summary>
   /// This is a GET handler named "ViewHistory"; the history is returned in the "history" property
   /// of the JSON.
   /// </summary>
   public async Task<IActionResult> OnGetViewHistoryAsync( int recNo )
   {
      try
      {
         var history = await _qualetroApiInterface.GetDeliveryHistoryAsync( recNo );
         return new JsonResult( new { success = true, history } );
      }
      catch( Exception ex )
      {
         return new JsonResult( new { success = false, message = ex.Message } );
      }
   }
}
