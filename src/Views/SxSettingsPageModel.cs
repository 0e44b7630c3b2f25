/*
 * Backs the settings page by exposing theme, locale, font scale, design style, icon, background,
 * TTS gender, language and sync settings from injected state services as bindable properties and
 * change methods, several of which attributes also publish as agent states and actions. Each
 * change method writes to the theme state or the app settings service and then calls
 * NotifyChanged. Handlers subscribed in OnInitializeAsync and removed in DisposeAsyncCore also
 * call NotifyChanged when those services change elsewhere. Navigation tries a registered callback
 * first, then the shell navigation context, then the navigation service. Section links are built
 * by rewriting the current URI's query, nested inside a globalPageRoute value when one is present.
 */
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Icons;
using BrinoRex.Core.Services;
using BrinoRex.Identity.Local;
using BrinoRex.Identity.ServerProfile;

namespace BrinoRex.App.Views;

/// <summary>
/// Settings 页面的编排模型。
/// 聚合：Appearance 分组（主题/语言/字号/设计风格）、Sound 分组（TTS）、
/// AI 分组、Servers 分组（含用户管理入口）、About 分组（About + 法务）。
/// </summary>
[SxAgentObject("Settings", Name = "settings", Description = "Live settings page object.")]
[SxAgentRoute("/settings", DisplayName = "Settings")]
public sealed class SxSettingsPageModel : SxPageModel
{
    /// <summary>
    /// Injected services held for the model's lifetime; seven of them are event sources subscribed
    /// in OnInitializeAsync, and each subscription has a matching removal in DisposeAsyncCore.
    /// </summary>
    private readonly BrinoRex.Core.IThemeState _themeState;
    private readonly BrinoRex.Core.ILocaleState _localeState;
    private readonly BrinoRex.Core.ILanguageProvider _languageProvider;
    private readonly BrinoRex.Core.Services.IAppSettingsService _appSettings;
    private readonly BrinoRex.Core.IThemeBackgroundState _themeBackgroundState;
    private readonly BrinoRex.Core.Icons.IIconThemeState _iconTheme;
    private readonly BrinoRex.Core.Icons.IIconProviderRegistry _iconProviders;
    private readonly BrinoRex.Blazor.Services.IGlobalPageService _globalPages;
    private readonly BrinoRex.Blazor.Services.ISxNavigationService _navigation;
    private readonly BrinoRex.Core.IBrinoRexLocalizer _localizer;
    /// <summary>
    /// Group ids handed to the settings surface by SelectSectionAsync and written as the section
    /// query value by GetSectionHref; the agent action description for SelectSectionAsync lists
    /// these same values.
    /// </summary>
    public const string ThemeBackgroundSectionId = "theme-background";
    public const string IconSettingsSectionId = "icon-settings";
    public const string AiSettingsSectionId = "ai-settings";
    public const string AiWorkflowsSectionId = "ai-workflows";
    public const string ServersSectionId = "servers";
    public const string DeviceInfoSectionId = "device-info";
    public const string DiagnosticsSectionId = "diagnostics";
    public const string AboutSectionId = "about";
    /// <summary>
    /// Fallback routes used by NavigateToAsync when no callback is registered for a destination;
    /// the matching *NavigationHref property exposes each one only in that case.
    /// </summary>
    public const string ProfileRoute = "/profile";
    public const string TtsRoute = "/tts-settings";
    public const string AiRoute = "/ai-settings";
    public const string AiWorkflowsRoute = "/ai-workflows";
    public const string AboutRoute = "/about";
    public const string DeviceInfoRoute = "/device-info";
    public const string DiagnosticsRoute = "/diagnostics";
    public const string UserManagerRoute = "/user-management";
    public const string TermsRoute = "/terms";
    public const string PrivacyRoute = "/privacy";
    public const string FeedbackRoute = "/feedback";
    public const string ServersRoute = "/servers";
    /// <summary>
    /// Culture names from the language provider; empty until OnInitializeAsync runs
    /// BuildLanguageCodes, and rebuilt on LanguagesChanged.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<string> _languageCodes;
    /// <summary>
    /// Localized gender labels in the order All, Male, Female, Neutral; rebuilt on localizer change
    /// so they stay equal to the strings OnTtsGenderChanged compares against.
    /// </summary>
    private System.Collections.Generic.IReadOnlyList<string> _genderOptions;
    /// <summary>
    /// Stays null unless SetLocalUserService runs before OnInitializeAsync; without it CurrentUser
    /// stays null and no UserChanged subscription is made.
    /// </summary>
    private BrinoRex.Identity.Local.ILocalUserService? _localUserService;
    /// <summary>
    /// Resolved optionally from the presentation context's services during initialization; null
    /// when that service is not registered.
    /// </summary>
    private BrinoRex.Identity.ServerProfile.IServerProfileService? _serverProfileService;
    /// <summary>
    /// Token from the global page transition registration; disposing it in DisposeAsyncCore removes
    /// the settings transition handler.
    /// </summary>
    private System.IDisposable? _settingsTransitionRegistration;
    /// <summary>
    /// When null, SelectSectionAsync does nothing and the transition handler always allows the page
    /// to close.
    /// </summary>
    private BrinoRex.Blazor.Components.App.ISxSettingsSurfaceController? _settingsSurface;
    private BrinoRex.Blazor.Components.SxAppShellNavigationContext? _shellNavigation;
    /// <summary>
    /// Never null: the constructor and SetNavigationCallbacks both fall back to
    /// SxSettingsNavigationCallbacks.Empty.
    /// </summary>
    private SxSettingsNavigationCallbacks _navigationCallbacks;

    /// <summary>
    /// The first entry, with an empty code and a dash, stands for no language; the language setters
    /// store that empty code as null.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyList<(string Code, string Name)> AllLearningLanguages = [("", "—"), ("en-US", "English"), ("zh-CN", "简体中文"), ("zh-TW", "繁體中文"), ("ja-JP", "日本語"), ("ko-KR", "한국어"), ("es-ES", "Español"), ("fr-FR", "Français"), ("de-DE", "Deutsch"), ("pt-BR", "Português"), ("it-IT", "Italiano"), ("ru-RU", "Русский"), ("ar-SA", "العربية"), ("hi-IN", "हिन्दी"), ("th-TH", "ไทย"), ("vi-VN", "Tiếng Việt")];
    /// <summary>
    /// OnFontScaleChanged matches labels exactly, while GetCurrentFontScaleLabel matches values
    /// within 0.01.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyList<(string Label, double Value)> FontScaleOptions = [("80%", 0.8), ("90%", 0.9), ("100%", 1.0), ("110%", 1.1), ("120%", 1.2), ("130%", 1.3), ("150%", 1.5)];
    /// <summary>
    /// Enum member names, which OnDesignStyleChanged and GetDesignStyleLabel parse back
    /// case-insensitively.
    /// </summary>
    private static readonly System.Collections.Generic.IReadOnlyList<string> DesignStyleOptionValues = System.Enum.GetNames<UIDesignStyle>().ToList();

    /// <summary>
    /// Only stores dependencies and precomputes the static picker lists; event subscriptions and
    /// service lookups wait for OnInitializeAsync so they follow the model's lifecycle.
    /// </summary>
    public SxSettingsPageModel(BrinoRex.Core.IThemeState themeState, BrinoRex.Core.ILocaleState localeState, BrinoRex.Core.ILanguageProvider languageProvider, BrinoRex.Core.Services.IAppSettingsService appSettings, BrinoRex.Core.IThemeBackgroundState themeBackgroundState, BrinoRex.Core.Icons.IIconThemeState iconTheme, BrinoRex.Core.Icons.IIconProviderRegistry iconProviders, BrinoRex.Blazor.Services.IGlobalPageService globalPages, BrinoRex.Blazor.Services.ISxNavigationService navigation, BrinoRex.Core.IBrinoRexLocalizer localizer)
    {
        _themeState = themeState;
        _localeState = localeState;
        _languageProvider = languageProvider;
        _appSettings = appSettings;
        _themeBackgroundState = themeBackgroundState;
        _iconTheme = iconTheme;
        _iconProviders = iconProviders;
        _globalPages = globalPages;
        _navigation = navigation;
        _localizer = localizer;
        _languageCodes = [];
        _genderOptions = [];
        _navigationCallbacks = SxSettingsNavigationCallbacks.Empty;
        // Includes the empty none entry, so a picker bound to this list can clear the language.
        LearningLanguageCodes = AllLearningLanguages.Select(selector: l => l.Code)
            .ToList();
        FontScaleLabels = FontScaleOptions.Select(selector: f => f.Label)
            .ToList();
    }

    public BrinoRex.Core.IThemeState ThemeState => _themeState;

    public BrinoRex.Core.ILocaleState LocaleState => _localeState;

    public BrinoRex.Core.Services.IAppSettingsService AppSettings => _appSettings;

    public BrinoRex.Core.IThemeBackgroundState ThemeBackgroundState => _themeBackgroundState;

    public BrinoRex.Core.Icons.IIconThemeState IconTheme => _iconTheme;

    /// <summary>
    /// Loaded during initialization and replaced on each UserChanged event.
    /// </summary>
    public BrinoRex.Identity.Local.LocalUser? CurrentUser { get; private set; }

    /// <summary>
    /// Loaded during initialization and reloaded whenever the server profile service raises
    /// ProfilesChanged.
    /// </summary>
    public BrinoRex.Identity.ServerProfile.ServerProfile? ActiveServerProfile { get; private set; }

    public System.Collections.Generic.IReadOnlyList<string> LanguageCodes => _languageCodes;

    public System.Collections.Generic.IReadOnlyList<string> LearningLanguageCodes { get; }

    public System.Collections.Generic.IReadOnlyList<string> FontScaleLabels { get; }

    public System.Collections.Generic.IReadOnlyList<string> DesignStyleOptions => DesignStyleOptionValues;

    public System.Collections.Generic.IReadOnlyList<string> GenderOptions => _genderOptions;

    /// <summary>
    /// True only for ThemeMode.Dark; every other mode reads as false.
    /// </summary>
    [SxAgentState("Whether dark mode is currently active", Name = "is-dark-mode", Domain = "settings")]
    public bool IsDarkMode => _themeState.Mode == ThemeMode.Dark;

    [SxAgentState("Current UI font-scale percentage label", Name = "font-scale", Domain = "settings")]
    public string CurrentFontScaleLabel => GetCurrentFontScaleLabel();

    [SxAgentState("Current design style", Name = "design-style", Domain = "settings")]
    public string CurrentDesignStyle => GetCurrentDesignStyleValue();

    [SxAgentState("Summary of the active server profile", Name = "server-summary", Domain = "settings")]
    public string ServerSummary => GetServerSummaryText();

    /// <summary>
    /// Must be called before OnInitializeAsync; a later call stores the service but neither
    /// subscribes to it nor loads the current user.
    /// </summary>
    public void SetLocalUserService(BrinoRex.Identity.Local.ILocalUserService localUserService)
    {
        _localUserService = localUserService;
    }

    public void SetNavigationCallbacks(SxSettingsNavigationCallbacks callbacks)
    {
        // A null argument restores the empty callbacks, so every destination falls back to its
        // default route.
        _navigationCallbacks = callbacks ?? SxSettingsNavigationCallbacks.Empty;
    }

    public void SetShellNavigation(BrinoRex.Blazor.Components.SxAppShellNavigationContext shellNavigation)
    {
        _shellNavigation = shellNavigation;
    }

    public void SetSettingsSurface(BrinoRex.Blazor.Components.App.ISxSettingsSurfaceController settingsSurface)
    {
        _settingsSurface = settingsSurface;
    }

    /// <summary>
    /// Registers the container itself as the settings surface controller.
    /// </summary>
    public void SetSettingsContainer(
        BrinoRex.Blazor.Components.App.SxSettingsContainer settingsContainer)
    {
        SetSettingsSurface(settingsSurface: settingsContainer);
    }

    [SxAgentAction("Jump to a specific section within the settings page (e.g. theme-background / icon-settings / ai-settings / ai-workflows / servers / device-info / diagnostics / about)", Name = "select-settings-section", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
    public System.Threading.Tasks.Task SelectSectionAsync(string sectionId)
    {
        // Null or blank ids are ignored, and nothing happens when no surface is registered; the
        // returned task is always already completed.
        if (!string.IsNullOrWhiteSpace(sectionId))
            _settingsSurface?.SelectGroup(groupId: sectionId);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public string GetSectionHref(string currentUri, string sectionId)
    {
        System.Uri uri = CreateSettingsUri(currentUri: currentUri);
        System.Collections.Generic.Dictionary<string, string?> values = ParseQueryValues(queryString: uri.Query);
        if (values.TryGetValue(key: "globalPageRoute", out string? nestedRoute) && !string.IsNullOrWhiteSpace(value: nestedRoute))
        {
            values[key: "globalPageRoute"] = SetSectionInRoute(route: nestedRoute, sectionId: sectionId);
        }
        else
        {
            values[key: "section"] = sectionId;
        }

        string path = values.ContainsKey(key: "globalPageRoute") || (!string.IsNullOrWhiteSpace(value: uri.AbsolutePath) && uri.AbsolutePath != "/") ? uri.AbsolutePath : "/settings";
        return ComposePathAndQuery(path: path, values: values);
    }

    /// <summary>
    /// Each href property returns null whenever a callback is registered for its destination, so
    /// the view must call the matching NavigateTo method instead of rendering a link; otherwise it
    /// returns the default route.
    /// </summary>
    public string? ProfileNavigationHref => GetDefaultNavigationHref(callback: _navigationCallbacks.Profile, defaultRoute: ProfileRoute);

    public string? TtsNavigationHref => GetDefaultNavigationHref(callback: _navigationCallbacks.Tts, defaultRoute: TtsRoute);

    public string? AiNavigationHref => GetDefaultNavigationHref(callback: _navigationCallbacks.Ai, defaultRoute: AiRoute);

    public string? AiWorkflowsNavigationHref => GetDefaultNavigationHref(callback: _navigationCallbacks.AiWorkflows, defaultRoute: AiWorkflowsRoute);

    public string? AboutNavigationHref => GetDefaultNavigationHref(callback: _navigationCallbacks.About, defaultRoute: AboutRoute);

    public string? DeviceInfoNavigationHref => GetDefaultNavigationHref(callback: _navigationCallbacks.DeviceInfo, defaultRoute: DeviceInfoRoute);

    public string? DiagnosticsNavigationHref => GetDefaultNavigationHref(callback: _navigationCallbacks.Diagnostics, defaultRoute: DiagnosticsRoute);

    public string? UserManagerNavigationHref => GetDefaultNavigationHref(callback: _navigationCallbacks.UserManager, defaultRoute: UserManagerRoute);

    public string? TermsNavigationHref => GetDefaultNavigationHref(callback: _navigationCallbacks.Terms, defaultRoute: TermsRoute);

    public string? PrivacyNavigationHref => GetDefaultNavigationHref(callback: _navigationCallbacks.Privacy, defaultRoute: PrivacyRoute);

    public string? FeedbackNavigationHref => GetDefaultNavigationHref(callback: _navigationCallbacks.Feedback, defaultRoute: FeedbackRoute);

    public string? ServersNavigationHref => GetDefaultNavigationHref(callback: _navigationCallbacks.Servers, defaultRoute: ServersRoute);

    /// <summary>
    /// Every NavigateTo method delegates to NavigateToAsync with its own callback slot and default
    /// route; the user manager, terms, privacy and feedback methods carry no SxAgentAction
    /// attribute.
    /// </summary>
    [SxAgentAction("Open the profile settings page", Name = "open-profile-settings", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
    public System.Threading.Tasks.Task NavigateToProfileAsync()
    {
        return NavigateToAsync(callback: _navigationCallbacks.Profile, defaultRoute: ProfileRoute);
    }

    [SxAgentAction("Open the text-to-speech (TTS) settings page", Name = "open-tts-settings", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
    public System.Threading.Tasks.Task NavigateToTtsAsync()
    {
        return NavigateToAsync(callback: _navigationCallbacks.Tts, defaultRoute: TtsRoute);
    }

    [SxAgentAction("Open the AI engine settings page", Name = "open-ai-settings", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
    public System.Threading.Tasks.Task NavigateToAiAsync()
    {
        return NavigateToAsync(callback: _navigationCallbacks.Ai, defaultRoute: AiRoute);
    }

    [SxAgentAction("Open the AI workflows settings page", Name = "open-ai-workflows-settings", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
    public System.Threading.Tasks.Task NavigateToAiWorkflowsAsync()
    {
        return NavigateToAsync(callback: _navigationCallbacks.AiWorkflows, defaultRoute: AiWorkflowsRoute);
    }

    [SxAgentAction("Open the About page", Name = "open-about", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
    public System.Threading.Tasks.Task NavigateToAboutAsync()
    {
        return NavigateToAsync(callback: _navigationCallbacks.About, defaultRoute: AboutRoute);
    }

    [SxAgentAction("Open the device info page", Name = "open-device-info", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
    public System.Threading.Tasks.Task NavigateToDeviceInfoAsync()
    {
        return NavigateToAsync(callback: _navigationCallbacks.DeviceInfo, defaultRoute: DeviceInfoRoute);
    }

    [SxAgentAction("Open the diagnostics page", Name = "open-diagnostics", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
    public System.Threading.Tasks.Task NavigateToDiagnosticsAsync()
    {
        return NavigateToAsync(callback: _navigationCallbacks.Diagnostics, defaultRoute: DiagnosticsRoute);
    }

    public System.Threading.Tasks.Task NavigateToUserManagerAsync()
    {
        return NavigateToAsync(callback: _navigationCallbacks.UserManager, defaultRoute: UserManagerRoute);
    }

    public System.Threading.Tasks.Task NavigateToTermsAsync()
    {
        return NavigateToAsync(callback: _navigationCallbacks.Terms, defaultRoute: TermsRoute);
    }

    public System.Threading.Tasks.Task NavigateToPrivacyAsync()
    {
        return NavigateToAsync(callback: _navigationCallbacks.Privacy, defaultRoute: PrivacyRoute);
    }

    public System.Threading.Tasks.Task NavigateToFeedbackAsync()
    {
        return NavigateToAsync(callback: _navigationCallbacks.Feedback, defaultRoute: FeedbackRoute);
    }

    [SxAgentAction("Open the server configuration page", Name = "open-servers-settings", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
    public System.Threading.Tasks.Task NavigateToServersAsync()
    {
        return NavigateToAsync(callback: _navigationCallbacks.Servers, defaultRoute: ServersRoute);
    }

    #region Lifecycle

    /// <summary>
    /// Subscribes to every state event first, then registers the transition handler and loads the
    /// optional server profile and user. The language and gender lists are built only after those
    /// awaits, so LanguageCodes and GenderOptions stay empty until the loads finish.
    /// </summary>
    protected override async System.Threading.Tasks.ValueTask OnInitializeAsync(BrinoRex.Blazor.Presentation.SxPresentationModelContext context, System.Threading.CancellationToken cancellationToken)
    {
        _themeState.Changed += OnStateChanged;
        _localeState.Changed += OnStateChanged;
        _localizer.Changed += OnLocalizerChanged;
        _languageProvider.LanguagesChanged += OnLanguagesChanged;
        _appSettings.Changed += OnStateChanged;
        _themeBackgroundState.Changed += OnStateChanged;
        _iconTheme.Changed += OnStateChanged;
        // The handler can veto closing or replacing the settings global page; see
        // HandleSettingsGlobalPageTransitionAsync.
        _settingsTransitionRegistration = _globalPages.RegisterTransitionHandler(routeOrPageName: "settings", handler: HandleSettingsGlobalPageTransitionAsync);

        // GetService returns null when the service is not registered; the server summary then
        // shows the not-configured text.
        _serverProfileService = context.Services.GetService<BrinoRex.Identity.ServerProfile.IServerProfileService>();
        if (_serverProfileService is not null)
        {
            _serverProfileService.ProfilesChanged += OnProfilesChanged;
            ActiveServerProfile = await _serverProfileService.GetActiveProfileAsync();
        }

        // Depends on SetLocalUserService having been called before initialization.
        if (_localUserService is not null)
        {
            _localUserService.UserChanged += OnUserChanged;
            CurrentUser = await _localUserService.GetCurrentUserAsync();
        }

        BuildLanguageCodes();
        BuildGenderOptions();
    }

    /// <summary>
    /// Mirrors OnInitializeAsync with the same delegate instances, so the long-lived services stop
    /// referencing this model. The two optional services are unsubscribed only when they were
    /// present.
    /// </summary>
    protected override System.Threading.Tasks.ValueTask DisposeAsyncCore()
    {
        _themeState.Changed -= OnStateChanged;
        _localeState.Changed -= OnStateChanged;
        _localizer.Changed -= OnLocalizerChanged;
        _languageProvider.LanguagesChanged -= OnLanguagesChanged;
        _appSettings.Changed -= OnStateChanged;
        _themeBackgroundState.Changed -= OnStateChanged;
        _iconTheme.Changed -= OnStateChanged;
        _settingsTransitionRegistration?.Dispose();
        if (_localUserService is not null)
        {
            _localUserService.UserChanged -= OnUserChanged;
        }

        if (_serverProfileService is not null)
        {
            _serverProfileService.ProfilesChanged -= OnProfilesChanged;
        }

        return System.Threading.Tasks.ValueTask.CompletedTask;
    }

    #endregion

    /// <summary>
    /// Example: a connected profile named Home yields Home, a middle dot, then the localized
    /// connected text. A status other than Connected or Error gives empty status text, so the auth
    /// server URL is shown instead.
    /// </summary>
    public string GetServerSummaryText()
    {
        if (ActiveServerProfile is null)
        {
            return _localizer["Settings.Servers.NotConfigured.Desc"];
        }

        string statusText = GetServerStatusText();
        if (!string.IsNullOrWhiteSpace(statusText))
        {
            return ActiveServerProfile.Name + " · " + statusText;
        }

        return ActiveServerProfile.AuthServer.Url;
    }

    [SxAgentAction("Toggle dark/light mode", Name = "set-dark-mode", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
    public void ToggleDarkMode(bool isDark)
    {
        _themeState.SetMode(isDark ? ThemeMode.Dark : ThemeMode.Light);
        NotifyChanged();
    }

    public void ToggleFullScreen(bool isFullScreen)
    {
        _appSettings.IsFullScreen = isFullScreen;
        NotifyChanged();
    }

    /// <summary>
    /// Falls back to the code itself when the provider does not list that culture, or when the
    /// matched entry has no native name.
    /// </summary>
    public string GetLanguageDisplayName(string code)
    {
        return _languageProvider.GetSupportedLanguages()
            .FirstOrDefault(l => l.CultureName == code)?.NativeName ?? code;
    }

    public void OnLanguageChanged(string code)
    {
        // Null or empty codes are ignored, so the current culture is never cleared from here.
        if (!string.IsNullOrEmpty(code))
        {
            _localeState.SetCulture(code);
            NotifyChanged();
        }
    }

    public string GetCurrentFontScaleLabel()
    {
        double current = _themeState.FontScale;
        // FirstOrDefault over value tuples yields a default tuple whose Label is null when nothing
        // matches, which the ?? turns into 100%. Example: scale 1.099 gives 110%, while 1.25
        // matches no option and reads as 100%.
        return FontScaleOptions.FirstOrDefault(f => System.Math.Abs(f.Value - current) < 0.01).Label ?? "100%";
    }

    [SxAgentAction("Set the UI font scale (values such as 80% / 100% / 120%)", Name = "set-font-scale", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
    public void OnFontScaleChanged(string label)
    {
        (string Label, double Value) fontScale = FontScaleOptions.FirstOrDefault(f => f.Label == label);
        // The same default-tuple check rejects unknown labels such as 95% without changing
        // anything.
        if (fontScale.Label is not null)
        {
            // Picking an explicit scale turns automatic font scaling off before the new scale is
            // applied.
            _appSettings.AutoFontScale = false;
            _themeState.SetFontScale(fontScale.Value);
            NotifyChanged();
        }
    }

    public void ToggleAutoFontScale(bool value)
    {
        _appSettings.AutoFontScale = value;
        NotifyChanged();
    }

    public string GetCurrentDesignStyleValue()
    {
        return _themeState.DesignStyle.ToString();
    }

    public string GetDesignStyleLabel(string value)
    {
        // Values that do not parse as a UIDesignStyle name are returned unchanged as their own
        // label.
        if (!System.Enum.TryParse(value, true, out UIDesignStyle styleEnum))
            return value;
        // Localization keys follow the pattern Style.<EnumName>; the description uses the same key
        // with a .Desc suffix.
        return _localizer[$"Style.{styleEnum}"];
    }

    public string GetDesignStyleDescription()
    {
        UIDesignStyle styleEnum = _themeState.DesignStyle;
        return _localizer[$"Style.{styleEnum}.Desc"];
    }

    [SxAgentAction("Set the design style (UIDesignStyle enum name)", Name = "set-design-style", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
    public void OnDesignStyleChanged(string value)
    {
        // Unparsable values are ignored silently, with no state change and no notification.
        if (System.Enum.TryParse(value, true, out UIDesignStyle styleEnum))
        {
            _themeState.SetDesignStyle(styleEnum);
            NotifyChanged();
        }
    }

    public string GetThemeBackgroundSummaryText()
    {
        BrinoRex.Core.ThemeBackgroundSettings current = _themeBackgroundState.Current;
        // Shows the disabled text whenever the background is off or has no image, whatever its
        // source kind.
        if (!current.Enabled || !current.HasImage)
        {
            return _localizer["Settings.Appearance.ThemeBackground.Disabled"];
        }

        return current.SourceKind switch
        {
            ThemeBackgroundSourceKind.LocalImage => _localizer["Settings.Appearance.ThemeBackground.Image"],
            ThemeBackgroundSourceKind.CuratedPreset => _localizer["Settings.Appearance.ThemeBackground.Curated"],
            ThemeBackgroundSourceKind.AiGenerated => _localizer["Settings.Appearance.ThemeBackground.Ai"],
            _ => _localizer["Settings.Appearance.ThemeBackground.Disabled"]
        };
    }

    public string GetIconSummaryText()
    {
        // Uses the provider's display name when the lookup succeeds and it has one; otherwise it
        // uses the raw ProviderId.
        bool lookedUp = _iconProviders.TryGetProvider(_iconTheme.ProviderId, out SxIconProviderManifest? provider);
        string providerName = lookedUp ? provider?.DisplayName ?? _iconTheme.ProviderId : _iconTheme.ProviderId;
        // Matches the style id case-insensitively against the provider's styles, falling back to
        // the raw StyleId when there is no provider or no match. The result joins four parts with
        // a middle dot.
        string styleName = provider?.Styles.FirstOrDefault(IsCurrentIconStyle)?.DisplayName ?? _iconTheme.StyleId;
        string assetState = _iconTheme.AllowProAssets ? _localizer["Settings.Icon.Status.ProEnabled"] : _localizer["Settings.Icon.Status.Free"];
        string colorfulMode = GetIconColorfulModeText();
        return $"{providerName} · {styleName} · {assetState} · {colorfulMode}";
    }

    public string GetLearningLanguageDisplayName(string code)
    {
        if (string.IsNullOrEmpty(code))
            return "—";
        // An unknown code yields a default tuple with a null Name, so the code itself is returned;
        // an empty code returns the dash used by the none entry.
        return AllLearningLanguages.FirstOrDefault(l => l.Code == code).Name ?? code;
    }

    [SxAgentAction("Set the native language (culture code such as zh-CN / en-US; empty string clears it)", Name = "set-native-language", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
    public void OnNativeLanguageChanged(string code)
    {
        // An empty code is stored as null, which clears the setting.
        _appSettings.NativeLanguage = string.IsNullOrEmpty(code) ? null : code;
        NotifyChanged();
    }

    public void OnSecondLanguageChanged(string code)
    {
        _appSettings.SecondLanguage = string.IsNullOrEmpty(code) ? null : code;
        NotifyChanged();
    }

    public string GetCurrentGenderLabel()
    {
        // Stored values 1, 2 and 3 map to Male, Female and Neutral; 0 and any other value show
        // All.
        return _appSettings.TtsPreferredGender switch
        {
            1 => _localizer["Settings.Sound.TtsGender.Male"],
            2 => _localizer["Settings.Sound.TtsGender.Female"],
            3 => _localizer["Settings.Sound.TtsGender.Neutral"],
            _ => _localizer["Settings.Sound.TtsGender.All"]
        };
    }

    /// <summary>
    /// Compares against the current localized labels. An unknown label, or one rendered in a
    /// previous language, falls through to 0 (All), which is why the gender options are rebuilt on
    /// localizer change.
    /// </summary>
    public void OnTtsGenderChanged(string label)
    {
        if (label == _localizer["Settings.Sound.TtsGender.Male"])
            _appSettings.TtsPreferredGender = 1;
        else if (label == _localizer["Settings.Sound.TtsGender.Female"])
            _appSettings.TtsPreferredGender = 2;
        else if (label == _localizer["Settings.Sound.TtsGender.Neutral"])
            _appSettings.TtsPreferredGender = 3;
        else
            _appSettings.TtsPreferredGender = 0;
        NotifyChanged();
    }

    [SxAgentAction("Toggle automatic sync on/off", Name = "set-auto-sync", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
    public void ToggleAutoSync(bool value)
    {
        _appSettings.AutoSync = value;
        NotifyChanged();
    }

    public void ToggleExperimental(bool value)
    {
        _appSettings.ExperimentalEnabled = value;
        NotifyChanged();
    }

    public void ToggleDebug(bool value)
    {
        _appSettings.DebugEnabled = value;
        NotifyChanged();
    }

    private static System.Uri CreateSettingsUri(string currentUri)
    {
        if (System.Uri.TryCreate(uriString: currentUri, uriKind: System.UriKind.Absolute, result: out System.Uri? result))
        {
            return result;
        }

        try
        {
            return new System.Uri(baseUri: new System.Uri("app://0.0.0.1"), relativeUri: string.IsNullOrWhiteSpace(value: currentUri) ? "/settings" : currentUri);
        }
        catch (System.UriFormatException)
        {
            return new System.Uri("app://0.0.0.1/settings");
        }
    }

    private static string SetSectionInRoute(string route, string sectionId)
    {
        (string path, System.Collections.Generic.Dictionary<string, string?> values) = SplitRouteAndQuery(route: route);
        values[key: "section"] = sectionId;
        return ComposePathAndQuery(path: path, values: values);
    }

    private static (string Path, System.Collections.Generic.Dictionary<string, string?> Values) SplitRouteAndQuery(string route)
    {
        // Splits at the first question mark only, so any later ones remain part of the query text.
        int queryStart = route.IndexOf(value: '?');
        if (queryStart < 0)
        {
            // With no query, a blank route becomes /settings; only this branch substitutes that
            // default.
            return (string.IsNullOrWhiteSpace(value: route) ? "/settings" : route,
                new System.Collections.Generic.Dictionary<string, string?>(comparer: System.StringComparer.OrdinalIgnoreCase));
        }

        return (route[..queryStart], ParseQueryValues(queryString: route[(queryStart + 1)..]));
    }

    private static System.Collections.Generic.Dictionary<string, string?> ParseQueryValues(string queryString)
    {
        // Keys compare case-insensitively, so Section and section are one entry, and a later
        // duplicate overwrites an earlier one.
        System.Collections.Generic.Dictionary<string, string?> result = new System.Collections.Generic.Dictionary<string, string?>(comparer: System.StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(value: queryString))
        {
            return result;
        }

        // Uri.Query keeps its leading question mark, so it is stripped here; empty segments such
        // as the gap in a=1&&b=2 are dropped.
        string[] pairs = (queryString[0] == '?' ? queryString[1..] : queryString).Split(separator: '&', options: System.StringSplitOptions.RemoveEmptyEntries);
        foreach (string? pair in pairs)
        {
            int separatorIndex = pair.IndexOf(value: '=');
            string encodedKey = separatorIndex < 0 ? pair : pair[..separatorIndex];
            // A pair without an equals sign gets an empty value, which is stored as null;
            // ComposePathAndQuery later writes it back as a bare key.
            string? encodedValue = separatorIndex < 0 ? string.Empty : pair[(separatorIndex + 1)..];
            string key = System.Uri.UnescapeDataString(stringToUnescape: encodedKey);
            // Pairs whose unescaped key is blank are discarded.
            if (!string.IsNullOrWhiteSpace(value: key))
            {
                result[key] = string.IsNullOrEmpty(value: encodedValue) ? null : System.Uri.UnescapeDataString(stringToUnescape: encodedValue);
            }
        }

        return result;
    }

    private static string ComposePathAndQuery(string path, System.Collections.Generic.Dictionary<string, string?> values)
    {
        // Keys and values are escaped again, null values produce bare keys, and blank keys are
        // skipped.
        string query = string.Join(separator: "&", values: values
            .Where((System.Collections.Generic.KeyValuePair<string, string?> pair) => !string.IsNullOrWhiteSpace(value: pair.Key))
            .Select((System.Collections.Generic.KeyValuePair<string, string?> pair) => pair.Value == null
                ? System.Uri.EscapeDataString(stringToEscape: pair.Key)
                : System.Uri.EscapeDataString(stringToEscape: pair.Key) + "=" + System.Uri.EscapeDataString(stringToEscape: pair.Value)));

        // An empty dictionary yields the path alone, with no trailing question mark.
        return string.IsNullOrWhiteSpace(value: query) ? path : path + "?" + query;
    }

    /// <summary>
    /// Returns null when a callback exists, meaning navigation must go through the callback rather
    /// than a plain link.
    /// </summary>
    private static string? GetDefaultNavigationHref(System.Func<System.Threading.Tasks.Task>? callback, string defaultRoute)
    {
        if (callback is not null)
        {
            return null;
        }

        return defaultRoute;
    }

    /// <summary>
    /// Priority: a registered callback, then the shell navigation context, then the navigation
    /// service; both route-based paths set ForceBrowserSync.
    /// </summary>
    private System.Threading.Tasks.Task NavigateToAsync(System.Func<System.Threading.Tasks.Task>? callback, string defaultRoute)
    {
        if (callback is not null)
        {
            return callback();
        }

        if (_shellNavigation is not null)
        {
            BrinoRex.Blazor.Components.SxAppShellNavigateRequest request = new BrinoRex.Blazor.Components.SxAppShellNavigateRequest
            {
                Href = defaultRoute,
                ForceBrowserSync = true
            };
            return _shellNavigation.NavigateAsync(request: request);
        }

        BrinoRex.Blazor.Services.SxNavigateOptions options = new BrinoRex.Blazor.Services.SxNavigateOptions
        {
            ForceBrowserSync = true
        };
        return _navigation.NavigateToAsync(route: defaultRoute, options: options);
    }

    private string GetServerStatusText()
    {
        if (ActiveServerProfile is null)
        {
            // Returns empty text when no profile is active.
            return "";
        }

        // Statuses other than Connected and Error give empty text, which sends
        // GetServerSummaryText to its URL fallback.
        return ActiveServerProfile.AuthServer.Status switch
        {
            BrinoRex.Identity.ServerProfile.ConnectionStatus.Connected => _localizer["Servers.Status.Connected"],
            BrinoRex.Identity.ServerProfile.ConnectionStatus.Error => _localizer["Servers.Status.Error"],
            _ => ""
        };
    }

    private string GetIconColorfulModeText()
    {
        // Any colorful mode other than On or Off is shown as Auto.
        return _iconTheme.ColorfulMode switch
        {
            BrinoRex.Core.Icons.IconColorfulMode.On => _localizer["Settings.Icon.Colorful.On"],
            BrinoRex.Core.Icons.IconColorfulMode.Off => _localizer["Settings.Icon.Colorful.Off"],
            _ => _localizer["Settings.Icon.Colorful.Auto"]
        };
    }

    private void BuildLanguageCodes()
    {
        // Keeps the provider's order; the result is rebuilt in full on each LanguagesChanged
        // event.
        _languageCodes = _languageProvider.GetSupportedLanguages()
            .Select(l => l.CultureName)
            .ToList();
    }

    private void BuildGenderOptions()
    {
        // These four strings are exactly the ones OnTtsGenderChanged compares against, in the same
        // order as the stored values 0 to 3.
        _genderOptions = [_localizer["Settings.Sound.TtsGender.All"], _localizer["Settings.Sound.TtsGender.Male"], _localizer["Settings.Sound.TtsGender.Female"], _localizer["Settings.Sound.TtsGender.Neutral"]];
    }

    private void OnStateChanged()
    {
        NotifyChanged();
    }

    private void OnLocalizerChanged()
    {
        // The labels are rebuilt before notifying, so the re-rendered view reads them in the new
        // language.
        BuildGenderOptions();
        NotifyChanged();
    }

    private void OnLanguagesChanged()
    {
        BuildLanguageCodes();
        NotifyChanged();
    }

    private void OnUserChanged(BrinoRex.Identity.Local.LocalUser? user)
    {
        CurrentUser = user;
        NotifyChanged();
    }

    private void OnProfilesChanged()
    {
        // The returned task is not awaited, so the handler returns at once and NotifyChanged runs
        // only after the active profile has been reloaded.
        RefreshActiveServerProfileAsync();
    }

    private async System.Threading.Tasks.Task RefreshActiveServerProfileAsync()
    {
        if (_serverProfileService is not null)
        {
            ActiveServerProfile = await _serverProfileService.GetActiveProfileAsync();
            NotifyChanged();
        }
    }

    private bool IsCurrentIconStyle(BrinoRex.Core.Icons.SxIconStyleManifest style)
    {
        return string.Equals(a: style.Id, b: _iconTheme.StyleId, comparisonType: System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Allows every transition by returning true, except one case. On BeforeClose or BeforeReplace
    /// in narrow mode with a detail group open, it resets the surface to the overview and returns
    /// false. A first close from a detail group therefore lands on the overview, and a second close
    /// proceeds.
    /// </summary>
    private async System.Threading.Tasks.ValueTask<bool> HandleSettingsGlobalPageTransitionAsync(GlobalPageTransitionContext context, System.Threading.CancellationToken cancellationToken)
    {
        // Without a registered surface there is nothing to reset, so the page is never held open.
        if (_settingsSurface is null)
        {
            return true;
        }

        if (context.Kind == GlobalPageTransitionKind.BeforeClose || context.Kind == GlobalPageTransitionKind.BeforeReplace)
        {
            if (_settingsSurface.IsNarrowMode && !_settingsSurface.IsOverviewSelected)
            {
                await _settingsSurface.TryResetToOverviewAsync();
                return false;
            }
        }

        return true;
    }
}
