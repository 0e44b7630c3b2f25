namespace BrinoRex.Sync.Engine;

/// <summary>
/// The default timings of sync.
/// </summary>
public static class SyncTimingDefaults
{
    /// <summary>How often auto sync runs.</summary>
    public static readonly TimeSpan SyncInterval = TimeSpan.FromMinutes(5);

    /// <summary>How long to wait before retrying after a failure (also the remote-session refresh period).</summary>
    public static readonly TimeSpan MinRetryInterval = TimeSpan.FromSeconds(30);

    /// <summary>The least time between two syncs started by app resume.</summary>
    public static readonly TimeSpan ResumeMinInterval = TimeSpan.FromMinutes(1);

    /// <summary>The least time between two remote pending-change checks.</summary>
    public static readonly TimeSpan RemoteChangeCheckInterval = TimeSpan.FromMinutes(1);
}

/// <summary>
/// What starts a sync run.
/// </summary>
public enum SyncLifecycleTrigger
{
    Startup,
    UserChanged,
    AppResume,
    AppBackground,
    PageClosing,
    AutoSync
}

/// <summary>
/// The rules one trigger's sync runs under.
/// </summary>
public sealed class SyncTriggerPolicy
{
    /// <summary>Gets or sets the reason logged for the run.</summary>
    public string Reason { get; set; } = "sync";

    /// <summary>Gets or sets the direction of the run; null for a full sync.</summary>
    public BrinoRex.Core.Sync.SyncStrategy? StrategyFilter { get; set; }

    /// <summary>Gets or sets the least time since the last successful sync; zero for none.</summary>
    public TimeSpan MinInterval { get; set; }

    /// <summary>Gets or sets how long after a failure the trigger is skipped; zero for none.</summary>
    public TimeSpan FailureBackoff { get; set; }

    /// <summary>Gets or sets whether the trigger runs only while auto sync is on.</summary>
    public bool RequiresAutoSync { get; set; }

    /// <summary>Gets or sets whether the trigger runs only when changes are pending.</summary>
    public bool RequiresPendingChanges { get; set; }

    /// <summary>Gets or sets whether local pending changes count.</summary>
    public bool CheckLocalChanges { get; set; } = true;

    /// <summary>Gets or sets whether remote pending changes count.</summary>
    public bool CheckRemoteChanges { get; set; }

    /// <summary>Gets or sets the least time between remote checks; zero checks every time.</summary>
    public TimeSpan RemoteChangeCheckInterval { get; set; }

    /// <summary>Gets or sets whether the remote session is refreshed before the run.</summary>
    public bool RefreshRemoteSessionBeforeSync { get; set; } = true;

    /// <summary>Gets or sets whether a signed-out, linked account is asked to sign in before the run.</summary>
    public bool RequestInteractiveRemoteLogin { get; set; }
}

/// <summary>
/// The policy of each <see cref="SyncLifecycleTrigger"/>.
/// </summary>
public sealed class SyncLifecyclePolicies
{
    private readonly Dictionary<SyncLifecycleTrigger, SyncTriggerPolicy> _policies = new()
    {
        [SyncLifecycleTrigger.Startup] = new() { Reason = "startup" },
        [SyncLifecycleTrigger.UserChanged] = new() { Reason = "user changed" },
        [SyncLifecycleTrigger.AppResume] = new()
        {
            Reason = "app resume",
            MinInterval = SyncTimingDefaults.ResumeMinInterval,
            FailureBackoff = SyncTimingDefaults.MinRetryInterval,
            RequiresPendingChanges = true,
            CheckRemoteChanges = true,
            RemoteChangeCheckInterval = SyncTimingDefaults.RemoteChangeCheckInterval
        },
        [SyncLifecycleTrigger.AppBackground] = new()
        {
            Reason = "app background",
            StrategyFilter = BrinoRex.Core.Sync.SyncStrategy.PushOnly,
            RequiresPendingChanges = true,
            RefreshRemoteSessionBeforeSync = false
        },
        [SyncLifecycleTrigger.PageClosing] = new()
        {
            Reason = "page closing",
            StrategyFilter = BrinoRex.Core.Sync.SyncStrategy.PushOnly,
            RequiresPendingChanges = true,
            RefreshRemoteSessionBeforeSync = false
        },
        [SyncLifecycleTrigger.AutoSync] = new()
        {
            Reason = "auto sync",
            RequiresAutoSync = true,
            FailureBackoff = SyncTimingDefaults.MinRetryInterval
        }
    };

    /// <summary>Gets the policy of <paramref name="trigger"/>.</summary>
    public SyncTriggerPolicy Get(SyncLifecycleTrigger trigger) =>
        _policies.TryGetValue(trigger, out var policy) ? policy : new SyncTriggerPolicy { Reason = trigger.ToString() };

    /// <summary>Replaces the policy of <paramref name="trigger"/>.</summary>
    public void Set(SyncLifecycleTrigger trigger, SyncTriggerPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        _policies[trigger] = policy;
    }
}

/// <summary>
/// Settings of the sync engine and its lifecycle (injectable as itself).
/// </summary>
public sealed class SyncOptions
{
    /// <summary>Gets or sets whether the engine runs its own auto-sync timer (off when a lifecycle service owns timing).</summary>
    public bool UseInternalAutoSyncTimer { get; set; } = true;

    /// <summary>Gets or sets whether auto sync is allowed at all.</summary>
    public bool AutoSyncEnabled { get; set; } = true;

    /// <summary>Gets or sets whether a linked but signed-out account is asked to sign in before a sync.</summary>
    public bool AutoPromptForRemoteLogin { get; set; }

    /// <summary>Gets or sets how often auto sync runs.</summary>
    public TimeSpan SyncInterval { get; set; } = SyncTimingDefaults.SyncInterval;

    /// <summary>Gets or sets the retry wait after a failure.</summary>
    public TimeSpan MinRetryInterval { get; set; } = SyncTimingDefaults.MinRetryInterval;

    /// <summary>Gets or sets whether realtime change hints are listened to.</summary>
    public bool RealtimeHintsEnabled { get; set; }

    /// <summary>Gets the per-trigger rules.</summary>
    public SyncLifecyclePolicies LifecyclePolicies { get; } = new();

    /// <summary>Gets or sets the data server's sync API path (below the data server URL).</summary>
    public string SyncApiPath { get; set; } = "api/sync";
}
