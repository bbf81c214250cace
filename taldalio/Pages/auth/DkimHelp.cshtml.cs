/*
 * Renders a fixed HTML help fragment about the DKIM management screen. It covers the domain list,
 * the settings form fields, the test, generate and display-record actions, DNS record steps and
 * best practices. ExecuteAsync writes a single literal block with no layout and no model data, so
 * every request gets identical output. The injected helper properties and the ViewData and Model
 * accessors exist on the class, but the markup reads none of them.
 */
#pragma warning disable 1591

namespace taldalio.Pages.auth
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.TagHelpers;
    using taldalio.models;

    /// <summary>
    /// The identifier ties this class to the page path /Pages/auth/DkimHelp.cshtml. The second
    /// attribute makes a hot-reload metadata update produce a new type instead of patching this one
    /// in place.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/auth/DkimHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_DkimHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// Warning 1998 is suppressed around this method because it is async yet awaits nothing. It
        /// finishes synchronously once the literal has been buffered.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // With Layout cleared, the response is only this fragment and is not wrapped in the
            // site layout.
            Layout = null;
// The entire help text lives in this one verbatim string, which is why its HTML quotes are
// doubled. Changing the help wording means editing this literal and nothing else.
WriteLiteral(@"<div class=""help-content"">
    <h5 class=""text-info"">DKIM Management</h5>
    <p>
        This page allows you to manage DomainKeys Identified Mail (DKIM) records for your domains. DKIM helps prevent email spoofing by signing outgoing messages with a private key and publishing the public key in DNS.
    </p>
    <ul>
        <li>
            <strong>Domain List:</strong>
            <ul>
                <li>Select a domain from the left panel to view or edit its DKIM settings.</li>
            </ul>
        </li>
        <li>
            <strong>DKIM Settings Form:</strong>
            <ul>
                <li><b>Enable</b>: Toggle DKIM signing for the selected domain.</li>
                <li><b>Selector</b>: A unique string used to identify the DKIM key in DNS. Commonly a short word or random value.</li>
                <li><b>Private Key</b>: The private key used to sign outgoing emails. Keep this secure and never share it publicly.</li>
                <li><b>Algorithm</b>: Choose the signing algorithm (rsa-sha256 is recommended).</li>
                <li><b>Canonicalization</b>: Select the canonicalization method for headers and body. ""relaxed/simple"" is commonly used for better compatibility.</li>
                <li>Click <span class=""text-primary""><i class=""bi bi-arrow-repeat""></i></span> <b>Update</b> to save changes.</li>
            </ul>
        </li>
        <li>
            <strong>DKIM Actions:</strong>
            <ul>
                <li><b>Test DKIM Keys</b>: Validates the private key and selector for the selected domain.</li>
                <li><b>Generate DKIM Keys</b>: Opens a modal to create a new DKIM key pair. Specify domain, selector, and key length (2048 recommended).</li>
                <li><b>Display DKIM Record</b>: Shows the DNS TXT record required for DKIM verification. Copy and add this record to your DNS provider.</li>
            </ul>
        </li>
        <li>
            <strong>DKIM DNS Record:</strong>
            <ul>
                <li>After generating or updating DKIM, use <b>Display DKIM Record</b> to view the DNS TXT record.</li>
                <li>Add the record to your DNS zone for the domain, using the provided name and value.</li>
                <li>Use the <b>Copy DKIM Record</b> button for easy copying.</li>
            </ul>
        </li>
        <li>
            <strong>Best Practices:</strong>
            <ul>
                <li>Use a unique selector for each domain and key rotation.</li>
                <li>Keep private keys secure and never publish them.</li>
                <li>Verify DKIM setup using external tools after DNS propagation.</li>
            </ul>
        </li>
    </ul>
    <p class=""mt-3"">
        <b>Tip:</b> If you change your DKIM key, update your DNS record and allow time for DNS propagation before testing email delivery.
    </p>
</div>");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// The framework fills RazorInject properties after the page is constructed. The default!
        /// initializer only silences the nullable warning, so these stay null until activation.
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
        /// This helper is typed to the page class itself because the page declares no separate
        /// model type.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_DkimHelp> Html { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// This is null whenever PageContext is not set, because the null-conditional access stops
        /// there before the cast.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_DkimHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_DkimHelp>)PageContext?.ViewData;
        /// <summary>
        /// This reads ViewData.Model directly, so it throws if ViewData is null. The model type is
        /// this page class itself.
        /// </summary>
        public Pages_auth_DkimHelp Model => ViewData.Model;
    }
}
#pragma warning restore 1591
