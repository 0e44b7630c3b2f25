namespace BrinoRex.Core.Sync;

/// <summary>
/// An app lifecycle moment that may start a sync.
/// </summary>
public enum SyncLifecycleEventType
{
    AppStarted,
    AppResumed,
    AppPaused,
    PageClosing
}

/// <summary>
/// One lifecycle moment, as published by <see cref="ISyncLifecycleEventSource"/>.
/// </summary>
public sealed record SyncLifecycleEvent(SyncLifecycleEventType Type)
{
    /// <summary>Gets when it happened.</summary>
    public DateTimeOffset OccurredAt { get; init; } = DateTimeOffset.UtcNow;
}

/// <summary>
/// Where a host (or a page) reports app lifecycle moments; the sync lifecycle listens.
/// </summary>
public interface ISyncLifecycleEventSource
{
    /// <summary>Raised for each published moment.</summary>
    event Action<SyncLifecycleEvent>? EventRaised;

    /// <summary>Publishes one moment to every listener.</summary>
    void Raise(SyncLifecycleEvent lifecycleEvent);
}

/// <summary>
/// The in-process <see cref="ISyncLifecycleEventSource"/>.
/// </summary>
public sealed class SyncLifecycleEventSource : ISyncLifecycleEventSource
{
    /// <inheritdoc />
    public event Action<SyncLifecycleEvent>? EventRaised;

    /// <inheritdoc />
    public void Raise(SyncLifecycleEvent lifecycleEvent)
    {
        ArgumentNullException.ThrowIfNull(lifecycleEvent);
        EventRaised?.Invoke(lifecycleEvent);
    }

    /// <summary>Publishes a moment of the given type, now.</summary>
    public void Raise(SyncLifecycleEventType type) => Raise(new SyncLifecycleEvent(type));
}

/// <summary>
/// Decides when sync runs (start-up, user change, resume, interval); started once per app root.
/// </summary>
public interface ISyncLifecycleService
{
    /// <summary>Subscribes to the app's events and queues the start-up sync; later calls do nothing.</summary>
    void Initialize();
}
