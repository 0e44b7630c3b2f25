namespace BrinoRex.Core.BackgroundTasks;

/// <summary>
/// Where a background task is in its life. A task is terminal once it has succeeded, failed, been
/// canceled or been interrupted.
/// </summary>
public enum BrinoRexBackgroundTaskStatus
{
    /// <summary>Waiting for a free runner slot.</summary>
    Queued,

    /// <summary>Its handler is executing.</summary>
    Running,

    /// <summary>Waiting for its next scheduled run (a task created with a schedule).</summary>
    Waiting,

    /// <summary>Same as <see cref="Waiting"/>: the task is scheduled for a future run.</summary>
    Scheduled = Waiting,

    /// <summary>The handler finished without an error.</summary>
    Succeeded,

    /// <summary>Same as <see cref="Succeeded"/>.</summary>
    Completed = Succeeded,

    /// <summary>The handler threw, or no handler was registered for the task's key.</summary>
    Failed,

    /// <summary>The task was canceled before or while it ran.</summary>
    Canceled,

    /// <summary>The program stopped while the task was queued or running and it was not resumed.</summary>
    Interrupted
}

/// <summary>
/// Order in which queued tasks get a runner slot; tasks of the same priority run in queue order.
/// </summary>
public enum BrinoRexBackgroundTaskPriority
{
    /// <summary>Runs after every task of a higher priority.</summary>
    Low,

    /// <summary>The default priority.</summary>
    Normal,

    /// <summary>Runs before tasks of a lower priority.</summary>
    High
}

/// <summary>
/// What happens to a task that was queued or running when the program stopped.
/// </summary>
public enum BrinoRexBackgroundTaskResumePolicy
{
    /// <summary>The task ends as <see cref="BrinoRexBackgroundTaskStatus.Interrupted"/>.</summary>
    None,

    /// <summary>The task is queued again as soon as the manager starts.</summary>
    ResumeImmediately
}

/// <summary>
/// The network a task needs when a platform scheduler runs it outside the app.
/// </summary>
public enum BrinoRexBackgroundTaskNetworkRequirement
{
    /// <summary>The task can run without a network.</summary>
    None,

    /// <summary>The task needs a connected network.</summary>
    Connected
}
