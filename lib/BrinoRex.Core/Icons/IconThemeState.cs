/*
 * Stores each icon choice under its own preference key and reads it back on every property access,
 * so the values follow whichever user scope is current. Setters write only when the new value
 * differs from the one read now, then raise Changed. A scope switch raises Changed without writing
 * anything.
 */
namespace BrinoRex.Core.Icons;

/// <summary>
/// Keeps the icon choices in <see cref="IUserPreferences"/> (keys "icons.*") and reads them again
/// when the user scope changes.
/// </summary>
public sealed class IconThemeState : IIconThemeState, IDisposable
{
    /// <summary>
    /// Values saved earlier stay under these exact key strings, so renaming a key leaves those
    /// values unread.
    /// </summary>
    public const string ProviderKey = "icons.provider";
    public const string StyleKey = "icons.style";
    public const string SemanticNamesKey = "icons.semanticNames";
    public const string AllowProKey = "icons.allowPro";
    public const string ColorfulModeKey = "icons.colorful";
    public const string FallbackProviderKey = "icons.fallbackProvider";

    private readonly IUserPreferences _preferences;

    public IconThemeState(IUserPreferences preferences)
    {
        _preferences = preferences;
        // The handler stays subscribed until Dispose removes it.
        _preferences.ScopeChanged += OnScopeChanged;
    }

    public string ProviderId => _preferences.Get(ProviderKey, IconProviderRegistry.DefaultProviderId);

    public string StyleId => _preferences.Get(StyleKey, IconProviderRegistry.DefaultStyleId);

    public bool UseSemanticNames => _preferences.Get(SemanticNamesKey, true);

    public bool AllowProAssets => _preferences.Get(AllowProKey, false);

    /// <summary>
    /// The mode is stored as the enum name and parsed ignoring case. "ON" reads as On, and an
    /// unparseable string such as "blue" reads as Auto.
    /// </summary>
    public IconColorfulMode ColorfulMode =>
        Enum.TryParse(_preferences.Get(ColorfulModeKey, nameof(IconColorfulMode.Auto)), true, out IconColorfulMode mode) ? mode : IconColorfulMode.Auto;

    public string FallbackProviderId => _preferences.Get(FallbackProviderKey, IconProviderRegistry.DefaultProviderId);

    public event Action? Changed;

    public void SetProvider(string providerId) => Write(ProviderKey, providerId, ProviderId);

    public void SetStyle(string styleId) => Write(StyleKey, styleId, StyleId);

    public void SetUseSemanticNames(bool enabled) => Write(SemanticNamesKey, enabled, UseSemanticNames);

    public void SetAllowProAssets(bool enabled) => Write(AllowProKey, enabled, AllowProAssets);

    public void SetColorfulMode(IconColorfulMode mode) => Write(ColorfulModeKey, mode.ToString(), ColorfulMode.ToString());

    public void SetFallbackProvider(string providerId) => Write(FallbackProviderKey, providerId, FallbackProviderId);

    public void Dispose() => _preferences.ScopeChanged -= OnScopeChanged;

    /// <summary>
    /// Comparing with the current value skips both the file write and the event. For example,
    /// SetStyle("solid") for a fresh user compares against the default "solid", returns at once and
    /// stores nothing.
    /// </summary>
    private void Write<T>(string key, T value, T current)
    {
        if (EqualityComparer<T>.Default.Equals(value, current))
        {
            return;
        }

        _preferences.Set(key, value);
        Changed?.Invoke();
    }

    private void OnScopeChanged() => Changed?.Invoke();
}
