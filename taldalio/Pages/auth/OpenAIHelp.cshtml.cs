/*
 * Renders a fixed help panel about the spam filter that sends mail to an OpenAI model. The panel
 * covers turning the filter on, the three actions on detected spam, the model name, API key,
 * endpoint, the size cap in megabytes, and the Update button. ExecuteAsync turns off the layout
 * and then writes the HTML as three literal chunks, one after another. It reads no model or
 * request data, so every request gets the same output. The injected helper properties and the
 * typed ViewData and Model accessors are set by the framework, and the markup never uses them.
 */
#pragma warning disable 1591

namespace taldalio.Pages.auth
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    /// <summary>
    /// Ties this class to /Pages/auth/OpenAIHelp.cshtml, which is how the framework finds it when
    /// that page is requested. CreateNewOnMetadataUpdate makes hot-reload edits produce a new type
    /// instead of patching this one in place.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/auth/OpenAIHelp.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_OpenAIHelp : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
  
    // With a null layout, the output is only this fragment, with no surrounding layout markup.
    Layout = null;

            // WriteLiteral sends the text unencoded. Inside these verbatim strings each doubled
            // quote writes a single quote character into the HTML.
            WriteLiteral(@"<div class=""help-content"">
    <h5 class=""text-info"">OpenAI Spam Filter Settings</h5>
    <h6 class=""fw-bold"">What is the OpenAI Spam Filter?</h6>
    <p>
        The OpenAI Spam Filter uses advanced AI models (such as ChatGPT) to analyze and classify incoming emails as spam or not spam. This leverages the power of large language models for more accurate and adaptive spam detection.
    </p>
    <h6 class=""fw-bold"">How to Use This Page</h6>
    <ul>
        <li>
            <b>Enable:</b> Check this box to enable the OpenAI-based spam filter. When enabled, incoming emails will be analyzed using the configured AI model.
        </li>
        <li>
            <b>What to do when spam is detected:</b>
            <ul>
                <li><b>Nothing:</b> No special action is taken; the message is delivered as usual.</li>
                <li><b>Reject:</b> The message is rejected and not delivered to the recipient.</li>
                <li><b>Place the message into ""Spam"" folder:</b> The message is ");
            // Starts in the middle of a sentence. The chunks are written one after another with
            // nothing between them, so the text joins up again in the response.
            WriteLiteral(@"delivered to the user's ""Spam"" folder instead of the inbox.</li>
            </ul>
        </li>
        <li>
            <b>ChatGPT Model:</b> The name of the OpenAI model to use (e.g., <code>gpt-3.5-turbo</code>). Choose a model that fits your accuracy and performance needs.
        </li>
        <li>
            <b>API Key:</b> Your OpenAI API key. This is required to authenticate requests to the OpenAI service. Keep this key secure.
        </li>
        <li>
            <b>API Endpoint:</b> The endpoint URL for the OpenAI API (e.g., <code>https://api.openai.com/v1/chat/completions</code>). Use the default unless you have a custom endpoint.
        </li>
        <li>
            <b>Maximum size to pass (MB):</b> The largest message size (in megabytes) that will be sent to OpenAI for analysis. Larger messages will bypass the AI filter.
        </li>
        <li>
            <b>Update:</b> Click the <b>Update</b> button to save your changes.
        </li>
    </ul>
    <h6 class=""fw-bold""");
            // Finishes the h6 start tag that the previous chunk left open; the two pieces must
            // stay in this order.
            WriteLiteral(@">Tips</h6>
    <ul>
        <li>
            Ensure your API key is valid and has sufficient quota for your expected email volume.
        </li>
        <li>
            Adjust the spam action to match your organization's policy on handling spam.
        </li>
        <li>
            Setting a reasonable maximum size can help control costs and avoid unnecessary analysis of large attachments.
        </li>
    </ul>
    <div class=""alert alert-info mt-3"">
        For more information, visit <a href=""https://platform.openai.com/docs/"" target=""_blank"">OpenAI Documentation</a> or contact your system administrator.
    </div>
</div>
");
        }
        #pragma warning restore 1998
        /// <summary>
        /// RazorInject properties are assigned by the framework after the page is constructed;
        /// default! only silences nullability checks until then.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<Pages_auth_OpenAIHelp> Html { get; private set; } = default!;
        /// <summary>
        /// Casts the page context's view data. If PageContext is null this returns null, and
        /// reading Model would then throw.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_OpenAIHelp> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<Pages_auth_OpenAIHelp>)PageContext?.ViewData;
        /// <summary>
        /// Typed as this page class itself; nothing in the markup reads it.
        /// </summary>
        public Pages_auth_OpenAIHelp Model => ViewData.Model;
    }
}
#pragma warning restore 1591
