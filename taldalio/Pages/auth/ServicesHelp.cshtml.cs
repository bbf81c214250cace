#pragma warning disable 1591

namespace taldalio.Pages.auth
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
#nullable restore
#line 1 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\_ViewImports.cshtml"
using taldalio;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\_ViewImports.cshtml"
using taldalio.data;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\ServicesHelp.cshtml"
using taldalio.services;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The Identifier is the path the page is registered under and must match the location of its
    /// markup file; CreateNewOnMetadataUpdate makes a hot reload edit produce a new type rather
    /// than patch this one.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/auth/ServicesHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_ServicesHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// Nothing here is awaited, which is why the async-without-await warning is disabled around
        /// it; all output goes to the page's writer in call order.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (1,21)-(2,1) 1 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\ServicesHelp.cshtml"
  
    // Without a layout the response is just the help div below, with no surrounding page shell.
    Layout = null;

#line default
#line hidden
#nullable disable
            // In this verbatim string doubled quotes come out as single quotes, so
            // class=""help-content"" is written as class="help-content"; the text is written
            // exactly as it appears, without encoding.
            WriteLiteral(@"<div class=""help-content"">
    <h5 class=""text-info"">Services Management</h5>
    <p>
        This page allows you to configure core mail services (SMTP, IMAP, POP3) and manage delivery settings. Changes made here require a service restart to take effect.
    </p>
    <ul>
        <li>
            <strong>Warning & Restart:</strong>
            <ul>
                <li>Any changes to service or delivery settings will only apply after restarting the affected services.</li>
                <li>Use the <b>Restart Now!</b> button to immediately restart all services and apply your changes.</li>
            </ul>
        </li>
        <li>
            <strong>Service Configuration:</strong>
            <ul>
                <li>Each service (SMTP, IMAP, POP3) can be configured individually using its form.</li>
                <li>Settings include enabling/disabling the service, port, IP bindings, security options, and more.</li>
                <li>Click <span class=""text-primary""><i class=""bi bi-arrow-repeat""></i><");
            // This chunk starts mid-tag: the previous one ends with "<" and this one begins with
            // "/span>", so the chunks only form valid HTML when written back to back in this
            // order. From here on the chunks are regular escaped strings, with the same kind of
            // output.
            WriteLiteral("/span> <b>Update</b> to save changes for each service.</li>\n            </ul>\n        </li>\n        <li>\n            <strong>Bindings Management:</strong>\n            <ul>\n                <li>Add, edit, or delete network bindings for each service to control which IP addresses and ports they listen on.</li>\n                <li><b>Dual Mode</b>: Allows IPv4 and IPv6 connections when enabled for \"::\" or \"::1\" addresses.</li>\n                <li><b>Secure</b>: Enables encrypted connections for the binding.</li>\n                <li><b>Secondary</b>: For SMTP, marks the binding as secondary (used for specific routing scenarios).</li>\n                <li>Use the <b>Add Binding</b> and <b>Edit Binding</b> modals to manage bindings.</li>\n            </ul>\n        </li>\n        <li>\n            <strong>Delivery Service Settings:</strong>\n            <ul>\n                <li><b>Enable</b>: Turns the delivery service on or off.</li>\n                <li><b>Delivery Queue Period</b>: How often the delivery queue is checked");
            WriteLiteral(" (in seconds).</li>\n                <li><b>Next Attempt</b>: Time to wait before retrying failed deliveries (in minutes).</li>\n                <li><b>Maximum Delivery Threads</b>: Limits the number of concurrent delivery operations.</li>\n                <li><b>Delivery Attempts</b>: Number of times to retry delivery before marking as failed.</li>\n                <li><b>Mailbag Delivery Attempts</b>: Number of attempts for mailbag deliveries.</li>\n                <li>Click <span class=\"text-primary\"><i class=\"bi bi-arrow-repeat\"></i></span> <b>Update</b> to save delivery settings.</li>\n            </ul>\n        </li>\n        <li>\n            <strong>Actions & Best Practices:</strong>\n            <ul>\n                <li>Always restart services after making changes to ensure they are applied.</li>\n                <li>Review bindings and security settings regularly to maintain proper access and encryption.</li>\n                <li>Use confirmation dialogs to prevent accidental deletion or modification of binding");
            // Closes the outer list and the help-content div opened in the first chunk; any text
            // added between chunks lands inside those open elements.
            WriteLiteral("s.</li>\n            </ul>\n        </li>\n    </ul>\n    <p class=\"mt-3\">\n        <b>Tip:</b> If you experience connection issues after changes, verify your bindings, ports, and restart the services.\n    </p>\n</div>");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Set by the page activator after construction because of RazorInject; the default!
        /// initializer only quiets nullable analysis, so the value is null until activation.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        #nullable disable
        #nullable restore
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Typed to this page class itself, as the page declares no separate model.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_ServicesHelp> Html { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Yields null when PageContext is null; otherwise it casts the context's dictionary, and
        /// the cast throws if that dictionary holds a different model type.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_ServicesHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_ServicesHelp>)PageContext?.ViewData;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Dereferences ViewData directly, so it throws when PageContext is absent; ExecuteAsync
        /// never reads it.
        /// </summary>
        public Pages_auth_ServicesHelp Model => ViewData.Model;
        #nullable disable
    }
}
#pragma warning restore 1591
