namespace BrinoRex.Core;

/// <summary>
/// Keeps the appearance choices in <see cref="IUserPreferences"/> (keys "theme.*"), so each user
/// scope has its own, and reads them again when the scope changes.
/// </summary>
public sealed class ThemeState : IThemeState, IDisposable
{
    public const string ModeKey = "theme.mode";
    public const string FontScaleKey = "theme.fontScale";
    public const string DesignStyleKey = "theme.designStyle";
    public const string PrimarySeedKey = "theme.primarySeed";
    public const string PrimaryNameKey = "theme.primaryName";
    public const string RecentColorsKey = "theme.recentColors";

    /// <summary>The most recent custom colours remembered.</summary>
    public const int MaxRecentColors = 8;

    public const double MinFontScale = 0.5;
    public const double MaxFontScale = 2.0;

    private readonly IUserPreferences _preferences;
    private ThemeMode _mode = ThemeMode.Light;
    private double _fontScale = 1.0;
    private UIDesignStyle _designStyle = UIDesignStyle.Fluent;
    private string _primarySeedHex = SxPalettes.DefaultPrimaryHex;
    private string _primaryName = "Color_Name_Blue";
    private IReadOnlyList<string> _recentColors = [];
    private ThemeMode _systemThemeActual = ThemeMode.Light;

    public ThemeState(IUserPreferences preferences)
    {
        _preferences = preferences;
        // Removed again in Dispose; until then the preferences keep this instance reachable.
        _preferences.ScopeChanged += Reload;
        Read();
    }

    public ThemeMode Mode => _mode;

    /// <summary>
    /// Auto follows the last system theme reported through SetSystemThemeActual, which is Light
    /// until one is reported.
    /// </summary>
    public ThemeMode ResolvedMode => _mode == ThemeMode.Auto ? _systemThemeActual : _mode;

    public ThemeMode SystemThemeActual => _systemThemeActual;

    public double FontScale => _fontScale;

    public UIDesignStyle DesignStyle => _designStyle;

    public string PrimarySeedHex => _primarySeedHex;

    public string PrimaryName => _primaryName;

    public IReadOnlyList<string> RecentColors => _recentColors;

    public string? InjectedBackgroundHex { get; private set; }

    public string? InjectedSurfaceHex { get; private set; }

    public event Action<ThemeMode>? ModeChanged;

    public event Action? Changed;

    public void SetMode(ThemeMode mode)
    {
        if (_mode == mode)
        {
            return;
        }

        _mode = mode;
        _preferences.Set(ModeKey, mode.ToString());
        ModeChanged?.Invoke(mode);
        Changed?.Invoke();
    }

    public void SetFontScale(double scale)
    {
        // The scale is clamped, then rounded to two places: 2.347 gives 2.0 and 1.234 gives 1.23.
        // A difference below 0.001 counts as no change, with no write and no event.
        double clamped = Math.Round(Math.Clamp(scale, MinFontScale, MaxFontScale), 2);
        if (Math.Abs(clamped - _fontScale) < 0.001)
        {
            return;
        }

        _fontScale = clamped;
        _preferences.Set(FontScaleKey, clamped);
        Changed?.Invoke();
    }

    public void SetDesignStyle(UIDesignStyle style)
    {
        if (_designStyle == style)
        {
            return;
        }

        _designStyle = style;
        _preferences.Set(DesignStyleKey, style.ToString());
        Changed?.Invoke();
    }

    public void SetPrimarySeedHex(string hex, bool addToRecent)
    {
        string? normalized = NormalizeHex(hex);
        if (normalized is null)
        {
            return;
        }

        // The comparison ignores case. The preference is written even when the colour is
        // unchanged.
        bool changed = !string.Equals(_primarySeedHex, normalized, StringComparison.OrdinalIgnoreCase);
        _primarySeedHex = normalized;
        _preferences.Set(PrimarySeedKey, normalized);
        if (addToRecent)
        {
            // The chosen colour moves to the front without duplicates, and the list is capped at
            // MaxRecentColors. Example: [a, b, c] plus b gives [b, a, c].
            var recent = new List<string> { normalized };
            recent.AddRange(_recentColors.Where(c => !string.Equals(c, normalized, StringComparison.OrdinalIgnoreCase)));
            _recentColors = recent.Take(MaxRecentColors).ToList();
            _preferences.Set(RecentColorsKey, _recentColors);
            // Adding to the recent list always raises Changed, even for the current colour.
            changed = true;
        }

        if (changed)
        {
            Changed?.Invoke();
        }
    }

    public void SetPrimaryName(string nameKey)
    {
        if (string.IsNullOrWhiteSpace(nameKey) || nameKey == _primaryName)
        {
            return;
        }

        _primaryName = nameKey;
        _preferences.Set(PrimaryNameKey, nameKey);
        Changed?.Invoke();
    }

    public void SetSystemThemeActual(ThemeMode mode)
    {
        // Anything but Dark, Auto included, is stored as Light.
        ThemeMode actual = mode == ThemeMode.Dark ? ThemeMode.Dark : ThemeMode.Light;
        if (_systemThemeActual == actual)
        {
            return;
        }

        _systemThemeActual = actual;
        Changed?.Invoke();
    }

    public void SetSystemInjectedColors(ThemeMode mode, string? backgroundHex, string? surfaceHex)
    {
        // Null becomes "", which NormalizeHex rejects, so the value is cleared. Changed is raised
        // on every call, with no equality check.
        InjectedBackgroundHex = NormalizeHex(backgroundHex ?? "");
        InjectedSurfaceHex = NormalizeHex(surfaceHex ?? "");
        Changed?.Invoke();
    }

    public void Reload()
    {
        // No ModeChanged: a mode read back from a user scope is no choice to push to the shared profile.
        Read();
        Changed?.Invoke();
    }

    public void Dispose() => _preferences.ScopeChanged -= Reload;

    private void Read()
    {
        _mode = Enum.TryParse(_preferences.Get(ModeKey, nameof(ThemeMode.Light)), true, out ThemeMode mode) ? mode : ThemeMode.Light;
        // A stored scale is clamped but not rounded, so it can differ from one SetFontScale would
        // store.
        _fontScale = Math.Clamp(_preferences.Get(FontScaleKey, 1.0), MinFontScale, MaxFontScale);
        _designStyle = Enum.TryParse(_preferences.Get(DesignStyleKey, nameof(UIDesignStyle.Fluent)), true, out UIDesignStyle style) ? style : UIDesignStyle.Fluent;
        // An invalid stored seed falls back to the default colour.
        _primarySeedHex = NormalizeHex(_preferences.Get(PrimarySeedKey, SxPalettes.DefaultPrimaryHex)) ?? SxPalettes.DefaultPrimaryHex;
        _primaryName = _preferences.Get(PrimaryNameKey, "Color_Name_Blue");
        // Recent colours are taken as stored, neither normalized nor capped.
        _recentColors = _preferences.Get<List<string>?>(RecentColorsKey, null) ?? [];
    }

    /// <summary>Returns "#rrggbb" in lower case, or null when <paramref name="hex"/> is not a colour of that form (or "#rgb").</summary>
    public static string? NormalizeHex(string hex)
    {
        // TrimStart drops every leading '#', so "##abc" is accepted too.
        string value = hex.Trim().TrimStart('#');
        if (value.Length == 3)
        {
            // Each digit of the short form is doubled: "#ABC" becomes "aabbcc" and then "#aabbcc".
            value = string.Concat(value.Select(c => new string(c, 2)));
        }

        return value.Length == 6 && value.All(Uri.IsHexDigit) ? "#" + value.ToLowerInvariant() : null;
    }
}
