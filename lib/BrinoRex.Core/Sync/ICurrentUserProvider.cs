namespace BrinoRex.Core.Sync;

/// <summary>
/// The current user as sync sees it: who, whether signed in, and whether a server is there to sync with.
/// </summary>
public interface ICurrentUserProvider
{
    /// <summary>Gets whether the user is authenticated for sync (remotely when a remote server is active).</summary>
    bool IsAuthenticated { get; }

    /// <summary>Gets whether the user is the guest (or nobody).</summary>
    bool IsGuest { get; }

    /// <summary>Gets the local user's id.</summary>
    string? UserId { get; }

    /// <summary>Gets whether a server (or local mode) is configured.</summary>
    bool HasServerConfigured { get; }

    /// <summary>Gets whether the app runs without a server profile.</summary>
    bool IsLocalMode { get; }

    /// <summary>Gets whether the network is reachable.</summary>
    bool IsNetworkAvailable { get; }
}

/// <summary>
/// The id whose data is synced: the remote account's canonical id when signed in remotely, else the local user's.
/// </summary>
public interface ISyncUserIdProvider
{
    /// <summary>Gets the sync user id.</summary>
    string? SyncUserId { get; }
}

/// <summary>
/// Tells when the current user's sync state changed.
/// </summary>
public interface ICurrentUserStateNotifier
{
    /// <summary>Raised after the user, the server mode or the remote session changed.</summary>
    event Action? UserStateChanged;
}

/// <summary>
/// Whether the remote account must verify its e-mail before it can sync, and where that is done.
/// </summary>
public interface ISyncEmailVerificationStateProvider
{
    /// <summary>Gets whether the remote account's e-mail must be verified first.</summary>
    bool RequiresRemoteEmailVerification { get; }

    /// <summary>Gets the auth server's verification page.</summary>
    string? RemoteEmailVerificationUrl { get; }

    /// <summary>Gets the auth server's e-mail change page.</summary>
    string? RemoteEmailChangeUrl { get; }
}

/// <summary>
/// Gives the bearer token the sync engine sends to the data server.
/// </summary>
public interface ISyncAccessTokenProvider
{
    /// <summary>Gets a valid access token, or null when there is no remote session.</summary>
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}
