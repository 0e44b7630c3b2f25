/*
 * Keeps a shared profile for the signed-in local user. The profile is built from the local user
 * store and, when a data server and an authenticated sync session are available, merged with a
 * server copy over HTTP. Updates are written locally first and then sent as a PATCH; avatar clears
 * and data-URL images go to a separate avatar endpoint. SyncFromServerAsync pulls the server copy,
 * or pushes the local one when the server answers 404. Server results are written back into the
 * local user and into _cachedProfile, ProfileChanged carries the new profile, and 401 or 403
 * responses fall back to the local profile.
 */
using BrinoRex.Core.Identity;
using BrinoRex.Core.Sync;
using BrinoRex.Identity;
using BrinoRex.Identity.Local;
using BrinoRex.Identity.ServerProfile;
using System.Net.Http.Json;
using System.Text.Json;

namespace BrinoRex.App.Sync;

public sealed class RemoteSharedProfileService : ISharedProfileService
{
    private readonly ILocalUserService _localUserService;
    private readonly ICurrentUser _currentUser;
    private readonly IRemoteSyncSessionService _remoteSyncSession;
    private readonly IServerProfileService _serverProfileService;
    /// <summary>
    /// Optional: when present, GetActiveProfileAsync asks it for the active server profile instead
    /// of _serverProfileService.
    /// </summary>
    private readonly IBrinoRexServerProfileBootstrapper? _serverProfileBootstrapper;
    /// <summary>
    /// Optional: when present and not authenticated, ResolveRemoteContextAsync returns null, so
    /// profile edits stay local.
    /// </summary>
    private readonly ICurrentUserProvider? _syncUser;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Holds a single user's profile; it is replaced when a different user id resolves and set to
    /// null when no user resolves.
    /// </summary>
    private SharedProfile? _cachedProfile;

    public RemoteSharedProfileService(
        ILocalUserService localUserService,
        ICurrentUser currentUser,
        IRemoteSyncSessionService remoteSyncSession,
        IServerProfileService serverProfileService,
        HttpClient httpClient,
        IBrinoRexServerProfileBootstrapper? serverProfileBootstrapper = null,
        ICurrentUserProvider? syncUser = null)
    {
        _localUserService = localUserService;
        _currentUser = currentUser;
        _remoteSyncSession = remoteSyncSession;
        _serverProfileService = serverProfileService;
        _httpClient = httpClient;
        _serverProfileBootstrapper = serverProfileBootstrapper;
        _syncUser = syncUser;
    }

    /// <summary>
    /// Always true for this remote-backed implementation.
    /// </summary>
    public bool IsEnabled => true;
    /// <summary>
    /// Raised with _cachedProfile after updates, successful syncs and authorization failures.
    /// </summary>
    public event Action<SharedProfile>? ProfileChanged;

    public async Task<SharedProfile?> GetSharedProfileAsync()
    {
        var localUser = await ResolveCurrentLocalUserAsync().ConfigureAwait(false);
        if (localUser is null)
        {
            _cachedProfile = null;
            return null;
        }

        // The cache is reused only when its UserId matches ordinally; otherwise it is rebuilt from
        // local data alone, with no network call.
        if (!IsCachedProfileForUser(localUser.UserId))
        {
            _cachedProfile = BuildProfile(localUser);
        }

        return _cachedProfile;
    }

    public async Task UpdateSharedProfileAsync(IDictionary<string, object?> updates)
    {
        var localUser = await ResolveCurrentLocalUserAsync().ConfigureAwait(false);
        if (localUser is null)
            return;

        // Updates are applied in dictionary order, so when both "avatar" and "avatarUrl" are
        // given, the later one decides the local AvatarUrl.
        var updatedLocalUser = await _localUserService.UpdateUserAsync(
            localUser.UserId,
            user =>
            {
                foreach (var (key, value) in updates)
                    ApplyFieldToLocalUser(user, key, value);
            }).ConfigureAwait(false);

        // The cache holds the local edit before any network call, so a remote failure still leaves
        // the edit cached and visible to listeners.
        _cachedProfile = BuildProfile(updatedLocalUser);

        var remoteContext = await ResolveRemoteContextAsync(updatedLocalUser).ConfigureAwait(false);
        if (remoteContext is not null)
        {
            try
            {
                // The case-insensitive copy lets TryGetAvatarUpdate find "AvatarUrl" or
                // "avatarurl", and leaves the caller's dictionary untouched. If updates holds two
                // keys that differ only in case, this constructor throws ArgumentException, which
                // the general catch below rethrows.
                var remoteUpdates = new Dictionary<string, object?>(updates, StringComparer.OrdinalIgnoreCase);
                string? avatarValue = null;
                // A blank value or data URL is taken out of the PATCH and handled through the
                // avatar endpoint. An ordinary URL string stays in the PATCH, yet avatarValue is
                // still set.
                if (TryGetAvatarUpdate(remoteUpdates, out avatarValue) && ShouldHandleAvatarOutOfBand(avatarValue))
                {
                    remoteUpdates.Remove("avatarUrl");
                    remoteUpdates.Remove("avatar");
                }

                SharedProfile? remoteProfile = null;
                // Only server-known fields pass, so email and custom keys are kept local only.
                var patchUpdates = FilterRemoteUpdates(remoteUpdates);
                if (patchUpdates.Count > 0)
                {
                    remoteProfile = await PatchRemoteProfileAsync(remoteContext, patchUpdates).ConfigureAwait(false);
                }

                // An ordinary URL matches neither branch below, because the PATCH already carried
                // it.
                if (avatarValue is not null)
                {
                    if (string.IsNullOrWhiteSpace(avatarValue))
                    {
                        // Overwrites any PATCH result, so the last server response decides what is
                        // written back.
                        remoteProfile = await DeleteRemoteAvatarAsync(remoteContext).ConfigureAwait(false);
                    }
                    else if (IsDataUrlAvatarUpload(avatarValue))
                    {
                        remoteProfile = await UploadRemoteAvatarAsync(remoteContext, avatarValue).ConfigureAwait(false);
                    }
                }

                // Null when nothing was sent or the server body was JSON null; the cache then
                // keeps the local build.
                if (remoteProfile is not null)
                {
                    var refreshedLocalUser = await ApplyRemoteProfileToLocalUserAsync(updatedLocalUser.UserId, remoteProfile).ConfigureAwait(false);
                    _cachedProfile = BuildProfile(refreshedLocalUser, remoteProfile);
                }
            }
            catch (HttpRequestException ex) when (IsAuthorizationFailure(ex.StatusCode))
            {
                // The status code comes from EnsureSuccessStatusCode in the remote helpers. The
                // failure is not rethrown: the handler resets the cache and raises ProfileChanged,
                // and the event below is raised again.
                await HandleAuthorizationFailureAsync(updatedLocalUser, ex.StatusCode).ConfigureAwait(false);
            }
            catch
            {
                // The local edit is kept: listeners see it before the failure reaches the caller.
                ProfileChanged?.Invoke(_cachedProfile);
                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
        }

        // Raised on every call that resolves a local user, including when no remote context
        // exists or the remote call fails, so listeners see the local edit even offline.
        ProfileChanged?.Invoke(_cachedProfile);
    }

    /// <summary>
    /// Wraps one field in a dictionary; an empty dictionary is never sent here, so the local update
    /// always runs for a resolved user.
    /// </summary>
    public Task UpdateFieldAsync(string field, object? value)
    {
        return UpdateSharedProfileAsync(new Dictionary<string, object?>
        {
            [field] = value
        });
    }

    /// <summary>
    /// Pulls the server profile into the local user; with no user or no remote context, it only
    /// resets or rebuilds the cache and raises no event.
    /// </summary>
    public async Task SyncFromServerAsync()
    {
        var localUser = await ResolveCurrentLocalUserAsync().ConfigureAwait(false);
        if (localUser is null)
        {
            _cachedProfile = null;
            return;
        }

        var remoteContext = await ResolveRemoteContextAsync(localUser).ConfigureAwait(false);
        if (remoteContext is null)
        {
            _cachedProfile = BuildProfile(localUser);
            return;
        }

        var request = CreateAuthorizedRequest(HttpMethod.Get, remoteContext.ProfileUrl, remoteContext.AccessToken);
        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);

        // A 404 means the server has no shared profile for this user yet (a first bind): the local
        // profile is pushed, so the account starts with it instead of a blank one.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // UpdateSharedProfileAsync resolves the user and refreshes the session again. A null
            // AvatarUrl becomes an empty avatar value there, so the avatar DELETE call runs along
            // with the PATCH.
            await UpdateSharedProfileAsync(new Dictionary<string, object?>
            {
                ["displayName"] = localUser.DisplayName,
                ["avatarUrl"] = localUser.AvatarUrl,
                ["bio"] = localUser.Metadata.GetValueOrDefault("bio"),
                ["preferredLanguage"] = localUser.Metadata.GetValueOrDefault("preferredLanguage"),
                ["themePreference"] = localUser.Metadata.GetValueOrDefault("themePreference"),
                ["timezone"] = localUser.Metadata.GetValueOrDefault("timezone")
            }).ConfigureAwait(false);
            return;
        }

        // 401 or 403 resets to the local profile and returns; a 401 also signs the sync session
        // out.
        if (await HandleAuthorizationFailureAsync(localUser, response.StatusCode).ConfigureAwait(false))
            return;

        // Any other failure throws HttpRequestException to the caller, and no ProfileChanged is
        // raised.
        response.EnsureSuccessStatusCode();
        var remoteProfile = await response.Content
            .ReadFromJsonAsync<SharedProfile>()
            .ConfigureAwait(false);
        // A JSON null body leaves both the local user and the cache unchanged.
        if (remoteProfile is null)
            return;

        var updatedLocalUser = await ApplyRemoteProfileToLocalUserAsync(localUser.UserId, remoteProfile).ConfigureAwait(false);
        _cachedProfile = BuildProfile(updatedLocalUser, remoteProfile);
        ProfileChanged?.Invoke(_cachedProfile);
    }

    public T? GetField<T>(string field, T? defaultValue = default)
    {
        // Blocks the calling thread until the async read completes.
        var profile = GetSharedProfileAsync().GetAwaiter().GetResult();
        if (profile is null)
            return defaultValue;

        // Only the known names use the lowered key. Custom fields, "bio" included, are looked up
        // with the original field string in CustomFields, which is copied from local metadata.
        var key = field.ToLowerInvariant();
        object? value = key switch
        {
            "avatar" or "avatarurl" => profile.AvatarUrl,
            "displayname" => profile.DisplayName,
            "preferredlanguage" or "language" => profile.PreferredLanguage,
            "themepreference" or "theme" => profile.ThemePreference,
            "timezone" => profile.Timezone,
            _ => profile.CustomFields.TryGetValue(field, out var customValue) ? customValue : null
        };

        if (value is null)
            return defaultValue;
        if (value is T typed)
            return typed;

        try
        {
            // Handles convertible values, for example a long 42 read as int gives 42. A failed
            // conversion returns defaultValue instead of throwing.
            return (T)Convert.ChangeType(value, typeof(T));
        }
        catch
        {
            return defaultValue;
        }
    }

    private async Task<LocalUser?> ResolveCurrentLocalUserAsync()
    {
        // Requires an authenticated ICurrentUser with a non-blank id. The store's current user is
        // tried first, then a lookup by that id.
        if (!_currentUser.IsAuthenticated || string.IsNullOrWhiteSpace(_currentUser.UserId))
            return null;

        var current = await _localUserService.GetCurrentUserAsync().ConfigureAwait(false);
        return current ?? await _localUserService.GetUserAsync(_currentUser.UserId).ConfigureAwait(false);
    }

    private bool IsCachedProfileForUser(string userId)
    {
        return _cachedProfile is not null && string.Equals(_cachedProfile.UserId, userId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null for a guest, a missing data server URL, an unauthenticated or id-less session,
    /// a blocked sync user provider, or a blank token. Any null keeps the calling flow local-only.
    /// </summary>
    private async Task<RemoteProfileContext?> ResolveRemoteContextAsync(LocalUser localUser)
    {
        if (localUser.IsGuest)
            return null;

        var activeProfile = await GetActiveProfileAsync().ConfigureAwait(false);
        if (activeProfile?.DataServer is null || string.IsNullOrWhiteSpace(activeProfile.DataServer.Url))
            return null;

        // Refreshes the sync session before the token is read, so the token returned below belongs
        // to this refreshed session. The refresh also tells the sync user provider whether the
        // device limit blocks this install; a blocked install keeps its profile local, as its sync.
        var sessionState = await _remoteSyncSession.RefreshAsync(localUser.UserId, localUser.IsGuest, activeProfile).ConfigureAwait(false);
        if (!sessionState.IsAuthenticated || string.IsNullOrWhiteSpace(sessionState.SyncUserId) || _syncUser is { IsAuthenticated: false })
            return null;

        var accessToken = await _remoteSyncSession.GetAccessTokenAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accessToken))
            return null;

        // Trailing slashes are trimmed so the path has one separator, and the sync id is escaped;
        // for example a sync id of "a b" becomes "a%20b".
        var profileUrl = $"{activeProfile.DataServer.Url.TrimEnd('/')}/api/shared-profiles/{Uri.EscapeDataString(sessionState.SyncUserId)}";
        return new RemoteProfileContext(profileUrl, accessToken);
    }

    private async Task<SharedProfile?> PatchRemoteProfileAsync(RemoteProfileContext context, IDictionary<string, object?> updates)
    {
        // Filtering again lets this method accept unfiltered input. An empty result sends nothing
        // and returns null.
        var payload = FilterRemoteUpdates(updates);
        if (payload.Count == 0)
            return null;

        var request = CreateAuthorizedRequest(HttpMethod.Patch, context.ProfileUrl, context.AccessToken);
        request.Content = JsonContent.Create(payload);

        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        // A non-success status throws HttpRequestException with StatusCode set, which
        // UpdateSharedProfileAsync uses to pick 401/403 handling.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<SharedProfile>().ConfigureAwait(false);
    }

    private async Task<SharedProfile?> UploadRemoteAvatarAsync(RemoteProfileContext context, string dataUrl)
    {
        // Posts the data URL as a JSON object with a single dataUrl property to the profile's
        // avatar sub-path.
        var request = CreateAuthorizedRequest(HttpMethod.Post, $"{context.ProfileUrl}/avatar", context.AccessToken);
        request.Content = JsonContent.Create(new { dataUrl });

        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<SharedProfile>().ConfigureAwait(false);
    }

    private async Task<SharedProfile?> DeleteRemoteAvatarAsync(RemoteProfileContext context)
    {
        // DELETE on the avatar sub-path clears the server avatar; the returned profile then has a
        // null avatar, which clears the local one on write-back.
        var request = CreateAuthorizedRequest(HttpMethod.Delete, $"{context.ProfileUrl}/avatar", context.AccessToken);

        using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<SharedProfile>().ConfigureAwait(false);
    }

    /// <summary>
    /// A fresh message is built per call because an HttpRequestMessage can be sent only once.
    /// </summary>
    private static HttpRequestMessage CreateAuthorizedRequest(HttpMethod method, string requestUri, string accessToken)
    {
        var request = new HttpRequestMessage(method, requestUri);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        return request;
    }

    /// <summary>
    /// Keys keep their original spelling, but the result dictionary is case-insensitive, so "Theme"
    /// and "theme" collapse into one entry and the later value wins.
    /// </summary>
    private static IDictionary<string, object?> FilterRemoteUpdates(IDictionary<string, object?> updates)
    {
        var remoteUpdates = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in updates)
        {
            switch (key.ToLowerInvariant())
            {
                case "avatar":
                case "avatarurl":
                case "displayname":
                case "bio":
                case "preferredlanguage":
                case "language":
                case "timezone":
                case "themepreference":
                case "theme":
                    remoteUpdates[key] = value;
                    break;
            }
        }

        return remoteUpdates;
    }

    private static bool TryGetAvatarUpdate(IDictionary<string, object?> updates, out string? avatarValue)
    {
        // "avatarUrl" is checked before "avatar", so when both are present, avatarUrl decides the
        // out-of-band handling.
        foreach (var key in new[] { "avatarUrl", "avatar" })
        {
            if (updates.TryGetValue(key, out var candidate))
            {
                // A null value gives an empty avatarValue, so ShouldHandleAvatarOutOfBand removes
                // it from the PATCH and the delete call below runs.
                avatarValue = candidate?.ToString() ?? string.Empty;
                return true;
            }
        }

        avatarValue = null;
        return false;
    }

    private static bool ShouldHandleAvatarOutOfBand(string? avatarValue)
    {
        return string.IsNullOrWhiteSpace(avatarValue) || IsDataUrlAvatarUpload(avatarValue);
    }

    private static bool IsDataUrlAvatarUpload(string avatarValue)
    {
        // Only the prefix is checked; the rest of the data URL is passed to the server unchanged.
        return avatarValue.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// For each field a non-null server value wins over the local one. CustomFields copies all
    /// local metadata, including bio and the keys already mapped to dedicated fields. UpdatedAt
    /// falls back to LastLoginAt.
    /// </summary>
    private static SharedProfile BuildProfile(LocalUser user, SharedProfile? remoteProfile = null)
    {
        return new SharedProfile
        {
            UserId = user.UserId,
            AvatarUrl = remoteProfile?.AvatarUrl ?? user.AvatarUrl,
            DisplayName = remoteProfile?.DisplayName ?? user.DisplayName,
            PreferredLanguage = remoteProfile?.PreferredLanguage
                ?? (user.Metadata.TryGetValue("preferredLanguage", out var lang) ? lang?.ToString() : null),
            ThemePreference = remoteProfile?.ThemePreference
                ?? (user.Metadata.TryGetValue("themePreference", out var theme) ? theme?.ToString() : null),
            Timezone = remoteProfile?.Timezone
                ?? (user.Metadata.TryGetValue("timezone", out var tz) ? tz?.ToString() : null),
            CustomFields = new Dictionary<string, object?>(user.Metadata),
            UpdatedAt = remoteProfile?.UpdatedAt ?? user.LastLoginAt,
            Version = remoteProfile?.Version
        };
    }

    /// <summary>
    /// Returns true when the status was 401 or 403 and the fallback ran, so callers know to stop.
    /// </summary>
    private async Task<bool> HandleAuthorizationFailureAsync(LocalUser localUser, System.Net.HttpStatusCode? statusCode)
    {
        if (!IsAuthorizationFailure(statusCode))
            return false;

        _cachedProfile = BuildProfile(localUser);
        ProfileChanged?.Invoke(_cachedProfile);

        // Only 401 ends the sync session; a 403 keeps it and just falls back to local data.
        if (statusCode == System.Net.HttpStatusCode.Unauthorized)
            await _remoteSyncSession.SignOutAsync().ConfigureAwait(false);

        return true;
    }

    private static bool IsAuthorizationFailure(System.Net.HttpStatusCode? statusCode)
    {
        return statusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden;
    }

    /// <summary>
    /// Writes the server profile into the local store and returns the updated user for rebuilding
    /// the cache.
    /// </summary>
    private async Task<LocalUser> ApplyRemoteProfileToLocalUserAsync(string localUserId, SharedProfile remoteProfile)
    {
        return await _localUserService.UpdateUserAsync(localUserId, user =>
        {
            // A blank server display name keeps the local one, so the name is never cleared by
            // sync.
            if (!string.IsNullOrWhiteSpace(remoteProfile.DisplayName))
                user.DisplayName = remoteProfile.DisplayName;

            // Server is the source of truth for avatar: a null remote value clears the local copy.
            user.AvatarUrl = remoteProfile.AvatarUrl;
            // A missing or blank server value removes the local metadata entry through
            // SetMetadata.
            SetMetadata(user, "bio", GetCustomFieldValue(remoteProfile.CustomFields, "bio"));
            SetMetadata(user, "preferredLanguage", remoteProfile.PreferredLanguage);
            SetMetadata(user, "themePreference", remoteProfile.ThemePreference);
            SetMetadata(user, "timezone", remoteProfile.Timezone);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Known fields are stored as strings under fixed metadata keys. Any other field is stored
    /// under its original key with its raw value, not its string form.
    /// </summary>
    private static void ApplyFieldToLocalUser(LocalUser user, string field, object? value)
    {
        var normalizedValue = value?.ToString();

        switch (field.ToLowerInvariant())
        {
            case "avatar":
            case "avatarurl":
                user.AvatarUrl = normalizedValue;
                break;
            case "displayname":
                // A blank display name is ignored, so this path cannot clear the name.
                if (!string.IsNullOrWhiteSpace(normalizedValue))
                    user.DisplayName = normalizedValue;
                break;
            case "bio":
                SetMetadata(user, "bio", normalizedValue);
                break;
            case "email":
                // An empty value clears the email.
                user.Email = string.IsNullOrWhiteSpace(normalizedValue) ? null : normalizedValue;
                break;
            case "preferredlanguage":
            case "language":
                SetMetadata(user, "preferredLanguage", normalizedValue);
                break;
            case "theme":
            case "themepreference":
                SetMetadata(user, "themePreference", normalizedValue);
                break;
            case "timezone":
                SetMetadata(user, "timezone", normalizedValue);
                break;
            default:
                SetMetadata(user, field, value);
                break;
        }
    }

    /// <summary>
    /// Null or whitespace-only strings remove the key, so metadata written here never holds blank
    /// strings.
    /// </summary>
    private static void SetMetadata(LocalUser user, string key, object? value)
    {
        if (value is null || (value is string s && string.IsNullOrWhiteSpace(s)))
            user.Metadata.Remove(key);
        else
            user.Metadata[key] = value;
    }

    private static object? GetCustomFieldValue(Dictionary<string, object?> customFields, string key)
    {
        if (!customFields.TryGetValue(key, out var value))
            return null;

        // Values inside deserialized object-typed dictionaries arrive as JsonElement, so they are
        // turned into plain values before being stored locally.
        return value is JsonElement jsonElement ? ConvertJsonElement(jsonElement) : value;
    }

    private static object? ConvertJsonElement(JsonElement element)
    {
        // A number becomes long when it fits, otherwise double; for example 3 gives 3L and 2.5
        // gives 2.5. Objects and arrays are kept as raw JSON text.
        return element.ValueKind switch
        {
            JsonValueKind.Null => null,
            JsonValueKind.String => element.GetString(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => element.TryGetInt64(out var longValue) ? longValue : element.GetDouble(),
            _ => element.GetRawText()
        };
    }

    private async Task<ServerProfile?> GetActiveProfileAsync()
    {
        // The bootstrapper, when supplied, takes precedence over the plain server profile service.
        if (_serverProfileBootstrapper is not null)
            return await _serverProfileBootstrapper.GetHydratedActiveProfileAsync().ConfigureAwait(false);

        return await _serverProfileService.GetActiveProfileAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Carries the resolved profile URL and bearer token for the requests of one update or sync.
    /// </summary>
    private sealed record RemoteProfileContext(string ProfileUrl, string AccessToken);
}
