namespace BrinoRex.Core.Services;

/// <summary>
/// The program's own settings (not appearance): window, languages being learnt, speech, sync and
/// developer switches. Kept across restarts.
/// </summary>
public interface IAppSettingsService
{
    bool IsFullScreen { get; set; }

    /// <summary>Gets or sets whether the font scale follows the device; a manual scale turns it off.</summary>
    bool AutoFontScale { get; set; }

    /// <summary>Gets or sets the user's native language (culture name), or null.</summary>
    string? NativeLanguage { get; set; }

    /// <summary>Gets or sets the language the user learns (culture name), or null.</summary>
    string? SecondLanguage { get; set; }

    /// <summary>Gets or sets the preferred voice gender: 0 all, 1 male, 2 female, 3 neutral.</summary>
    int TtsPreferredGender { get; set; }

    bool AutoSync { get; set; }

    bool ExperimentalEnabled { get; set; }

    bool DebugEnabled { get; set; }

    /// <summary>Gets or sets the port of the local diagnostics endpoint; 0 picks one.</summary>
    int DiagnosticsEndpointPort { get; set; }

    /// <summary>Raised after any setting changed.</summary>
    event Action? Changed;
}
