/*
 * Backs the icon settings section. It reads provider, style and display options from shared icon
 * theme state, writes the user's choices back to it, and builds labels and preview samples from
 * provider manifests in the registry. When the theme's provider id is unknown, the registry's
 * first provider is used. Pro-tier styles are filtered out unless Pro assets are allowed, and
 * EnsureCurrentStyleAllowed resets the stored style to a permitted default on initialization,
 * provider change and Pro toggle. Only one preview popup is tracked as open at a time.
 */
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;
using BrinoRex.Core.Icons;
namespace BrinoRex.App.Views;

[SxAgentObject("Icon Settings", Name = "iconSettings", Description = "Live icon settings object.")]
[SxAgentOwner(typeof(SxSettingsPageModel))]
public sealed class SxIconSettingsModel : SxComponentModel
{
    /// <summary>
    /// Semantic names shown in the preview grid; when semantic names are off, each is mapped
    /// through the provider's alias table.
    /// </summary>
    private static readonly IReadOnlyList<string> PreviewSemanticNames =
    [
        "navigation.home",
        "action.add",
        "action.save",
        "status.success",
        "status.warning",
        "navigation.forward",
    ];

    private readonly IIconThemeState _iconTheme;
    private readonly IIconProviderRegistry _iconProviders;
    private readonly IBrinoRexLocalizer _localizer;
    /// <summary>
    /// Key of the single preview whose popup is open, or null; built by GetPreviewKey.
    /// </summary>
    private string? _openPreviewKey;

    public SxIconSettingsModel(
        IIconThemeState iconTheme,
        IIconProviderRegistry iconProviders,
        IBrinoRexLocalizer localizer)
    {
        _iconTheme = iconTheme;
        _iconProviders = iconProviders;
        _localizer = localizer;
    }

    [SxAgentState("Id of the current icon library", Name = "icon-provider", Domain = "settings")]
    public string ProviderId => _iconTheme.ProviderId;

    [SxAgentState("Id of the current icon style", Name = "icon-style", Domain = "settings")]
    public string StyleId => _iconTheme.StyleId;

    public bool UseSemanticNames => _iconTheme.UseSemanticNames;

    [SxAgentState("Whether Pro icon assets are allowed", Name = "icon-allow-pro", Domain = "settings")]
    public bool AllowProAssets => _iconTheme.AllowProAssets;

    public IconColorfulMode ColorfulMode => _iconTheme.ColorfulMode;

    public string FallbackProviderId => _iconTheme.FallbackProviderId;

    protected override ValueTask OnInitializeAsync(
        SxPresentationModelContext context,
        CancellationToken cancellationToken)
    {
        _iconTheme.Changed += OnIconThemeChanged;
        // Repairs a stored style that the current provider lacks, or one that needs Pro assets
        // when they are not allowed.
        EnsureCurrentStyleAllowed();
        return ValueTask.CompletedTask;
    }

    protected override ValueTask DisposeAsyncCore()
    {
        _iconTheme.Changed -= OnIconThemeChanged;
        return ValueTask.CompletedTask;
    }

    public IReadOnlyList<string> GetProviderIds()
    {
        return _iconProviders.Providers.Select(provider => provider.Id).ToArray();
    }

    public IReadOnlyList<string> GetStyleIds()
    {
        return GetAvailableStyles(GetCurrentProvider()).Select(style => style.Id).ToArray();
    }

    public string GetSelectedStyleId()
    {
        // Falls back to the default without writing it to the theme, so the shown style can differ
        // from the stored StyleId until EnsureCurrentStyleAllowed runs.
        return GetStyleIds().Contains(_iconTheme.StyleId, StringComparer.OrdinalIgnoreCase)
            ? _iconTheme.StyleId
            : GetDefaultStyleId(GetCurrentProvider());
    }

    public string GetProviderLabel(string providerId)
    {
        // Unknown provider ids are shown as the raw id.
        return _iconProviders.TryGetProvider(providerId, out var provider) ? provider.DisplayName : providerId;
    }

    public string GetStyleLabel(string styleId)
    {
        var provider = GetCurrentProvider();
        // Searches all of the provider's styles, including filtered-out Pro ones, so a Pro style
        // still gets its display name and the " · Pro" suffix.
        var style = provider.Styles.FirstOrDefault(candidate =>
            string.Equals(candidate.Id, styleId, StringComparison.OrdinalIgnoreCase));
        if (style is null)
        {
            return styleId;
        }

        return style.LicenseTier == SxIconLicenseTier.Pro
            ? style.DisplayName + " · Pro"
            : style.DisplayName;
    }

    public string GetProviderDescription()
    {
        return $"{GetProviderLabel(_iconTheme.ProviderId)} · {GetRendererLabel(GetCurrentProvider().Renderer)}";
    }

    public string GetStyleDescription()
    {
        return $"{GetStyleLabel(GetSelectedStyleId())} · {GetAssetStatusText()}";
    }

    public string GetFallbackProviderDescription()
    {
        return $"{GetProviderLabel(_iconTheme.FallbackProviderId)} · {_localizer["Settings.Icon.FallbackProvider.Desc"]}";
    }

    public string GetColorfulModeDescription()
    {
        // Any mode other than On or Off uses the Auto description.
        return _localizer[_iconTheme.ColorfulMode switch
        {
            IconColorfulMode.On => "Settings.Icon.Colorful.On.Desc",
            IconColorfulMode.Off => "Settings.Icon.Colorful.Off.Desc",
            _ => "Settings.Icon.Colorful.Auto.Desc",
        }];
    }

    public string GetAssetStatusText()
    {
        return _iconTheme.AllowProAssets
            ? _localizer["Settings.Icon.Status.ProEnabled"]
            : _localizer["Settings.Icon.Status.Free"];
    }

    public string GetPreviewStatusText()
    {
        return $"{GetProviderLabel(_iconTheme.ProviderId)} · {GetStyleLabel(GetSelectedStyleId())}";
    }

    public IReadOnlyList<SxResolvedIconPreviewSample> GetPreviewSamples()
    {
        var provider = GetCurrentProvider();
        // Each sample's icon name and label are the same string: the semantic name, or its
        // provider alias when semantic names are off. The semantic name is kept when the provider
        // has no alias.
        return PreviewSemanticNames
            .Select(sample => _iconTheme.UseSemanticNames
                ? new SxResolvedIconPreviewSample(
                    IconName: sample,
                    Label: sample)
                : new SxResolvedIconPreviewSample(
                    IconName: ResolvePreviewRawName(provider, sample),
                    Label: ResolvePreviewRawName(provider, sample)))
            .ToArray();
    }

    public bool IsPreviewOpen(SxResolvedIconPreviewSample sample)
    {
        return string.Equals(_openPreviewKey, GetPreviewKey(sample), StringComparison.Ordinal);
    }

    /// <summary>
    /// Opening a preview replaces any other open one. Closing any preview clears the key, even if a
    /// different preview is the one open.
    /// </summary>
    public Task OnPreviewOpenChanged(SxResolvedIconPreviewSample sample, bool open)
    {
        _openPreviewKey = open ? GetPreviewKey(sample) : null;
        NotifyChanged();
        return Task.CompletedTask;
    }

    [SxAgentAction("Select the icon library (by provider id)", Name = "set-icon-provider", Domain = "settings", Risk = BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low)]
    public Task OnProviderChanged(string providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return Task.CompletedTask;
        }

        // Stored even if the registry does not know the id; GetCurrentProvider then falls back to
        // the first registered provider.
        _iconTheme.SetProvider(providerId);
        // Choosing a Pro-tier provider turns Pro assets on, so its Pro styles count as permitted
        // in the style check below.
        if (_iconProviders.TryGetProvider(providerId, out var provider) &&
            provider.LicenseTier == SxIconLicenseTier.Pro)
        {
            _iconTheme.SetAllowProAssets(true);
        }

        // Must follow the provider and Pro updates, so the stored style is checked against the new
        // provider's permitted styles.
        EnsureCurrentStyleAllowed();
        NotifyChanged();
        return Task.CompletedTask;
    }

    [SxAgentAction("Select the icon style (by style id)", Name = "set-icon-style", Domain = "settings", Risk = BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low)]
    public Task OnStyleChanged(string styleId)
    {
        if (string.IsNullOrWhiteSpace(styleId))
        {
            return Task.CompletedTask;
        }

        // Not checked against the available styles here; GetSelectedStyleId shows the default when
        // the id is not available.
        _iconTheme.SetStyle(styleId);
        NotifyChanged();
        return Task.CompletedTask;
    }

    [SxAgentAction("Toggle whether Pro icon assets are allowed", Name = "set-icon-allow-pro", Domain = "settings", Risk = BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low)]
    public Task OnAllowProChanged(bool enabled)
    {
        _iconTheme.SetAllowProAssets(enabled);
        // Turning Pro off can move a Pro style back to a free default style.
        EnsureCurrentStyleAllowed();
        NotifyChanged();
        return Task.CompletedTask;
    }

    public Task OnColorfulModeChanged(SxSwitchState state)
    {
        _iconTheme.SetColorfulMode(ToIconColorfulMode(state));
        NotifyChanged();
        return Task.CompletedTask;
    }

    public Task OnUseSemanticNamesChanged(bool enabled)
    {
        _iconTheme.SetUseSemanticNames(enabled);
        NotifyChanged();
        return Task.CompletedTask;
    }

    public Task OnFallbackProviderChanged(string providerId)
    {
        if (string.IsNullOrWhiteSpace(providerId))
        {
            return Task.CompletedTask;
        }

        _iconTheme.SetFallbackProvider(providerId);
        NotifyChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Inverse of ToIconColorfulMode: Auto, and any other value, shows as Indeterminate.
    /// </summary>
    public SxSwitchState ToSwitchState(IconColorfulMode mode)
    {
        return mode switch
        {
            IconColorfulMode.On => SxSwitchState.On,
            IconColorfulMode.Off => SxSwitchState.Off,
            _ => SxSwitchState.Indeterminate,
        };
    }

    private void EnsureCurrentStyleAllowed()
    {
        var provider = GetCurrentProvider();
        var availableIds = GetAvailableStyles(provider).Select(style => style.Id).ToArray();
        // The check is case-insensitive, so a stored "Solid" is kept when the provider lists
        // "solid".
        if (availableIds.Contains(_iconTheme.StyleId, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }

        _iconTheme.SetStyle(GetDefaultStyleId(provider));
    }

    private SxIconProviderManifest GetCurrentProvider()
    {
        // Requires at least one registered provider, since First() throws on an empty sequence.
        return _iconProviders.TryGetProvider(_iconTheme.ProviderId, out var provider)
            ? provider
            : _iconProviders.Providers.First();
    }

    private IEnumerable<SxIconStyleManifest> GetAvailableStyles(SxIconProviderManifest provider)
    {
        // With Pro assets allowed every style passes; otherwise only non-Pro styles pass.
        return provider.Styles.Where(style =>
            _iconTheme.AllowProAssets ||
            style.LicenseTier != SxIconLicenseTier.Pro);
    }

    private string GetDefaultStyleId(SxIconProviderManifest provider)
    {
        var availableStyles = GetAvailableStyles(provider).ToArray();
        // Fallback order is: the provider default if permitted, then the first permitted style,
        // then the provider default even if not permitted, then the stored style. Example: with
        // styles [duotone (Pro, default), regular] and Pro off, the result is "regular".
        return availableStyles.FirstOrDefault(style =>
            string.Equals(style.Id, provider.DefaultStyleId, StringComparison.OrdinalIgnoreCase))?.Id
               ?? availableStyles.FirstOrDefault()?.Id
               ?? provider.DefaultStyleId
               ?? _iconTheme.StyleId;
    }

    private static string ResolvePreviewRawName(SxIconProviderManifest provider, string semanticName)
    {
        return provider.Aliases.TryGetValue(semanticName, out var alias) ? alias : semanticName;
    }

    private static string GetPreviewKey(SxResolvedIconPreviewSample sample)
    {
        // Joined with the unit-separator control character so name and label stay distinct in the
        // key.
        return sample.IconName + "\u001F" + sample.Label;
    }

    private static string GetRendererLabel(SxIconRenderer renderer)
    {
        // Renderer values not listed here display as "Missing".
        return renderer switch
        {
            SxIconRenderer.CssFont => "CSS Font",
            SxIconRenderer.SvgSprite => "SVG Sprite",
            SxIconRenderer.LucideSvg => "Lucide SVG",
            SxIconRenderer.InlineSvg => "Inline SVG",
            SxIconRenderer.Image => "Image",
            _ => "Missing",
        };
    }

    /// <summary>
    /// Indeterminate and any other switch state map to Auto.
    /// </summary>
    private static IconColorfulMode ToIconColorfulMode(SxSwitchState state)
    {
        return state switch
        {
            SxSwitchState.On => IconColorfulMode.On,
            SxSwitchState.Off => IconColorfulMode.Off,
            _ => IconColorfulMode.Auto,
        };
    }

    /// <summary>
    /// Re-renders whenever the shared icon theme state raises Changed.
    /// </summary>
    private void OnIconThemeChanged()
    {
        NotifyChanged();
    }
}

public sealed record SxResolvedIconPreviewSample(string IconName, string Label);
