/*
 * Renders a fixed help panel explaining the AbuseIPDB settings (enable flag, API key, update
 * frequency in days, minimum confidence score, the Update button) plus usage tips. ExecuteAsync
 * writes one static HTML block without a layout and reads no model data or injected helper. The
 * injected helper properties are set when the page is activated, before ExecuteAsync runs.
 * ViewData and Model expose the page's view data, typed with the page class itself as the model.
 */
#pragma warning disable 1591

namespace taldalio.Pages.auth
{
    #line hidden
    #nullable restore
    using System.Linq;
    using System.Text.Encodings.Web;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.RazorPages;
#nullable restore
using taldalio;

#line default
#line hidden
#nullable disable
    /// <summary>
    /// The identifier ties this class to the page path; CreateNewOnMetadataUpdate makes hot reload
    /// swap in a new type instead of patching this one.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/auth/AbuseIPDbHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_AbuseIPDbHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        /// <summary>
        /// The disabled 1998 warning covers an async method with no await, so the returned task is
        /// already complete when ExecuteAsync returns.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
            // A null Layout means the response is only this fragment, with no shared layout page
            // wrapped around it.
            Layout = null;
            // The whole panel is one literal written as-is without HTML encoding, so changing the
            // help text means editing this string, including its embedded \r\n line breaks.
            WriteLiteral("<div class=\"help-content\">\r\n    <h5 class=\"text-info\">AbuseIP Database Settings</h5>\r\n    <h6 class=\"fw-bold\">What is AbuseIPDB?</h6>\r\n    <p>\r\n        AbuseIPDB is a project dedicated to helping combat the spread of hackers, spammers, and abusive activity on the internet. It provides a database of IP addresses that have been reported for abusive behavior.\r\n    </p>\r\n    <h6 class=\"fw-bold\">How to Use This Page</h6>\r\n    <ul>\r\n        <li>\r\n            <b>Enable:</b> Check this box to enable AbuseIPDB integration. When enabled, your server will use AbuseIPDB to help identify and block abusive IP addresses.\r\n        </li>\r\n        <li>\r\n            <b>Key:</b> Enter your AbuseIPDB API key. You can obtain this key by registering at <a href=\"https://www.abuseipdb.com/\" target=\"_blank\">AbuseIPDB</a>.\r\n        </li>\r\n        <li>\r\n            <b>Update Frequency (Days):</b> Set how often (in days) the server should update its local list of abusive IPs from AbuseIPDB.\r\n        </li>\r\n        <li>\r\n            <b>Minimum Confidence Score (%):</b> Only block or flag IPs with a confidence score equal to or above this percentage. Higher values mean only more reliably abusive IPs are considered.\r\n        </li>\r\n        <li>\r\n            <b>Update:</b> Click the <b>Update</b> button to save your changes.\r\n        </li>\r\n    </ul>\r\n    <h6 class=\"fw-bold\">Tips</h6>\r\n    <ul>\r\n        <li>\r\n            Make sure your API key is kept secure and not shared publicly.\r\n        </li>\r\n        <li>\r\n            Adjust the minimum confidence score to balance between security and avoiding false positives.\r\n        </li>\r\n        <li>\r\n            Regularly review your AbuseIPDB settings to ensure optimal protection.\r\n        </li>\r\n    </ul>\r\n    <div class=\"alert alert-info mt-3\">\r\n        For more information, visit <a href=\"https://www.abuseipdb.com/\" target=\"_blank\">AbuseIPDB</a> or contact your system administrator.\r\n    </div>\r\n</div>\r\n");
        }
        #pragma warning restore 1998
        /// <summary>
        /// The injected helpers below have private setters, so only page activation assigns them;
        /// default! suppresses nullable warnings until then.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_AbuseIPDbHelp> Html { get; private set; } = default!;
        /// <summary>
        /// Null-conditional access gives null when PageContext is unset, and the cast requires the
        /// context's dictionary to be typed for this page class.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_AbuseIPDbHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_AbuseIPDbHelp>)PageContext?.ViewData;
        /// <summary>
        /// Reading Model depends on ViewData being non-null, which means PageContext must already
        /// be assigned.
        /// </summary>
        public Pages_auth_AbuseIPDbHelp Model => ViewData.Model;
    }
}
#pragma warning restore 1591
