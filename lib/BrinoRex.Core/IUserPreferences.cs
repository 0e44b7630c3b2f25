namespace BrinoRex.Core;

/// <summary>
/// Small typed values remembered per user scope (the signed-in user, the guest, or the device
/// before anybody signed in).
/// </summary>
public interface IUserPreferences
{
    /// <summary>Gets the current user scope id, or null for the device scope.</summary>
    string? UserId { get; }

    /// <summary>Gets the value under <paramref name="key"/>, or <paramref name="defaultValue"/> when none is stored or it does not read as <typeparamref name="T"/>.</summary>
    T Get<T>(string key, T defaultValue);

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/> in the current scope.</summary>
    void Set<T>(string key, T value);

    /// <summary>Removes the value under <paramref name="key"/>.</summary>
    void Remove(string key);

    /// <summary>Switches the scope the values are read from and written to.</summary>
    void SetUserId(string? userId);

    /// <summary>Raised after the scope changed, so every value may read differently.</summary>
    event Action? ScopeChanged;
}

/// <summary>
/// Implemented by preference stores that tell about a single value's change.
/// </summary>
public interface IUserPreferencesChangeNotifier
{
    /// <summary>Raised after the value under the given key changed.</summary>
    event Action<string>? PreferenceChanged;
}

/// <summary>
/// The store that keeps the user preferences; sync keeps it in step with the user's other devices.
/// </summary>
public interface IUserPreferenceSyncStore
{
}

/// <summary>
/// Implemented by preference stores that can load a user's scope ahead of switching to it.
/// </summary>
public interface IUserPreferenceSyncWarmup
{
    /// <summary>Loads the values of <paramref name="userId"/>'s scope, so switching to it reads them at once.</summary>
    Task PreloadUserAsync(string userId, CancellationToken cancellationToken = default);
}
