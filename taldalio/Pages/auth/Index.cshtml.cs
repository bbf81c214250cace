/*
 * Renders the server overview dashboard from an IndexModel. It starts with a table of version,
 * build date, start time, uptime, totals for domain groups, domains, accounts and logins, and
 * certificate text. Then it shows a connection statistics table for SMTP, IMAP and POP and a
 * two-column grid of spam statistics. Each connection row and spam card comes from the
 * _ConnectionViewPartial and _SpamStatsPartial partials. An inline script refreshes or resets the
 * figures without a reload by calling the page's handlers and writing the returned JSON into
 * elements looked up by id. The ids in the partial markup and the JSON field names must therefore
 * stay in step with that script.
 */
#pragma warning disable 1591

namespace taldalio.Pages.auth
{
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using taldalio.services;
    using taldalio.models;
    using taldalio.utils;

    /// <summary>
    /// The identifier binds this class to /Pages/auth/Index.cshtml, which gives the /auth/Index
    /// route that the script's handler URLs target.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/auth/Index.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_Index : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// Each Write or WriteLiteral appends to the response buffer in source order, so moving a
        /// call moves its markup on the page.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // The title is set before any output so that a layout rendered afterwards can read it
            // from ViewData.
            ViewData["Title"] = "Server Overview";
            WriteLiteral(@"<div class=""mb-3 border border-dark"">
    <table class=""table"">
        <tbody>
            <tr>
                <td>Server Version</td>
                <td class=""fw-bold"">");
            // Every ServerInfo value uses null-conditional access. If Model or ServerInfo is null,
            // the expression yields null and the cell is left empty instead of throwing.
            Write(Model?.ServerInfo?.Version);
            WriteLiteral("&nbsp;&nbsp;<span class=\"text-muted\">");
            Write(Model?.ServerInfo?.GetBuildDateString());
            WriteLiteral(@"</span></td>
            </tr>
            <tr>
                <td>Started</td>
                <td class=""fw-bold"">");
            // The null-conditional chain short-circuits before ToString. Model.DateTimeFormat is
            // read only when both Model and ServerInfo are non-null, and that format string
            // decides how the start date appears.
            Write(Model?.ServerInfo?.LastStartDate.ToString(Model.DateTimeFormat));
            WriteLiteral(@"</td>
            </tr>
            <tr>
                <td>Uptime:</td>
                <td class=""fw-bold"">");
            Write(Model?.ServerInfo?.UptimeString);
            WriteLiteral(@"</td>
            </tr>
            <tr>
                <td>Domain Groups</td>
                <td class=""fw-bold"">");
            Write(Model?.ServerInfo?.TotalDomainGroups);
            WriteLiteral(@"</td>
            </tr>
            <tr>
                <td>Domains</td>
                <td class=""fw-bold"">");
            Write(Model?.ServerInfo?.TotalDomains);
            WriteLiteral(@"</td>
            </tr>
            <tr>
                <td>Accounts</td>
                <td class=""fw-bold"">");
            Write(Model?.ServerInfo?.TotalAccounts);
            WriteLiteral(@"</td>
            </tr>
            <tr>
                <td>Logins (User Names)</td>
                <td class=""fw-bold"">");
            Write(Model?.ServerInfo?.TotalLogins);
            WriteLiteral(@"</td>
            </tr>
            <tr>
                <td>Certificate</td>
                <td class=""fw-bold"">");
            // Write HTML-encodes CertificateInfo, so any angle brackets in it display as text
            // rather than markup.
            Write(Model?.CertificateInfo);
            WriteLiteral(@"</td>
            </tr>
        </tbody>
    </table>
</div>
<h4 class=""text-info mt-4"">Connection Statistics</h4>
<p class=""alert alert-info"">Last reset: <span class=""fw-bold"" id=""resetdate"">");
            // The span with id resetdate holds the SMTP counters' last reset time as an ago-style
            // string. The update and reset scripts later replace its text with the resetdate field
            // returned by the handler.
            Write(StringUtils.GetAgoString(Model.SmtpConnectionStats.LastReset, true));
            WriteLiteral(@"</span>.</p>
<div class=""mb-3 mt-4 border border-dark"">
    <table class=""table"">
        <thead>
            <tr>
                <th>Service</th>
                <th class=""text-center"">Requested</th>
                <th class=""text-center"">Allowed</th>
            </tr>
        </thead>
        <tbody>
            <tr>
                ");
            // Each service row is one partial call that receives an anonymous object with Service,
            // Stats and Enabled. The script below expects cells with ids such as smtp-total and
            // smtp-successful, following the same pattern for imap and pop, so the partial's
            // markup must carry them.
            Write(await Html.PartialAsync("_ConnectionViewPartial", new { Service = "SMTP", Stats = Model?.SmtpConnectionStats, Enabled = Model?.SmtpConnectionStats.Enabled }));
            WriteLiteral("\r\n            </tr>\r\n            <tr>\r\n                ");
            Write(await Html.PartialAsync("_ConnectionViewPartial", new { Service = "IMAP", Stats = Model?.ImapConnectionStats, Enabled = Model?.ImapConnectionStats.Enabled }));
            WriteLiteral("\r\n            </tr>\r\n            <tr>\r\n                ");
            Write(await Html.PartialAsync("_ConnectionViewPartial", new { Service = "POP", Stats = Model?.PopConnectionStats, Enabled = Model?.PopConnectionStats.Enabled }));
            WriteLiteral(@"
            </tr>
            <tr>
                <td colspan=""3"">
                    <div>
                        <button type=""button""
                                class=""btn btn-primary btn-sm rounded-circle mb-2""
                                style=""width:2rem; height:2rem; padding:0;""
                                title=""Update""
                                onclick=""updateConnectionStats()"">
                            <i class=""bi bi-arrow-repeat"" style=""font-size:1rem;""></i>
                        </button>
                        <button type=""button""
                                class=""btn btn-danger btn-sm rounded-circle mb-2""
                                style=""width:2rem; height:2rem; padding:0;""
                                title=""Reset""
                                onclick=""resetConnectionStats()"">
                            <i class=""bi bi-arrow-clockwise"" style=""font-size:1rem;""></i>
                        </button>
                    </div>
                </td>
            </tr>
        </tbody>
    </table>
</div>
<h4 class=""text-info mt-4"">Spam Statistics</h4>
<div class=""mb-3 mt-4 border border-dark"">
");
            // When SpamStats is null, the grid container is written empty.
            if (Model?.SpamStats != null)
            {
                // Entries are laid out two per row by stepping i by 2. With Count 3, i=0 renders
                // entries 0 and 1, and i=2 renders entry 2 beside an empty column. With Count 0,
                // no rows are written.
                for (int i = 0; i < Model.SpamStats.Count; i += 2)
                {
                    WriteLiteral("                <div class=\"row\">\r\n                    <div class=\"col\">\r\n                        ");
                    Write(await Html.PartialAsync("_SpamStatsPartial", new { Stats = Model.SpamStats[i] }));
                    WriteLiteral("\r\n                    </div>\r\n");
                    // This check guards the second slot so that an odd count never indexes past
                    // the end of the list.
                    if (i + 1 < Model.SpamStats.Count)
                    {
                        WriteLiteral("                        <div class=\"col\">\r\n                            ");
                        Write(await Html.PartialAsync("_SpamStatsPartial", new { Stats = Model.SpamStats[i + 1] }));
                        WriteLiteral("\r\n                        </div>\r\n");
                    }
                    else
                    {
                        // The empty column keeps a lone final card at half width instead of
                        // letting it stretch across the row.
                        WriteLiteral("                        <div class=\"col\"></div>\r\n");
                    }
                    WriteLiteral("                </div>\r\n");
                }
            }
            WriteLiteral("</div>\r\n\r\n");
            // This defines the HelpPartial section, whose span names IndexHelp through
            // data-partial. A layout that renders this page has to render the section, because the
            // framework raises an error for a section that is defined but not rendered.
            DefineSection("HelpPartial", async () =>
            {
                WriteLiteral("\r\n    <span id=\"help-partial-name\" data-partial=\"IndexHelp\"></span>\r\n");
            });
            // The reset paths confirm through showConfirmModal and report through
            // displayErrorAlert and displayInfoAlertAfterReload, so these functions must exist in
            // the page's scope. The connection handlers are fetched with empty options, which
            // makes them GET requests. The spam handlers instead POST a form-encoded serviceName
            // field. The success branches read fixed JSON fields: success, message, resetdate,
            // smtp, imap and pop counts, and spamstats processed, passed, rejected, quarantined
            // and error. They write these into elements whose ids are serviceName followed by a
            // suffix such as -processed.
            WriteLiteral(@"<script>
    function resetSpamStats(serviceName) {
        showConfirmModal(""Are you sure you want to reset the statistics for "" + serviceName + ""?"", function() {
            doResetSpamStats(serviceName);
        }, ""Reset Spam Statistics"");
    }
    function doResetSpamStats(serviceName) {
        const formData = new URLSearchParams();
        formData.append('serviceName', serviceName);
        fetch(""/auth/Index?handler=ResetSpamStats"", {
            method: 'POST',
            headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
            body: formData
        })
        .then(response => response.json())
        .then(data => {
            if (data.success) {
                displayInfoAlertAfterReload(`Statistics for ${serviceName} have been reset successfully.`);
            }
            else
            {
                displayErrorAlert(""Failed to reset statistics: "" + data.message);
            }
        })
        .catch(error => {
            console.error('Error:', error);
            displayErrorAlert(""An error occurred while resetting statistics. "" + error);
        });
    }
    function updateConnectionStats() {
        fetch(""/auth/Index?handler=UpdateConnectionStats"", {
        })
        .then(response => response.json())
        .then(data => {
            if (data.success) {
                document.getElementById(""resetdate"").innerText = data.resetdate;
                document.getElementById(""smtp-total"").innerText = data.smtp.totalConnections.toLocaleString();
                document.getElementById(""smtp-successful"").innerText = data.smtp.successfulConnections.toLocaleString();
                document.getElementById(""imap-total"").innerText = data.imap.totalConnections.toLocaleString();
                document.getElementById(""imap-successful"").innerText = data.imap.successfulConnections.toLocaleString();
                document.getElementById(""pop-total"").innerText = data.pop.totalConnections.toLocaleString();
                document.getElementById(""pop-successful"").innerText = data.pop.successfulConnections.toLocaleString();
                }
            else {
                displayErrorAlert(""Failed to retrieve connection statistics: "" + data.message);
            }
        })
        .catch(error => {
            console.error('Error:', error);
            displayErrorAlert(""An error occurred while retrieving connection statistics. "" + error);
        });
    }
    function resetConnectionStats() {
        showConfirmModal(""Are you sure you want to reset the connection statistics?"", function() {
            doResetConnectionStats();
        }, ""Reset Connection Statistics"");
    }
    function doResetConnectionStats() {
        fetch(""/auth/Index?handler=ResetConnectionStats"", {
        })
        .then(response => response.json())
        .then(data => {
            if (data.success) {
                document.getElementById(""resetdate"").innerText = data.resetdate;
                document.getElementById(""smtp-total"").innerText = data.smtp.totalConnections.toLocaleString();
                document.getElementById(""smtp-successful"").innerText = data.smtp.successfulConnections.toLocaleString();
                document.getElementById(""imap-total"").innerText = data.imap.totalConnections.toLocaleString();
                document.getElementById(""imap-successful"").innerText = data.imap.successfulConnections.toLocaleString();
                document.getElementById(""pop-total"").innerText = data.pop.totalConnections.toLocaleString();
                document.getElementById(""pop-successful"").innerText = data.pop.successfulConnections.toLocaleString();
                }
            else {
                displayErrorAlert(""Failed to reset connection statistics: "" + data.message);
            }
        })
        .catch(error => {
            console.error('Error:', error);
            displayErrorAlert(""An error occurred while resetting connection statistics. "" + error);
        });
    }
    function updateSpamStatistics(serviceName) {
        const formData = new URLSearchParams();
        formData.append('serviceName', serviceName);
            for (var pair of formData.entries()) {
                 console.log(pair[0] + ': ' + pair[1]);
             }
        fetch(""/auth/Index?handler=UpdateSpamStats"", {
            method: 'POST',
            headers: { 'Content-Type': 'application/x-www-form-urlencoded' },
            body: formData
        })
        .then(response => response.json())
        .then(data => {
            if (data.success) {
                document.getElementById(serviceName + ""-processed"").innerText = data.spamstats.processed.toLocaleString();
                document.getElementById(serviceName + ""-passed"").innerText = data.spamstats.passed.toLocaleString();
                document.getElementById(serviceName + ""-rejected"").innerText = data.spamstats.rejected.toLocaleString();
                document.getElementById(serviceName + ""-quarantined"").innerText = data.spamstats.quarantined.toLocaleString();
                document.getElementById(serviceName + ""-error"").innerText = data.spamstats.error.toLocaleString();
            }
            else {
                displayErrorAlert(""Failed to update statistics: "" + data.message);
            }
        })
        .catch(error => {
            console.error('Error:', error);
            displayErrorAlert(""An error occurred while updating statistics. "" + error);
        });
    }
</script>");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// The framework's activator fills this after construction through RazorInject. The
        /// default! initializer only quiets the nullable check.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// The PartialAsync calls above go through this helper. It is null until activation, so
        /// ExecuteAsync can only run once the page has been activated.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<IndexModel> Html { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// This casts the page context's ViewData to the IndexModel-typed dictionary and is null
        /// when PageContext is null.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<IndexModel>)PageContext?.ViewData;
        /// <summary>
        /// Model comes straight from ViewData.Model. Expressions that use Model. without a null
        /// check, such as the reset date lookup, therefore require the handler to have supplied a
        /// model.
        /// </summary>
        public IndexModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
