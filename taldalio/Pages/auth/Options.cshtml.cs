/*
 * Renders the General Options form and the script that saves it. The form's fields are filled from
 * Model.Options and from the model's four checkbox values, then run through FormTagHelper and
 * RenderAtEndOfFormTagHelper before the closing wrapper is written. A HelpPartial section names
 * the help content that goes with the form. The embedded script stops the normal submit and posts
 * the fields as multipart form data to the UpdateSettings handler of /auth/Options. It expects
 * JSON with success and message, and it tracks unsaved edits so it can warn before the user
 * leaves. The form's id, set by a static tag helper attribute, is what links the markup to the
 * script.
 */
#pragma warning disable 1591

namespace taldalio.Pages.auth
{
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;

    /// <summary>
    /// Ties this class to /Pages/auth/Options.cshtml; CreateNewOnMetadataUpdate makes hot-reload
    /// edits produce a new type.
    /// </summary>
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/auth/Options.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_Options : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        /// <summary>
        /// Static and shared by every render. Its id value is the one the script's getElementById
        /// calls look up, so renaming one side breaks the other.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("updateOptionsForm"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        /// <summary>
        /// Holds the context of the tag helper element being processed. Begin sets it and End
        /// replaces it, so it is valid only between those two calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        /// <summary>
        /// Runs each tag helper added to the current context against the element.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Built on first use with this page's StartTagHelperWritingScope and
        /// EndTagHelperWritingScope. This lets body content written inside a tag helper go into its
        /// own buffer instead of straight to the response.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __tagHelperScopeManager
        {
            get
            {
                if (__backed__tagHelperScopeManager == null)
                {
                    __backed__tagHelperScopeManager = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager(StartTagHelperWritingScope, EndTagHelperWritingScope);
                }
                return __backed__tagHelperScopeManager;
            }
        }
        /// <summary>
        /// Both tag helper fields are assigned fresh on each render, right after Begin and before
        /// the runner uses them.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// Writes the page in this order: opening wrapper, the form through its tag helpers,
        /// closing wrapper, the help section, then the script.
        /// </summary>
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
  
    // Stores a title entry in ViewData for a layout to read; nothing in this page's markup uses
    // it.
    ViewData["Title"] = "General Options";

            WriteLiteral("<div class=\"mb-3 border border-dark\">\r\n    <div class=\"m-4\">\r\n        ");
            // Opens a scope for the form element. The lambda is the form's body, and it is not
            // written here; it runs later, when SetOutputContentAsync or a tag helper asks for the
            // content. The long string is the unique id given to this tag helper element.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "2b6341b04ab816d1baf3a40bb92a934c10645c6a3576b4d20f4b818ca0bdb9f03872", async() => {
                WriteLiteral(@"
            <div class=""mb-3"">
                <label for=""localhost"" class=""form-label"">Localhost</label>
                <input type=""text"" class=""form-control w-75"" id=""localhost"" name=""Localhost""");
                // The final argument 1 says one value part follows. When that single part is null,
                // as Model.Options?.LocalHost is whenever Options is null, the whole value
                // attribute is left out and the field renders empty.
                BeginWriteAttribute("value", " value=\"", 402, "\"", 435, 1);
// isLiteral is false, so the option text is HTML-encoded before it goes inside the quoted
// attribute.
WriteAttributeValue("", 410, Model.Options?.LocalHost, 410, 25, false);

                EndWriteAttribute();
                WriteLiteral(@" required />
            </div>
            <div class=""mb-3"">
                <label for=""servername"" class=""form-label"">Server name <span class=""text-muted small"">Used in ""Greetings"" and ""Received"" SMTP headers</span></label>
                <input type=""text"" class=""form-control w-75"" id=""servername"" name=""ServerName""");
                // The field is required, so when it renders empty the browser blocks submission
                // until the user fills it.
                BeginWriteAttribute("value", " value=\"", 762, "\"", 796, 1);
WriteAttributeValue("", 770, Model.Options?.ServerName, 770, 26, false);

                EndWriteAttribute();
                WriteLiteral(@" required />
            </div>
            <div class=""mb-3"">
                <label for=""dnsServers"" class=""form-label"">DNS Servers (comma separated)</label>
                <input type=""text"" class=""form-control w-75"" id=""dnsServers"" name=""DnsServers""");
                BeginWriteAttribute("value", " value=\"", 1055, "\"", 1089, 1);
WriteAttributeValue("", 1063, Model.Options?.DnsServers, 1063, 26, false);

                EndWriteAttribute();
                WriteLiteral(@" required />
            </div>
            <div class=""mb-3"">
                <label for=""timeout"" class=""form-label"">Connection Timeout (Sec)</label>
                <input type=""number"" min=""1"" class=""form-control"" style=""text-align: right; width: 8em"" id=""timeout"" name=""Timeout""");
                // A typed value below 1 blocks submission, because the browser checks min before
                // the submit event fires. An empty box is still posted, since this field is not
                // required.
                BeginWriteAttribute("value", " value=\"", 1377, "\"", 1408, 1);
WriteAttributeValue("", 1385, Model.Options?.Timeout, 1385, 23, false);

                EndWriteAttribute();
                WriteLiteral(" />\r\n            </div>\r\n            <div class=\"mb-3\">\r\n                <label for=\"imapIdleTimeout\" class=\"form-label\">Imap Idle Timeout (Sec)</label>\r\n                <input type=\"number\" min=\"1\" class=\"form-control\" style=\"text-align: right; width: 8em\" id=\"imapIdleTimeout\" name=\"ImapIdleTimeout\"");
                // Same null handling and min 1 rule as the connection timeout field.
                BeginWriteAttribute("value", " value=\"", 1710, "\"", 1749, 1);
WriteAttributeValue("", 1718, Model.Options?.ImapIdleTimeout, 1718, 31, false);

                EndWriteAttribute();
                WriteLiteral(@" />
            </div>
            <div class=""mb-3 form-check form-switch"">
                <input class=""form-check-input"" type=""checkbox"" id=""allowRelay"" name=""AllowRelay"" ");
                                                                                                   // Writes the text of Model.AllowRelay, encoded,
                                                                                                   // directly inside the input tag, so it becomes part
                                                                                                   // of the tag's attributes. This is the only place
                                                                                                   // the markup can set the box's checked state.
                                                                                                   // Browsers post a checkbox only when it is checked,
                                                                                                   // with the value on, so an unchecked box is absent
                                                                                                   // from the posted data.
                                                                                                   Write(Model.AllowRelay);

                WriteLiteral(@">
                <label for=""allowRelay"" class=""form-label"">Allow Relay</label>
            </div>
            <div class=""mb-3 form-check form-switch"">
                <input class=""form-check-input"" type=""checkbox"" id=""checkSpf"" name=""CheckSpf"" ");
                                                                                              // Same mechanism for CheckSpf. FormData keys come
                                                                                              // from name, not id, so the posted key is CheckSpf.
                                                                                              Write(Model.CheckSpf);

                WriteLiteral(@">
                <label for=""checkSpf"" class=""form-label"">Check SPF</label>
            </div>
            <div class=""mb-3 form-check form-switch"">
                <input class=""form-check-input"" type=""checkbox"" id=""checkDkim"" name=""CheckDKIM"" ");
                                                                                                // The posted key is CheckDKIM, with this exact
                                                                                                // casing, because it comes from the name attribute.
                                                                                                Write(Model.CheckDKIM);

                WriteLiteral(@">
                <label for=""checkDkim"" class=""form-label"">Check DKIM</label>
            </div>
            <div class=""mb-3 form-check form-switch"">
                <input class=""form-check-input"" type=""checkbox"" id=""checkDmarc"" name=""CheckDMARC"" ");
                                                                                                 // Posted as CheckDMARC and absent when unchecked,
                                                                                                 // like the other switches.
                                                                                                 Write(Model.CheckDMARC);

                WriteLiteral(@">
                <label for=""checkDmarc"" class=""form-label"">Check DMARC</label>
            </div>
            <div class=""mb-3"">
                <label for=""spamFolderName"" class=""form-label"">""Spam"" Folder Name</label>
                <input type=""text"" class=""form-control w-50"" id=""spamFolderName"" name=""SpamFolderName""");
                // Required, like LocalHost, so an empty value from a null Options has to be filled
                // in before saving.
                BeginWriteAttribute("value", " value=\"", 3077, "\"", 3115, 1);
WriteAttributeValue("", 3085, Model.Options?.SpamFolderName, 3085, 30, false);

                EndWriteAttribute();
                WriteLiteral(@" required />
            </div>
            <div class=""mb-3"">
                <label for=""bouncesFromName"" class=""form-label"">Send ""bounced"" messages using the following name</label>
                <input type=""text"" class=""form-control w-75"" id=""bouncesFromName"" name=""BouncesFromName""");
                BeginWriteAttribute("value", " value=\"", 3408, "\"", 3447, 1);
WriteAttributeValue("", 3416, Model.Options?.BouncesFromName, 3416, 31, false);

                EndWriteAttribute();
                WriteLiteral(@" required />
            </div>
            <div class=""mb-3"">
                <label for=""bouncesFromEmail"" class=""form-label"">Send ""bounced"" messages using the following email address</label>
                <input type=""email"" class=""form-control w-75"" id=""bouncesFromEmail"" name=""BouncesFromEmail""");
                // The email input type makes the browser check the address format before the
                // submit handler runs.
                BeginWriteAttribute("value", " value=\"", 3753, "\"", 3793, 1);
WriteAttributeValue("", 3761, Model.Options?.BouncesFromEmail, 3761, 32, false);

                EndWriteAttribute();
                WriteLiteral(@" required />
            </div>
            <div class=""mb-3"">
                <label for=""sslProtocols"" class=""form-label"">Use the following TLS protocols (comma separated)</label>
                <input type=""text"" class=""form-control w-75"" id=""sslProtocols"" name=""SslProtocols""");
                // The protocol list goes out as a single comma separated string, the same way
                // DnsServers does.
                BeginWriteAttribute("value", " value=\"", 4078, "\"", 4114, 1);
WriteAttributeValue("", 4086, Model.Options?.SslProtocols, 4086, 28, false);

                EndWriteAttribute();
                WriteLiteral(@" required />
            </div>
            <button type=""submit"" class=""btn btn-primary mt-4 w-100"" title=""Update"">
                <i class=""bi bi-arrow-repeat pe-2""></i>Update
            </button>
        ");
            }
            );
            // Created after the body lambda is registered and before the runner starts. Both
            // helpers are added to the context so each of them processes the form element.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // Adds the static id attribute to the element, so the rendered form carries
            // updateOptionsForm.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            // Runs the tag helpers, which may change the form's attributes or add content to its
            // output.
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no tag helper has replaced the body, the body lambda runs now to fill it; without
            // this step the fields would never be written.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the finished form element: start tag, body, and any content the tag helpers
            // appended.
            Write(__tagHelperExecutionContext.Output);
            // End closes the scope and restores the previous context. It has to come after Write,
            // because Write reads the output from the context being closed.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n    </div>\r\n</div>\r\n");
            // Registers a section named HelpPartial for the layout to render; defining it only
            // stores the lambda. The span inside carries OptionsHelp in data-partial, the same
            // name as the help page in this folder.
            DefineSection("HelpPartial", async() => {
                WriteLiteral("\r\n    <span id=\"help-partial-name\" data-partial=\"OptionsHelp\"></span>\r\n");
            }
            );
            // Both submit listeners run, in the order they were added. The first stops the native
            // submit and posts FormData, which includes every named field and any hidden inputs
            // inside the form. The second clears the dirty flag at once, before the response
            // arrives, so a failed save no longer triggers the leave warning. A response that is
            // not JSON makes response.json reject and ends up in the catch branch.
            WriteLiteral(@"<script>
    document.getElementById('updateOptionsForm').addEventListener('submit', function(event) {
        event.preventDefault(); // Prevent form submission

        // Get form data
        var formData = new FormData(this);

        for (var pair of formData.entries()) {
            console.log(pair[0] + ': ' + pair[1]);
        }

        // Send data to server
        fetch('/auth/Options?Handler=UpdateSettings', {
            method: 'POST',
            body: formData
        })
        .then(response => response.json())
        .then(data => {
            if (data.success) {
                displayInfoAlertAfterReload(""Options have been updated successfully."");
            }
            else 
            {
                showInfoModal(`Failed to update Options. ${data.message}`, ""Error"");
            }
        })
        .catch(error => {
            console.error('Error:', error);
            displayErrorAlert(""An error occurred when updating Options settings: "" + erro");
            // Continues the previous literal in the middle of a word; written one after the other,
            // the two pieces form the identifier error. isFormDirty starts false and any input
            // event sets it, and beforeunload asks for confirmation only while it is true.
            WriteLiteral(@"r);
        });
    });

    let isFormDirty = false;

    // Mark form as dirty on any input change
    document.getElementById('updateOptionsForm').addEventListener('input', function() {
        isFormDirty = true;
    });

    // Reset dirty flag on successful submit
    document.getElementById('updateOptionsForm').addEventListener('submit', function() {
        isFormDirty = false;
    });

    // Warn user if navigating away with unsaved changes
    window.addEventListener('beforeunload', function (e) {
        if (isFormDirty) {
            e.preventDefault();
            e.returnValue = 'You have unsaved changes. Are you sure you want to leave?';
            return 'You have unsaved changes. Are you sure you want to leave?';
        }
    });

</script>");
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
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute] public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<OptionsModel> Html { get; private set; } = default!;
        /// <summary>
        /// Casts the page context's view data to the OptionsModel type; it returns null if
        /// PageContext is null.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<OptionsModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<OptionsModel>)PageContext?.ViewData;
        /// <summary>
        /// The page model whose Options, AllowRelay, CheckSpf, CheckDKIM and CheckDMARC values fill
        /// the form.
        /// </summary>
        public OptionsModel Model => ViewData.Model;
    }
}
#pragma warning restore 1591
