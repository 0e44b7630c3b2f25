/*
 * Renders /ai-settings as a culture-dependent page title followed by the settings view, which
 * receives this component's localizer L.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.App.Views;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.App.Pages;

[Route("/ai-settings")]
public class AiSettingsPage : LocalizedComponentBase
{
    private string PageTitle
    {
        get
        {
            // The titles are chosen by exact culture-name match rather than through L. Any culture
            // not listed, including regional variants like "ar-EG", gets "AI Settings".
            return Locale.CultureName switch
            {
                "zh-CN" => "AI 设置",
                "zh-TW" => "AI 設定",
                "ja-JP" => "AI 設定",
                "ar" => "إعدادات الذكاء",
                _ => "AI Settings"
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
            builder.OpenComponent<SxAiSettingsPage>(0);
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
