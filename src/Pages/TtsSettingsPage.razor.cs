/*
 * Renders the text-to-speech settings view under a localized page title, passing only the
 * localizer to SxTtsSettingsPage; the page keeps no state of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.App.Views;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.App.Pages;

/// <summary>
/// TTS 设置页面 — 语音合成服务的配置入口
/// </summary>
[Route("/tts-settings")]
public class TtsSettingsPage : LocalizedComponentBase
{
    /// <summary>
    /// The culture name must match exactly, so an unlisted name such as "ja" without a region shows
    /// "TTS Settings".
    /// </summary>
    private string PageTitle => Locale.CultureName switch
    {
        "zh-CN" => "语音合成",
        "zh-TW" => "語音合成",
        "ja-JP" => "音声合成",
        "ar" => "تحويل النص إلى كلام",
        _ => "TTS Settings"
    };

    [Inject] private ILocaleState Locale { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPageTitle>(0);
        builder.AddComponentParameter(1, "Title", PageTitle);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n");
        builder.OpenComponent<SxTtsSettingsPage>(3);
        builder.AddComponentParameter(4, "L", L);
        builder.CloseComponent();
    }
}
