/*
 * Renders the server management view under a localized page title. The page holds no state and
 * passes only the localizer to SxServerManagementPage.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.App.Views;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.App.Pages;

/// <summary>
/// 服务器管理页面。
/// 提供 LLM 服务器的可视化管理界面。
/// </summary>
[Route("/servers")]
public class ServersPage : LocalizedComponentBase
{
    /// <summary>
    /// The culture name must match exactly, so any other name, including regional variants such as
    /// "ar-EG", shows "Servers".
    /// </summary>
    private string PageTitle => Locale.CultureName switch
    {
        "zh-CN" => "服务器",
        "zh-TW" => "伺服器",
        "ja-JP" => "サーバー",
        "ar" => "الخوادم",
        _ => "Servers"
    };

    [Inject] private ILocaleState Locale { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPageTitle>(0);
        builder.AddComponentParameter(1, "Title", PageTitle);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n");
        builder.OpenComponent<SxServerManagementPage>(3);
        builder.AddComponentParameter(4, "L", L);
        builder.CloseComponent();
    }
}
