#pragma warning disable 1591

namespace ZenleNo.Server.Pages
{
    #line hidden
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
    #line 1 "C:\Projetos\Karaoke\Server\Pages\_ViewImports.cshtml"
    using ZenleNo.Server.Api;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 2 "C:\Projetos\Karaoke\Server\Pages\_ViewImports.cshtml"
    using ZenleNo.Server.App;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 3 "C:\Projetos\Karaoke\Server\Pages\_ViewImports.cshtml"
    using ZenleNo.Server.Db;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 4 "C:\Projetos\Karaoke\Server\Pages\_ViewImports.cshtml"
    using ZenleNo.Server.Recursos;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 5 "C:\Projetos\Karaoke\Server\Pages\_ViewImports.cshtml"
    using ZenleNo.Server.Services;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 6 "C:\Projetos\Karaoke\Server\Pages\_ViewImports.cshtml"
    using Microsoft.Extensions.Localization;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 7 "C:\Projetos\Karaoke\Server\Pages\_ViewImports.cshtml"
    using Microsoft.AspNetCore.Mvc.Localization;

    #line default
    #line hidden
    #nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/_ViewImports.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages__ViewImports : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<dynamic>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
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
        public IHtmlHelper<dynamic> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
