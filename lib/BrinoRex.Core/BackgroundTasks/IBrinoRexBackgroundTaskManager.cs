namespace BrinoRex.Core.BackgroundTasks;

/// <summary>
/// Runs background work through registered <see cref="IBrinoRexBackgroundTaskHandler"/>s and keeps
/// the list of live and past tasks.
/// </summary>
public interface IBrinoRexBackgroundTaskManager
{
    /// <summary>Raised after every change of a task (added, status, progress, removed); may come from any thread.</summary>
    event EventHandler<BrinoRexBackgroundTaskChangedEventArgs>? TaskChanged;

    /// <summary>
    /// Loads the kept tasks and starts the runner; later calls return at once.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns every task the manager keeps, newest first.</summary>
    IReadOnlyList<BrinoRexBackgroundTaskSnapshot> GetTasks();

    /// <summary>
    /// Queues a task to run as soon as a runner slot is free. When the request's unique key is
    /// already queued or running, that task is returned and nothing is queued.
    /// </summary>
    Task<BrinoRexBackgroundTaskSnapshot> EnqueueAsync(BrinoRexBackgroundTaskRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a task that runs on <paramref name="schedule"/>; each due run is queued as its own task.
    /// A scheduled task with the same unique key takes the new request and schedule instead.
    /// </summary>
    Task<BrinoRexBackgroundTaskSnapshot> ScheduleAsync(BrinoRexBackgroundTaskRequest request, BrinoRexBackgroundTaskSchedule schedule, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cancels a queued, running or scheduled task.
    /// </summary>
    /// <returns>false when there is no such task or it has already ended.</returns>
    Task<bool> CancelAsync(string taskId, CancellationToken cancellationToken = default);
}
