// ============================================================
// BrinoRex
// Module: BrinoRex.App
// Purpose: Bridges profile preferences between SharedProfile, locale, and theme state.
// Responsibilities: Apply profile-backed preferences at startup and update profile fields when local UI preferences change.
// Domain context: BrinoRex app.
// Architectural constraints: Must avoid recursive sync loops between local preference changes and incoming profile updates.
// ============================================================

using BrinoRex.Core;
using BrinoRex.Identity;

namespace BrinoRex.App.Sync;

/// <summary>
/// Keeps app-level profile preferences in sync with shared UI state.
/// </summary>
public sealed class SharedProfilePreferenceBridge : IDisposable
{
    private readonly ISharedProfileService _sharedProfileService;
    private readonly ILocaleState _localeState;
    private readonly IThemeState _themeState;
    private readonly IUserPreferences _userPreferences;

    /// <summary>
    /// Set once by Initialize and cleared by Dispose, so a second Initialize does not add duplicate
    /// handlers and Dispose only unsubscribes what was actually subscribed.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// A counter rather than a flag, so overlapping applies nest: two applies in flight move the
    /// depth 0 → 1 → 2 → 1 → 0, and suppression lifts only when the last one exits.
    /// </summary>
    private int _suppressionDepth;

    /// <summary>
    /// Initializes a new instance of <see cref="SharedProfilePreferenceBridge" />.
    /// </summary>
    /// <param name="sharedProfileService">Profile service.</param>
    /// <param name="localeState">Current locale state.</param>
    /// <param name="themeState">Current theme state.</param>
    /// <param name="userPreferences">Low-level storage for fields without dedicated state services.</param>
    public SharedProfilePreferenceBridge(
        ISharedProfileService sharedProfileService,
        ILocaleState localeState,
        IThemeState themeState,
        IUserPreferences userPreferences)
    {
        _sharedProfileService = sharedProfileService ?? throw new ArgumentNullException(nameof(sharedProfileService));
        _localeState = localeState ?? throw new ArgumentNullException(nameof(localeState));
        _themeState = themeState ?? throw new ArgumentNullException(nameof(themeState));
        _userPreferences = userPreferences ?? throw new ArgumentNullException(nameof(userPreferences));
    }

    /// <summary>
    /// Initializes event subscriptions.
    /// </summary>
    public void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;

        // From here, incoming profile changes flow to local state, and local culture and theme
        // changes flow back to the profile.
        _sharedProfileService.ProfileChanged += HandleProfileChanged;
        _localeState.CultureChanged += HandleCultureChanged;
        _themeState.ModeChanged += HandleThemeModeChanged;
    }

    /// <summary>
    /// Applies the latest shared profile to local preference state without echoing changes back immediately.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task ApplyCurrentProfileAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A null profile is passed through unchanged; ApplySharedProfileAsync returns early for it
        // without touching any state.
        var profile = await _sharedProfileService.GetSharedProfileAsync().ConfigureAwait(false);
        await ApplySharedProfileAsync(profile, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies a specific profile to local preference state.
    /// </summary>
    /// <param name="profile">Profile to apply.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    public async Task ApplySharedProfileAsync(SharedProfile? profile, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (profile is null)
        {
            return;
        }

        // While the depth is above zero, HandleCultureChanged and HandleThemeModeChanged return
        // early, so a change made here on behalf of the profile is not pushed back as a profile
        // update.
        EnterSuppression();

        try
        {
            // Blank languages are skipped, and the comparison ignores case, so a profile value of
            // "en-us" against a current culture of "en-US" makes no SetCulture call.
            if (!string.IsNullOrWhiteSpace(profile.PreferredLanguage) &&
                !string.Equals(_localeState.CultureName, profile.PreferredLanguage, StringComparison.OrdinalIgnoreCase))
            {
                _localeState.SetCulture(profile.PreferredLanguage);
            }

            // An unrecognised or missing theme string makes TryMapThemePreference return false,
            // leaving the current theme as it is.
            if (TryMapThemePreference(profile.ThemePreference, out var mode) &&
                _themeState.Mode != mode)
            {
                _themeState.SetMode(mode);
            }

            if (!string.IsNullOrWhiteSpace(profile.Timezone))
            {
                // Timezone has no state service here, so it is written straight into user
                // preferences under this key.
                _userPreferences.Set("profile_timezone", profile.Timezone);
            }
        }
        finally
        {
            // Runs even if SetCulture or SetMode throws, so the depth cannot stay raised and
            // silence later local changes.
            ExitSuppression();
        }
    }

    private void HandleProfileChanged(SharedProfile profile)
    {
        // The returned task is discarded, so the event handler returns without waiting for the
        // apply to finish.
        _ = ApplySharedProfileAsync(profile);
    }

    private void HandleCultureChanged(LocaleChangedEventArgs args)
    {
        if (IsSuppressed)
        {
            return;
        }

        // PushFieldIfChangedAsync rereads the profile and compares before writing, so re-selecting
        // the profile's current culture sends no update.
        _ = PushFieldIfChangedAsync("preferredLanguage", args.NewCulture);
    }

    private void HandleThemeModeChanged(ThemeMode mode)
    {
        if (IsSuppressed)
        {
            return;
        }

        // A mode outside Light, Dark and System maps to null and is not pushed.
        var value = MapThemeMode(mode);
        if (value is null)
        {
            return;
        }

        _ = PushFieldIfChangedAsync("themePreference", value);
    }

    private async Task PushFieldIfChangedAsync(string field, string value)
    {
        // A blank value never overwrites a profile field.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // The profile is fetched fresh on every push rather than cached, so the comparison uses
        // the service's current copy.
        var profile = await _sharedProfileService.GetSharedProfileAsync().ConfigureAwait(false);
        if (profile is null)
        {
            return;
        }

        // A field name not listed here yields null, which never equals the non-blank value, so the
        // update is always sent for it.
        var current = field switch
        {
            "preferredLanguage" => profile.PreferredLanguage,
            "themePreference" => profile.ThemePreference,
            "timezone" => profile.Timezone,
            _ => null
        };

        // For example, a stored theme of "Dark" against a pushed "dark" matches, so no
        // UpdateFieldAsync call is made.
        if (string.Equals(current, value, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        await _sharedProfileService.UpdateFieldAsync(field, value).ConfigureAwait(false);
    }

    private bool IsSuppressed => _suppressionDepth > 0;

    private void EnterSuppression()
    {
        _suppressionDepth++;
    }

    private void ExitSuppression()
    {
        // Keeps the depth from going negative, which would otherwise let a later Enter leave
        // IsSuppressed false.
        if (_suppressionDepth > 0)
        {
            _suppressionDepth--;
        }
    }

    private static bool TryMapThemePreference(string? themePreference, out ThemeMode mode)
    {
        // Trimming and lowering make the match tolerant: " Dark " becomes "dark" and maps to
        // ThemeMode.Dark.
        switch (themePreference?.Trim().ToLowerInvariant())
        {
            case "light":
                mode = ThemeMode.Light;
                return true;
            case "dark":
                mode = ThemeMode.Dark;
                return true;
            case "system":
                mode = ThemeMode.System;
                return true;
            default:
                // The out parameter must be assigned on every path; callers ignore this value
                // because the method returns false.
                mode = ThemeMode.Light;
                return false;
        }
    }

    private static string? MapThemeMode(ThemeMode mode)
    {
        // The inverse of TryMapThemePreference for the three known modes, producing the lowercase
        // strings it accepts.
        return mode switch
        {
            ThemeMode.Light => "light",
            ThemeMode.Dark => "dark",
            ThemeMode.System => "system",
            _ => null
        };
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Disposing a bridge that was never initialized, or was already disposed, does nothing.
        if (!_initialized)
        {
            return;
        }

        _sharedProfileService.ProfileChanged -= HandleProfileChanged;
        _localeState.CultureChanged -= HandleCultureChanged;
        _themeState.ModeChanged -= HandleThemeModeChanged;

        // Clearing the flag lets a later Initialize subscribe again.
        _initialized = false;
    }
}
