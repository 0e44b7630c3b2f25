/*
 * Picks or creates the active server profile, then repairs and overrides its settings before
 * returning it. GetHydratedActiveProfileAsync drives the flow. ResolveActiveProfileAsync chooses a
 * profile from the preset environment variable, the stored active profile, or a first-run default
 * preset. The backfill step fills blank endpoint URLs from the matching preset, replaces blank or
 * generic client ids, and snaps dev loopback URLs to the preset's. Environment URL and client id
 * overrides run last, so they win. The profile service is written to only when some step reports a
 * change.
 */
using System.Linq;
using BrinoRex.Core;
using BrinoRex.Identity.ServerProfile;

namespace BrinoRex.App;

/// <summary>
/// Ensures the active server profile is hydrated and processes the
/// BRINOREX_SERVER_PRESET environment variable and URL overrides.
/// </summary>
public sealed class BrinoRexServerProfileBootstrapper : IBrinoRexServerProfileBootstrapper
{
    /// <summary>
    /// Names the preset auto-created on first run, and also gates the loopback normalization in
    /// TryNormalizeDevLoopbackUrls.
    /// </summary>
    private const string DefaultPresetId = "dev";
    /// <summary>
    /// A non-blank value selects or creates the profile for that preset, taking priority over
    /// whatever profile is stored as active.
    /// </summary>
    private const string PresetIdEnvVar = "BRINOREX_SERVER_PRESET";
    private const string AuthUrlEnvVar = "BRINOREX_AUTH_URL";
    private const string ProfileUrlEnvVar = "BRINOREX_PROFILE_URL";
    private const string DataUrlEnvVar = "BRINOREX_DATA_URL";
    /// <summary>
    /// Besides overriding the client id, a non-blank value switches off
    /// TryNormalizeBrinoRexClientId, so the override is not replaced.
    /// </summary>
    private const string ClientIdEnvVar = "BRINOREX_OIDC_CLIENT_ID";

    private readonly IServerProfileService _serverProfileService;
    /// <summary>
    /// Supplies NativeOidcClientId, the value swapped in for blank or generic client ids.
    /// </summary>
    private readonly BrinoRexAppIdentityOptions _identity;

    public BrinoRexServerProfileBootstrapper(
        IServerProfileService serverProfileService,
        BrinoRexAppIdentityOptions identity)
    {
        _serverProfileService = serverProfileService;
        _identity = identity;
    }

    /// <summary>
    /// Resolves, bootstraps, and normalizes the currently active server profile.
    /// </summary>
    public async Task<ServerProfile?> GetHydratedActiveProfileAsync()
    {
        var activeProfile = await ResolveActiveProfileAsync();
        if (activeProfile is null)
            return null;

        var changed = false;

        // Backfill endpoints from the preset catalog for profiles persisted
        // before preset endpoints were available in this platform build.
        if (TryBackfillPresetEndpoints(activeProfile))
            changed = true;

        // Optional env overrides are useful for CI and local contract validation.
        if (TryApplyEnvironmentOverrides(activeProfile))
            changed = true;

        // An unchanged profile is returned without any update or activation call.
        if (!changed)
            return activeProfile;

        await _serverProfileService.UpdateProfileAsync(activeProfile);
        // Makes the saved profile the active one and keeps the in-memory flag in step with the
        // service.
        if (!activeProfile.IsActive)
        {
            await _serverProfileService.ActivateProfileAsync(activeProfile.Id);
            activeProfile.IsActive = true;
        }
        return activeProfile;
    }

    private async Task<ServerProfile?> ResolveActiveProfileAsync()
    {
        // Trimming lets " dev " select the "dev" preset, while a whitespace-only value falls
        // through to the stored active profile.
        var configuredPresetId = Environment.GetEnvironmentVariable(PresetIdEnvVar)?.Trim();
        // An unknown preset id with no matching profile yields null here, with no fallback to the
        // stored active profile.
        if (!string.IsNullOrWhiteSpace(configuredPresetId))
            return await EnsurePresetProfileAsync(configuredPresetId);

        var activeProfile = await _serverProfileService.GetActiveProfileAsync();
        if (activeProfile is not null)
            return activeProfile;

        // Auto-create the dev preset on first run so the app is ready to connect.
        return await EnsureDefaultProfileAsync(DefaultPresetId);
    }

    private async Task<ServerProfile?> EnsureDefaultProfileAsync(string presetId)
    {
        var profiles = await _serverProfileService.GetAllProfilesAsync();
        // Creation happens only when the store is empty; if profiles exist but none is active,
        // null propagates out of GetHydratedActiveProfileAsync.
        if (profiles.Count > 0) return null;

        var preset = ServerPresetLoader.Load()
            .FirstOrDefault(p => string.Equals(p.Id, presetId, StringComparison.OrdinalIgnoreCase));
        if (preset is null) return null;

        return await CreateProfileFromPresetAsync(preset, activate: true);
    }

    private async Task<ServerProfile?> EnsurePresetProfileAsync(string presetId)
    {
        var profiles = await _serverProfileService.GetAllProfilesAsync();
        // Existing profiles are matched on PresetId ignoring case, and the first match wins, so
        // repeated starts with the same variable reuse one profile.
        var existingProfile = profiles.FirstOrDefault(p =>
            string.Equals(p.PresetId, presetId, StringComparison.OrdinalIgnoreCase));
        if (existingProfile is not null)
        {
            if (!existingProfile.IsActive)
            {
                await _serverProfileService.ActivateProfileAsync(existingProfile.Id);
                existingProfile.IsActive = true;
            }
            return existingProfile;
        }

        var preset = ServerPresetLoader.Load()
            .FirstOrDefault(p => string.Equals(p.Id, presetId, StringComparison.OrdinalIgnoreCase));
        if (preset is null) return null;

        return await CreateProfileFromPresetAsync(preset, activate: true);
    }

    private async Task<ServerProfile?> CreateProfileFromPresetAsync(
        ServerPreset preset,
        bool activate)
    {
        // Endpoints are marked as not auto-discovered because their URLs come straight from the
        // preset.
        var profile = new ServerProfile
        {
            Name = preset.Name,
            PresetId = preset.Id,
            IsActive = activate,
            AuthServer = new AuthServerConfig
            {
                Url = preset.AuthUrl,
                ClientId = preset.ClientId,
                Realm = preset.Realm
            },
            ProfileServer = new EndpointConfig
            {
                Url = preset.ProfileUrl,
                IsAutoDiscovered = false
            },
            DataServer = new EndpointConfig
            {
                Url = preset.DataUrl,
                IsAutoDiscovered = false
            }
        };

        // Runs before AddProfileAsync so a generic preset client id is replaced before the first
        // save.
        TryNormalizeBrinoRexClientId(profile);

        // The instance returned by the service replaces the local one, and its Id is what
        // ActivateProfileAsync receives.
        profile = await _serverProfileService.AddProfileAsync(profile);
        if (activate)
            await _serverProfileService.ActivateProfileAsync(profile.Id);

        return profile;
    }

    private bool TryBackfillPresetEndpoints(ServerProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.PresetId))
            return false;

        // Preset ids are compared here with exact case, unlike the case-insensitive lookups used
        // while resolving.
        var preset = ServerPresetLoader.Load()
            .FirstOrDefault(p => p.Id == profile.PresetId);
        if (preset is null)
            return false;

        var changed = false;

        // Only blank URLs are filled, so a URL already set is kept; a missing ProfileServer counts
        // as blank and is created.
        if (string.IsNullOrWhiteSpace(profile.ProfileServer?.Url) &&
            !string.IsNullOrWhiteSpace(preset.ProfileUrl))
        {
            profile.ProfileServer ??= new EndpointConfig();
            profile.ProfileServer.Url = preset.ProfileUrl;
            profile.ProfileServer.IsAutoDiscovered = false;
            changed = true;
        }

        if (string.IsNullOrWhiteSpace(profile.DataServer?.Url) &&
            !string.IsNullOrWhiteSpace(preset.DataUrl))
        {
            profile.DataServer ??= new EndpointConfig();
            profile.DataServer.Url = preset.DataUrl;
            profile.DataServer.IsAutoDiscovered = false;
            changed = true;
        }

        // These two steps are reached only when the profile's preset was found in the catalog.
        if (TryNormalizeBrinoRexClientId(profile))
            changed = true;

        if (TryNormalizeDevLoopbackUrls(profile, preset))
            changed = true;

        return changed;
    }

    private bool TryNormalizeBrinoRexClientId(ServerProfile profile)
    {
        // With the client id variable set, this returns false at once and leaves the value to
        // TryApplyEnvironmentOverrides.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(ClientIdEnvVar)))
            return false;

        profile.AuthServer ??= new AuthServerConfig();

        // Custom ids are kept. Only blank ids or ids in GenericBrinoRexClientIds are replaced,
        // matched ignoring case, so "BrinoRex-Workbench" counts.
        if (!string.IsNullOrWhiteSpace(profile.AuthServer.ClientId) &&
            !GenericBrinoRexClientIds.Contains(profile.AuthServer.ClientId))
            return false;

        var previous = profile.AuthServer.ClientId ?? string.Empty;
        profile.AuthServer.ClientId = _identity.NativeOidcClientId;

        // Compares ordinally against the old value, with null read as empty, so the caller saves
        // only on a real change.
        return !string.Equals(previous, profile.AuthServer.ClientId, StringComparison.Ordinal);
    }

    private bool TryApplyEnvironmentOverrides(ServerProfile profile)
    {
        // Missing sections are created up front so each override can write into them; creating
        // them alone does not mark the profile changed.
        profile.AuthServer ??= new AuthServerConfig();

        var changed = false;
        // An environment value that equals the stored one after trimming is not counted as a
        // change.
        if (ApplyStringOverride(profile.AuthServer.Url, Environment.GetEnvironmentVariable(AuthUrlEnvVar), out var authUrl))
        {
            profile.AuthServer.Url = authUrl;
            changed = true;
        }

        profile.ProfileServer ??= new EndpointConfig();
        if (ApplyStringOverride(profile.ProfileServer.Url, Environment.GetEnvironmentVariable(ProfileUrlEnvVar), out var profileUrl))
        {
            profile.ProfileServer.Url = profileUrl;
            // Overridden endpoint URLs are marked as not auto-discovered.
            profile.ProfileServer.IsAutoDiscovered = false;
            changed = true;
        }

        profile.DataServer ??= new EndpointConfig();
        if (ApplyStringOverride(profile.DataServer.Url, Environment.GetEnvironmentVariable(DataUrlEnvVar), out var dataUrl))
        {
            profile.DataServer.Url = dataUrl;
            profile.DataServer.IsAutoDiscovered = false;
            changed = true;
        }

        if (ApplyStringOverride(profile.AuthServer.ClientId, Environment.GetEnvironmentVariable(ClientIdEnvVar), out var clientId))
        {
            profile.AuthServer.ClientId = clientId;
            changed = true;
        }

        return changed;
    }

    private static bool TryNormalizeDevLoopbackUrls(ServerProfile profile, ServerPreset preset)
    {
        // Only profiles of the dev preset are touched; all others keep their URLs as stored.
        if (!string.Equals(profile.PresetId, DefaultPresetId, StringComparison.OrdinalIgnoreCase))
            return false;

        var changed = false;

        profile.AuthServer ??= new AuthServerConfig();
        if (TryCanonicalizeLoopbackUrl(profile.AuthServer.Url, preset.AuthUrl, out var authUrl))
        {
            profile.AuthServer.Url = authUrl;
            changed = true;
        }

        // When the realms differ after trimming, the preset's realm is stored in its untrimmed
        // form.
        if (!string.IsNullOrWhiteSpace(preset.Realm) &&
            !string.Equals(profile.AuthServer.Realm?.Trim(), preset.Realm.Trim(), StringComparison.Ordinal))
        {
            profile.AuthServer.Realm = preset.Realm;
            changed = true;
        }

        // Null sections are skipped here rather than created.
        if (profile.ProfileServer is not null &&
            TryCanonicalizeLoopbackUrl(profile.ProfileServer.Url, preset.ProfileUrl, out var profileUrl))
        {
            profile.ProfileServer.Url = profileUrl;
            changed = true;
        }

        if (profile.DataServer is not null &&
            TryCanonicalizeLoopbackUrl(profile.DataServer.Url, preset.DataUrl, out var dataUrl))
        {
            profile.DataServer.Url = dataUrl;
            changed = true;
        }

        return changed;
    }

    private static bool TryCanonicalizeLoopbackUrl(string? current, string? canonical, out string normalized)
    {
        normalized = current ?? "";
        if (string.IsNullOrWhiteSpace(current) || string.IsNullOrWhiteSpace(canonical))
            return false;

        // Relative or malformed URLs are left unchanged.
        if (!Uri.TryCreate(current.Trim(), UriKind.Absolute, out var currentUri) ||
            !Uri.TryCreate(canonical.Trim(), UriKind.Absolute, out var canonicalUri))
            return false;

        if (!IsLoopbackHost(currentUri.Host) || !IsLoopbackHost(canonicalUri.Host))
            return false;

        if (!string.Equals(currentUri.Scheme, canonicalUri.Scheme, StringComparison.OrdinalIgnoreCase) ||
            currentUri.Port != canonicalUri.Port)
            return false;

        if (string.Equals(current.Trim(), canonical.Trim(), StringComparison.Ordinal))
            return false;

        // The canonical value is returned untrimmed.
        normalized = canonical;
        return true;
    }

    /// <summary>
    /// Only these two literal host names count as loopback.
    /// </summary>
    private static bool IsLoopbackHost(string host)
    {
        return string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
               || string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ApplyStringOverride(string? current, string? requestedValue, out string updated)
    {
        updated = current ?? string.Empty;
        if (string.IsNullOrWhiteSpace(requestedValue))
            return false;

        var trimmed = requestedValue.Trim();
        if (string.Equals(current?.Trim(), trimmed, StringComparison.Ordinal))
            return false;

        updated = trimmed;
        return true;
    }

    /// <summary>
    /// Ids here are treated as placeholders and replaced by NativeOidcClientId; membership is
    /// checked ignoring case.
    /// </summary>
    private static readonly HashSet<string> GenericBrinoRexClientIds = new(StringComparer.OrdinalIgnoreCase)
    {
        "brinorex-workbench",
        "brinorex-samples-web",
        "brinorex-samples-maui",
    };
}
