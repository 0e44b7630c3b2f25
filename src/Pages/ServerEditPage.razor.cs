/*
 * Renders a page that creates or edits one server profile. The route supplies a profile id, a
 * preset id, or neither, and OnInitializedAsync turns these into _profile and _preset before the
 * editor component receives them. The title switches between edit and new mode depending on
 * whether a profile was found. Back, save, delete and activate all return to the server list
 * through the same handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.App.Views;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Identity.ServerProfile;

namespace BrinoRex.App.Pages;

/// <summary>
/// 服务器编辑页面，用于创建或编辑单个服务器配置。
/// 支持两种模式：
/// - 通过 ProfileId 编辑已有配置
/// - 通过 PresetId 从预设创建新配置
/// </summary>
[Route("/servers/edit")]
[Route("/servers/edit/{ProfileId}")]
[Route("/servers/new/{PresetId}")]
public class ServerEditPage : LocalizedComponentBase
{
    /// <summary>
    /// This stays null when no ProfileId was given or no stored profile has that id, and the page
    /// then renders in new-server mode.
    /// </summary>
    private ServerProfile? _profile;
    private ServerPreset? _preset;

    [CascadingParameter] private SxAppShellNavigationContext? ShellNav { get; set; }

    [Parameter] public string? ProfileId { get; set; }

    [Parameter] public string? PresetId { get; set; }

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IServerProfileService ProfileService { get; set; } = null!;
    [Inject] private ILocaleState Locale { get; set; } = null!;

    /// <summary>
    /// 页面标题
    /// </summary>
    private string PageTitle => _profile != null
        ? Locale.CultureName switch
        {
            "zh-CN" => "编辑",
            "zh-TW" => "編輯",
            "ja-JP" => "編集",
            _ => "Edit"
        } + " - " + _profile.Name
        : Locale.CultureName switch
        {
            "zh-CN" => "新建服务器",
            "zh-TW" => "新建伺服器",
            "ja-JP" => "新規サーバー",
            "ar" => "خادم جديد",
            _ => "New Server"
        };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxPageTitle>(0);
        builder.AddComponentParameter(1, "Title", PageTitle);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n");
        builder.OpenComponent<SxServerProfileEditor>(3);
        builder.AddComponentParameter(4, "L", L);
        builder.AddComponentParameter(5, "Profile", _profile);
        builder.AddComponentParameter(6, "InitialPreset", _preset);
        // All four editor outcomes share BackToServers, so each one leaves for /servers with no
        // behaviour tied to the outcome.
        builder.AddComponentParameter(7, "OnBack", EventCallback.Factory.Create(this, BackToServers));
        builder.AddComponentParameter(8, "OnSaved", EventCallback.Factory.Create(this, BackToServers));
        builder.AddComponentParameter(9, "OnDeleted", EventCallback.Factory.Create(this, BackToServers));
        builder.AddComponentParameter(10, "OnActivated", EventCallback.Factory.Create(this, BackToServers));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // 尝试加载已有配置
        if (!string.IsNullOrEmpty(ProfileId))
        {
            // Every profile is loaded and then filtered in memory. The string == comparison is
            // ordinal and case-sensitive, so "abc" does not match "ABC".
            var profiles = await ProfileService.GetAllProfilesAsync();
            _profile = profiles.FirstOrDefault(p => p.Id == ProfileId);
        }

        // 尝试加载预设
        if (!string.IsNullOrEmpty(PresetId))
        {
            // The two lookups are independent. On "/servers/edit" both stay null, and an unknown
            // preset id leaves _preset null.
            var presets = ServerPresetLoader.Load();
            _preset = presets.FirstOrDefault(p => p.Id == PresetId);
        }
    }

    /// <summary>
    /// 返回服务器管理页面
    /// </summary>
    private Task BackToServers()
    {
        // With a shell context the shell's navigation task is returned; otherwise the router
        // navigates and a completed task is returned at once.
        if (ShellNav != null)
        {
            return ShellNav.NavigateAsync(new SxAppShellNavigateRequest { Href = "/servers" });
        }

        Navigation.NavigateTo("/servers");
        return Task.CompletedTask;
    }
}
