/*
 * Renders /diagnostics as a culture-dependent page title followed by the diagnostics view, which
 * receives the localizer L.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.App.Views;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.App.Pages;

[Route("/diagnostics")]
public class DiagnosticsPage : LocalizedComponentBase
{
    private string PageTitle
    {
        get
        {
            // Exact culture-name match. Any unlisted culture, for example "en-GB", gets the
            // English "Diagnostics" title.
            return Locale.CultureName switch
            {
                "zh-CN" => "诊断",
                "zh-TW" => "診斷",
                "ja-JP" => "診断",
                "ar" => "التشخيص",
                _ => "Diagnostics"
            };
        }
    }

    [Inject]
    private ILocaleState Locale { get; set; } = default!;

    private RenderFragment _RenderTitle()
        => builder =>
        {
            builder.OpenComponent<SxPageTitle>(0);
            builder.AddComponentParameter(1, "Title", PageTitle);
            builder.CloseComponent();
        };

    private RenderFragment _RenderPage()
        => builder =>
        {
            builder.OpenComponent<SxDiagnosticsPage>(0);
            builder.AddComponentParameter(1, "L", L);
            builder.CloseComponent();
        };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, _RenderTitle());
        builder.AddMarkupContent(1, "\n\n");
        builder.AddContent(2, _RenderPage());
    }
}
