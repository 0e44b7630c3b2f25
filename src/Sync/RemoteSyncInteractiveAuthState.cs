namespace BrinoRex.App.Sync;

/// <summary>
/// Immutable snapshot of the current user-visible interactive auth state.
/// </summary>
public sealed record RemoteSyncInteractiveAuthState
{
    /// <summary>
    /// Shared baseline snapshot; Dismiss derives its idle state from this with a fresh kind, time
    /// and version.
    /// </summary>
    public static RemoteSyncInteractiveAuthState Idle { get; } = new()
    {
        Phase = RemoteSyncInteractiveAuthPhase.Idle
    };

    public RemoteSyncInteractiveAuthPhase Phase { get; init; } = RemoteSyncInteractiveAuthPhase.Idle;

    public RemoteSyncInteractiveAuthKind Kind { get; init; } = RemoteSyncInteractiveAuthKind.SignIn;

    public string? Message { get; init; }

    /// <summary>
    /// Indicates that the current cancellation was requested by the local signed-in
    /// user from the sync cancel affordance, as opposed to the remote flow timing out
    /// or failing server-side.
    /// </summary>
    public bool UserInitiatedCancellation { get; init; }

    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// Taken from the coordinator's counter, so a higher value always means a later snapshot from
    /// the same coordinator.
    /// </summary>
    public long Version { get; init; }

    /// <summary>
    /// Canceled and Failed still count as active, so the outcome stays visible until Dismiss
    /// returns to Idle.
    /// </summary>
    public bool IsActive => Phase != RemoteSyncInteractiveAuthPhase.Idle;
}
