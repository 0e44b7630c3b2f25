using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;
using BrinoRex.Identity;

namespace BrinoRex.App.Views;

/// <summary>
/// Provides data and behavior for the <c>/about</c> page.
/// This class defines an agent object (registered declaratively via the
/// [SxAgentObject] attribute) and the state exposed on it (declaratively
/// via [SxAgentState] attribute annotations).
/// </summary>
[SxAgentObject(
    "About",
    Name = "about",
    Description = "Live application about page object.")]
[SxAgentRoute("/about", DisplayName = "About")]
public sealed class SxAboutPageModel : SxComponentModel
{
    private const int StartupPreviewClickTarget = 5;

    private static readonly TimeSpan StartupPreviewClickWindow = TimeSpan.FromMilliseconds(1200);

    private readonly IServiceProvider _services;
    private SxAboutPageModelOptions _options;
    private int _logoClickCount;
    private DateTimeOffset _logoClickWindowStartedAt;

    /// <summary>
    /// Initializes the page model with default identity data.
    /// </summary>
    /// <param name="services">The current service provider.</param>
    public SxAboutPageModel(
        IServiceProvider services)
    {
        // These defaults match the fallbacks in RebuildDisplayInfo, so an unconfigured page shows
        // the same values as one configured with empty options.
        _services = services;
        _options = new SxAboutPageModelOptions();
        DisplayName = "App";
        DisplayVersion = "1.0.0";
        Initial = "A";
    }

    /// <summary>
    /// Gets the rendered application name.
    /// </summary>
    [SxAgentState("Application name", Name = "app-name", Domain = "about")]
    public string DisplayName { get; private set; }

    /// <summary>
    /// Gets the rendered application version string.
    /// </summary>
    [SxAgentState("Application version string", Name = "app-version", Domain = "about")]
    public string DisplayVersion { get; private set; }

    /// <summary>
    /// Gets the avatar fallback initial.
    /// </summary>
    public string Initial { get; private set; }

    /// <summary>
    /// Gets the optional expanded build information
    /// </summary>
    [SxAgentState("Application build info (detailed version string)", Name = "build-info", Domain = "about")]
    public string? BuildInfo { get; private set; }

    /// <summary>
    /// Gets the optional application logo URL.
    /// </summary>
    public string? LogoUrl => _options.LogoUrl;

    /// <summary>
    /// Gets the optional copyright text.
    /// </summary>
    public string? Copyright => _options.Copyright;

    /// <summary>
    /// Gets whether the startup preview should be displayed.
    /// </summary>
    public bool ShowStartupPreview { get; private set; }

    /// <summary>
    /// Gets the startup preview icon URL.
    /// </summary>
    public string? StartupPreviewIconUrl
    {
        get
        {
            BrinoRexAppBrandingOptions? branding =
                _services.GetService<BrinoRexAppBrandingOptions>();

            // Branding is resolved on each read, so a missing registration just falls through to
            // the page logo.
            return FirstNonEmptyOrNull(
                branding?.StartupIconUrl,
                branding?.IconUrl,
                LogoUrl);
        }
    }

    /// <summary>
    /// Configures the page model.
    /// </summary>
    /// <param name="options">The desired identity options.</param>
    public void Configure(
        SxAboutPageModelOptions options)
    {
        // Records compare by value, so passing options equal to the current ones skips the rebuild
        // and the change notification.
        if (options == _options)
        {
            return;
        }

        _options = options;
        RebuildDisplayInfo();

        NotifyChanged();
    }

    /// <summary>
    /// Handles a sequence of logo clicks intended to reveal the startup preview.
    /// </summary>
    /// <param name="clickedAt">The optional click timestamp.</param>
    public void HandleLogoClicked(
        DateTimeOffset? clickedAt = null)
    {
        DateTimeOffset normalizedClickedAt = clickedAt ?? DateTimeOffset.UtcNow;

        // A click starts a new window when none is open or when it lands more than 1200 ms after
        // the window's first click; the window is measured from that first click, not the previous
        // one. Clicks at 0, 300, 600, 900 and 1100 ms reveal the preview, but a fifth click at
        // 1300 ms starts over at one.
        if (_logoClickCount == 0 ||
            normalizedClickedAt - _logoClickWindowStartedAt > StartupPreviewClickWindow)
        {
            _logoClickWindowStartedAt = normalizedClickedAt;
            _logoClickCount = 1;
        }
        else
        {
            _logoClickCount++;
        }

        if (_logoClickCount < StartupPreviewClickTarget)
        {
            return;
        }

        ShowStartupPreview = true;
        // Resetting the count and window start means a further five-click burst is needed to
        // reveal the preview again after it has been hidden.
        _logoClickCount = 0;
        _logoClickWindowStartedAt = default;

        NotifyChanged();
    }

    /// <summary>
    /// Hides the startup preview.
    /// </summary>
    public void HideStartupPreview()
    {
        if (!ShowStartupPreview)
        {
            return;
        }

        ShowStartupPreview = false;

        NotifyChanged();
    }

    private void RebuildDisplayInfo()
    {
        Assembly? assembly = _options.InfoAssembly;

        // An empty configured name falls back to the assembly's product attribute, then its simple
        // name, then "App".
        DisplayName =
            string.IsNullOrEmpty(_options.AppName)
                ? assembly?.GetCustomAttribute<AssemblyProductAttribute>()?.Product
                    ?? assembly?.GetName().Name
                    ?? "App"
                : _options.AppName;

        // An empty configured version falls back to the assembly version, then "1.0.0".
        DisplayVersion =
            string.IsNullOrEmpty(_options.AppVersion)
                ? assembly?.GetName().Version?.ToString()
                    ?? "1.0.0"
                : _options.AppVersion;

        // Cleared first so a previous assembly's build info does not survive a reconfigure that
        // has no assembly or no distinct informational version.
        BuildInfo = null;
        if (assembly != null)
        {
            string? informationalVersion =
                assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                    ?.InformationalVersion;

            // Build info is kept only when it adds something beyond the shown version. An
            // informational version of "1.0.0+abc" against a displayed "1.0.0" is kept; an
            // identical string is dropped.
            bool different =
                !string.IsNullOrEmpty(informationalVersion) && 
                informationalVersion != DisplayVersion;

            if (different)
            {
                BuildInfo = informationalVersion;
            }
        }

        // Computed after DisplayName, so it follows the resolved name rather than the configured
        // one.
        Initial =
            string.IsNullOrEmpty(DisplayName)
                ? "A"
                : DisplayName
                    .Substring(0, 1)
                    .ToUpperInvariant();
    }

    /// <summary>
    /// Whitespace-only values are skipped, and the first usable value is returned trimmed; null
    /// comes back when every value is blank.
    /// </summary>
    private static string? FirstNonEmptyOrNull(
        params string?[] values)
    {
        foreach (string? value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return null;
    }
}

/// <summary>
/// Defines stable identity presentation options used by about pages
/// </summary>
/// <param name="AppName">The optional application name.</param>
/// <param name="AppVersion">The optional application version.</param>
/// <param name="LogoUrl">The optional application logo URL.</param>
/// <param name="Copyright">The optional copyright text.</param>
/// <param name="InfoAssembly">The optional assembly used for app information probing.</param>
public sealed record SxAboutPageModelOptions(
    string? AppName = null,
    string? AppVersion = null,
    string? LogoUrl = null,
    string? Copyright = null,
    Assembly? InfoAssembly = null);
