namespace BrinoRex.Core.Sync;

/// <summary>
/// Pushes the current user's local changes to the data server and pulls the changes made elsewhere.
/// </summary>
public interface ISyncEngine
{
    /// <summary>Raised after every sync run, successful or not.</summary>
    event Action<SyncResult>? SyncCompleted;

    /// <summary>Gets when the last successful sync finished; null before the first one.</summary>
    DateTimeOffset? LastSyncAt { get; }

    /// <summary>Gets whether a sync run is in progress.</summary>
    bool IsSyncing { get; }

    /// <summary>Runs a full (push and pull) sync of every registered entity set.</summary>
    Task<SyncResult> SyncAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs a sync in one direction: <see cref="SyncStrategy.PushOnly"/> only pushes,
    /// <see cref="SyncStrategy.PullOnly"/> only pulls, <see cref="SyncStrategy.Bidirectional"/> does both.
    /// </summary>
    Task<SyncResult> SyncAsync(SyncStrategy strategy, CancellationToken cancellationToken = default);

    /// <summary>Tells the engine that rows of the entity set <paramref name="entitySet"/> changed locally.</summary>
    void NotifyChanged(string entitySet);
}
