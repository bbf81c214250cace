/*
 * Renders a fixed help panel for the General Options page, describing its settings and how to save
 * them. ExecuteAsync turns off the layout and then writes three literal HTML chunks in order. It
 * reads no model or request data, so every request gets identical output. The injected helper
 * properties and the typed ViewData and Model accessors are set by the framework, and the markup
 * never uses them.
 */
#pragma warning disable 1591

namespace taldalio.Pages.auth
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    /// <summary>
    /// Ties this class to /Pages/auth/OptionsHelp.cshtml, the name the options form's HelpPartial
    /// span carries; CreateNewOnMetadataUpdate makes hot-reload edits produce a new type.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/auth/OptionsHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_OptionsHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
  
    // With a null layout, the response holds only this fragment, with no surrounding layout
    // markup.
    Layout = null;

            // WriteLiteral does not encode, so any markup edited into these strings reaches the
            // browser as written. Doubled quotes inside the verbatim strings each produce one
            // quote character.
            WriteLiteral(@"<div class=""help-content"">
    <h5 class=""text-info"">General Options</h5>
    <h6 class=""fw-bold"">General Options Overview</h6>
    <p>
        This page allows you to configure core server and security options for your mail system. Adjust these settings to match your network environment and security requirements.
    </p>
    <ul>
        <li>
            <b>Localhost:</b> The hostname or IP address the server should use as its local identity.
        </li>
        <li>
            <b>DNS Servers:</b> Comma-separated list of DNS server IPs to use for lookups (e.g., <code>8.8.8.8,8.8.4.4</code>).
        </li>
        <li>
            <b>Connection Timeout (Sec):</b> Maximum time (in seconds) to wait for network connections before timing out.
        </li>
        <li>
            <b>Imap Idle Timeout (Sec):</b> Timeout for IMAP IDLE connections (in seconds).
        </li>
        <li>
            <b>Allow Relay:</b> Enable to allow this server to relay mail for authenticated users or trus");
            // Starts in the middle of a word, because consecutive literal writes join with nothing
            // in between.
            WriteLiteral(@"ted networks.
        </li>
        <li>
            <b>Check SPF:</b> Enable to validate incoming mail against the sender's SPF record for anti-spam.
        </li>
        <li>
            <b>Check DKIM:</b> Enable to validate DKIM signatures on incoming mail for authenticity.
        </li>
        <li>
            <b>Check DMARC:</b> Enable to enforce DMARC policy checks on incoming mail for additional anti-spoofing.
        </li>
        <li>
            <b>Send ""bounced"" messages using the following name:</b> The display name used as the sender for bounce (non-delivery) notifications.
        </li>
        <li>
            <b>Send ""bounced"" messages using the following email address:</b> The email address used as the sender for bounce notifications.
        </li>
        <li>
            <b>Use the following TLS protocols:</b> Comma-separated list of allowed TLS protocol versions (e.g., <code>Tls12,Tls13</code>).
        </li>
    </ul>
    <h6 class=""fw-bold"">How to Use</h6>
    <ul");
            // Closes the ul start tag that the previous chunk left open; the order of the chunks
            // matters.
            WriteLiteral(@">
        <li>Update the fields as needed and click <b>Update</b> to save your changes.</li>
        <li>Changes may require a service restart to take effect, depending on your environment.</li>
    </ul>
    <div class=""alert alert-info mt-3"">
        For further assistance, contact your system administrator or refer to the official documentation.
    </div>
</div>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// RazorInject properties are assigned by the framework after construction; default! only
        /// silences nullability checks.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_OptionsHelp> Html { get; private set; } = default!;
        /// <summary>
        /// Casts the page context's view data; it returns null if PageContext is null, and Model
        /// would then throw.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_OptionsHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_OptionsHelp>)PageContext?.ViewData;
        /// <summary>
        /// Typed as this page class itself; nothing in the markup reads it.
        /// </summary>
        public Pages_auth_OptionsHelp Model => ViewData.Model;
    }
}
#pragma warning restore 1591
