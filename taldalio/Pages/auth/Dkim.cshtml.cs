using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using taldalio.data;
using taldalio.models;

namespace taldalio.Pages.auth;

[Authorize]
public class DkimModel : PageModel
{
   private readonly ILogger<DkimModel> _logger;
   private readonly QualetroApiInterface _qualetroApiInterface;

   public DkimModel(ILogger<DkimModel> logger, QualetroApiInterface qualetroApiInterface)
   {
      _logger = logger;
      _qualetroApiInterface = qualetroApiInterface;
      Domains = new List<string>();
   }

   [BindProperty( SupportsGet = true )]
   public string SelectedDomain { get; set; }

   public List<string> Domains { get; set; }

   [BindProperty]
   public DKIM DkimRecord { get; set; }

   [BindProperty]
   public string DkimEnable { get; set; }

   public async Task OnGetAsync(string? domain)
   {
      Domains = await _qualetroApiInterface.GetAllDomainsAsync();
      SelectedDomain = domain ?? Domains.FirstOrDefault();
      if( !string.IsNullOrEmpty(SelectedDomain) )
      {
         DkimRecord = await _qualetroApiInterface.GetDkimRecordAsync(SelectedDomain);
         DkimEnable = DkimRecord.Enable ? "checked" : "";
      }
   }

   public async Task<IActionResult> OnPostUpdateDKIMAsync()
   {
      _logger.LogInformation("OnPostUpdateDKIMAsync called for domain: {Domain}", SelectedDomain);
      try
      {
         if (string.IsNullOrEmpty(SelectedDomain))
            throw new Exception("Selected domain is null");

         if(DkimRecord == null)
            throw new Exception("DKIM record cannot be null");

         DkimRecord.DomainName = SelectedDomain;
         DkimRecord.Enable = DkimEnable == "on";
         await _qualetroApiInterface.UpdateDkimRecordAsync(SelectedDomain, DkimRecord);
         return new JsonResult(new { success = true });
      }
      catch (Exception e)
      {
         return new JsonResult(new { success = false, message = e.Message });
      }
   }


   public IActionResult OnPostTestDomainKeys(string selectedDomain, string dkimSelector, string privateKey)
   {
      _logger.LogInformation("Testing match of domain keys for the domain {Domain} with selector {Selector}", selectedDomain, dkimSelector);
      try
      {
         if(string.IsNullOrEmpty(selectedDomain))
            throw new Exception("Domain cannot be empty");

         var match = _qualetroApiInterface.TestDomainKeys(selectedDomain, dkimSelector, privateKey);
         if (!match)
            return new JsonResult(new { success = false, message = "The key published in DNS does not match the private key." });
         return new JsonResult(new { success = true, message = "DKIM keys are valid." });
      }
      catch (Exception e)
      {
         _logger.LogError(e, "Error testing DKIM for domain: {SelectedDomain}", selectedDomain);
         return new JsonResult(new { success = false, message = e.Message });
      }
      
   }

   public IActionResult OnPostGenerateDkim(string Domain, string Selector, int keyLength)
   {
      _logger.LogInformation("Generating DKIM for domain: {Domain} with selector: {Selector}", Domain, Selector);
      try
      {
         if (string.IsNullOrEmpty(Domain))
            throw new Exception("Domain cannot be empty");
         if (string.IsNullOrEmpty(Selector))
            throw new Exception("DKIM selector cannot be empty");

         var dkimResult = _qualetroApiInterface.GenerateDkimResult(Domain, Selector, keyLength);
         var controlEntry = $"v=DKIM1; k=rsa; p={dkimResult.PublicKey}";
         return new JsonResult(new { success = true, dkim = dkimResult, dnsrecord = controlEntry });
      }
      catch (Exception ex)
      {
         _logger.LogError(ex, "Error generating DKIM for domain: {Domain}", Domain);
         return new JsonResult(new { success = false, message = ex.Message });
      }
   }

   public async Task<IActionResult> OnGetDisplayDkimRecordAsync( string domain, string selector )
   {
      _logger.LogInformation("Retrieving DKIM record for : {Selector}._domainkey.{Domain}", selector, domain);

      try
      {
         var recordValue = await _qualetroApiInterface.GetDnsDkimRecordAsync(domain, selector);
         return new JsonResult( new { success = true, dnsrecord = recordValue } );
      }
      catch (Exception e)
      {
         _logger.LogError( e, "Error retrieving DKIM record for {Selector}._domainkey.{Domain}", selector, domain );
         return new JsonResult( new { success = false, message = e.Message } );
      }
   }
}
