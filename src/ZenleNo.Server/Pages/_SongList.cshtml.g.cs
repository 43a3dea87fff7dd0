#pragma warning disable 1591

namespace ZenleNo.Server.Pages
{
    #line default
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    #nullable restore
    #line 1 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
    using ZenleNo.Server.App;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 2 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
    using ZenleNo.Server.Recursos;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 3 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
    using Microsoft.Extensions.Localization;

    #line default
    #line hidden
    #nullable disable
    #nullable restore
    #line 4 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
    using Microsoft.AspNetCore.Mvc.Localization;

    #line default
    #line hidden
    #nullable disable
    [global::Microsoft.AspNetCore.Razor.Hosting.RazorCompiledItemMetadataAttribute("Identifier", "/Pages/_SongList.cshtml")]
    [global::System.Runtime.CompilerServices.CreateNewOnMetadataUpdateAttribute]
    internal sealed class Pages__SongList : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<List<global::ZenleNo.Server.Api.JobStatusResponse>>
    {
        #pragma warning disable 1998
        public async override global::System.Threading.Tasks.Task ExecuteAsync()
        {
#nullable restore
#line 6 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
  
    bool active = Model.Any(j => FrontText.IsActive(j.Status));

#line default
#line hidden
#nullable disable
            WriteLiteral("<div class=\"song-list\" data-active=\"");
#nullable restore
#line 9 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                            Write(active ? "true" : "false");

#line default
#line hidden
#nullable disable
            WriteLiteral("\" data-count=\"");
#nullable restore
#line 9 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                                                                    Write(Model.Count);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\n");
#nullable restore
#line 10 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
 if (Model.Count == 0)
{

#line default
#line hidden
#nullable disable
            WriteLiteral("    <div class=\"empty\">\n        <p><b>");
#nullable restore
#line 13 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
        Write(T["Lista_Vazia"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</b></p>\n        <p class=\"muted\">");
#nullable restore
#line 14 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                    Write(H["Lista_VaziaDica"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\n    </div>\n");
#nullable restore
#line 16 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
}
foreach (ZenleNo.Server.Api.JobStatusResponse job in Model)
{
    string title = string.IsNullOrWhiteSpace(job.Titulo) ? T["Js_SemTitulo"].Value : job.Titulo!;
    bool isActive = FrontText.IsActive(job.Status);

#line default
#line hidden
#nullable disable
            WriteLiteral("    <article class=\"song\" data-id=\"");
#nullable restore
#line 20 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                              Write(job.JobId);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" data-status=\"");
#nullable restore
#line 20 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                                                        Write(job.Status);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">\n        <a class=\"song-main\"");
            BeginWriteAttribute("href", " href=\"", 622, "\"", 648, 2);
            WriteAttributeValue("", 629, "/musicas/", 629, 9, true);
#nullable restore
#line 21 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
WriteAttributeValue("", 638, job.JobId, 638, 10, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">\n            <span class=\"song-title\">");
#nullable restore
#line 22 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                                Write(title);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n            <span class=\"song-artist muted\">");
#nullable restore
#line 23 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                                       Write(job.Artista ?? T["Js_ArtistaDesconhecido"].Value);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n        </a>\n        <div class=\"song-meta\">\n            <span");
            BeginWriteAttribute("class", " class=\"", 867, "\"", 898, 3);
            WriteAttributeValue("", 875, "badge", 875, 5, true);
            WriteAttributeValue(" ", 880, "badge-", 881, 7, true);
#nullable restore
#line 26 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
WriteAttributeValue("", 887, job.Status, 887, 11, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 26 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                                                       Write(FrontText.JobStatus(job.Status));

#line default
#line hidden
#nullable disable
#nullable restore
#line 26 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                                                                                                  Write(isActive && job.Progress > 0 ? $" · {job.Progress}%" : "");

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n");
#nullable restore
#line 27 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
             if (!string.IsNullOrEmpty(job.Key))
            {

#line default
#line hidden
#nullable disable
            WriteLiteral("                <span class=\"chip\"");
            BeginWriteAttribute("title", " title=\"", 1097, "\"", 1120, 1);
#nullable restore
#line 29 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
WriteAttributeValue("", 1105, T["Campo_Tom"], 1105, 15, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 29 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                                                                   Write(T["Lista_Tom", job.Key]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n");
#nullable restore
#line 30 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
            }

#line default
#line hidden
#nullable disable
            WriteLiteral("            <span class=\"chip\"");
            BeginWriteAttribute("title", " title=\"", 1198, "\"", 1229, 1);
#nullable restore
#line 31 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
WriteAttributeValue("", 1206, T["Lista_EnviadaPelo"], 1206, 23, false);

#line default
#line hidden
#nullable disable
            EndWriteAttribute();
            WriteLiteral(">");
#nullable restore
#line 31 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                                                                      Write(FrontText.Origin(job.Origem));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n            <span class=\"muted small\">");
#nullable restore
#line 32 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                                 Write(FrontText.Date(job.CreatedAt));

#line default
#line hidden
#nullable disable
            WriteLiteral("</span>\n        </div>\n        <div class=\"song-actions\">\n            <button type=\"button\" class=\"btn btn-small btn-ghost-danger\" data-delete=\"");
#nullable restore
#line 34 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                                                                                   Write(job.JobId);

#line default
#line hidden
#nullable disable
            WriteLiteral("\" data-title=\"");
#nullable restore
#line 34 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                                                                                                              Write(title);

#line default
#line hidden
#nullable disable
            WriteLiteral("\">");
#nullable restore
#line 34 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                                                                                                                          Write(T["Js_Excluir"]);

#line default
#line hidden
#nullable disable
            WriteLiteral("</button>\n        </div>\n");
#nullable restore
#line 36 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
         if (isActive)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <div class=\"progress song-progress\"><div class=\"progress-bar\"");
            BeginWriteAttribute("style", " style=\"", 1659, "\"", 1687, 3);
            WriteAttributeValue("", 1667, "width:", 1667, 6, true);
#nullable restore
#line 38 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
WriteAttributeValue("", 1673, job.Progress, 1673, 13, false);

#line default
#line hidden
#nullable disable
            WriteAttributeValue("", 1686, "%", 1686, 1, true);
            EndWriteAttribute();
            WriteLiteral("></div></div>\n");
#nullable restore
#line 39 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
        }
        if (job.Error != null)
        {

#line default
#line hidden
#nullable disable
            WriteLiteral("            <p class=\"song-error\">");
#nullable restore
#line 41 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
                             Write(FrontText.Error(job.Error.Code));

#line default
#line hidden
#nullable disable
            WriteLiteral("</p>\n");
#nullable restore
#line 42 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
        }

#line default
#line hidden
#nullable disable
            WriteLiteral("    </article>\n");
#nullable restore
#line 44 "C:\Projetos\Karaoke\Server\Pages\_SongList.cshtml"
}

#line default
#line hidden
#nullable disable
            WriteLiteral("</div>\n");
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
        public IHtmlHelper<List<ZenleNo.Server.Api.JobStatusResponse>> Html { get; private set; } = default!;
    }
}
#pragma warning restore 1591
