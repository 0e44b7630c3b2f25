namespace BrinoRex.Core.Sync;

/// <summary>
/// Where the sync stands, for avatars and status badges.
/// </summary>
public enum SyncStatusState
{
    /// <summary>Nothing has run yet, or sync is not possible now.</summary>
    Idle,

    /// <summary>A run is in progress.</summary>
    Syncing,

    /// <summary>The last run succeeded.</summary>
    Synced,

    /// <summary>The last run failed.</summary>
    Error
}

/// <summary>
/// The observable state of the sync engine.
/// </summary>
public interface ISyncStatusService
{
    /// <summary>Raised whenever any value below changed.</summary>
    event Action? StateChanged;

    /// <summary>Gets where the sync stands.</summary>
    SyncStatusState State { get; }

    /// <summary>Gets whether a run is in progress.</summary>
    bool IsSyncing { get; }

    /// <summary>Gets when the last successful run finished.</summary>
    DateTimeOffset? LastSyncAt { get; }

    /// <summary>Gets the error text of the last failed run.</summary>
    string? LastError { get; }

    /// <summary>Gets how many local changes wait to be pushed.</summary>
    int PendingChangeCount { get; }
}
