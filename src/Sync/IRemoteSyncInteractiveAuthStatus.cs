/*
 * Tracks one interactive authentication flow of a given kind through phases, starting from Idle,
 * the default value. Each new state is published through StateChanged, and the completion calls
 * record success, cancellation or failure.
 */
namespace BrinoRex.App.Sync;

public enum RemoteSyncInteractiveAuthPhase
{
    Idle,
    WaitingForUser,
    Redirecting,
    Succeeded,
    Canceled,
    Failed
}

public enum RemoteSyncInteractiveAuthKind
{
    SignIn,
    Registration,
    VerifyEmail,
    ChangeEmail
}

public interface IRemoteSyncInteractiveAuthStatus
{
    event Action<RemoteSyncInteractiveAuthState>? StateChanged;

    RemoteSyncInteractiveAuthState CurrentState { get; }

    bool CanCancel { get; }

    void Begin(RemoteSyncInteractiveAuthKind kind);

    void MarkRedirecting(RemoteSyncInteractiveAuthKind kind);

    void CompleteSuccess(RemoteSyncInteractiveAuthKind? kind = null);

    /// <summary>
    /// The flag separates a user-requested cancellation from other cancellations. Kind is optional
    /// on every completion call.
    /// </summary>
    void CompleteCanceled(string? message = null, RemoteSyncInteractiveAuthKind? kind = null, bool userInitiatedCancellation = false);

    void CompleteFailed(string? message = null, RemoteSyncInteractiveAuthKind? kind = null);

    void Dismiss();

    void AttachCancellation(Action cancelHandler);

    void RequestCancel();
}
