namespace BrinoRex.Core;

/// <summary>
/// Holds the user's appearance choices: light/dark mode, accent colour, font scale and design style.
/// The choices are kept per user in <see cref="IUserPreferences"/>.
/// </summary>
public interface IThemeState
{
    /// <summary>Gets the chosen mode (may be <see cref="ThemeMode.Auto"/>).</summary>
    ThemeMode Mode { get; }

    /// <summary>Gets the mode actually shown: the chosen one, or the system's when the choice is Auto.</summary>
    ThemeMode ResolvedMode { get; }

    /// <summary>Gets the mode the operating system (or browser) reports.</summary>
    ThemeMode SystemThemeActual { get; }

    /// <summary>Gets the font scale, 1.0 being 100%.</summary>
    double FontScale { get; }

    /// <summary>Gets the design style.</summary>
    UIDesignStyle DesignStyle { get; }

    /// <summary>Gets the accent (seed) colour as "#rrggbb".</summary>
    string PrimarySeedHex { get; }

    /// <summary>Gets the localizer key of the accent colour's name.</summary>
    string PrimaryName { get; }

    /// <summary>Gets the custom colours picked lately, newest first.</summary>
    IReadOnlyList<string> RecentColors { get; }

    /// <summary>Gets the background colours the platform injected for the first paint, if any.</summary>
    string? InjectedBackgroundHex { get; }

    /// <summary>Gets the secondary background colour the platform injected for the first paint, if any.</summary>
    string? InjectedSurfaceHex { get; }

    /// <summary>Sets the mode.</summary>
    void SetMode(ThemeMode mode);

    /// <summary>Sets the font scale (clamped to 0.5–2.0).</summary>
    void SetFontScale(double scale);

    /// <summary>Sets the design style.</summary>
    void SetDesignStyle(UIDesignStyle style);

    /// <summary>Sets the accent colour; <paramref name="addToRecent"/> records it among the recent colours.</summary>
    void SetPrimarySeedHex(string hex, bool addToRecent);

    /// <summary>Sets the localizer key of the accent colour's name.</summary>
    void SetPrimaryName(string nameKey);

    /// <summary>Records the mode the system reports; with <see cref="ThemeMode.Auto"/> chosen it is the one shown.</summary>
    void SetSystemThemeActual(ThemeMode mode);

    /// <summary>Records the background colours the platform uses for the given mode before the first paint.</summary>
    void SetSystemInjectedColors(ThemeMode mode, string? backgroundHex, string? surfaceHex);

    /// <summary>Reads every choice again from the preferences of the current user scope.</summary>
    void Reload();

    /// <summary>Raised after <see cref="SetMode"/> changed the mode, with the new mode (not on <see cref="Reload"/>).</summary>
    event Action<ThemeMode>? ModeChanged;

    /// <summary>Raised after any appearance value changed.</summary>
    event Action? Changed;
}
