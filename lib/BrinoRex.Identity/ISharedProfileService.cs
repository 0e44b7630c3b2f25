namespace BrinoRex.Identity;

/// <summary>
/// Reads and edits the current user's shared profile.
/// </summary>
public interface ISharedProfileService
{
    /// <summary>Gets whether a shared profile is available in this app.</summary>
    bool IsEnabled { get; }

    /// <summary>Raised after the profile changed, with the new profile.</summary>
    event Action<SharedProfile>? ProfileChanged;

    /// <summary>Gets the current user's profile, or null when nobody is signed in.</summary>
    Task<SharedProfile?> GetSharedProfileAsync();

    /// <summary>Stores several fields at once (keys such as <c>displayName</c>, <c>bio</c>, <c>avatarUrl</c>).</summary>
    Task UpdateSharedProfileAsync(IDictionary<string, object?> updates);

    /// <summary>Stores one field.</summary>
    Task UpdateFieldAsync(string field, object? value);

    /// <summary>Reads the profile from the server into the local copy.</summary>
    Task SyncFromServerAsync();

    /// <summary>Gets one field of the current profile, or <paramref name="defaultValue"/>.</summary>
    T? GetField<T>(string field, T? defaultValue = default);
}
