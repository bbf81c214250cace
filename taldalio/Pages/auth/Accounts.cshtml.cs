/*
 * Manages domain groups, their domains and their mail accounts. OnGetAsync loads the group IDs and
 * the selected group, which DomainGroupToViewModel flattens into domain names and an account list
 * for the view. Each OnPost handler checks its required inputs and calls one add, update or delete
 * method on the Qualetro API interface. It answers with a JSON object carrying success and, on
 * failure, a message, so the page script can react without a reload.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using taldalio.data;
using taldalio.models;
using System.ComponentModel.DataAnnotations;

namespace taldalio.Pages.auth;

[Authorize]
public class AccountsModel : PageModel
{
   private readonly ILogger<AccountsModel> _logger;
   private readonly QualetroApiInterface _qualetroApiInterface;

   public AccountsModel( ILogger<AccountsModel> logger, QualetroApiInterface qualetroApiInterface )
   {
      _logger = logger;
      _qualetroApiInterface = qualetroApiInterface;
      // POST handlers do not run OnGetAsync, so these defaults are what they see unless model
      // binding replaces them.
      DomainGroupIds = new List<string>();
      SelectedDomainGroupId = "_default";
   }

   [BindProperty]
   public List<string> DomainGroupIds { get; set; }

   [BindProperty( SupportsGet = true )]
   public string SelectedDomainGroupId { get; set; }

   [BindProperty( SupportsGet = true )]
   public DomainGroupViewModel SelectedDomainGroup { get; set; }

   /// <summary>
   /// Returns null for a null group and reduces each domain to its Name. When Domains or Accounts
   /// is null, the view model keeps its empty-list defaults, so the view can loop without null
   /// checks.
   /// </summary>
   public DomainGroupViewModel DomainGroupToViewModel( DomainGroup domainGroup )
   {
      if( domainGroup == null )
         return null;

      var viewModel = new DomainGroupViewModel { DomainGroupId = domainGroup.Id };

      if( domainGroup.Domains != null )
         viewModel.Domains = domainGroup.Domains.Select( d => d.Name ).ToList();

      if( domainGroup.Accounts != null )
         viewModel.Accounts = domainGroup.Accounts.ToList();

      return viewModel;
   }

   public async Task OnGetAsync( string groupId )
   {
      DomainGroupIds = await _qualetroApiInterface.GetDomainGroupsIds();
      // A missing query value falls back to "_default". An empty string stays empty, skips the
      // group load below and leaves SelectedDomainGroup unset.
      SelectedDomainGroupId = groupId ?? "_default";
      var groupIds = await _qualetroApiInterface.GetDomainGroupsIds();

      if( !string.IsNullOrEmpty( SelectedDomainGroupId ) )
      {
         var group = await _qualetroApiInterface.GetDomainGroupAsync( SelectedDomainGroupId );
         // This can be null when the API returns no group, because DomainGroupToViewModel passes
         // null through.
         SelectedDomainGroup = DomainGroupToViewModel( group );
      }
   }

   /// <summary>
   /// This is the "DeleteDomainGroup" page handler. An empty ID is rejected before any API call,
   /// and an API exception comes back as its own message.
   /// </summary>
   public async Task<IActionResult> OnPostDeleteDomainGroupAsync( string groupId )
   {
      try
      {
         _logger.LogInformation( "Attempting to delete domain group with ID: {DomainGroupId}", groupId );

         if( string.IsNullOrEmpty( groupId ) )
         {
            return new JsonResult( new { success = false, message = "Group ID cannot be empty." } );
         }

         await _qualetroApiInterface.DeleteDomainGroupAsync( groupId );
         return new JsonResult( new { success = true } );
      }
      catch( Exception ex )
      {
         _logger.LogError( ex, "Error fetching accounts" );
         return new JsonResult( new { success = false, message = ex.Message } );
      }
   }

   public async Task<IActionResult> OnPostDeleteDomainAsync( string groupId, string domainName )
   {
      try
      {
         _logger.LogInformation( "Attempting to delete domain: {DomainName}", domainName );

         if( string.IsNullOrEmpty( domainName ) || string.IsNullOrEmpty( groupId ) )
         {
            return new JsonResult( new { success = false, message = "Domain name and group ID cannot be empty." } );
         }

         await _qualetroApiInterface.DeleteDomainAsync( groupId, domainName );
         return new JsonResult( new { success = true } );
      }
      catch( Exception ex )
      {
         _logger.LogError( ex, "Error deleting domain" );
         return new JsonResult( new { success = false, message = ex.Message } );
      }
   }

   /// <summary>
   /// Validation runs before the try block. API failures return a fixed message rather than the
   /// exception text.
   /// </summary>
   public async Task<IActionResult> OnPostAddDomainAsync( string groupId, string domainName )
   {
      if( string.IsNullOrEmpty( groupId ) || string.IsNullOrEmpty( domainName ) )
      {
         return new JsonResult( new { success = false, message = "Group ID and domain name are required." } );
      }

      try
      {
         await _qualetroApiInterface.AddDomainToGroupAsync( groupId, domainName );
         return new JsonResult( new { success = true } );
      }
      catch( Exception ex )
      {
         _logger.LogError( ex, "Error adding domain" );
         return new JsonResult( new { success = false, message = "An error occurred while adding the domain." } );
      }
   }


   /// <summary>
   /// The group ID, logins, password and confirmation must all be non-empty. The first name, last
   /// name, keep-copies flag and forward address are optional.
   /// </summary>
   public async Task<IActionResult> OnPostAddAccountAsync(string groupId, string logins, string password, string confirmPassword, string firstName, string lastName, string keepCopies, string forwardTo)
   {
      if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(logins) || string.IsNullOrEmpty(password) || string.IsNullOrEmpty(confirmPassword))
      {
         return new JsonResult(new { success = false, message = "Logins, Password, ConfirmPassword are required." });
      }

      // The comparison is ordinal and case-sensitive, so "Secret" and "secret" do not match.
      if (password != confirmPassword)
      {
         return new JsonResult(new { success = false, message = "Passwords do not match." });
      }

      try
      {
         _logger.LogInformation("Adding account with logins: {Logins}", logins);
         // Id is left empty for a new account. Logins is split on commas and each entry trimmed,
         // so "a1, b2" becomes "a1" and "b2". KeepCopies is true when the value equals "on"
         // ignoring case, so "ON" counts while null gives false.
         var account = new Account
         {
            Id = "",
            ParentGroupId = groupId,
            Logins = logins.Split(',').Select(l => l.Trim()).ToList(),
            Password = password,
            FirstName = firstName ?? "",
            LastName = lastName ?? "",
            KeepCopies = string.Compare(keepCopies,"on", true)==0,
            ForwardTo = forwardTo ?? ""
         };

         await _qualetroApiInterface.AddAccountAsync(account);
         return new JsonResult(new { success = true });
      }
      catch (Exception ex)
      {
         _logger.LogError(ex, "Error adding account");
         return new JsonResult(new { success = false, message = ex.Message });
      }
   }

   /// <summary>
   /// Unlike adding, this handler checks no password confirmation and makes the password optional,
   /// sending a missing one as an empty string. Logins and KeepCopies are parsed the same way as in
   /// OnPostAddAccountAsync.
   /// </summary>
   public async Task<IActionResult> OnPostEditAccountAsync(string groupId, string accountId, string logins, string password, string firstName, string lastName, string keepCopies, string forwardTo)
   {
      if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(accountId) || string.IsNullOrEmpty(logins))
      {
         return new JsonResult(new { success = false, message = "Group ID, Account ID, and Logins are required." });
      }

      try
      {
         _logger.LogInformation("Updating account with logins: {Logins} at domain group {groupId}", logins, groupId);
         var account = new Account
         {
            Id = accountId,
            ParentGroupId = groupId,
            Logins = logins.Split(',').Select(l => l.Trim()).ToList(),
            Password = password ?? "",
            FirstName = firstName ?? "",
            LastName = lastName ?? "",
            KeepCopies = string.Compare(keepCopies, "on", true) == 0,
            ForwardTo = forwardTo ?? ""
         };

         await _qualetroApiInterface.UpdateAccountAsync(account);
         return new JsonResult(new { success = true });
      }
      catch (Exception ex)
      {
         _logger.LogError(ex, "Error updating account");
         return new JsonResult(new { success = false, message = ex.Message });
      }
   }


   /// <summary>
   /// Both IDs are required; a missing one returns failure before the API is called.
   /// </summary>
   public async Task<IActionResult> OnPostDeleteAccountAsync( string groupId, string accountId )
   {
      if( string.IsNullOrEmpty( groupId ) || string.IsNullOrEmpty( accountId ) )
      {
         return new JsonResult( new { success = false, message = "Group ID and Account ID are required." } );
      }

      try
      {
         _logger.LogInformation( "Deleting account with ID: {AccountId} in group {GroupId}", accountId, groupId );
         await _qualetroApiInterface.DeleteAccountAsync( groupId, accountId );
         return new JsonResult( new { success = true } );
      }
      catch( Exception ex )
      {
         _logger.LogError( ex, "Error deleting account" );
         return new JsonResult( new { success = false, message = ex.Message } );
      }
   }

   /// <summary>
   /// This uses IsNullOrWhiteSpace, so an ID made only of spaces is rejected here, while the
   /// handlers above check only for null or empty.
   /// </summary>
   public async Task<IActionResult> OnPostAddDomainGroupAsync( string domainGroupId )
   {
      if( string.IsNullOrWhiteSpace( domainGroupId ) )
      {
         return new JsonResult( new { success = false, message = "Domain Group ID is required." } );
      }

      try
      {
         await _qualetroApiInterface.AddDomainGroupAsync( domainGroupId );
         return new JsonResult( new { success = true } );
      }
      catch( Exception ex )
      {
         return new JsonResult( new { success = false, message = ex.Message } );
      }
   }

   // ViewModel to adapt the domain group for the view
   public class DomainGroupViewModel
   {
      /// <summary>
      /// The properties start non-null, so a view model built from a group with no domains or
      /// accounts still yields empty lists.
      /// </summary>
      public string DomainGroupId { get; set; } = string.Empty;
      public List<string> Domains { get; set; } = new List<string>();
      public List<Account> Accounts { get; set; } = new List<Account>();
   }

}
