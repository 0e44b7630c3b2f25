namespace BrinoRex.Core.BackgroundTasks;

/// <summary>
/// Tells a platform scheduler (a mobile OS's background refresh, for instance) how it may run a
/// task while the app is not in the foreground. The in-process manager keeps it with the task.
/// </summary>
public sealed record BrinoRexBackgroundTaskSystemPolicy
{
    /// <summary>Gets whether the task is a short periodic refresh the system may run on its own.</summary>
    public bool IsRefresh { get; init; }

    /// <summary>Gets the network the task needs.</summary>
    public BrinoRexBackgroundTaskNetworkRequirement NetworkRequirement { get; init; }

    /// <summary>
    /// A short periodic refresh the system may run in the background.
    /// </summary>
    /// <param name="networkRequirement">The network the refresh needs.</param>
    public static BrinoRexBackgroundTaskSystemPolicy Refresh(BrinoRexBackgroundTaskNetworkRequirement networkRequirement)
        => new() { IsRefresh = true, NetworkRequirement = networkRequirement };
}
