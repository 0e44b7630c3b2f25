namespace BrinoRex.Core;

/// <summary>
/// The appearance to paint before the interactive UI starts: the resolved mode and the two neutral
/// background colours of that mode.
/// </summary>
public sealed record BrinoRexThemeSurfaceSnapshot(
    ThemeMode Mode,
    ThemeMode ResolvedMode,
    bool UseSystemPreference,
    string PrimarySeedHex,
    double FontScale,
    string NeutralBackground2Hex,
    string NeutralBackground3Hex,
    string? ResolvedUserScopeId)
{
    /// <summary>The light neutral backgrounds (surface, page).</summary>
    public const string LightBackground2Hex = "#fafafa";
    public const string LightBackground3Hex = "#f5f5f5";

    /// <summary>The dark neutral backgrounds (surface, page).</summary>
    public const string DarkBackground2Hex = "#1f1f1f";
    public const string DarkBackground3Hex = "#141414";

    /// <summary>
    /// Takes a snapshot of <paramref name="themeState"/>; with Auto chosen, <paramref name="systemMode"/>
    /// (else the state's system mode) decides the resolved mode.
    /// </summary>
    public static BrinoRexThemeSurfaceSnapshot FromThemeState(
        IThemeState themeState,
        ThemeMode? systemMode = null,
        string? resolvedUserScopeId = null)
    {
        ArgumentNullException.ThrowIfNull(themeState);
        bool useSystem = themeState.Mode == ThemeMode.Auto;
        ThemeMode resolved = useSystem
            ? (systemMode ?? themeState.SystemThemeActual) == ThemeMode.Dark ? ThemeMode.Dark : ThemeMode.Light
            : themeState.Mode;
        bool dark = resolved == ThemeMode.Dark;
        return new BrinoRexThemeSurfaceSnapshot(
            themeState.Mode,
            resolved,
            useSystem,
            themeState.PrimarySeedHex,
            themeState.FontScale,
            dark ? DarkBackground2Hex : LightBackground2Hex,
            dark ? DarkBackground3Hex : LightBackground3Hex,
            resolvedUserScopeId);
    }
}
