/*
 * Renders /ai-workflows as a culture-dependent page title followed by the workflow settings panel.
 * The panel receives only its intro text, looked up through L, and not the localizer itself.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.App.Views;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.App.Pages;

[Route("/ai-workflows")]
public class AiWorkflowsPage : LocalizedComponentBase
{
    private string PageTitle
    {
        get
        {
            // Exact culture-name match. Any unlisted culture gets the English title.
            return Locale.CultureName switch
            {
                "zh-CN" => "AI 工作流",
                "zh-TW" => "AI 工作流程",
                "ja-JP" => "AI ワークフロー",
                "ar" => "سير عمل الذكاء الاصطناعي",
                _ => "AI Workflows"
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

    private RenderFragment _RenderPanel()
        => builder =>
        {
            builder.OpenComponent<SxAiWorkflowSettingsPanel>(0);
            builder.AddComponentParameter(1, "IntroText", L["AiWorkflowSettings.Intro"]);
            builder.CloseComponent();
        };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, _RenderTitle());
        builder.AddMarkupContent(1, "\n\n");
        builder.AddContent(2, _RenderPanel());
    }
}
