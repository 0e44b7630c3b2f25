/*
 * Carries a signed-in remote sync session as init-only values with no logic. It records whether a
 * server is active, whether the local user is linked and authenticated, the remote account
 * identity and verification status, account-related URLs, and an error message. Callers produce
 * changed copies with record "with".
 */
namespace BrinoRex.App.Sync;

/// <summary>
/// Immutable signed-in remote sync session model.
/// </summary>
public sealed record RemoteSyncSessionState
{
    public bool HasActiveServer { get; init; }

    public string? LocalUserId { get; init; }

    public string? ServerKey { get; init; }

    public bool IsLinked { get; init; }

    public bool IsAuthenticated { get; init; }

    public string? SyncUserId { get; init; }

    public string? RemoteUserId { get; init; }

    public string? RemoteUsername { get; init; }

    public string? RemoteDisplayName { get; init; }

    public bool? RemoteEmailVerified { get; init; }

    public bool RequiresEmailVerification { get; init; }

    public string? RemoteAccountUrl { get; init; }

    public string? RemoteEmailVerificationUrl { get; init; }

    public string? RemoteEmailChangeUrl { get; init; }

    public string? ErrorMessage { get; init; }
}
