/*
 * Picks the user scope whose saved appearance should drive startup, optionally warms that scope's
 * preferences, then reloads the theme state and returns a snapshot of the resolved surface.
 * ApplyLastKnownThemeAsync drives the flow: it resolves a scope id (canonical sync id, else local
 * user id, else guest id), preloads through the sync store when that store supports warmup, and
 * points user preferences at the id before the theme state reloads. Lookup failures are logged at
 * debug level and treated as absent, so startup falls back instead of failing. Exceptions raised
 * after cancellation is requested are not swallowed by the profile lookup or preload.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using BrinoRex.Core;
using BrinoRex.Identity.Local;
using BrinoRex.Identity.ServerProfile;

namespace BrinoRex.App.Sync;

/// <summary>
/// Applies <see cref="IThemeState"/> with last-known appearance <b>before</b> initial Blazor
/// interactivity so the first paint matches the saved theme mode.
/// </summary>
public sealed class BrinoRexStartupThemeBootstrapper
{
    private readonly LocalIdentityOptions _localOptions;
    private readonly ILocalUserStore _localUserStore;
    private readonly IUserPreferences _userPreferences;
    private readonly IThemeState _themeState;
    /// <summary>
    /// This and the next two collaborators are optional and may be null; each is checked before
    /// use, so the bootstrapper still works without sync or server profiles.
    /// </summary>
    private readonly IUserPreferenceSyncStore? _syncStore;
    private readonly IServerProfileService? _serverProfileService;
    private readonly IBrinoRexServerProfileBootstrapper? _serverProfileBootstrapper;
    private readonly ILogger<BrinoRexStartupThemeBootstrapper> _logger;

    public BrinoRexStartupThemeBootstrapper(
        LocalIdentityOptions localOptions,
        ILocalUserStore localUserStore,
        IUserPreferences userPreferences,
        IThemeState themeState,
        ILogger<BrinoRexStartupThemeBootstrapper> logger,
        IUserPreferenceSyncStore? syncStore = null,
        IServerProfileService? serverProfileService = null,
        IBrinoRexServerProfileBootstrapper? serverProfileBootstrapper = null)
    {
        _localOptions = localOptions ?? throw new ArgumentNullException(nameof(localOptions));
        _localUserStore = localUserStore ?? throw new ArgumentNullException(nameof(localUserStore));
        _userPreferences = userPreferences ?? throw new ArgumentNullException(nameof(userPreferences));
        _themeState = themeState ?? throw new ArgumentNullException(nameof(themeState));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _syncStore = syncStore;
        _serverProfileService = serverProfileService;
        _serverProfileBootstrapper = serverProfileBootstrapper;
    }

    public async Task<BrinoRexThemeSurfaceSnapshot> ApplyLastKnownThemeAsync(
        ThemeMode? systemMode = null,
        CancellationToken cancellationToken = default)
    {
        var userScopeId = await ResolveStartupUserScopeAsync(cancellationToken).ConfigureAwait(false);
        // A null or blank scope skips both steps, leaving preferences on whatever user id they
        // already had.
        if (!string.IsNullOrWhiteSpace(userScopeId))
        {
            // Preloading comes before SetUserId and Reload, so anything the warmup fetches is in
            // place before the theme state reads preferences for this scope.
            await PreloadScopedPreferencesAsync(userScopeId!, cancellationToken).ConfigureAwait(false);
            _userPreferences.SetUserId(userScopeId!);
        }

        // Applied before Reload and the snapshot so both see the actual system mode; when null,
        // the theme state keeps its existing system value.
        if (systemMode.HasValue)
            _themeState.SetSystemThemeActual(systemMode.Value);

        _themeState.Reload();

        var snapshot = BrinoRexThemeSurfaceSnapshot.FromThemeState(_themeState, systemMode, resolvedUserScopeId: userScopeId);
        // Colors are injected only for an explicit user choice; following the system preference
        // leaves injection alone.
        if (!snapshot.UseSystemPreference)
        {
            _themeState.SetSystemInjectedColors(
                snapshot.ResolvedMode,
                snapshot.NeutralBackground3Hex,
                snapshot.NeutralBackground2Hex);
        }

        return snapshot;
    }

    /// <summary>
    /// Prefer the canonical sync id bound to the last local user over the local user id,
    /// falling back to the guest id when no last user is known.
    /// </summary>
    private async Task<string?> ResolveStartupUserScopeAsync(CancellationToken cancellationToken)
    {
        // With auto sign-in off, no scope is resolved even when guests are allowed.
        if (!_localOptions.AutoSignInLastUser)
            return null;

        // Each store read below logs and continues on failure, so a broken store degrades to the
        // guest or null result.
        string? localUserId = null;
        try
        {
            localUserId = await _localUserStore.GetLastSignedInUserIdAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to read the last signed-in local user for startup theme.");
        }

        LocalUser? lastUser = null;
        if (!string.IsNullOrWhiteSpace(localUserId))
        {
            try
            {
                lastUser = await _localUserStore.FindByIdAsync(localUserId).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to read local user {UserId} for startup theme.", localUserId);
            }
        }

        if (lastUser is not null)
        {
            var canonicalSyncId = await TryResolveCanonicalSyncUserIdAsync(lastUser, cancellationToken)
                .ConfigureAwait(false);
            // Example: last user "u1" bound to canonical id "c9" yields "c9"; with no binding or a
            // blank canonical id it yields "u1".
            return string.IsNullOrWhiteSpace(canonicalSyncId) ? lastUser.UserId : canonicalSyncId;
        }

        // Reached when no last user id was stored, a read failed, or the user record was not
        // found.
        return _localOptions.AllowGuest ? _localOptions.GuestUserId : null;
    }

    private async Task<string?> TryResolveCanonicalSyncUserIdAsync(
        LocalUser localUser,
        CancellationToken cancellationToken)
    {
        var profile = await TryGetActiveProfileAsync(cancellationToken).ConfigureAwait(false);
        if (profile is null)
            return null;

        // No matching entry gives a null binding, which the check below turns into a null result.
        var binding = RemoteBindingServerKey
            .FindBindingEntry(localUser, profile)?.Value;
        return string.IsNullOrWhiteSpace(binding?.CanonicalSyncUserId)
            ? null
            : binding!.CanonicalSyncUserId;
    }

    private async Task<ServerProfile?> TryGetActiveProfileAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The hydrating bootstrapper takes precedence over the plain profile service; with
            // neither registered the method returns null.
            if (_serverProfileBootstrapper is not null)
                return await _serverProfileBootstrapper.GetHydratedActiveProfileAsync()
                    .ConfigureAwait(false);

            if (_serverProfileService is not null)
                return await _serverProfileService.GetActiveProfileAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Exceptions thrown once cancellation has been requested skip this filter and
            // propagate to the caller.
            _logger.LogDebug(ex, "Failed to resolve active server profile for startup theme.");
        }

        return null;
    }

    private async Task PreloadScopedPreferencesAsync(string userId, CancellationToken cancellationToken)
    {
        // Only a sync store that also implements the warmup interface is preloaded; a null store
        // fails the pattern and is skipped.
        if (_syncStore is not IUserPreferenceSyncWarmup warmup)
            return;

        try
        {
            await warmup.PreloadUserAsync(userId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogDebug(
                ex,
                "Failed to preload scoped preferences for startup theme. UserId={UserId}",
                userId);
        }
    }
}
