namespace BrinoRex.Core.Sync;

/// <summary>
/// Tells cheaply whether a sync would move anything.
/// </summary>
public interface ISyncChangeDetector
{
    /// <summary>Gets whether local changes wait to be pushed.</summary>
    Task<bool> HasLocalPendingChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>Gets whether the server holds changes for <paramref name="syncUserId"/> not yet pulled.</summary>
    Task<bool> HasRemotePendingChangesAsync(string syncUserId, CancellationToken cancellationToken = default);
}

/// <summary>
/// A change detector that can also tell how many remote changes wait.
/// </summary>
public interface ISyncRemoteChangeDetailsDetector : ISyncChangeDetector
{
    /// <summary>Gets the remote changes waiting for <paramref name="syncUserId"/>.</summary>
    Task<SyncRemotePendingChanges> GetRemotePendingChangesAsync(string syncUserId, CancellationToken cancellationToken = default);
}

/// <summary>
/// What the server holds that is not yet pulled.
/// </summary>
public sealed record SyncRemotePendingChanges
{
    /// <summary>Gets whether there is anything to pull (true when unknown but signalled).</summary>
    public bool HasChanges { get; init; }

    /// <summary>Gets the number of waiting changes, when the server told it.</summary>
    public int? ChangeCount { get; init; }

    /// <summary>There are changes; how many is not known.</summary>
    public static SyncRemotePendingChanges Unknown() => new() { HasChanges = true };

    /// <summary>There is nothing to pull.</summary>
    public static SyncRemotePendingChanges None() => new() { HasChanges = false, ChangeCount = 0 };

    /// <summary>A known number of waiting changes.</summary>
    public static SyncRemotePendingChanges FromCount(int count) => new() { HasChanges = count > 0, ChangeCount = count };
}

/// <summary>
/// Keeps the shown "changes waiting" state up to date.
/// </summary>
public interface ISyncPendingStatusReporter
{
    /// <summary>Re-reads the local pending changes.</summary>
    Task RefreshPendingChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>Records what the server holds.</summary>
    Task UpdateRemotePendingChangesAsync(SyncRemotePendingChanges changes, CancellationToken cancellationToken = default);
}

/// <summary>
/// A push channel through which the server hints that new changes wait.
/// </summary>
public interface ISyncRealtimeHintService
{
    /// <summary>Connects, if not connected.</summary>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>Disconnects.</summary>
    Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>Reconnects (for a new user).</summary>
    Task RestartAsync(CancellationToken cancellationToken = default);
}
