/*
 * Keeps one current immutable auth snapshot behind a lock and publishes each change through
 * StateChanged. Begin, MarkRedirecting, the Complete methods and Dismiss all go through SetState.
 * SetState raises the version, builds a fresh record, resets the cancellation bookkeeping and then
 * notifies subscribers outside the lock. A flow registers a cancel handler with
 * AttachCancellation. RequestCancel takes that handler and runs it at most once. The user-cancel
 * mark it leaves is carried into the next Canceled snapshot. Idle and every terminal phase drop
 * the handler, so each new flow must attach its own.
 */
namespace BrinoRex.App.Sync;

/// <summary>
/// In-memory coordinator for the current interactive remote auth flow.
/// It is intentionally lightweight: no persistence, no provider knowledge,
/// and no auth decisions. Services can report phase changes while the UI
/// observes the single current snapshot.
/// </summary>
public sealed class RemoteSyncInteractiveAuthStatus : IRemoteSyncInteractiveAuthStatus
{
    /// <summary>
    /// Guards all mutable fields below; StateChanged is raised outside it.
    /// </summary>
    private readonly object _gate = new();
    private RemoteSyncInteractiveAuthState _currentState = RemoteSyncInteractiveAuthState.Idle;
    /// <summary>
    /// Incremented on every SetState call, Idle included, so each snapshot carries a larger Version
    /// than the one before; subscribers can order deliveries that arrive out of order.
    /// </summary>
    private long _version;
    private Action? _cancelHandler;
    /// <summary>
    /// Set by RequestCancel and read when the next Canceled snapshot is built, so the service need
    /// not pass userInitiatedCancellation itself.
    /// </summary>
    private bool _userCancellationRequested;

    public event Action<RemoteSyncInteractiveAuthState>? StateChanged;

    public RemoteSyncInteractiveAuthState CurrentState
    {
        get
        {
            lock (_gate)
            {
                return _currentState;
            }
        }
    }

    public bool CanCancel
    {
        get
        {
            lock (_gate)
            {
                // Cancelling is offered only before completion starts; once Succeeded is reached
                // the handler is cleared and this turns false.
                return _cancelHandler is not null &&
                       _currentState.Phase is RemoteSyncInteractiveAuthPhase.WaitingForUser
                           or RemoteSyncInteractiveAuthPhase.Redirecting;
            }
        }
    }

    public void Begin(RemoteSyncInteractiveAuthKind kind)
    {
        SetState(RemoteSyncInteractiveAuthPhase.WaitingForUser, kind);
    }

    public void MarkRedirecting(RemoteSyncInteractiveAuthKind kind)
    {
        SetState(RemoteSyncInteractiveAuthPhase.Redirecting, kind);
    }

    public void CompleteSuccess(RemoteSyncInteractiveAuthKind? kind = null)
    {
        // CurrentState is read under its own lock, separate from SetState, so the kind is taken
        // from the snapshot as it was at call time.
        SetState(RemoteSyncInteractiveAuthPhase.Succeeded, kind ?? CurrentState.Kind);
    }

    public void CompleteCanceled(
        string? message = null,
        RemoteSyncInteractiveAuthKind? kind = null,
        bool userInitiatedCancellation = false)
    {
        SetState(
            RemoteSyncInteractiveAuthPhase.Canceled,
            kind ?? CurrentState.Kind,
            message,
            userInitiatedCancellation);
    }

    public void CompleteFailed(string? message = null, RemoteSyncInteractiveAuthKind? kind = null)
    {
        SetState(
            RemoteSyncInteractiveAuthPhase.Failed,
            kind ?? CurrentState.Kind,
            message);
    }

    public void Dismiss()
    {
        // Returns to Idle but keeps the last Kind; the Message and the cancellation flag go back
        // to defaults.
        SetState(RemoteSyncInteractiveAuthPhase.Idle, CurrentState.Kind);
    }

    public void AttachCancellation(Action cancelHandler)
    {
        ArgumentNullException.ThrowIfNull(cancelHandler);

        lock (_gate)
        {
            _cancelHandler = cancelHandler;
        }
    }

    public void RequestCancel()
    {
        Action? cancelHandler;
        // Swapping the handler out under the lock means concurrent calls run it at most once. It
        // is then invoked outside the lock so it can call back into this class without holding
        // _gate.
        lock (_gate)
        {
            cancelHandler = _cancelHandler;
            _cancelHandler = null;
            if (cancelHandler is not null)
            {
                // Marked only when a handler existed; with no attached flow the call changes
                // nothing.
                _userCancellationRequested = true;
            }
        }

        if (cancelHandler is null)
        {
            return;
        }

        try
        {
            cancelHandler();
        }
        catch
        {
            // The UI affordance should close immediately; the service can still
            // settle its own browser/HTTP work and publish a later terminal phase.
        }
    }

    private void SetState(
        RemoteSyncInteractiveAuthPhase phase,
        RemoteSyncInteractiveAuthKind kind,
        string? message = null,
        bool userInitiatedCancellation = false)
    {
        RemoteSyncInteractiveAuthState state;
        lock (_gate)
        {
            _version++;
            // Example: RequestCancel sets the flag, then the service calls
            // CompleteCanceled("timeout") without the argument; the snapshot still reports
            // UserInitiatedCancellation true. Every other phase reports false.
            var preserveUserCancellation = phase == RemoteSyncInteractiveAuthPhase.Canceled &&
                                           (userInitiatedCancellation || _userCancellationRequested);
            // Idle is derived from the shared Idle instance, so Message and
            // UserInitiatedCancellation are always cleared there.
            state = phase == RemoteSyncInteractiveAuthPhase.Idle
                ? RemoteSyncInteractiveAuthState.Idle with
                {
                    Kind = kind,
                    UpdatedAt = DateTimeOffset.UtcNow,
                    Version = _version
                }
                : new RemoteSyncInteractiveAuthState
                {
                    Phase = phase,
                    Kind = kind,
                    Message = message,
                    UserInitiatedCancellation = preserveUserCancellation,
                    UpdatedAt = DateTimeOffset.UtcNow,
                    Version = _version
                };

            _currentState = state;

            // A new or continuing flow, or a success, drops any leftover user-cancel mark so it
            // cannot tag a later Canceled.
            if (phase is RemoteSyncInteractiveAuthPhase.WaitingForUser
                or RemoteSyncInteractiveAuthPhase.Redirecting
                or RemoteSyncInteractiveAuthPhase.Succeeded)
            {
                _userCancellationRequested = false;
            }

            // Idle and the terminal phases drop the handler, so CanCancel turns false and
            // RequestCancel does nothing until one is attached again.
            if (phase is RemoteSyncInteractiveAuthPhase.Idle
                or RemoteSyncInteractiveAuthPhase.Succeeded
                or RemoteSyncInteractiveAuthPhase.Canceled
                or RemoteSyncInteractiveAuthPhase.Failed)
            {
                _cancelHandler = null;
                _userCancellationRequested = false;
            }
        }

        // Invoked after the lock is released; a subscriber may already see a newer CurrentState
        // than the state it was given.
        StateChanged?.Invoke(state);
    }
}
