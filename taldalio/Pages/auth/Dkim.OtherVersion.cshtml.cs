/*
 * Backs a Razor page for viewing and managing DKIM settings for each mail domain. GET and plain
 * POST requests go through LoadDkimRecord, which filters the stored domains by the user's claims,
 * picks a selected domain and loads its first stored DKIM record into the public properties. The
 * other handlers answer with JSON objects carrying a success flag. They save a record and request
 * an SMTP restart, ask DKIM to generate keys, validate keys against Program.HostName, or build the
 * DNS record text. Each handler that needs storage creates its own DatabaseService, and the page
 * properties last only for the current request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using taldalio.data;
using taldalio.dkim;
using taldalio.utils;

namespace taldalio.Pages.auth
{
    /// <summary>
    /// Page properties are filled per request by LoadDkimRecord; SelectedDomain, DkimRecord and
    /// DkimEnable are all set to null when the user may manage no domain at all.
    /// </summary>
    public class DkimModel : PageModel
    {
        public List<string> Domains { get; set; } = new List<string>();
        public string? SelectedDomain { get; set; } = string.Empty;
        public bool? DkimEnable { get; set; } = false;
        public DKIM? DkimRecord { get; set; }

        /// <summary>
        /// Checks permission before building anything, so a denied user gets a JSON failure and
        /// nothing is written.
        /// </summary>
        public async Task<IActionResult> OnPostUpdateDKIM(
            string selectedDomain,
            string selector,
            string privateKey,
            string algorithm,
            string canonicalization,
            bool? enableDkim)
        {
            try
            {
                if (!CanManageDomain(selectedDomain))
                {
                    return new JsonResult(new
                    {
                        success = false,
                        message = "You are not permitted to manage this domain."
                    });
                }
                // A null or false enableDkim is stored as Enable = false; only an explicit true
                // enables signing.
                var dkim = new DKIM
                {
                    DomainName = selectedDomain,
                    Selector = selector,
                    PrivateKey = privateKey,
                    Algorithm = algorithm,
                    Canonicalization = canonicalization,
                    Enable = enableDkim == true ? true : false
                };
                var dbService = new DatabaseService();
                // Task.Run moves the synchronous SaveDKIM call onto the thread pool so the request
                // thread can be awaited instead of blocked.
                return await Task.Run(() =>
                {
                    if (dbService.SaveDKIM(dkim))
                    {
                        // A restart of the SMTP service is queued only after the save reports
                        // success.
                        var request = new RestartRequest(RestartType.Restart, Globals.ServiceType.SMTP);
                        Program.RestartManager.TryEnqueue(request);

                        return new JsonResult(new
                        {
                            success = true
                        });
                    }
                    return new JsonResult(new
                    {
                        success = false,
                        message = "Failed to save DKIM record."
                    });
                });
            }
            catch (Exception ex)
            {
                // The exception message is returned to the client as the failure message.
                return new JsonResult(new
                {
                    success = false,
                    message = $"{ex.Message}"
                });
            }
        }

        public async Task<IActionResult> OnPostGenerateDKIM(
            string domain,
            string selector,
            int keyLength)
        {
            try
            {
                // Uses fixed defaults (rsa-sha256, relaxed/simple, enabled) and an empty key for
                // GenerateDKIM to work on; nothing here is saved to the database.
                var dkim = new DKIM
                {
                    DomainName = domain,
                    Selector = selector,
                    PrivateKey = string.Empty,
                    Algorithm = "rsa-sha256",
                    Canonicalization = "relaxed/simple",
                    Enable = true
                };

                return await Task.Run(() =>
                {
                    // On success the whole DKIM object goes back with the DNS record text, so the
                    // caller receives the generated selector and key in the same response.
                    if (dkim.GenerateDKIM(keyLength))
                    {
                        // Update Selector and PrivateKey on the page
                        return new JsonResult(new
                        {
                            success = true,
                            dkim = dkim,
                            dnsrecord = dkim.GetDnsRecord()
                        });
                    }
                    return new JsonResult(new
                    {
                        success = false,
                        message = "Failed to generate DKIM."
                    });
                });
            }
            catch (Exception ex)
            {
                return new JsonResult(new
                {
                    success = false,
                    message = ex.Message
                });
            }
        }

        /// <summary>
        /// The domain comes from the request; when it is null, LoadDkimRecord falls back to the
        /// first permitted domain.
        /// </summary>
        public IActionResult OnGet(string domain)
        {
            LoadDkimRecord(domain);
            return Page();
        }

        /// <summary>
        /// Reloads the page state for the posted domain.
        /// </summary>
        public void OnPost(string selectedDomain)
        {
            LoadDkimRecord(selectedDomain);
            RedirectToPage(new { domain = selectedDomain });
        }

        /// <summary>
        /// Example: a non-global user whose domain claim is "example.org", with stored domains
        /// [a.com, Example.org], gets Domains = [Example.org]. A requested "a.com" is then dropped,
        /// so SelectedDomain becomes Example.org.
        /// </summary>
        private void LoadDkimRecord(string? domain)
        {
            var dbService = new DatabaseService();
            Domains = dbService.GetDomains();

            var userClaims = User.Claims.ToList();
            var userDomain = userClaims.GetUserDomain();
            if (!userClaims.IsGlobalUser())
            {
                // An empty or missing domain claim matches nothing, which leaves the list empty
                // and takes the early return below.
                Domains = [.. Domains.Where(d => !string.IsNullOrEmpty(userDomain) && d.Equals(userDomain, StringComparison.CurrentCultureIgnoreCase))];
                if (Domains.Count < 1)
                {
                    SelectedDomain = null;
                    DkimRecord = null;
                    DkimEnable = null;
                    return;
                }
                // A requested domain outside the user's list is replaced by the first allowed one
                // rather than rejected; global users skip this check.
                if (domain != null && !Domains.Contains(domain, StringComparer.CurrentCultureIgnoreCase))
                {
                    domain = null;
                }
            }

            SelectedDomain = domain ?? Domains.FirstOrDefault();
            if (SelectedDomain != null)
            {
                var DkimList = dbService.GetDKIM(SelectedDomain);
                // Only the first record is used when a domain has several; a null or empty list
                // gives no record.
                DkimRecord = DkimList?.Count > 0 ? DkimList[0] : null;
            }
            else
            {
                DkimRecord = null;
            }

            // DkimEnable is false both when no record exists and when the record is disabled.
            DkimEnable = DkimRecord != null && DkimRecord.Enable == true ? true : false;
        }

        /// <summary>
        /// Global users may manage any domain, including an empty one. Other users need a non-empty
        /// domain that equals their claim domain, ignoring case under the current culture.
        /// </summary>
        private bool CanManageDomain(string? domain)
        {
            var userClaims = User.Claims.ToList();
            if (userClaims.IsGlobalUser())
            {
                return true;
            }
            var userDomain = userClaims.GetUserDomain();
            return !string.IsNullOrEmpty(domain)
                && !string.IsNullOrEmpty(userDomain)
                && domain.Equals(userDomain, StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Validates the posted keys without reading or writing the database, using fixed
        /// rsa-sha256 and relaxed/simple settings.
        /// </summary>
        public async Task<IActionResult> OnPostTestDomainKeys(string selectedDomain, string dkimSelector, string privateKey)
        {
            if (string.IsNullOrEmpty(selectedDomain) || string.IsNullOrEmpty(dkimSelector) || string.IsNullOrEmpty(privateKey))
            {
                return new JsonResult(new { success = false, message = "Domain, selector, and private key are required." });
            }

            try
            {
                // ValidateDKIMSetup needs the host name, so validation stops early when it is
                // unknown.
                if (string.IsNullOrEmpty(Program.HostName))
                {
                    return new JsonResult(new { success = false, message = "Hostname cannot be determined." });
                }
                var dkim = new DKIM
                {
                    DomainName = selectedDomain,
                    Selector = dkimSelector,
                    PrivateKey = privateKey,
                    Algorithm = "rsa-sha256",
                    Canonicalization = "relaxed/simple"
                };
                var validationResult = dkim.ValidateDKIMSetup(Program.HostName);

                if (validationResult.isValid)
                {
                    return new JsonResult(new { success = true, message = "DKIM keys are valid." });
                }
                else
                {
                    // The validator's Error text is passed through as the failure message.
                    return new JsonResult(new { success = false, message = validationResult.Error });
                }
            }
            catch (Exception ex)
            {
                return new JsonResult(new { success = false, message = $"Error validating DKIM keys: {ex.Message}" });
            }
        }

        /// <summary>
        /// Builds the DNS record text from the domain and selector alone, with an empty private key
        /// and no database lookup.
        /// </summary>
        public async Task<IActionResult> OnGetDisplayDkimRecord(string domain, string selector)
        {
            if (string.IsNullOrEmpty(domain) || string.IsNullOrEmpty(selector))
            {
                return new JsonResult(new { success = false, message = "Domain and selector are required." });
            }

            try
            {
                var dkim = new DKIM
                {
                    DomainName = domain,
                    Selector = selector,
                    PrivateKey = string.Empty,
                    Algorithm = "rsa-sha256",
                    Canonicalization = "relaxed/simple"
                };

                return new JsonResult(new { success = true, dnsrecord = dkim.GetDnsRecord() });
            }
            catch (Exception ex)
            {
                return new JsonResult(new { success = false, message = $"Error retrieving DKIM record: {ex.Message}" });
            }
        }
    }
}
