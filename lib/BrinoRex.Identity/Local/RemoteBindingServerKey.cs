using ServerProfileModel = BrinoRex.Identity.ServerProfile.ServerProfile;

namespace BrinoRex.Identity.Local;

/// <summary>
/// The key under which a local user's binding to one server is kept
/// (<see cref="LocalUser.RemoteBindings"/>): the auth server's URL, lower-cased without a trailing
/// slash, and the realm after a <c>#</c> when there is one, e.g. <c>http://127.0.0.1:5100#brinorex</c>.
/// </summary>
public static class RemoteBindingServerKey
{
    /// <summary>Gets the key of the profile's auth server, or null when the profile has no auth URL.</summary>
    public static string? Create(ServerProfileModel? profile)
        => profile is null ? null : Create(profile.AuthServer?.Url, profile.AuthServer?.Realm);

    /// <summary>Gets the key of an auth server URL and realm, or null when the URL is blank.</summary>
    public static string? Create(string? authUrl, string? realm)
    {
        if (string.IsNullOrWhiteSpace(authUrl))
            return null;

        var url = authUrl.Trim().TrimEnd('/').ToLowerInvariant();
        return string.IsNullOrWhiteSpace(realm) ? url : url + "#" + realm.Trim();
    }

    /// <summary>
    /// Finds the user's binding for the profile's server: the exact key first, then a key written
    /// in another spelling of the same URL, then one keyed by the profile id. Null when none.
    /// </summary>
    public static KeyValuePair<string, LocalUserRemoteBinding>? FindBindingEntry(LocalUser? user, ServerProfileModel? profile)
    {
        if (user?.RemoteBindings is not { Count: > 0 } bindings || profile is null)
            return null;

        var key = Create(profile);
        if (key is not null)
        {
            if (bindings.TryGetValue(key, out var exact))
                return new KeyValuePair<string, LocalUserRemoteBinding>(key, exact);

            foreach (var entry in bindings)
            {
                if (string.Equals(Normalize(entry.Key), key, StringComparison.Ordinal))
                    return entry;
            }
        }

        if (!string.IsNullOrWhiteSpace(profile.Id) && bindings.TryGetValue(profile.Id, out var byId))
            return new KeyValuePair<string, LocalUserRemoteBinding>(profile.Id, byId);

        return null;
    }

    private static string? Normalize(string storedKey)
    {
        var hash = storedKey.IndexOf('#');
        return hash < 0
            ? Create(storedKey, null)
            : Create(storedKey[..hash], storedKey[(hash + 1)..]);
    }
}
