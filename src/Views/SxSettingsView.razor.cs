/*
 * Code-behind for the app's settings page, which keeps an SxSettingsPageModel in step with the
 * component's parameters. CreateSettingsPageModel builds the model from a service provider,
 * configures it and stores it. From then on, each OnParametersSet pushes the current user service,
 * shell navigation and navigation callbacks into the same model, and each render hands it the
 * settings container. Theme-color and sign-out clicks bypass the model and go straight to the
 * parent's callbacks.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Core;
using BrinoRex.Identity.Local;

namespace BrinoRex.App.Views;

/// <summary>
/// Settings page content of the app.
/// </summary>
public partial class SxSettingsView : SxComponentBase
{
    private SxSettingsContainer _settingsContainer = default!;
    /// <summary>
    /// Stays null until CreateSettingsPageModel runs, so parameter updates and renders before that
    /// point leave no model to configure.
    /// </summary>
    private SxSettingsPageModel? _settingsModel;

    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    [Parameter]
    public ILocalUserService? LocalUserService { get; set; }

    [Parameter]
    public bool ShowFullScreen { get; set; }

    [CascadingParameter]
    private SxAppShellNavigationContext? ShellNav { get; set; }

    [Parameter]
    public EventCallback OnBack { get; set; }

    [Parameter]
    public EventCallback OnNavigateToProfile { get; set; }

    [Parameter]
    public EventCallback OnNavigateToTts { get; set; }

    [Parameter]
    public EventCallback OnNavigateToAi { get; set; }

    [Parameter]
    public EventCallback OnNavigateToAiWorkflows { get; set; }

    [Parameter]
    public EventCallback OnNavigateToAbout { get; set; }

    [Parameter]
    public EventCallback OnNavigateToDeviceInfo { get; set; }

    [Parameter]
    public EventCallback OnNavigateToDiagnostics { get; set; }

    [Parameter]
    public EventCallback OnNavigateToUserManager { get; set; }

    [Parameter]
    public EventCallback OnNavigateToTerms { get; set; }

    [Parameter]
    public EventCallback OnNavigateToPrivacy { get; set; }

    [Parameter]
    public EventCallback OnNavigateToFeedback { get; set; }

    [Parameter]
    public EventCallback OnSignOut { get; set; }

    [Parameter]
    public EventCallback OnThemeColorClick { get; set; }

    [Parameter]
    public EventCallback OnNavigateToServers { get; set; }

    [Parameter]
    public string? AboutAppName { get; set; }

    [Parameter]
    public string? AboutAppVersion { get; set; }

    [Parameter]
    public string? AboutLogoUrl { get; set; }

    [Parameter]
    public string? AboutCopyright { get; set; }

    [Parameter]
    public Assembly? AboutInfoAssembly { get; set; }

    [Parameter]
    public RenderFragment? AboutAdditionalContent { get; set; }

    [Parameter]
    public RenderFragment? AdditionalMoreItems { get; set; }

    [Parameter]
    public RenderFragment? AdditionalAppearanceItems { get; set; }

    [Parameter]
    public RenderFragment? AdditionalSupportItems { get; set; }

    [Parameter]
    public RenderFragment? AdditionalGroups { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// RuntimeHelpers.GetHashCode gives the reference-based hash, ignoring any override, so
    /// swapping in another ILocalUserService instance changes the key, e.g.
    /// "settings-page:48213077", while a null service always yields "settings-page".
    /// </summary>
    private string SettingsModelKey => LocalUserService is null
        ? "settings-page"
        : $"settings-page:{RuntimeHelpers.GetHashCode(LocalUserService)}";

    private SxSettingsPageModel CreateSettingsPageModel(IServiceProvider services)
    {
        // ActivatorUtilities resolves the model's constructor arguments from the given provider,
        // so the model does not need to be registered itself.
        var model = ActivatorUtilities.CreateInstance<SxSettingsPageModel>(services);
        // Configured before it is stored and returned, so the caller gets a model that already
        // holds the current parameters.
        ConfigureSettingsModel(model);
        _settingsModel = model;
        return model;
    }

    protected override void OnParametersSet()
    {
        // Re-applies all parameters on every update, so a parent that changes callbacks or the
        // user service updates the existing model instead of building a new one.
        ConfigureSettingsModel(_settingsModel);
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Runs after every render, not only the first, so the model always holds the container
        // from the most recent render.
        _settingsModel?.SetSettingsSurface(_settingsContainer);
    }

    private void ConfigureSettingsModel(SxSettingsPageModel? model)
    {
        if (model is null)
        {
            return;
        }

        model.SetLocalUserService(LocalUserService);
        model.SetShellNavigation(ShellNav);
        // A new callbacks object is built on each call, replacing the whole set rather than
        // patching single entries.
        model.SetNavigationCallbacks(new SxSettingsNavigationCallbacks
        {
            Profile = ToNavigationCallback(OnNavigateToProfile),
            Tts = ToNavigationCallback(OnNavigateToTts),
            Ai = ToNavigationCallback(OnNavigateToAi),
            AiWorkflows = ToNavigationCallback(OnNavigateToAiWorkflows),
            About = ToNavigationCallback(OnNavigateToAbout),
            DeviceInfo = ToNavigationCallback(OnNavigateToDeviceInfo),
            Diagnostics = ToNavigationCallback(OnNavigateToDiagnostics),
            UserManager = ToNavigationCallback(OnNavigateToUserManager),
            Terms = ToNavigationCallback(OnNavigateToTerms),
            Privacy = ToNavigationCallback(OnNavigateToPrivacy),
            Feedback = ToNavigationCallback(OnNavigateToFeedback),
            Servers = ToNavigationCallback(OnNavigateToServers)
        });
    }

    /// <summary>
    /// An EventCallback with no bound delegate becomes null rather than a no-op function, so the
    /// model receives null for destinations the parent did not wire up.
    /// </summary>
    private static Func<Task>? ToNavigationCallback(EventCallback callback)
    {
        return callback.HasDelegate
            ? () => callback.InvokeAsync()
            : null;
    }

    private async Task OnThemeColorClicked()
    {
        // EventCallback.InvokeAsync completes without doing anything when the parent bound no
        // handler.
        await OnThemeColorClick.InvokeAsync();
    }

    private async Task OnSignOutClicked()
    {
        await OnSignOut.InvokeAsync();
    }
}
