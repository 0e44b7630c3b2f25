/*
 * Renders the unified settings view, filling its about section and extra items from an optional
 * ISettingsPageConfiguration service, with a default configuration when none is registered.
 * OnInitialized resolves the configuration, the optional local user service and the about-info
 * assembly, in that order, before the first render reads them. The sign-out callback waits for the
 * local user service to sign out and then navigates to /login.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.App.Views;
using BrinoRex.Core;
using BrinoRex.Identity.Local;

namespace BrinoRex.App.Pages;

/// <summary>
/// 设置页面 — 统一设置界面
/// </summary>
[Route("/settings")]
public class SettingsPage : ComponentBase
{
    [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;
    [Inject] private IBrinoRexLocalizer L { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;

    /// <summary>
    /// It is assigned in OnInitialized before the first render, so BuildRenderTree and
    /// ResolveAboutInfoAssembly read it through the null-forgiving operator.
    /// </summary>
    private ISettingsPageConfiguration? _configuration;
    /// <summary>
    /// This is null when no ILocalUserService is registered, and the view then receives null.
    /// </summary>
    private ILocalUserService? _localUserService;
    private readonly ISettingsPageConfiguration _defaultConfiguration = new SettingsPageConfiguration();
    private Assembly? _aboutInfoAssembly;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxSettingsView>(0);
        builder.AddComponentParameter(1, "L", L);
        builder.AddComponentParameter(2, "LocalUserService", _localUserService);
        builder.AddComponentParameter(3, "AboutAppName", _configuration!.AboutAppName);
        builder.AddComponentParameter(4, "AboutAppVersion", _configuration.AboutAppVersion);
        builder.AddComponentParameter(5, "AboutLogoUrl", _configuration.AboutLogoUrl);
        builder.AddComponentParameter(6, "AboutCopyright", _configuration.AboutCopyright);
        builder.AddComponentParameter(7, "AboutInfoAssembly", _aboutInfoAssembly);
        builder.AddComponentParameter(8, "AboutAdditionalContent", _configuration.AboutAdditionalContent);
        builder.AddComponentParameter(9, "AdditionalMoreItems", _configuration.AdditionalMoreItems);
        builder.AddComponentParameter(10, "AdditionalAppearanceItems", _configuration.AdditionalAppearanceItems);
        builder.AddComponentParameter(11, "AdditionalSupportItems", _configuration.AdditionalSupportItems);
        builder.AddComponentParameter(12, "AdditionalGroups", _configuration.AdditionalGroups);
        builder.AddComponentParameter(13, "OnSignOut", EventCallback.Factory.Create(this, SignOutAsync));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // GetService returns null for an unregistered type, so the as-cast plus ?? picks the
        // default configuration rather than failing.
        _configuration = ServiceProvider.GetService(typeof(ISettingsPageConfiguration))
            as ISettingsPageConfiguration
            ?? _defaultConfiguration;

        _localUserService = ServiceProvider.GetService(typeof(ILocalUserService)) as ILocalUserService;
        // This must run after _configuration is assigned, because the resolver reads it.
        _aboutInfoAssembly = ResolveAboutInfoAssembly();
    }

    /// <summary>Signs out as the user menu does: the local user service first, then to the login page.</summary>
    private async Task SignOutAsync()
    {
        // Navigation to the login page happens only after the sign-out task has finished.
        await _localUserService!.SignOutAsync();
        Navigation.NavigateTo("/login");
    }

    private Assembly? ResolveAboutInfoAssembly()
    {
        // An assembly set explicitly in the configuration takes precedence over every other
        // source.
        if (_configuration!.AboutInfoAssembly is not null)
        {
            return _configuration.AboutInfoAssembly;
        }

        // When both name and version are set, no assembly is passed. For example, name "App" with
        // version "1.0" gives null, while a blank version falls through to the entry assembly.
        if (!string.IsNullOrWhiteSpace(_configuration.AboutAppName)
            && !string.IsNullOrWhiteSpace(_configuration.AboutAppVersion))
        {
            return null;
        }

        // GetEntryAssembly can return null, so this page's own assembly is the last fallback.
        return Assembly.GetEntryAssembly() ?? typeof(SettingsPage).Assembly;
    }
}
