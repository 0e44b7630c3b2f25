/*
 * Edits the shared theme background through an injected state service: a typed image URL, a typed
 * generated URL, an uploaded file turned into a data URI, or an image resolved by a curated or AI
 * provider. Initialization splits the injected providers into sorted curated and AI lists,
 * subscribes to the state's Changed event and copies the state into local fields; disposal
 * unsubscribes. Writes go through the state's Set or Clear, while the Changed handler re-reads the
 * state into Current and the editable fields. Public mutators end with NotifyChanged, and
 * StatusMessage with StatusIsSuccess reports the last action's outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.Forms;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;

namespace BrinoRex.App.Views;

[SxAgentObject(
    label: "Theme Background Settings",
    Name = "themeBackgroundSettings",
    Description = "Live theme background settings object.")]
[SxAgentOwner(typeof(SxSettingsPageModel))]
public sealed class SxThemeBackgroundSettingsModel : SxComponentModel
{
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes; used both to reject larger files before reading and as
    /// the cap passed to OpenReadStream.
    /// </summary>
    public const long MaximumUploadSize = 2 * 1024 * 1024;

    private readonly IThemeBackgroundState _themeBackground;
    private readonly IEnumerable<IThemeBackgroundProvider> _backgroundProviders;
    private readonly IBrinoRexLocalizer _localizer;
    /// <summary>
    /// These four lists stay empty until OnInitializeAsync, so provider lookups before
    /// initialization find nothing.
    /// </summary>
    private IReadOnlyList<IThemeBackgroundProvider> _curatedProviders = Array.Empty<IThemeBackgroundProvider>();
    private IReadOnlyList<IThemeBackgroundProvider> _aiProviders = Array.Empty<IThemeBackgroundProvider>();
    private IReadOnlyList<string> _curatedProviderIds = Array.Empty<string>();
    private IReadOnlyList<string> _aiProviderIds = Array.Empty<string>();

    public SxThemeBackgroundSettingsModel(
        IThemeBackgroundState themeBackground,
        IEnumerable<IThemeBackgroundProvider> backgroundProviders,
        IBrinoRexLocalizer localizer)
    {
        _themeBackground = themeBackground;
        _backgroundProviders = backgroundProviders;
        _localizer = localizer;
        // Placeholder until OnInitializeAsync syncs from the shared state; SelectedSource starts
        // at Image so the view has a concrete tab.
        Current = new ThemeBackgroundSettings(false, ThemeBackgroundSourceKind.None);
        SelectedSource = ThemeBackgroundSourceKind.Image;
    }

    public ThemeBackgroundSettings Current { get; private set; }

    [SxAgentState("Currently selected theme background source (None/Image/Curated/AiGenerated)", Name="theme-background-source", Domain="settings")]
    public ThemeBackgroundSourceKind SelectedSource { get; private set; }

    public string? ImageUrl { get; private set; }

    public string? GeneratedUrl { get; private set; }

    public string? ProviderId { get; private set; }

    public string? Prompt { get; private set; }

    public string? StatusMessage { get; private set; }

    public bool StatusIsSuccess { get; private set; }

    public bool Refreshing { get; private set; }

    public IReadOnlyList<string> CuratedProviderIds => _curatedProviderIds;

    public IReadOnlyList<string> AiProviderIds => _aiProviderIds;

    protected override ValueTask OnInitializeAsync(
        SxPresentationModelContext context,
        CancellationToken cancellationToken)
    {
        // Sorts by GetProviderSortKey, then by display name ignoring case; for providers named
        // "Zeta", "alpha" and the key-100 one, the order is alpha, Zeta, then the key-100
        // provider.
        _curatedProviders = _backgroundProviders
            .Where(provider => provider.SourceKind == ThemeBackgroundSourceKind.Curated)
            .OrderBy(GetProviderSortKey)
            .ThenBy(provider => provider.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        _aiProviders = _backgroundProviders
            .Where(provider => provider.SourceKind == ThemeBackgroundSourceKind.AiGenerated)
            .OrderBy(GetProviderSortKey)
            .ThenBy(provider => provider.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToList();
        _curatedProviderIds = _curatedProviders.Select(provider => provider.Id).ToList();
        _aiProviderIds = _aiProviders.Select(provider => provider.Id).ToList();
        // Removed again in DisposeAsyncCore; without that, the state would keep calling this model
        // after disposal.
        _themeBackground.Changed += OnThemeBackgroundChanged;
        // Must follow the list building, because SyncFromState calls GetPreferredProviderId, which
        // reads those lists.
        SyncFromState();
        return ValueTask.CompletedTask;
    }

    protected override ValueTask DisposeAsyncCore()
    {
        _themeBackground.Changed -= OnThemeBackgroundChanged;
        return ValueTask.CompletedTask;
    }

    [SxAgentAction("Select the theme background source (Image / Curated / AiGenerated)", Name = "select-theme-background-source", Domain = "settings", Risk = BrinoRexToolRiskLevel.ReadOnly)]
    public void SelectSource(ThemeBackgroundSourceKind sourceKind)
    {
        SelectedSource = sourceKind;
        // Keeps the current provider if the new source's list contains it, otherwise takes that
        // list's first id, or null when the list is empty; Image uses the curated list.
        ProviderId = GetPreferredProviderId(sourceKind, ProviderId);
        ClearStatus();
        NotifyChanged();
    }

    public void SetImageUrl(string? value)
    {
        ImageUrl = value;
        NotifyChanged();
    }

    public void SetGeneratedUrl(string? value)
    {
        GeneratedUrl = value;
        NotifyChanged();
    }

    public void SetPrompt(string? value)
    {
        Prompt = value;
        NotifyChanged();
    }

    [SxAgentAction("Toggle whether the theme background is enabled", Name="set-theme-background-enabled", Domain="settings", Risk=BrinoRexToolRiskLevel.ReadOnly)]
    public void OnEnabledChanged(bool enabled)
    {
        // Only the shared state changes here; local fields follow when the Changed handler syncs.
        _themeBackground.SetEnabled(enabled);
        NotifyChanged();
    }

    public void OnProviderChanged(string providerId)
    {
        ProviderId = providerId;
        ClearStatus();
        NotifyChanged();
    }

    public void SaveImageUrl()
    {
        // ImageUrl may be null or blank; it fills both the image and native URL.
        _themeBackground.Set(new ThemeBackgroundSettings(
            true,
            ThemeBackgroundSourceKind.Image,
            imageUrl: ImageUrl,
            nativeImageUrl: ImageUrl));
        // Success is read back from the state's HasImage rather than assumed, so saving an empty
        // URL reports a failed status.
        SetStatus(_localizer["ThemeBackground.Updated"], _themeBackground.Current.HasImage);
        NotifyChanged();
    }

    public void SaveGeneratedUrl()
    {
        // GeneratedUrl fills the image, generated and native URLs, with a localized attribution
        // instead of a file or provider name.
        _themeBackground.Set(new ThemeBackgroundSettings(
            true,
            ThemeBackgroundSourceKind.AiGenerated,
            imageUrl: GeneratedUrl,
            providerId: ProviderId,
            prompt: Prompt,
            generatedImageUrl: GeneratedUrl,
            nativeImageUrl: GeneratedUrl,
            attribution: _localizer["ThemeBackground.Source.Ai"]));
        SetStatus(_localizer["ThemeBackground.Updated"], _themeBackground.Current.HasImage);
        NotifyChanged();
    }

    public async Task OnFileSelectedAsync(IBrowserFile file)
    {
        ClearStatus();
        // Checked before opening the stream so an oversized file gets a clear status instead of a
        // read error.
        if (file.Size > MaximumUploadSize)
        {
            SetStatus(_localizer["ThemeBackground.FileTooLarge"], false);
            NotifyChanged();
            return;
        }

        await using var stream = file.OpenReadStream(MaximumUploadSize);
        using var memory = new MemoryStream();
        await stream.CopyToAsync(memory);
        // A missing or blank browser content type falls back to image/png.
        var contentType = string.IsNullOrWhiteSpace(file.ContentType)
            ? "image/png"
            : file.ContentType;
        // The whole file is base64-encoded, four characters per three bytes: a 2,097,152-byte file
        // becomes 2,796,204 characters plus the prefix.
        var dataUri = "data:" + contentType + ";base64," + Convert.ToBase64String(memory.ToArray());
        // Set locally before the state write so the URL box shows the uploaded image.
        ImageUrl = dataUri;
        _themeBackground.Set(new ThemeBackgroundSettings(
            true,
            ThemeBackgroundSourceKind.Image,
            imageUrl: dataUri,
            nativeImageUrl: dataUri,
            attribution: file.Name));
        // Unlike SaveImageUrl, success is reported unconditionally here.
        SetStatus(_localizer["ThemeBackground.Updated"], true);
        NotifyChanged();
    }

    [SxAgentAction("Refresh and apply a theme background image using the current source/provider", Name="refresh-theme-background", Domain="settings", Risk=BrinoRexToolRiskLevel.ReadOnly)]
        public async Task RefreshProviderImage()
    {
        // Looks up ProviderId in the AI list for AiGenerated and the curated list for every other
        // source.
        var provider = GetSelectedProvider();
        if (provider is null)
        {
            SetStatus(_localizer["ThemeBackground.NoProvider"], false);
            NotifyChanged();
            return;
        }

        // Set and announced before the await so the view can show a busy state; the finally block
        // resets it on every path.
        Refreshing = true;
        ClearStatus();
        NotifyChanged();

        try
        {
            var result = await provider.ResolveAsync(
                new ThemeBackgroundRequest(SelectedSource, provider.Id, Prompt));
            if (result is null || string.IsNullOrWhiteSpace(result.ImageUrl))
            {
                SetStatus(_localizer["ThemeBackground.ProviderFailed"], false);
                // Returning inside try still runs finally, which clears Refreshing and notifies.
                return;
            }

            // The source kind comes from the provider, not SelectedSource; imageUrl is not passed,
            // and a missing attribution falls back to the provider's display name.
            _themeBackground.Set(new ThemeBackgroundSettings(
                true,
                provider.SourceKind,
                providerId: provider.Id,
                prompt: Prompt,
                generatedImageUrl: result.ImageUrl,
                nativeImageUrl: result.NativeImageUrl,
                attribution: result.Attribution ?? provider.DisplayName));
            // Only AI results replace the local generated URL; curated results leave it unchanged.
            GeneratedUrl = provider.SourceKind == ThemeBackgroundSourceKind.AiGenerated
                ? result.ImageUrl
                : GeneratedUrl;
            SetStatus(_localizer["ThemeBackground.ProviderUpdated"], true);
        }
        catch
        {
            // Any exception from the provider becomes the failure status and is discarded.
            SetStatus(_localizer["ThemeBackground.ProviderFailed"], false);
        }
        finally
        {
            Refreshing = false;
            NotifyChanged();
        }
    }

    [SxAgentAction("Clear the current theme background (reset to no background, reversible)", Name="clear-theme-background", Domain="settings", Risk=BrinoRexToolRiskLevel.ReadOnly)]
        public void ClearBackground()
    {
        // Prompt and ProviderId are kept, so a later refresh reuses them.
        _themeBackground.Clear();
        ImageUrl = null;
        GeneratedUrl = null;
        ClearStatus();
        NotifyChanged();
    }

    public ButtonAppearance GetSourceButtonAppearance(ThemeBackgroundSourceKind sourceKind) =>
        SelectedSource == sourceKind
            ? ButtonAppearance.Primary
            : ButtonAppearance.Secondary;

    /// <summary>
    /// Searches every injected provider, not just the sorted lists; an unknown id is returned as
    /// is, and null stays null.
    /// </summary>
    public string? GetProviderLabel(string? providerId) =>
        _backgroundProviders.FirstOrDefault(provider => provider.Id == providerId)?.DisplayName
        ?? providerId;

    public string GetProviderDescription() =>
        GetSelectedProvider()?.Description ?? string.Empty;

    public string? GetPreviewStyle()
    {
        // Blank effective URL yields null so no style attribute is rendered.
        var imageUrl = Current.EffectiveImageUrl;
        return string.IsNullOrWhiteSpace(imageUrl)
            ? null
            : "--sx-theme-background-preview-image: url('" + EscapeCssUrl(imageUrl) + "');";
    }

    private void OnThemeBackgroundChanged()
    {
        SyncFromState();
        NotifyChanged();
    }

    private void SyncFromState()
    {
        Current = _themeBackground.Current;
        // A None source in the state keeps the user's chosen tab, and a tab of None falls back to
        // Image.
        SelectedSource = Current.SourceKind == ThemeBackgroundSourceKind.None
            ? SelectedSource
            : Current.SourceKind;
        if (SelectedSource == ThemeBackgroundSourceKind.None)
        {
            SelectedSource = ThemeBackgroundSourceKind.Image;
        }

        // Local fields are overwritten only when the saved source matches, so unsaved edits under
        // other sources survive a sync.
        ImageUrl = Current.SourceKind == ThemeBackgroundSourceKind.Image
            ? Current.ImageUrl
            : ImageUrl;
        GeneratedUrl = Current.SourceKind == ThemeBackgroundSourceKind.AiGenerated
            ? Current.EffectiveImageUrl
            : GeneratedUrl;
        Prompt = Current.SourceKind == ThemeBackgroundSourceKind.AiGenerated
            ? Current.Prompt
            : Prompt;
        // Uses the saved provider id, not the local one, so a sync resets an unsaved provider pick
        // to the saved provider when the selected source's list holds it, else to that list's
        // first.
        ProviderId = GetPreferredProviderId(SelectedSource, Current.ProviderId);
    }

    private string? GetPreferredProviderId(ThemeBackgroundSourceKind sourceKind, string? currentProviderId)
    {
        // Every source other than AiGenerated, including None and Image, maps to the curated list.
        var providers = sourceKind == ThemeBackgroundSourceKind.AiGenerated
            ? _aiProviders
            : _curatedProviders;
        return providers.Any(provider => provider.Id == currentProviderId)
                   ? currentProviderId
                   : providers.FirstOrDefault()?.Id;
    }

    private IThemeBackgroundProvider? GetSelectedProvider() =>
        (SelectedSource == ThemeBackgroundSourceKind.AiGenerated ? _aiProviders : _curatedProviders)
        .FirstOrDefault(provider => provider.Id == ProviderId);

    /// <summary>
    /// Only this id, matched ignoring case, gets key 100 and every other provider 0, so ascending
    /// order puts it after all others in its list.
    /// </summary>
    private static int GetProviderSortKey(IThemeBackgroundProvider provider) =>
        string.Equals(provider.Id, "bing-daily", StringComparison.OrdinalIgnoreCase)
            ? 100
            : 0;

    /// <summary>
    /// Backslashes are escaped first so those added for quotes and parentheses are not doubled
    /// again; a'b) becomes a\'b\), safe inside the single-quoted url() built by GetPreviewStyle.
    /// </summary>
    private static string EscapeCssUrl(string value) =>
        value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("'", "\\'", StringComparison.Ordinal)
            .Replace(")", "\\)", StringComparison.Ordinal);

    private void SetStatus(string message, bool success)
    {
        StatusMessage = message;
        StatusIsSuccess = success;
    }

    private void ClearStatus()
    {
        // Also resets the success flag, so a cleared status never reads as success.
        StatusMessage = null;
        StatusIsSuccess = false;
    }
}
