/*
 * Renders a fixed help fragment for the smart server settings page, explaining each form field and
 * giving usage tips. ExecuteAsync clears Layout and writes two literal chunks in order, so the
 * response is only the help div. No model data or tag helpers are used, and the helper properties
 * and model accessors below are not read while rendering.
 */
#pragma warning disable 1591

namespace taldalio.Pages.auth
{
    using System.Linq;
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
    /// <summary>
    /// Registered under the page path given in Identifier; the SmartServer page's HelpPartial
    /// section names this page as SmartServerHelp in its data-partial value.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/auth/SmartServerHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_SmartServerHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (1,21)-(2,1) 1 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\SmartServerHelp.cshtml"
  
    // No layout is applied, so nothing wraps the help div.
    Layout = null;

#line default
#line hidden
#nullable disable
            // This chunk ends mid-word and the next one starts with "ort:", so the two pieces only
            // spell Port when written one after the other. Doubled quotes in this verbatim string
            // come out as single quotes.
            WriteLiteral(@"<div class=""help-content"">
    <h5 class=""text-info"">Smart Server Settings</h5>
    <h6 class=""fw-bold"">What is Smart Server?</h6>
    <p>
        The Smart Server feature allows you to route outgoing emails through a designated external mail server instead of your own server. This can be useful for improving deliverability, using a trusted relay, or meeting specific compliance requirements.
    </p>
    <h6 class=""fw-bold"">How to Use This Page</h6>
    <ul>
        <li>
            <b>Enable:</b> Toggle this switch to activate Smart Server routing. When enabled, outgoing mail will be sent using the specified Smart Server.
        </li>
        <li>
            <b>Use only for the following domains:</b> Enter a comma-separated list of domains. Outgoing mail to these domains will use the Smart Server. Leave blank to use the Smart Server for all outgoing mail.
        </li>
        <li>
            <b>Server:</b> Specify the hostname or IP address of the Smart Server.
        </li>
        <li>
            <b>P");
            // Literal text is written without encoding, which is why the ampersand appears as
            // &amp;. Any & or < added to this text must be written as an entity.
            WriteLiteral("ort:</b> Enter the port number for the Smart Server (default is usually 25 for SMTP).\n        </li>\n        <li>\n            <b>User name &amp; Password:</b> Provide credentials if the Smart Server requires authentication.\n        </li>\n        <li>\n            <b>Update:</b> Click <b>Update</b> to save your changes.\n        </li>\n    </ul>\n    <h6 class=\"fw-bold\">Tips</h6>\n    <ul>\n        <li>\n            Ensure the Smart Server is reachable and properly configured to accept outgoing mail from your system.\n        </li>\n        <li>\n            Use domain restrictions to selectively route mail if needed.\n        </li>\n        <li>\n            Credentials are optional but may be required by some servers for authentication.\n        </li>\n    </ul>\n    <div class=\"alert alert-info mt-3\">\n        For more information, consult your mail administrator or refer to your Smart Server provider\'s documentation.\n    </div>\n</div>\n");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Filled in by the page activator through RazorInject; until then the default! initializer
        /// leaves it null.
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
        /// Typed to this page class, since the page declares no separate model.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_SmartServerHelp> Html { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Null when PageContext is null; the cast throws if the dictionary carries a different
        /// model type.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_SmartServerHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_SmartServerHelp>)PageContext?.ViewData;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Dereferences ViewData without a null check, so it throws when there is no PageContext.
        /// </summary>
        public Pages_auth_SmartServerHelp Model => ViewData.Model;
        #nullable disable
    }
}
#pragma warning restore 1591
