#pragma warning disable 1591

namespace ZenleNo.Server.Pages
{
    #line default
    using System;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
    #line 1 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
    using ZenleNo.Server.Recursos;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 2 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
    using Microsoft.Extensions.Localization;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 3 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
    using Microsoft.AspNetCore.Mvc.Localization;

    #line default
    #line hidden
    #nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/Parear.cshtml")]
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("RouteTemplate", "/parear")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    #nullable restore
    internal sealed class Pages_Parear : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    #nullable disable
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 5 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
  
    ViewData["Title"] = T["Nav_ConectarCelular"].Value;

    DefineSection("Scripts", async () =>
    {
        WriteLiteral("\n    ");
        __tagHelperExecutionContext = __tagHelperScopeManager.Begin("script", global::Microsoft.AspNetCore.Razor.TagHelpers.TagMode.StartTagAndEndTag, "672a4aed504f6ed46cf774da8ea3f16876a35fb0b3e305125e515aa5369e7ec65054", async() => {
        }
        );
        __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper = CreateTagHelper<global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper>();
        __tagHelperExecutionContext.Add(__Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper);
        __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.Src = (string)__tagHelperAttribute_0.Value;
        __tagHelperExecutionContext.AddTagHelperAttribute(__tagHelperAttribute_0);
        __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion = true;
        __tagHelperExecutionContext.AddTagHelperAttribute("asp-append-version", __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper.AppendVersion, global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        BeginWriteTagHelperAttribute();
        __tagHelperStringValueBuffer = EndWriteTagHelperAttribute();
        __tagHelperExecutionContext.AddHtmlAttribute("defer", Html.Raw(__tagHelperStringValueBuffer), global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.Minimized);
        await __tagHelperRunner.RunAsync(__tagHelperExecutionContext);
        if (!__tagHelperExecutionContext.Output.IsContentModified)
        {
            await __tagHelperExecutionContext.SetOutputContentAsync();
        }
        Write(__tagHelperExecutionContext.Output);
        __tagHelperExecutionContext = __tagHelperScopeManager.End();
        WriteLiteral("\n");
    }
    );
    WriteLiteral("\n<div class=\"page-head\">\n    <h1>");
#nullable restore
#line 14 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
    Write(T["Nav_ConectarCelular"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h1>\n    <p class=\"muted\">");
#nullable restore
#line 15 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                Write(T["Parear_Intro"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\n</div>\n\n");
#nullable restore
#line 18 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
 if (Model.Urls.Count == 0)
{

#line default
#line hidden
#nullable disable
            WriteLiteral("    <div class=\"alert alert-warn\" id=\"warn-no-lan\">\n        <b>");
#nullable restore
#line 21 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
       Write(T["Parear_SemRedeTitulo"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</b>\n        ");
#nullable restore
#line 22 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
   Write(T["Parear_SemRedeTexto"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("\n    </div>\n");
#nullable restore
#line 24 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
}
foreach (ZenleNo.Server.App.NetworkProfile network in Model.PublicNetworks)
{

#line default
#line hidden
#nullable disable
            WriteLiteral("    <div class=\"alert alert-warn\" id=\"warn-public\">\n        <b>");
#nullable restore
#line 27 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
       Write(T["Parear_RedePublicaTitulo", network.Name]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</b>\n        ");
#nullable restore
#line 28 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
   Write(H["Parear_RedePublicaTexto"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("\n        <a href=\"ms-settings:network-status\">");
#nullable restore
#line 29 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                                       Write(T["Parear_AbrirConfiguracoesRede"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</a>\n    </div>\n");
#nullable restore
#line 31 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral("\n<div class=\"pair-grid\">\n    <section class=\"card qr-card\">\n        <div class=\"qr\" id=\"qr\" role=\"img\"");
            BeginWriteAttribute("aria-label", " aria-label=\"", 869, "\"", 901, 1);
#nullable restore
#line 35 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
WriteAttributeValue("", 882, T["Parear_QrAria"], 882, 19, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(" data-payload=\"");
#nullable restore
#line 35 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                                                                                           Write(Model.Payload);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">");
#nullable restore
#line 35 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                                                                                                                  Write(Html.Raw(Model.QrSvg));

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n        <p class=\"muted small\">");
#nullable restore
#line 36 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                          Write(H["Parear_Computador", Model.MachineName]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\n    </section>\n\n    <section class=\"card\">\n        <h2>");
#nullable restore
#line 39 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
       Write(T["Parear_ComoConectar"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h2>\n        <ol class=\"steps\">\n            <li>");
#nullable restore
#line 41 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
           Write(H["Parear_Passo1"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</li>\n            <li>");
#nullable restore
#line 42 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
           Write(H["Parear_Passo2"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</li>\n            <li>");
#nullable restore
#line 43 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
           Write(H["Parear_Passo3"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</li>\n            <li>");
#nullable restore
#line 44 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
           Write(H["Parear_Passo4"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</li>\n            <li>");
#nullable restore
#line 45 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
           Write(H["Parear_Passo5"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</li>\n        </ol>\n        <p class=\"muted small\">");
#nullable restore
#line 47 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                          Write(T["Parear_DeixeAberto"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\n\n        <details class=\"manual\">\n            <summary>");
#nullable restore
#line 50 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                Write(T["Parear_ManualResumo"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</summary>\n            <p>");
#nullable restore
#line 51 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
          Write(H["Parear_ManualTexto"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\n            <dl class=\"manual-data\">\n                <dt>");
#nullable restore
#line 53 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
               Write(T["Parear_EnderecoPc"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\n                <dd>\n");
#nullable restore
#line 55 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                     if (Model.Urls.Count == 0)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <span class=\"muted\">");
#nullable restore
#line 57 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                                       Write(T["Parear_NenhumEncontrado"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n");
#nullable restore
#line 58 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                    }
                    foreach (string url in Model.HostPorts)
                    {

#line default
#line hidden
#nullable disable
            WriteLiteral("                        <code class=\"copy\" data-copy=\"");
#nullable restore
#line 60 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                                                Write(url);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"");
            BeginWriteAttribute("title", " title=\"", 1984, "\"", 2021, 1);
#nullable restore
#line 60 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
WriteAttributeValue("", 1992, T["Parear_CliqueParaCopiar"], 1992, 29, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 60 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                                                                                               Write(url);

#line default
#line hidden
#nullable disable
            WriteLiteral("</code>\n");
#nullable restore
#line 61 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                    }

#line default
#line hidden
#nullable disable
            WriteLiteral("                </dd>\n                <dt>");
#nullable restore
#line 63 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
               Write(T["Parear_Codigo"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</dt>\n                <dd><code class=\"copy code-key\" id=\"pair-key\" data-copy=\"");
#nullable restore
#line 64 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                                                                         Write(Model.Key);

#line default
#line hidden
#nullable disable
            WriteLiteral("\"");
            BeginWriteAttribute("title", " title=\"", 2207, "\"", 2244, 1);
#nullable restore
#line 64 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
WriteAttributeValue("", 2215, T["Parear_CliqueParaCopiar"], 2215, 29, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 64 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                                                                                                                      Write(Model.Key);

#line default
#line hidden
#nullable disable
            WriteLiteral("</code></dd>\n            </dl>\n            <p class=\"muted small\">");
#nullable restore
#line 66 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                              Write(T["Parear_MaisDeUmEndereco"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\n        </details>\n    </section>\n</div>\n\n<section class=\"card\">\n    <h2>");
#nullable restore
#line 71 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
   Write(T["Js_Parear_GerarNovoCodigo"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</h2>\n    <p class=\"muted\">");
#nullable restore
#line 72 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                Write(T["Parear_GerarNovoTexto"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\n    <button type=\"button\" class=\"btn btn-danger\" id=\"regenerate\">");
#nullable restore
#line 73 "C:\Projetos\Karaoke\Server\Pages\Parear.cshtml"
                                                              Write(T["Js_Parear_GerarNovoCodigo"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button>\n</section>\n");
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlLocalizer<ZenleNo.Server.Recursos.Textos> H { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IStringLocalizer<ZenleNo.Server.Recursos.Textos> T { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public Microsoft.AspNetCore.Mvc.ViewFeatures.IModelExpressionProvider ModelExpressionProvider { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; } = default!;
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<ParearModel> Html { get; private set; } = default!;
        #nullable disable
        #nullable restore
        public ViewDataDictionary<ParearModel> ViewData => (ViewDataDictionary<ParearModel>)PageContext?.ViewData;
        public ParearModel Model => ViewData.Model;
        #nullable disable
        private static readonly global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute __tagHelperAttribute_0 = new global::Microsoft.AspNetCore.Razor.TagHelpers.TagHelperAttribute("src", "/js/parear.js", global::Microsoft.AspNetCore.Razor.TagHelpers.HtmlAttributeValueStyle.DoubleQuotes);
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperExecutionContext __tagHelperExecutionContext;
        #nullable restore
        private string __tagHelperStringValueBuffer;
        #nullable disable
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner __tagHelperRunner = new global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperRunner();
        #nullable restore
        private global::Microsoft.AspNetCore.Razor.Runtime.TagHelpers.TagHelperScopeManager __backed__tagHelperScopeManager = null;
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
        private global::Microsoft.AspNetCore.Mvc.TagHelpers.ScriptTagHelper __Microsoft_AspNetCore_Mvc_TagHelpers_ScriptTagHelper;
        #nullable disable
    }
}
#pragma warning restore 1591
