/*
 * Renders the smart server settings page as a form that shows SmartServerModel values for enabling
 * the relay, the domains it applies to, the host, the port and the credentials, followed by a
 * help-section marker and a script. Model values are written into the input tags, and each value
 * attribute is left out when its source is null. The form element is built through the form tag
 * helpers: its body is a delegate that the tag helper scope captures, and the page writes the
 * finished element once the helpers have run. In the browser the script takes over submission,
 * posts the form data to the UpdateSettings handler with fetch, shows the JSON result, and warns
 * before leaving with unsaved edits.
 */
#pragma warning disable 1591

namespace taldalio.Pages.auth
{
    using System;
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
#line 2 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\SmartServer.cshtml"
using taldalio.services;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\SmartServer.cshtml"
using Microsoft.Extensions.Options;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\SmartServer.cshtml"

#line default
#line hidden
#nullable disable
#nullable restore
#line 1 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\SmartServer.cshtml"
using Microsoft.AspNetCore.Mvc.TagHelpers;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\SmartServer.cshtml"
using Microsoft.AspNetCore.Razor.TagHelpers;

#line default
#line hidden
#nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/auth/SmartServer.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages_auth_SmartServer : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        /// <summary>
        /// Shared by every render because it never changes; the script finds the form by this id,
        /// so the two must stay in step.
        /// </summary>
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("id", new global::Microsoft.AspNetCore.Html.HtmlString("updateSmartServerForm"), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        #line hidden
        #pragma warning disable 0649
        /// <summary>
        /// Set by Begin and restored by End of the tag helper scope; it is only meaningful between
        /// those two calls.
        /// </summary>
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #pragma warning restore 0649
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
        /// <summary>
        /// Created on first use because it needs the page's StartTagHelperWritingScope and
        /// EndTagHelperWritingScope, which redirect writes from a tag helper body into a buffer
        /// instead of the response.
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
        /// Created fresh for each render through CreateTagHelper, then added to the form's context.
        /// </summary>
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper;
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper;
        #pragma warning disable 1998
        /// <summary>
        /// The order is fixed: title, opening container, the form element (begun, filled, run,
        /// written, ended), the HelpPartial section, then the script. The section is only
        /// registered here and appears wherever the layout renders it.
        /// </summary>
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line (6,2)-(7,1) 1 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\SmartServer.cshtml"
  
    // The escaped quotes put literal quote marks in the value, so the stored title reads "Smart"
    // Server.
    ViewData["Title"] = "\"Smart\" Server";

#line default
#line hidden
#nullable disable
            WriteLiteral("<div class=\"mb-3 border border-dark\">\r\n    <div class=\"m-4\">\r\n        ");
            // Opens a scope for the form element. The body delegate does not run here but later,
            // when its content is requested, and everything it writes is captured as the form's
            // content. The long string is the element's unique id within this page.
            __tagHelperExecutionContext = __tagHelperScopeManager.Begin("form", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "0adc28bc982488f36f8d1bc39ae88b5da7e7b8770cad61bee7032ed32493cb6b3901", async() => {
                WriteLiteral("\r\n            <div class=\"mb-3 form-check form-switch\">\r\n                <input class=\"form-check-input\" type=\"checkbox\" id=\"enableInput\" name=\"SsEnable\" ");
#nullable restore
#line (17,133)-(17,149) 1 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\SmartServer.cshtml"
// Writes SsEnable straight into the input start tag after the name attribute, so its text becomes
// part of the tag; Write encodes it unless it is HTML content. Model is used here without ?., so
// it must be non-null, while the fields below tolerate a missing Model or SmartServer.
Write(Model.SsEnable);

#line default
#line hidden
#nullable disable
                WriteLiteral(">\r\n                <label for=\"enableInput\" class=\"form-check-label\">Enable</label>\r\n            </div>\r\n            <div class=\"mb-3\">\r\n                <label for=\"domains\" class=\"form-label\">Use only for the following domains <span class=\"text-muted\">comma saparated. If empty - use for all</span></label>\r\n                <input type=\"text\" class=\"form-control w-75\" id=\"domains\" name=\"Domains\"");
                // Begins a conditional value attribute with one part; the numeric arguments locate
                // the attribute in the markup source and do not change the HTML written.
                BeginWriteAttribute("value", " value=\"", 774, "\"", 810, 1);
#nullable restore
#line (21,178)-(21,206) 1 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\SmartServer.cshtml"
// Because this is the only part, a null Domains, Model or SmartServer makes the whole value
// attribute be left out rather than written as value=""; the false flag marks the value as
// non-literal, so it is HTML-encoded.
WriteAttributeValue("", 782, Model?.SmartServer?.Domains, 782, 28, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // The required attribute makes the browser block submission with an empty Host
                // before the script's submit handler runs.
                WriteLiteral(" />\r\n            </div>\r\n            <div class=\"mb-3\">\r\n                <label for=\"server\" class=\"form-label\">Server</label>\r\n                <input type=\"text\" class=\"form-control w-75\" id=\"server\" name=\"Host\"");
                BeginWriteAttribute("value", " value=\"", 1023, "\"", 1056, 1);
#nullable restore
#line (24,170)-(24,195) 1 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\SmartServer.cshtml"
WriteAttributeValue("", 1031, Model?.SmartServer?.Host, 1031, 25, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // min and max make the browser refuse a Port outside 1 to 65535, for example
                // 70000, before the submit handler runs.
                WriteLiteral(" required/>\r\n            </div>\r\n            <div class=\"mb-3\">\r\n                <label for=\"port\" class=\"form-label\">Port</label>\r\n                <input type=\"number\" min=\"1\" max=\"65535\" class=\"form-control\" style=\"text-align: right; width: 8em\" id=\"port\" name=\"Port\"");
                BeginWriteAttribute("value", " value=\"", 1326, "\"", 1359, 1);
#nullable restore
#line (26,169)-(26,194) 1 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\SmartServer.cshtml"
// Port takes the same path: an integer such as 587 is written as its text, and the value attribute
// is dropped when Model or SmartServer is null.
WriteAttributeValue("", 1334, Model?.SmartServer?.Port, 1334, 25, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\r\n            </div>\r\n            <div class=\"mb-3\">\r\n                <label for=\"username\" class=\"form-label\">User name</label>\r\n                <input type=\"text\" class=\"form-control w-25\" id=\"username\" name=\"UserName\"");
                BeginWriteAttribute("value", " value=\"", 1583, "\"", 1620, 1);
#nullable restore
#line (28,171)-(28,202) 1 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\SmartServer.cshtml"
WriteAttributeValue("", 1591, Model?.SmartServer?.UserName, 1591, 29, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                WriteLiteral(" />\r\n            </div>\r\n            <div class=\"mb-3\">\r\n                <label for=\"password\" class=\"form-label\">Password</label>\r\n                <input type=\"password\" class=\"form-control w-25\" id=\"password\" name=\"Password\"");
                BeginWriteAttribute("value", " value=\"", 1847, "\"", 1884, 1);
#nullable restore
#line (30,175)-(30,206) 1 "C:\Users\eldano\Projects\ConsoleApp\calvitra\taldalio\Pages\auth\SmartServer.cshtml"
WriteAttributeValue("", 1855, Model?.SmartServer?.Password, 1855, 29, false);

#line default
#line hidden
#nullable disable
                EndWriteAttribute();
                // Closes the form body; the submit button triggers browser validation and then the
                // script's submit listeners.
                WriteLiteral(" />\r\n            </div>\r\n            <button type=\"submit\" class=\"btn btn-primary mt-4 w-100\" title=\"Update\">\r\n                <i class=\"bi bi-arrow-repeat pe-2\"></i>Update\r\n            </button>\r\n        ");
            }
            );
            // Both helpers are added before RunAsync, because the runner only processes helpers
            // that are already in the context.
            __Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.FormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_FormTagHelper);
            __Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.RenderAtEndOfFormTagHelper>();
            __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_RenderAtEndOfFormTagHelper);
            // Adds the id as a plain HTML attribute so it is copied to the rendered form tag.
            __tagHelperExecutionContext.AddHtmlAttribute(__tagHelperAttribute_0);
            await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
            // If no helper set the content, SetOutputContentAsync runs the body delegate to
            // produce the inputs and the button; without this call the form would render empty.
            if (!__tagHelperExecutionContext.Output.IsContentModified)
            {
                await __tagHelperExecutionContext.SetOutputContentAsync();
            }
            // Writes the complete form element, with its attributes, its content and anything the
            // helpers appended, to the page output.
            Write(__tagHelperExecutionContext.Output);
            // Pops the scope opened by Begin; every Begin needs a matching End, or later tag
            // helpers would use the wrong context.
            __tagHelperExecutionContext = __tagHelperScopeManager.End();
            WriteLiteral("\r\n    </div>\r\n</div>\r\n");
            // Only registers the HelpPartial section. Its marker span carries the id
            // help-partial-name and the data-partial value SmartServerHelp, which matches the help
            // page of that name.
            DefineSection("HelpPartial", async() => {
                WriteLiteral("\r\n    <span id=\"help-partial-name\" data-partial=\"SmartServerHelp\"></span>\r\n");
            }
            );
            // The submit handler cancels the normal post and sends FormData, keyed by the inputs'
            // name attributes, to the UpdateSettings handler, expecting JSON with success and
            // message. An unchecked switch adds no SsEnable entry, so the server receives no value
            // for it. Password is masked only in the console log. A non-JSON response makes
            // response.json reject, and the error ends up in catch.
            WriteLiteral("<script>\r\n    document.getElementById(\'updateSmartServerForm\').addEventListener(\'submit\', function(event) {\r\n        event.preventDefault(); // Prevent form submission\r\n\r\n        // Get form data\r\n        var formData = new FormData(this);\r\n\r\n        for (var pair of formData.entries()) {\r\n            console.log(pair[0] + \': \' + (pair[0] === \'Password\' ? \'***\' : pair[1]));\r\n        }\r\n\r\n        // Send data to server\r\n        fetch(\'/auth/SmartServer?Handler=UpdateSettings\', {\r\n            method: \'POST\',\r\n            body: formData\r\n        })\r\n        .then(response => response.json())\r\n        .then(data => {\r\n            if (data.success) {\r\n                displayInfoAlertAfterReload(\"Smart Server settings have been updated successfully.\");\r\n            } else {\r\n                displayErrorAlert(`Failed to update Smart Server settings. ${data.message}`);\r\n            }\r\n        })\r\n        .catch(error => {\r\n            console.error(\'Error:\', error);\r\n            displayErrorAlert(\"An error occurred when updating Smart Server settings:");
            // The dirty flag is set by any input event and cleared by the second submit listener
            // as soon as the form is submitted, before the fetch settles. While it is set,
            // beforeunload asks the browser to confirm leaving, using both preventDefault and
            // returnValue.
            WriteLiteral(" \" + error);\r\n        });\r\n    });\r\n\r\n    let isFormDirty = false;\r\n\r\n    // Mark form as dirty on any input change\r\n    document.getElementById(\'updateSmartServerForm\').addEventListener(\'input\', function() {\r\n        isFormDirty = true;\r\n    });\r\n\r\n    // Reset dirty flag on successful submit\r\n    document.getElementById(\'updateSmartServerForm\').addEventListener(\'submit\', function() {\r\n        isFormDirty = false;\r\n    });\r\n\r\n    // Warn user if navigating away with unsaved changes\r\n    window.addEventListener(\'beforeunload\', function (e) {\r\n        if (isFormDirty) {\r\n            e.preventDefault();\r\n            e.returnValue = \'You have unsaved changes. Are you sure you want to leave?\';\r\n            return \'You have unsaved changes. Are you sure you want to leave?\';\r\n        }\r\n    });\r\n\r\n</script>");
        }
        #pragma warning restore 1998
        #nullable restore
        /// <summary>
        /// Set by the page activator because of RazorInject; default! only quiets nullable
        /// analysis.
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
        /// Typed to SmartServerModel, the page's model, so expressions through Html are checked
        /// against that class.
        /// </summary>
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public global::Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper<SmartServerModel> Html { get; private set; } = default!;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Null when PageContext is null; otherwise the cast throws if the context holds ViewData
        /// for another model type.
        /// </summary>
        public global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<SmartServerModel> ViewData => (global::Microsoft.AspNetCore.Mvc.ViewFeatures.ViewDataDictionary<SmartServerModel>)PageContext?.ViewData;
        #nullable disable
        #nullable restore
        /// <summary>
        /// Returns the model from ViewData; ExecuteAsync reads it, so rendering requires
        /// PageContext to be set.
        /// </summary>
        public SmartServerModel Model => ViewData.Model;
        #nullable disable
    }
}
#pragma warning restore 1591
