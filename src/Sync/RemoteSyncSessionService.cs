/*
 * Runs the browser sign-in for remote sync and keeps the resulting session state. A begin call
 * saves a pending entry keyed by a random state value, then leaves the app for the auth server.
 * The callback takes that entry back, exchanges the code for tokens, reads the account from
 * userinfo and binds it to a local user. Later refreshes rebuild the state from that binding.
 * Access tokens come from the cache, or from a refresh under a per-user lock, and are checked
 * against userinfo at most every 30 seconds. Each new state is published to the current-user
 * provider, with sync hidden while the device gate reports the account's device limit.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BrinoRex.App.DeviceAuthorization;
using BrinoRex.Core;
using BrinoRex.Core.Sync;
using BrinoRex.Core.ValidationEvidence;
using BrinoRex.Identity;
using BrinoRex.Identity.Local;
using BrinoRex.Identity.ServerProfile;

namespace BrinoRex.App.Sync;

/// <summary>
/// The remote sync session of the current local user against the active server profile's auth server
/// (OIDC authorization code flow with PKCE, through a full-page browser redirect that comes back to
/// <c>/authentication/remote-sync-callback</c>). Refresh tokens live in <see cref="IRemoteSyncTokenStore"/>,
/// access tokens in the process-wide <see cref="RemoteSyncAccessTokenCache"/>; the binding of a local user
/// to its remote account is kept on the local user (<see cref="LocalUser.RemoteBindings"/>).
/// </summary>
public sealed class RemoteSyncSessionService :
    IRemoteSyncSessionService,
    IRemoteSyncUserSignInService,
    IRemoteIdentityBindingService,
    ISyncAccessTokenProvider,
    IValidationEvidenceAccessTokenProvider,
    ISyncEmailActionService
{
    /// <summary>The path the auth server redirects back to (<c>RemoteSyncCallbackPage</c>).</summary>
    public const string CallbackPath = "authentication/remote-sync-callback";

    /// <summary>
    /// offline_access asks the auth server for a refresh token. The same scope string is sent again
    /// in every refresh grant.
    /// </summary>
    private const string Scope = "openid profile email offline_access";
    /// <summary>
    /// Passed as the skew to every access-token cache lookup in this class.
    /// </summary>
    private static readonly TimeSpan ExpirySkew = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Used by ShouldValidate: a token already checked is checked again only after more than 30
    /// seconds. A check at 10:00:00 means a refresh at 10:00:20 skips userinfo, and one at 10:00:31
    /// calls it.
    /// </summary>
    private static readonly TimeSpan ValidationInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Web defaults match property names without regard to case. The JsonPropertyName attributes on
    /// the private DTOs below set the exact OIDC names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    // Installs the data server refused for the device limit, by local user and server: every scope's
    // session (background sync runs in scopes of its own) keeps such a session away from sync.
    private static readonly ConcurrentDictionary<string, bool> DeviceLimitBlocks = new(StringComparer.Ordinal);

    /// <summary>
    /// Used to resolve services late: the server profile bootstrapper, the NavigationManager and
    /// the device authorization gate.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly IIdentityService _identityService;
    private readonly ILocalUserService _localUsers;
    private readonly IServerProfileService _serverProfiles;
    private readonly IRemoteSyncTokenStore _tokenStore;
    private readonly RemoteSyncAccessTokenCache _tokenCache;
    private readonly IRemoteSyncInteractiveAuthStatus _interactiveStatus;
    private readonly BrinoRexCurrentUserProvider _currentUserProvider;
    private readonly BrinoRexAppIdentityOptions _appIdentity;
    private readonly HttpClient _httpClient;
    private readonly RemoteSyncPendingAuthorizationStore _pendingStore;
    private readonly ILogger<RemoteSyncSessionService> _logger;
    /// <summary>
    /// Replaced only by SetState. It starts as an empty state until the first refresh.
    /// </summary>
    private RemoteSyncSessionState _currentState = new();
    /// <summary>
    /// Resolved on the first SetState that finds a gate. After that it is kept, and its
    /// StateChanged handler stays attached.
    /// </summary>
    private IAppDeviceAuthorizationGate? _observedGate;
    /// <summary>
    /// MinValue, together with a null _lastValidatedToken, makes the first ShouldValidate call true
    /// for any token.
    /// </summary>
    private DateTimeOffset _lastValidatedAt = DateTimeOffset.MinValue;
    private string? _lastValidatedToken;

    public RemoteSyncSessionService(
        IServiceProvider services,
        IIdentityService identityService,
        ILocalUserService localUsers,
        IServerProfileService serverProfiles,
        IRemoteSyncTokenStore tokenStore,
        RemoteSyncAccessTokenCache tokenCache,
        IRemoteSyncInteractiveAuthStatus interactiveStatus,
        BrinoRexCurrentUserProvider currentUserProvider,
        BrinoRexAppIdentityOptions appIdentity,
        HttpClient httpClient,
        ILogger<RemoteSyncSessionService> logger,
        IDeviceFeatures? deviceFeatures = null)
    {
        _services = services;
        _identityService = identityService;
        _localUsers = localUsers;
        _serverProfiles = serverProfiles;
        _tokenStore = tokenStore;
        _tokenCache = tokenCache;
        _interactiveStatus = interactiveStatus;
        _currentUserProvider = currentUserProvider;
        _appIdentity = appIdentity;
        _httpClient = httpClient;
        _logger = logger;
        // Built here rather than injected. Every instance uses the same file path and the store's
        // static lock, so all scopes go through one serialized file.
        _pendingStore = new RemoteSyncPendingAuthorizationStore(deviceFeatures);
    }

    /// <summary>
    /// Raised by SetState only when the new state differs from the old one by record equality.
    /// </summary>
    public event Action<RemoteSyncSessionState>? StateChanged;

    public RemoteSyncSessionState CurrentState => _currentState;

    // ── Session ──────────────────────────────────────────────────────

    public async Task<RemoteSyncSessionState> RefreshAsync(
        string? localUserId = null,
        bool? isGuest = null,
        ServerProfile? activeProfile = null,
        CancellationToken cancellationToken = default,
        bool propagateCurrentUserState = true,
        bool allowRefreshRequest = true,
        bool skipTokenValidation = false)
    {
        // A profile given by the caller saves a second lookup. GetActiveProfileAsync returns null
        // when the profile has no auth server URL.
        var profile = activeProfile ?? await GetActiveProfileAsync().ConfigureAwait(false);
        var user = _identityService.CurrentUser;
        localUserId ??= user.UserId;
        // Without an explicit isGuest, an unauthenticated user or one in the guest role counts as
        // a guest.
        var guest = isGuest ?? (!user.IsAuthenticated || user.IsInRole("guest"));
        var serverKey = RemoteBindingServerKey.Create(profile);

        RemoteSyncSessionState state;
        // Three outcomes: no server, where a null key is treated like no profile; a server but no
        // usable local user, which gives no link; otherwise the full binding and token state.
        if (profile is null || serverKey is null)
        {
            state = new RemoteSyncSessionState { HasActiveServer = false, LocalUserId = localUserId };
        }
        else if (guest || string.IsNullOrWhiteSpace(localUserId))
        {
            state = new RemoteSyncSessionState { HasActiveServer = true, LocalUserId = localUserId, ServerKey = serverKey };
        }
        else
        {
            state = await BuildSessionStateAsync(localUserId, serverKey, profile, allowRefreshRequest, skipTokenValidation, cancellationToken).ConfigureAwait(false);
        }

        // Publishes the state even when it equals the previous one. Only the StateChanged event
        // depends on a difference.
        SetState(state, propagateCurrentUserState);
        return state;
    }

    /// <summary>
    /// The start-up refresh: like <see cref="RefreshAsync"/> but without publishing to the current-user
    /// provider (the initializer does that itself, after the device check).
    /// </summary>
    public Task<RemoteSyncSessionState> RefreshWithBrowserContextTokenStoreAsync(
        string? userId,
        bool? isGuest,
        ServerProfile? activeProfile,
        CancellationToken cancellationToken,
        bool allowRefreshRequest) =>
        RefreshAsync(userId, isGuest, activeProfile, cancellationToken, propagateCurrentUserState: false, allowRefreshRequest: allowRefreshRequest);

    /// <summary>
    /// Serves the current identity only. It does not build or publish session state: a cached token
    /// is returned first, and otherwise one refresh grant is attempted.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        var user = _identityService.CurrentUser;
        if (!user.IsAuthenticated || string.IsNullOrWhiteSpace(user.UserId))
        {
            return null;
        }

        var profile = await GetActiveProfileAsync().ConfigureAwait(false);
        var serverKey = RemoteBindingServerKey.Create(profile);
        if (profile is null || serverKey is null)
        {
            return null;
        }

        // The second out value of the cache lookup is not needed here.
        if (_tokenCache.TryGetValidToken(user.UserId, serverKey, DateTimeOffset.UtcNow, ExpirySkew, out var cached, out _))
        {
            return cached;
        }

        return await TryRefreshAccessTokenAsync(user.UserId, serverKey, profile, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Revokes the refresh token at the end-session endpoint, then forgets it locally whatever the
    /// auth server answered. The binding on the local user is kept, so the rebuilt state stays
    /// linked but unauthenticated.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        var localUserId = _currentState.LocalUserId ?? _identityService.CurrentUser.UserId;
        var profile = await GetActiveProfileAsync().ConfigureAwait(false);
        var serverKey = RemoteBindingServerKey.Create(profile);
        if (string.IsNullOrWhiteSpace(localUserId) || profile is null || serverKey is null)
        {
            return;
        }

        var refreshToken = await _tokenStore.GetRefreshTokenAsync(localUserId, serverKey, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(refreshToken))
        {
            try
            {
                var endpoints = await GetEndpointsAsync(profile, cancellationToken).ConfigureAwait(false);
                // The form carries the refresh token and the client id.
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoints.EndSession)
                {
                    Content = new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["client_id"] = ClientIdOf(profile),
                        ["refresh_token"] = refreshToken
                    })
                };
                // The response is only disposed: its status code is never inspected.
                using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                // Signing out locally still happens when the auth server cannot be reached.
                _logger.LogDebug(ex, "Remote sign-out request failed.");
            }
        }

        // Runs even when there was no refresh token or the remote call failed.
        await _tokenStore.RemoveRefreshTokenAsync(localUserId, serverKey, cancellationToken).ConfigureAwait(false);
        _tokenCache.Remove(localUserId, serverKey);
        // allowRefreshRequest is false so the rebuild cannot ask for a new token. The stored token
        // and the cache were both cleared just above.
        await RefreshAsync(localUserId, null, profile, cancellationToken, allowRefreshRequest: false).ConfigureAwait(false);
    }

    // ── Interactive sign-in ──────────────────────────────────────────

    public async Task<RemoteSyncLoginResult> BeginInteractiveSignInAsync(string? returnUrl = null, CancellationToken cancellationToken = default) =>
        (await BeginAuthorizationAsync(RemoteSyncAuthorizationFlow.Bind, returnUrl, cancellationToken).ConfigureAwait(false)).ToLoginResult();

    /// <summary>
    /// Widens the values to nullable so both completion entry points share
    /// CompleteAuthorizationAsync.
    /// </summary>
    public async Task<RemoteSyncLoginResult> CompleteInteractiveSignInAsync(IReadOnlyDictionary<string, string> parameters, CancellationToken cancellationToken = default) =>
        (await CompleteAuthorizationAsync(parameters.ToDictionary(pair => pair.Key, pair => (string?)pair.Value), cancellationToken).ConfigureAwait(false)).ToLoginResult();

    /// <summary>
    /// SignIn flow: a local user is not required up front. The callback finds or creates one for
    /// the remote account.
    /// </summary>
    public async Task<RemoteSyncLoginResult> BeginInteractiveUserSignInAsync(string? returnUrl = null, CancellationToken cancellationToken = default) =>
        (await BeginAuthorizationAsync(RemoteSyncAuthorizationFlow.SignIn, returnUrl, cancellationToken).ConfigureAwait(false)).ToLoginResult();

    /// <summary>
    /// Same as the sign-in flow, but the authorize URL also gets prompt=create.
    /// </summary>
    public async Task<RemoteSyncLoginResult> BeginInteractiveUserRegistrationAsync(string? returnUrl = null, CancellationToken cancellationToken = default) =>
        (await BeginAuthorizationAsync(RemoteSyncAuthorizationFlow.Registration, returnUrl, cancellationToken).ConfigureAwait(false)).ToLoginResult();

    /// <summary>
    /// Same Bind flow as BeginInteractiveSignInAsync, shaped as a binding result and never
    /// cancelable by token.
    /// </summary>
    public async Task<RemoteIdentityBindingResult> BeginInteractiveBindingAsync(string? returnUrl = null) =>
        (await BeginAuthorizationAsync(RemoteSyncAuthorizationFlow.Bind, returnUrl, CancellationToken.None).ConfigureAwait(false)).ToBindingResult();

    /// <summary>
    /// Completes any pending flow, not only Bind. The flow kind comes from the stored entry.
    /// </summary>
    public async Task<RemoteIdentityBindingResult> CompleteInteractiveBindingAsync(IReadOnlyDictionary<string, string?> parameters) =>
        (await CompleteAuthorizationAsync(parameters, CancellationToken.None).ConfigureAwait(false)).ToBindingResult();

    /// <summary>
    /// Performs no network call. It reports whether a server with an auth URL is active and whether
    /// a non-guest local user is signed in.
    /// </summary>
    public async Task<RemoteIdentityBindingAvailability> GetBindingAvailabilityAsync()
    {
        var profile = await GetActiveProfileAsync().ConfigureAwait(false);
        if (profile is null || string.IsNullOrWhiteSpace(profile.AuthServer.Url))
        {
            return new RemoteIdentityBindingAvailability { HasActiveServer = false, CanSignIn = false, Reason = "No server is active." };
        }

        var user = _identityService.CurrentUser;
        var canSignIn = user.IsAuthenticated && !user.IsInRole("guest");
        return new RemoteIdentityBindingAvailability
        {
            HasActiveServer = true,
            CanSignIn = canSignIn,
            Reason = canSignIn ? null : "Sign in with a local user first."
        };
    }

    // ── E-mail actions ───────────────────────────────────────────────

    public Task<SyncEmailActionResult> BeginVerifyEmailAsync(string? returnUrl = null, CancellationToken cancellationToken = default) =>
        BeginEmailActionAsync(RemoteSyncInteractiveAuthKind.VerifyEmail, returnUrl, cancellationToken);

    public Task<SyncEmailActionResult> BeginChangeEmailAsync(string? returnUrl = null, CancellationToken cancellationToken = default) =>
        BeginEmailActionAsync(RemoteSyncInteractiveAuthKind.ChangeEmail, returnUrl, cancellationToken);

    /// <summary>
    /// Sends the browser to the auth server's account page. Unlike sign-in, it saves no pending
    /// entry and expects no code on return. The refresh first makes the page URLs reflect the
    /// current binding, and an unlinked state refuses the action.
    /// </summary>
    private async Task<SyncEmailActionResult> BeginEmailActionAsync(RemoteSyncInteractiveAuthKind kind, string? returnUrl, CancellationToken cancellationToken)
    {
        var state = await RefreshAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        // VerifyEmail uses the verification page; any other kind uses the change page.
        var pageUrl = kind == RemoteSyncInteractiveAuthKind.VerifyEmail ? state.RemoteEmailVerificationUrl : state.RemoteEmailChangeUrl;
        if (!state.IsLinked || string.IsNullOrWhiteSpace(pageUrl))
        {
            return new SyncEmailActionResult { Success = false, ErrorMessage = "Bind a remote account first." };
        }

        var navigation = TryGetNavigation();
        if (navigation is null)
        {
            return new SyncEmailActionResult { Success = false, ErrorMessage = "No browser is attached to open the account page." };
        }

        // Defaults to /profile and is made absolute against the app's base URI, so the auth server
        // can redirect back.
        var back = navigation.ToAbsoluteUri(string.IsNullOrWhiteSpace(returnUrl) ? "/profile" : returnUrl).ToString();
        // The page URL already holds ?user=..., so AppendQuery joins with &, for example
        // "...verify-email?user=abc&redirect_uri=<escaped back URL>".
        var target = AppendQuery(pageUrl, ("redirect_uri", back));
        _interactiveStatus.Begin(kind);
        _interactiveStatus.MarkRedirecting(kind);
        // forceLoad makes a full page load instead of in-app routing.
        navigation.NavigateTo(target, forceLoad: true);
        return new SyncEmailActionResult { Success = true, RequiresRedirect = true };
    }

    // ── Authorization code flow ──────────────────────────────────────

    private async Task<AuthorizationOutcome> BeginAuthorizationAsync(RemoteSyncAuthorizationFlow flow, string? returnUrl, CancellationToken cancellationToken)
    {
        // Bind and SignIn both report the SignIn kind to the status service; only Registration
        // differs.
        var kind = flow == RemoteSyncAuthorizationFlow.Registration ? RemoteSyncInteractiveAuthKind.Registration : RemoteSyncInteractiveAuthKind.SignIn;
        var profile = await GetActiveProfileAsync().ConfigureAwait(false);
        var serverKey = RemoteBindingServerKey.Create(profile);
        if (profile is null || serverKey is null)
        {
            return AuthorizationOutcome.Failed("No server with an auth server is active.", returnUrl);
        }

        var user = _identityService.CurrentUser;
        // Null for guests and unauthenticated users. Bind refuses that below, while SignIn and
        // Registration go ahead without a local user.
        var localUserId = user.IsAuthenticated && !user.IsInRole("guest") ? user.UserId : null;
        if (flow == RemoteSyncAuthorizationFlow.Bind && string.IsNullOrWhiteSpace(localUserId))
        {
            return AuthorizationOutcome.Failed("Sign in with a local user before binding a remote account.", returnUrl);
        }

        var navigation = TryGetNavigation();
        if (navigation is null)
        {
            return AuthorizationOutcome.Failed("No browser is attached for the sign-in page.", returnUrl);
        }

        // Discovery failures become a failed outcome. InvalidOperationException covers, for
        // example, HttpClient refusing an issuer URL it cannot send to.
        Endpoints endpoints;
        try
        {
            endpoints = await GetEndpointsAsync(profile, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException)
        {
            return AuthorizationOutcome.Failed(ex.Message, returnUrl);
        }

        // 48 random bytes give a 64-character base64url verifier, inside the 43 to 128 characters
        // PKCE allows. The 24-byte state gives 32 characters.
        var verifier = RandomUrlToken(48);
        var state = RandomUrlToken(24);
        // The same absolute redirect URI is stored and sent again in the code exchange, where the
        // auth server compares the two.
        var redirectUri = navigation.ToAbsoluteUri("/" + CallbackPath).ToString();
        var clientId = ClientIdOf(profile);
        // Saved before navigating. The callback arrives in a new circuit, possibly after a
        // restart, and can find the verifier only through this file entry keyed by state.
        await _pendingStore.AddAsync(new RemoteSyncPendingAuthorization
        {
            State = state,
            Flow = flow,
            LocalUserId = localUserId,
            ServerKey = serverKey,
            CodeVerifier = verifier,
            RedirectUri = redirectUri,
            ClientId = clientId,
            TokenEndpoint = endpoints.Token,
            UserInfoEndpoint = endpoints.UserInfo,
            ReturnUrl = returnUrl
        }, cancellationToken).ConfigureAwait(false);

        // response_mode=query puts the code and state in the callback's query string. prompt is
        // null for every flow except Registration, so AppendQuery leaves it out.
        var authorizeUrl = AppendQuery(
            endpoints.Authorization,
            ("response_type", "code"),
            ("response_mode", "query"),
            ("client_id", clientId),
            ("redirect_uri", redirectUri),
            ("scope", Scope),
            ("state", state),
            ("code_challenge", CodeChallengeOf(verifier)),
            ("code_challenge_method", "S256"),
            ("prompt", flow == RemoteSyncAuthorizationFlow.Registration ? "create" : null));

        _interactiveStatus.Begin(kind);
        // If the user cancels, the pending entry is dropped without waiting and the status is
        // marked as a user cancel.
        _interactiveStatus.AttachCancellation(() =>
        {
            _ = _pendingStore.TakeAsync(state);
            _interactiveStatus.CompleteCanceled(kind: kind, userInitiatedCancellation: true);
        });
        _interactiveStatus.MarkRedirecting(kind);
        navigation.NavigateTo(authorizeUrl, forceLoad: true);
        // ReturnUrl holds the authorize URL here, not the caller's return URL; the caller's value
        // travels in the pending entry.
        return new AuthorizationOutcome { RequiresRedirect = true, ReturnUrl = authorizeUrl, LocalUserId = localUserId };
    }

    /// <summary>
    /// Consumes parameters from the callback query. The pending entry is taken first, so a state
    /// value completes at most once, and a replayed, unknown or expired state fails at once.
    /// </summary>
    private async Task<AuthorizationOutcome> CompleteAuthorizationAsync(IReadOnlyDictionary<string, string?> parameters, CancellationToken cancellationToken)
    {
        var pending = await _pendingStore.TakeAsync(parameters.GetValueOrDefault("state"), cancellationToken).ConfigureAwait(false);
        if (pending is null)
        {
            // No kind is passed here, since the flow of an unknown state cannot be known.
            _interactiveStatus.CompleteFailed("The sign-in request is unknown or expired; start it again.");
            return AuthorizationOutcome.Failed("The sign-in request is unknown or expired; start it again.", null);
        }

        var kind = pending.Flow == RemoteSyncAuthorizationFlow.Registration ? RemoteSyncInteractiveAuthKind.Registration : RemoteSyncInteractiveAuthKind.SignIn;
        var returnUrl = pending.ReturnUrl;
        // An error parameter wins over any code. These four standard OIDC errors mean the user
        // backed out or must interact, so they count as cancellations; any other error is a
        // failure.
        var error = parameters.GetValueOrDefault("error");
        if (!string.IsNullOrWhiteSpace(error))
        {
            var description = parameters.GetValueOrDefault("error_description") ?? error;
            if (error is "access_denied" or "login_required" or "consent_required" or "interaction_required")
            {
                _interactiveStatus.CompleteCanceled(description, kind);
                return new AuthorizationOutcome { IsCanceled = true, ErrorMessage = description, ReturnUrl = returnUrl };
            }

            _interactiveStatus.CompleteFailed(description, kind);
            return AuthorizationOutcome.Failed(description, returnUrl);
        }

        var code = parameters.GetValueOrDefault("code");
        if (string.IsNullOrWhiteSpace(code))
        {
            _interactiveStatus.CompleteFailed("The auth server sent no code.", kind);
            return AuthorizationOutcome.Failed("The auth server sent no code.", returnUrl);
        }

        // Marks the flow as running again for the token exchange that follows.
        _interactiveStatus.Begin(kind);
        try
        {
            var profile = await GetActiveProfileAsync().ConfigureAwait(false);
            var serverKey = RemoteBindingServerKey.Create(profile);
            // The server must be the one stored at begin. Switching profiles between redirect and
            // callback fails rather than binding to the wrong server.
            if (profile is null || serverKey is null || !string.Equals(serverKey, pending.ServerKey, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The active server changed during the sign-in.");
            }

            // Uses the token endpoint, redirect URI and client id stored at begin, with the PKCE
            // verifier, so discovery is not repeated here.
            var tokens = await RequestTokensAsync(pending.TokenEndpoint, new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = pending.RedirectUri,
                ["client_id"] = pending.ClientId,
                ["code_verifier"] = pending.CodeVerifier
            }, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The auth server did not accept the sign-in code.");
            // Null when userinfo answers 401 or 403 or has no sub; both cases end as a failed
            // outcome.
            var userInfo = await GetUserInfoAsync(pending.UserInfoEndpoint, tokens.AccessToken, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The auth server did not return the account.");

            // For Bind the stored id cannot be null, because BeginAuthorizationAsync refused Bind
            // without a local user.
            var localUserId = pending.Flow == RemoteSyncAuthorizationFlow.Bind
                ? pending.LocalUserId!
                : await FindOrCreateLocalUserAsync(serverKey, userInfo).ConfigureAwait(false);
            // The binding records the remote subject and e-mail state under the exact server key.
            await _localUsers.UpdateUserAsync(localUserId, user =>
            {
                // One binding per server: a stale entry under another spelling of the same key goes.
                if (RemoteBindingServerKey.FindBindingEntry(user, profile) is { } stale)
                {
                    user.RemoteBindings.Remove(stale.Key);
                }

                user.RemoteBindings[serverKey] = new LocalUserRemoteBinding
                {
                    CanonicalSyncUserId = userInfo.Subject,
                    RemoteEmail = userInfo.Email,
                    RemoteEmailVerified = userInfo.EmailVerified,
                    BoundAt = DateTimeOffset.UtcNow
                };
            }).ConfigureAwait(false);

            // A response without a refresh token leaves any earlier stored one in place.
            if (!string.IsNullOrWhiteSpace(tokens.RefreshToken))
            {
                await _tokenStore.StoreRefreshTokenAsync(localUserId, serverKey, tokens.RefreshToken, cancellationToken).ConfigureAwait(false);
            }

            // Marking the fresh token as validated makes ShouldValidate false for the next 30
            // seconds. The RefreshAsync below then skips a second userinfo call.
            _tokenCache.Store(localUserId, serverKey, tokens.AccessToken, ExpiresAt(tokens));
            _lastValidatedToken = tokens.AccessToken;
            _lastValidatedAt = DateTimeOffset.UtcNow;

            // Sign-in and registration switch the identity to the found or created user, and only
            // when it is not already current.
            if (pending.Flow != RemoteSyncAuthorizationFlow.Bind && _identityService.CurrentUser.UserId != localUserId)
            {
                await _identityService.LoginAsync(localUserId).ConfigureAwait(false);
            }

            // isGuest is forced to false because the identity may not yet reflect the login. This
            // refresh also publishes to the current-user provider.
            var state = await RefreshAsync(localUserId, false, profile, cancellationToken).ConfigureAwait(false);
            _interactiveStatus.CompleteSuccess(kind);
            return new AuthorizationOutcome
            {
                Success = true,
                LocalUserId = localUserId,
                SyncUserId = state.SyncUserId ?? userInfo.Subject,
                ReturnUrl = returnUrl
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or JsonException)
        {
            // Only these three exception types are turned into a failed outcome; any other type
            // propagates to the caller.
            _logger.LogWarning(ex, "Completing the remote sign-in failed.");
            _interactiveStatus.CompleteFailed(ex.Message, kind);
            return AuthorizationOutcome.Failed(ex.Message, returnUrl);
        }
    }

    /// <summary>
    /// Scans every local user and returns the first non-guest whose binding under this exact key
    /// has the same subject. If none matches, a new user is created.
    /// </summary>
    private async Task<string> FindOrCreateLocalUserAsync(string serverKey, RemoteUserInfo userInfo)
    {
        foreach (var candidate in await _localUsers.GetAllUsersAsync().ConfigureAwait(false))
        {
            if (!candidate.IsGuest &&
                candidate.RemoteBindings.TryGetValue(serverKey, out var binding) &&
                string.Equals(binding.CanonicalSyncUserId, userInfo.Subject, StringComparison.Ordinal))
            {
                return candidate.UserId;
            }
        }

        // Name order: display name, then username, then subject. For example, no name and username
        // "kim" gives "kim".
        var created = await _localUsers.CreateUserAsync(userInfo.DisplayName ?? userInfo.Username ?? userInfo.Subject).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(userInfo.Email))
        {
            // Fills the e-mail only when the new user has none yet.
            await _localUsers.UpdateUserAsync(created.UserId, user => user.Email ??= userInfo.Email).ConfigureAwait(false);
        }

        return created.UserId;
    }

    // ── Session state ────────────────────────────────────────────────

    private async Task<RemoteSyncSessionState> BuildSessionStateAsync(
        string localUserId,
        string serverKey,
        ServerProfile profile,
        bool allowRefreshRequest,
        bool skipTokenValidation,
        CancellationToken cancellationToken)
    {
        var localUser = await _localUsers.GetUserAsync(localUserId).ConfigureAwait(false);
        var binding = RemoteBindingServerKey.FindBindingEntry(localUser, profile)?.Value;
        var baseState = new RemoteSyncSessionState { HasActiveServer = true, LocalUserId = localUserId, ServerKey = serverKey };
        // No binding, or one without a subject, gives the unlinked base state.
        if (binding is null || string.IsNullOrWhiteSpace(binding.CanonicalSyncUserId))
        {
            return baseState;
        }

        // The account page URLs are built from the issuer, not discovered. For example, issuer X
        // and subject "a b" give "X/account?user=a%20b".
        var issuer = IssuerOf(profile);
        var escapedSyncUserId = Uri.EscapeDataString(binding.CanonicalSyncUserId);
        var linked = baseState with
        {
            IsLinked = true,
            RemoteUserId = binding.CanonicalSyncUserId,
            RemoteUsername = localUser?.DisplayName,
            RemoteDisplayName = localUser?.DisplayName,
            RemoteEmailVerified = binding.RemoteEmailVerified,
            RemoteAccountUrl = $"{issuer}/account?user={escapedSyncUserId}",
            RemoteEmailVerificationUrl = $"{issuer}/account/verify-email?user={escapedSyncUserId}",
            RemoteEmailChangeUrl = $"{issuer}/account/change-email?user={escapedSyncUserId}"
        };

        // A cached token is used first. A refresh grant is sent only when the caller allows
        // network token requests.
        string? accessToken = null;
        if (_tokenCache.TryGetValidToken(localUserId, serverKey, DateTimeOffset.UtcNow, ExpirySkew, out var cached, out _))
        {
            accessToken = cached;
        }
        else if (allowRefreshRequest)
        {
            accessToken = await TryRefreshAccessTokenAsync(localUserId, serverKey, profile, cancellationToken).ConfigureAwait(false);
        }

        // Linked but not authenticated: without a token the state carries no SyncUserId.
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            return linked;
        }

        // Asks userinfo whether the token is still accepted, unless the caller skips it or the
        // same token passed within the interval.
        if (!skipTokenValidation && ShouldValidate(accessToken))
        {
            try
            {
                var endpoints = await GetEndpointsAsync(profile, cancellationToken).ConfigureAwait(false);
                var userInfo = await GetUserInfoAsync(endpoints.UserInfo, accessToken, cancellationToken).ConfigureAwait(false);
                // Null here means 401, 403 or a response without sub.
                if (userInfo is null)
                {
                    // The auth server no longer accepts the token: forget it and try once more with the refresh token.
                    _tokenCache.Remove(localUserId, serverKey);
                    // A token obtained here is not checked again in this call; it goes straight to
                    // the authenticated state.
                    accessToken = allowRefreshRequest ? await TryRefreshAccessTokenAsync(localUserId, serverKey, profile, cancellationToken).ConfigureAwait(false) : null;
                    if (string.IsNullOrWhiteSpace(accessToken))
                    {
                        return linked with { ErrorMessage = "The remote session has expired; sign in again." };
                    }
                }
                else
                {
                    // Starts a new 30-second window for this token.
                    _lastValidatedToken = accessToken;
                    _lastValidatedAt = DateTimeOffset.UtcNow;
                    // The stored binding is written only when the remote e-mail or its verified
                    // flag changed.
                    if (userInfo.EmailVerified != binding.RemoteEmailVerified || !string.Equals(userInfo.Email, binding.RemoteEmail, StringComparison.Ordinal))
                    {
                        await _localUsers.UpdateUserAsync(localUserId, user =>
                        {
                            if (RemoteBindingServerKey.FindBindingEntry(user, profile)?.Value is { } stored)
                            {
                                stored.RemoteEmail = userInfo.Email;
                                stored.RemoteEmailVerified = userInfo.EmailVerified;
                            }
                        }).ConfigureAwait(false);
                    }

                    // Remote names replace the local display-name defaults only where userinfo
                    // supplies them.
                    linked = linked with
                    {
                        RemoteUsername = userInfo.Username ?? linked.RemoteUsername,
                        RemoteDisplayName = userInfo.DisplayName ?? linked.RemoteDisplayName,
                        RemoteEmailVerified = userInfo.EmailVerified
                    };
                }
            }
            catch (HttpRequestException ex)
            {
                // Offline: the cached token is trusted until it expires.
                _logger.LogDebug(ex, "Validating the remote access token failed.");
            }
        }

        // Verification is required only when the remote flag is explicitly false; an unknown
        // (null) flag does not require it.
        return linked with
        {
            IsAuthenticated = true,
            SyncUserId = binding.CanonicalSyncUserId,
            RequiresEmailVerification = linked.RemoteEmailVerified == false
        };
    }

    /// <summary>
    /// True for a token other than the last validated one, or when more than ValidationInterval has
    /// passed since the last validation.
    /// </summary>
    private bool ShouldValidate(string accessToken) =>
        !string.Equals(_lastValidatedToken, accessToken, StringComparison.Ordinal) ||
        DateTimeOffset.UtcNow - _lastValidatedAt > ValidationInterval;

    /// <summary>
    /// Stores the state, hooks the device gate if needed, and optionally informs the current-user
    /// provider. StateChanged fires last and only on a real change.
    /// </summary>
    private void SetState(RemoteSyncSessionState state, bool propagateCurrentUserState)
    {
        // Compared before the field is overwritten, using record value equality.
        var changed = !Equals(_currentState, state);
        _currentState = state;
        ObserveDeviceGate();
        if (propagateCurrentUserState)
        {
            // A device over the account's limit stays blocked, whoever refreshes the session.
            var blocked = state.IsAuthenticated &&
                          (_observedGate?.BlocksRemoteSync == true || DeviceLimitBlocks.ContainsKey(DeviceKey(state)));
            // A blocked session is reported as not authenticated and without a sync user id. The
            // e-mail fields are still passed on.
            _currentUserProvider.NotifySyncSessionChanged(
                state.IsAuthenticated && !blocked,
                blocked ? null : state.SyncUserId,
                state.RequiresEmailVerification,
                state.RemoteEmailVerificationUrl,
                state.RemoteEmailChangeUrl);
        }

        // The current-user provider was already notified above, so the event is the only step that
        // a change controls.
        if (changed)
        {
            StateChanged?.Invoke(state);
        }
    }

    /// <summary>
    /// Follows this scope's device gate (resolved late: the gate itself depends on this session), so a
    /// "limit reached" answer is remembered for every scope of the process.
    /// </summary>
    private void ObserveDeviceGate()
    {
        // Once a gate is attached this returns at once. While none is registered, every SetState
        // tries again.
        if (_observedGate is not null)
        {
            return;
        }

        // Null when no gate is registered.
        _observedGate = _services.GetService<IAppDeviceAuthorizationGate>();
        if (_observedGate is not null)
        {
            _observedGate.StateChanged += OnDeviceGateStateChanged;
        }
    }

    /// <summary>
    /// The block is keyed by whatever local user and server the session holds when the event fires.
    /// Statuses other than the three handled here leave any entry as it is.
    /// </summary>
    private void OnDeviceGateStateChanged(AppDeviceAuthorizationGateState gateState)
    {
        var key = DeviceKey(_currentState);
        if (gateState.Status == AppDeviceAuthorizationGateStatus.LimitReached)
        {
            // The dictionary is static, so a block set here applies to sessions in every scope of
            // the process.
            DeviceLimitBlocks[key] = true;
        }
        else if (gateState.Status is AppDeviceAuthorizationGateStatus.Authorized or AppDeviceAuthorizationGateStatus.NotRequired)
        {
            DeviceLimitBlocks.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Null parts become empty text; for example, user "u1" with no server gives "u1|".
    /// </summary>
    private static string DeviceKey(RemoteSyncSessionState state) => state.LocalUserId + "|" + state.ServerKey;

    /// <summary>
    /// Holds the per-user, per-server refresh lock from the cache for the whole exchange, so
    /// concurrent callers send at most one refresh grant at a time.
    /// </summary>
    private async Task<string?> TryRefreshAccessTokenAsync(string localUserId, string serverKey, ServerProfile profile, CancellationToken cancellationToken)
    {
        await using var refreshLock = await _tokenCache.AcquireRefreshLockAsync(localUserId, serverKey, cancellationToken).ConfigureAwait(false);
        // Another caller may have refreshed while this one waited for the lock.
        if (_tokenCache.TryGetValidToken(localUserId, serverKey, DateTimeOffset.UtcNow, ExpirySkew, out var cached, out _))
        {
            return cached;
        }

        // With no stored refresh token there is nothing to send.
        var refreshToken = await _tokenStore.GetRefreshTokenAsync(localUserId, serverKey, cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return null;
        }

        try
        {
            var endpoints = await GetEndpointsAsync(profile, cancellationToken).ConfigureAwait(false);
            var tokens = await RequestTokensAsync(endpoints.Token, new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken,
                ["client_id"] = ClientIdOf(profile),
                ["scope"] = Scope
            }, cancellationToken).ConfigureAwait(false);
            // Null means a 400 or 401 from the token endpoint, or a success without an access
            // token.
            if (tokens is null)
            {
                // The auth server refused the refresh token (revoked or expired): it is of no further use.
                await _tokenStore.RemoveRefreshTokenAsync(localUserId, serverKey, cancellationToken).ConfigureAwait(false);
                return null;
            }

            // Stores a rotated refresh token only when the server sent a different one.
            if (!string.IsNullOrWhiteSpace(tokens.RefreshToken) && tokens.RefreshToken != refreshToken)
            {
                await _tokenStore.StoreRefreshTokenAsync(localUserId, serverKey, tokens.RefreshToken, cancellationToken).ConfigureAwait(false);
            }

            _tokenCache.Store(localUserId, serverKey, tokens.AccessToken, ExpiresAt(tokens));
            return tokens.AccessToken;
        }
        catch (HttpRequestException ex)
        {
            // Network failure leaves the stored refresh token for a later attempt.
            _logger.LogDebug(ex, "Refreshing the remote access token failed.");
            return null;
        }
    }

    // ── HTTP ─────────────────────────────────────────────────────────

    private async Task<TokenResponse?> RequestTokensAsync(string tokenEndpoint, Dictionary<string, string> form, CancellationToken cancellationToken)
    {
        // A 400 or 401 logs the body and returns null. Any other failure status throws
        // HttpRequestException. A success without an access_token also returns null.
        using var request = new HttpRequestMessage(HttpMethod.Post, tokenEndpoint) { Content = new FormUrlEncodedContent(form) };
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized)
        {
            _logger.LogInformation("The auth server refused a token request: {Body}", await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            return null;
        }

        response.EnsureSuccessStatusCode();
        var tokens = JsonSerializer.Deserialize<TokenResponse>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), JsonOptions);
        return string.IsNullOrWhiteSpace(tokens?.AccessToken) ? null : tokens;
    }

    /// <summary>
    /// Returns null for 401 or 403 or a missing sub. Other failure statuses throw
    /// HttpRequestException, and malformed JSON throws JsonException.
    /// </summary>
    private async Task<RemoteUserInfo?> GetUserInfoAsync(string userInfoEndpoint, string accessToken, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, userInfoEndpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        var info = JsonSerializer.Deserialize<RemoteUserInfo>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), JsonOptions);
        return string.IsNullOrWhiteSpace(info?.Subject) ? null : info;
    }

    /// <summary>
    /// Fetches the discovery document on every call, with no caching. Each endpoint it lacks falls
    /// back on its own to the /connect/ path under the issuer.
    /// </summary>
    private async Task<Endpoints> GetEndpointsAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        var issuer = IssuerOf(profile);
        var fallback = new Endpoints(issuer + "/connect/authorize", issuer + "/connect/token", issuer + "/connect/userinfo", issuer + "/connect/logout");
        try
        {
            // A network failure here is not caught and reaches the caller as HttpRequestException.
            using var response = await _httpClient.GetAsync(issuer + "/.well-known/openid-configuration", cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return fallback;
            }

            var document = JsonSerializer.Deserialize<DiscoveryDocument>(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false), JsonOptions);
            return new Endpoints(
                document?.AuthorizationEndpoint ?? fallback.Authorization,
                document?.TokenEndpoint ?? fallback.Token,
                document?.UserInfoEndpoint ?? fallback.UserInfo,
                document?.EndSessionEndpoint ?? fallback.EndSession);
        }
        catch (JsonException)
        {
            return fallback;
        }
    }

    // ── Helpers ──────────────────────────────────────────────────────

    private async Task<ServerProfile?> GetActiveProfileAsync()
    {
        // The bootstrapper's hydrated profile is preferred when that service is registered;
        // otherwise the plain profile service is used.
        var bootstrapper = _services.GetService<IBrinoRexServerProfileBootstrapper>();
        var profile = bootstrapper is not null
            ? await bootstrapper.GetHydratedActiveProfileAsync().ConfigureAwait(false)
            : await _serverProfiles.GetActiveProfileAsync().ConfigureAwait(false);
        // A profile without an auth server URL counts as no active profile for every caller.
        return string.IsNullOrWhiteSpace(profile?.AuthServer?.Url) ? null : profile;
    }

    /// <summary>
    /// Null when no NavigationManager is registered or it has no base URI; callers then report that
    /// no browser is attached.
    /// </summary>
    private NavigationManager? TryGetNavigation()
    {
        try
        {
            var navigation = _services.GetService<NavigationManager>();
            // Outside a rendered app the manager is not initialized and BaseUri throws.
            return navigation is not null && !string.IsNullOrEmpty(navigation.BaseUri) ? navigation : null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The profile's client id, trimmed, wins over the app's native client id.
    /// </summary>
    private string ClientIdOf(ServerProfile profile) =>
        string.IsNullOrWhiteSpace(profile.AuthServer.ClientId) ? _appIdentity.NativeOidcClientId : profile.AuthServer.ClientId.Trim();

    private static string IssuerOf(ServerProfile profile)
    {
        // A trailing slash is trimmed first, so Url "X/" with Realm "team a" gives
        // "X/realms/team%20a", and with no realm just "X".
        var url = profile.AuthServer.Url.Trim().TrimEnd('/');
        return string.IsNullOrWhiteSpace(profile.AuthServer.Realm) ? url : $"{url}/realms/{Uri.EscapeDataString(profile.AuthServer.Realm.Trim())}";
    }

    /// <summary>
    /// Null when expires_in is missing, zero or negative; otherwise 300 gives now plus 5 minutes.
    /// </summary>
    private static DateTimeOffset? ExpiresAt(TokenResponse tokens) =>
        tokens.ExpiresIn is > 0 ? DateTimeOffset.UtcNow.AddSeconds(tokens.ExpiresIn.Value) : null;

    private static string RandomUrlToken(int bytes) =>
        Base64Url(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>
    /// S256 challenge: the SHA-256 of the verifier's ASCII bytes, which is exact since base64url is
    /// pure ASCII. The 32-byte hash encodes to 43 characters.
    /// </summary>
    private static string CodeChallengeOf(string verifier) =>
        Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>
    /// Base64url without padding: for example "ab+/cd==" becomes "ab-_cd".
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Appends each pair with a name and a value, both percent-escaped, and skips null values. It
    /// starts with ? or &amp;, depending on whether the URL already has a query.
    /// </summary>
    private static string AppendQuery(string url, params (string Name, string? Value)[] values)
    {
        var builder = new StringBuilder(url);
        var separator = url.Contains('?') ? '&' : '?';
        foreach (var (name, value) in values)
        {
            if (value is null)
            {
                continue;
            }

            builder.Append(separator).Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
            separator = '&';
        }

        return builder.ToString();
    }

    private sealed record Endpoints(string Authorization, string Token, string UserInfo, string EndSession);

    /// <summary>
    /// Holds only the four endpoint fields this class uses from the OIDC discovery document.
    /// </summary>
    private sealed class DiscoveryDocument
    {
        [JsonPropertyName("authorization_endpoint")] public string? AuthorizationEndpoint { get; set; }
        [JsonPropertyName("token_endpoint")] public string? TokenEndpoint { get; set; }
        [JsonPropertyName("userinfo_endpoint")] public string? UserInfoEndpoint { get; set; }
        [JsonPropertyName("end_session_endpoint")] public string? EndSessionEndpoint { get; set; }
    }

    private sealed class TokenResponse
    {
        /// <summary>
        /// Defaults to empty, so a response without access_token is treated by RequestTokensAsync
        /// as a refusal.
        /// </summary>
        [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
        [JsonPropertyName("expires_in")] public int? ExpiresIn { get; set; }
    }

    private sealed class RemoteUserInfo
    {
        /// <summary>
        /// Defaults to empty, so a response without sub makes GetUserInfoAsync return null.
        /// </summary>
        [JsonPropertyName("sub")] public string Subject { get; set; } = "";
        [JsonPropertyName("preferred_username")] public string? Username { get; set; }
        [JsonPropertyName("name")] public string? DisplayName { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        /// <summary>
        /// Nullable: a missing claim stays null and does not require verification.
        /// </summary>
        [JsonPropertyName("email_verified")] public bool? EmailVerified { get; set; }
    }

    /// <summary>The outcome of one step of the browser flow, shaped for either result type.</summary>
    private sealed record AuthorizationOutcome
    {
        public bool Success { get; init; }
        public bool RequiresRedirect { get; init; }
        public bool IsCanceled { get; init; }
        public string? LocalUserId { get; init; }
        public string? SyncUserId { get; init; }
        public string? ReturnUrl { get; init; }
        public string? ErrorMessage { get; init; }

        /// <summary>
        /// Success, RequiresRedirect and IsCanceled stay false.
        /// </summary>
        public static AuthorizationOutcome Failed(string message, string? returnUrl) => new() { ErrorMessage = message, ReturnUrl = returnUrl };

        public RemoteSyncLoginResult ToLoginResult() => new()
        {
            Success = Success,
            RequiresRedirect = RequiresRedirect,
            IsCanceled = IsCanceled,
            LocalUserId = LocalUserId,
            SyncUserId = SyncUserId,
            ReturnUrl = ReturnUrl,
            ErrorMessage = ErrorMessage
        };

        /// <summary>
        /// Drops LocalUserId and passes SyncUserId on as CanonicalSyncUserId.
        /// </summary>
        public RemoteIdentityBindingResult ToBindingResult() => new()
        {
            Success = Success,
            RequiresRedirect = RequiresRedirect,
            IsCanceled = IsCanceled,
            ReturnUrl = ReturnUrl,
            ErrorMessage = ErrorMessage,
            CanonicalSyncUserId = SyncUserId
        };
    }
}
