namespace BrinoRex.Core.Icons;

/// <summary>How an icon is drawn: the classes of its element and, for ligature fonts, its text.</summary>
public sealed record SxResolvedIcon(string CssClass, string? Text, string ProviderId);

/// <summary>
/// Turns an icon name into the classes of the chosen icon set. Names are semantic ("action.save"),
/// bare ("trash-can", the Font Awesome names the pages use) or full class lists ("fa-solid fa-bars"),
/// which pass through unchanged.
/// </summary>
public static class SxIconResolver
{
    public static SxResolvedIcon Resolve(IIconThemeState theme, IIconProviderRegistry registry, string name, string? styleOverride = null)
    {
        string trimmed = name.Trim();
        if (trimmed.Contains(' ') || trimmed.StartsWith("fa-", StringComparison.Ordinal))
        {
            return new SxResolvedIcon(trimmed, null, "");
        }

        SxIconProviderManifest? provider = registry.TryGetProvider(theme.ProviderId, out var chosen)
            ? chosen
            : registry.Providers.FirstOrDefault();
        if (provider is null)
        {
            return new SxResolvedIcon(trimmed, null, "");
        }

        string iconName = trimmed;
        bool semantic = trimmed.Contains('.');
        if (semantic && !provider.Aliases.TryGetValue(trimmed, out iconName!))
        {
            // A semantic name the chosen set lacks is drawn by the fallback set.
            if (registry.TryGetProvider(theme.FallbackProviderId, out var fallback) && fallback.Aliases.TryGetValue(trimmed, out var alias))
            {
                provider = fallback;
                iconName = alias;
            }
            else
            {
                iconName = trimmed[(trimmed.LastIndexOf('.') + 1)..];
            }
        }

        SxIconStyleManifest? style = FindStyle(provider, styleOverride, theme.AllowProAssets)
            ?? FindStyle(provider, theme.StyleId, theme.AllowProAssets)
            ?? FindStyle(provider, provider.DefaultStyleId, allowPro: true)
            ?? provider.Styles.FirstOrDefault();
        string styleClass = style?.CssClass ?? "";

        string colorClass = theme.ColorfulMode switch
        {
            IconColorfulMode.On => " sx-icon--colorful",
            IconColorfulMode.Off => " sx-icon--mono",
            _ => "",
        };

        if (provider.Renderer == SxIconRenderer.CssFont && string.IsNullOrEmpty(provider.NamePrefix))
        {
            // A ligature font: the icon's name is its text.
            return new SxResolvedIcon($"{provider.ProviderClass} {styleClass}{colorClass}".Trim(), iconName.Replace('-', '_'), provider.Id);
        }

        return new SxResolvedIcon($"{provider.ProviderClass} {styleClass} {provider.NamePrefix}{iconName}{colorClass}".Trim(), null, provider.Id);
    }

    private static SxIconStyleManifest? FindStyle(SxIconProviderManifest provider, string? styleId, bool allowPro) =>
        string.IsNullOrWhiteSpace(styleId)
            ? null
            : provider.Styles.FirstOrDefault(s =>
                string.Equals(s.Id, styleId, StringComparison.OrdinalIgnoreCase) && (allowPro || s.LicenseTier != SxIconLicenseTier.Pro));
}
