/*
 * Every property reads its "app.*" key from IUserPreferences with a default and writes it through
 * Write, and several of them correct bad values both when read and when written. How Changed gets
 * raised depends on the store. If the store reports single keys, Changed fires from
 * OnPreferenceChanged and only for keys with the "app." prefix. If it does not, Write raises
 * Changed itself. A scope change always raises it. Dispose removes both handlers, so the service
 * stops receiving store events.
 */
namespace BrinoRex.Core.Services;

/// <summary>
/// Keeps the app settings in <see cref="IUserPreferences"/> under "app.*" keys, so that a change
/// made anywhere (a setting page, sync) reaches every listener of the key, such as the speech page
/// on "app.ttsGender".
/// </summary>
public sealed class AppSettingsService : IAppSettingsService, IDisposable
{
    public const string KeyPrefix = "app.";
    public const string IsFullScreenKey = "app.fullScreen";
    public const string AutoFontScaleKey = "app.autoFontScale";
    public const string NativeLanguageKey = "app.nativeLanguage";
    public const string SecondLanguageKey = "app.secondLanguage";
    public const string TtsGenderKey = "app.ttsGender";
    public const string AutoSyncKey = "app.autoSync";
    public const string ExperimentalKey = "app.experimental";
    public const string DebugKey = "app.debug";
    public const string DiagnosticsEndpointPortKey = "app.diagnosticsEndpointPort";

    private readonly IUserPreferences _preferences;
    private readonly IUserPreferencesChangeNotifier? _notifier;

    public AppSettingsService(IUserPreferences preferences)
    {
        _preferences = preferences;
        // When the store does not implement the notifier this is null, and Write raises Changed
        // itself after each Set.
        _notifier = preferences as IUserPreferencesChangeNotifier;
        _preferences.ScopeChanged += OnScopeChanged;
        if (_notifier is not null)
        {
            _notifier.PreferenceChanged += OnPreferenceChanged;
        }
    }

    public bool IsFullScreen { get => _preferences.Get(IsFullScreenKey, false); set => Write(IsFullScreenKey, value); }

    public bool AutoFontScale { get => _preferences.Get(AutoFontScaleKey, false); set => Write(AutoFontScaleKey, value); }

    /// <summary>
    /// Blank turns empty or whitespace-only text into null on both read and write, so writing "  "
    /// stores null and reads back as null.
    /// </summary>
    public string? NativeLanguage { get => Blank(_preferences.Get<string?>(NativeLanguageKey, null)); set => Write(NativeLanguageKey, Blank(value)); }

    public string? SecondLanguage { get => Blank(_preferences.Get<string?>(SecondLanguageKey, null)); set => Write(SecondLanguageKey, Blank(value)); }

    public int TtsPreferredGender
    {
        // A stored value outside 0..3, such as 7, reads as 0, and writing -1 stores 0.
        get => _preferences.Get(TtsGenderKey, 0) is var gender and >= 0 and <= 3 ? gender : 0;
        set => Write(TtsGenderKey, value is >= 0 and <= 3 ? value : 0);
    }

    /// <summary>
    /// Unlike the other flags, this defaults to true when the key is absent.
    /// </summary>
    public bool AutoSync { get => _preferences.Get(AutoSyncKey, true); set => Write(AutoSyncKey, value); }

    public bool ExperimentalEnabled { get => _preferences.Get(ExperimentalKey, false); set => Write(ExperimentalKey, value); }

    public bool DebugEnabled { get => _preferences.Get(DebugKey, false); set => Write(DebugKey, value); }

    public int DiagnosticsEndpointPort
    {
        // Only 1..65535 is kept. A stored 70000 reads as 0, and writing 0 or a negative number
        // stores 0.
        get => _preferences.Get(DiagnosticsEndpointPortKey, 0) is var port and > 0 and <= 65535 ? port : 0;
        set => Write(DiagnosticsEndpointPortKey, value is > 0 and <= 65535 ? value : 0);
    }

    public event Action? Changed;

    /// <summary>
    /// Removes the same handlers the constructor added, so the store no longer calls into this
    /// instance.
    /// </summary>
    public void Dispose()
    {
        _preferences.ScopeChanged -= OnScopeChanged;
        if (_notifier is not null)
        {
            _notifier.PreferenceChanged -= OnPreferenceChanged;
        }
    }

    private void Write<T>(string key, T value)
    {
        _preferences.Set(key, value);
        // A store that tells about single keys raises Changed through OnPreferenceChanged.
        if (_notifier is null)
        {
            Changed?.Invoke();
        }
    }

    private void OnPreferenceChanged(string key)
    {
        // The ordinal prefix test means keys of other groups, such as "ui.theme", never raise
        // Changed.
        if (key.StartsWith(KeyPrefix, StringComparison.Ordinal))
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// A scope change can alter every key at once, so it raises Changed without checking any key.
    /// </summary>
    private void OnScopeChanged() => Changed?.Invoke();

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
