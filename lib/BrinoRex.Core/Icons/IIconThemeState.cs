namespace BrinoRex.Core.Icons;

/// <summary>Whether icons show in colour: always, never, or where the icon set has colour art.</summary>
public enum IconColorfulMode
{
    Auto,
    On,
    Off,
}

/// <summary>How an icon set draws its icons.</summary>
public enum SxIconRenderer
{
    CssFont,
    SvgSprite,
    LucideSvg,
    InlineSvg,
    Image,
}

/// <summary>The licence tier of an icon set or style; Pro is a user toggle, nothing checks a purchase.</summary>
public enum SxIconLicenseTier
{
    Free,
    Pro,
}

/// <summary>A style of an icon set (solid, regular, outlined…).</summary>
/// <param name="Id">The style id.</param>
/// <param name="DisplayName">The shown name.</param>
/// <param name="LicenseTier">Whether the style needs Pro assets.</param>
/// <param name="CssClass">The class(es) an icon of this style carries, such as "fa-solid".</param>
public sealed record SxIconStyleManifest(string Id, string DisplayName, SxIconLicenseTier LicenseTier, string CssClass);

/// <summary>
/// Describes an icon set: its styles, how it draws, and how semantic names (such as
/// "action.save") map to its own icon names.
/// </summary>
public sealed record SxIconProviderManifest(
    string Id,
    string DisplayName,
    SxIconRenderer Renderer,
    SxIconLicenseTier LicenseTier,
    IReadOnlyList<SxIconStyleManifest> Styles,
    string? DefaultStyleId,
    IReadOnlyDictionary<string, string> Aliases)
{
    /// <summary>Gets the class every icon of this set carries, such as "sx-icon-fa".</summary>
    public string ProviderClass { get; init; } = "sx-icon-" + Id;

    /// <summary>Gets the prefix put before an icon's own name to make its class, such as "fa-".</summary>
    public string NamePrefix { get; init; } = "";
}

/// <summary>
/// The user's icon choices: icon set, style, colour mode, whether semantic names are used, whether
/// Pro assets may be used, and the set that fills gaps. Kept per user.
/// </summary>
public interface IIconThemeState
{
    string ProviderId { get; }

    string StyleId { get; }

    bool UseSemanticNames { get; }

    bool AllowProAssets { get; }

    IconColorfulMode ColorfulMode { get; }

    /// <summary>Gets the icon set used for names the chosen set does not know.</summary>
    string FallbackProviderId { get; }

    void SetProvider(string providerId);

    void SetStyle(string styleId);

    void SetUseSemanticNames(bool enabled);

    void SetAllowProAssets(bool enabled);

    void SetColorfulMode(IconColorfulMode mode);

    void SetFallbackProvider(string providerId);

    /// <summary>Raised after any choice changed.</summary>
    event Action? Changed;
}

/// <summary>
/// The icon sets the program knows.
/// </summary>
public interface IIconProviderRegistry
{
    IReadOnlyList<SxIconProviderManifest> Providers { get; }

    /// <summary>Finds a set by id (ignoring case).</summary>
    bool TryGetProvider(string? providerId, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SxIconProviderManifest? provider);
}
