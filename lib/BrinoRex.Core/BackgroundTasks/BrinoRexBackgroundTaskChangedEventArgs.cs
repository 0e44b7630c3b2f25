namespace BrinoRex.Core.BackgroundTasks;

/// <summary>
/// Raised by <see cref="IBrinoRexBackgroundTaskManager.TaskChanged"/> after a task was added, changed
/// or removed.
/// </summary>
public sealed class BrinoRexBackgroundTaskChangedEventArgs : EventArgs
{
    /// <summary>Creates the event arguments.</summary>
    public BrinoRexBackgroundTaskChangedEventArgs(BrinoRexBackgroundTaskSnapshot task, bool removed = false)
    {
        Task = task;
        Removed = removed;
    }

    /// <summary>Gets the task as it is after the change (as it was, when removed).</summary>
    public BrinoRexBackgroundTaskSnapshot Task { get; }

    /// <summary>Gets whether the task left the list (old history is trimmed).</summary>
    public bool Removed { get; }
}
