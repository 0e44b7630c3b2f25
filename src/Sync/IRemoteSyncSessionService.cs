namespace BrinoRex.App.Sync;

public interface IRemoteSyncSessionService
{
    event Action<RemoteSyncSessionState>? StateChanged;

    RemoteSyncSessionState CurrentState { get; }

    /// <summary>
    /// Null arguments fall back to the current user and profile; propagateCurrentUserState=false
    /// refreshes without publishing user-state changes; allowRefreshRequest=false does not ask the
    /// server for a token renewal; skipTokenValidation=true trusts a cached token without asking the
    /// server about it.
    /// </summary>
    Task<RemoteSyncSessionState> RefreshAsync(string? localUserId = null, bool? isGuest = null, BrinoRex.Identity.ServerProfile.ServerProfile? activeProfile = null, CancellationToken cancellationToken = default, bool propagateCurrentUserState = true, bool allowRefreshRequest = true, bool skipTokenValidation = false);

    /// <summary>
    /// Null when no session or token is available.
    /// </summary>
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);

    Task<RemoteSyncLoginResult> BeginInteractiveSignInAsync(string? returnUrl = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// parameters are the callback query values returned by the identity provider.
    /// </summary>
    Task<RemoteSyncLoginResult> CompleteInteractiveSignInAsync(IReadOnlyDictionary<string, string> parameters, CancellationToken cancellationToken = default);

    Task SignOutAsync(CancellationToken cancellationToken = default);
}
