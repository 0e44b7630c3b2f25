using System.Text.Json.Serialization;

namespace BrinoRex.Core.BackgroundTasks;

/// <summary>
/// The state of one background task at one moment; the manager hands out a new snapshot after each
/// change.
/// </summary>
public sealed record BrinoRexBackgroundTaskSnapshot
{
    /// <summary>Gets the task's id.</summary>
    public required string Id { get; init; }

    /// <summary>Gets the name shown in the task list.</summary>
    public string Name { get; init; } = "";

    /// <summary>Gets the key of the handler that runs the task.</summary>
    public required string HandlerKey { get; init; }

    /// <summary>Gets the request's unique key, or null.</summary>
    public string? UniqueKey { get; init; }

    /// <summary>Gets the request's description, or null.</summary>
    public string? Description { get; init; }

    /// <summary>Gets the payload handed to the handler.</summary>
    public string? PayloadJson { get; init; }

    /// <summary>Gets where the task is in its life.</summary>
    public BrinoRexBackgroundTaskStatus Status { get; init; }

    /// <summary>Gets the task's priority.</summary>
    public BrinoRexBackgroundTaskPriority Priority { get; init; }

    /// <summary>Gets what happens to the task when the program stops while it is live.</summary>
    public BrinoRexBackgroundTaskResumePolicy ResumePolicy { get; init; }

    /// <summary>Gets how a platform scheduler may run the task, or null.</summary>
    public BrinoRexBackgroundTaskSystemPolicy? SystemPolicy { get; init; }

    /// <summary>Gets the interval of a scheduled task; null for a one-off task.</summary>
    public TimeSpan? RepeatInterval { get; init; }

    /// <summary>Gets the id of the scheduled task this run was started by, or null.</summary>
    public string? ScheduledTaskId { get; init; }

    /// <summary>Gets the message of the failure that ended the task, or null.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Gets the text of the last progress report, or null.</summary>
    public string? Detail { get; init; }

    /// <summary>Gets the last reported progress in percent (0-100), or null before any report.</summary>
    public double? Progress { get; init; }

    /// <summary>Gets how many times the task has been started (runs of a scheduled task).</summary>
    public int Attempt { get; init; }

    /// <summary>Gets when the task was created.</summary>
    public DateTimeOffset CreatedAt { get; init; }

    /// <summary>Gets when the task was last queued, or null.</summary>
    public DateTimeOffset? QueuedAt { get; init; }

    /// <summary>Gets when the last run started, or null.</summary>
    public DateTimeOffset? StartedAt { get; init; }

    /// <summary>Gets when the last run ended, or null.</summary>
    public DateTimeOffset? CompletedAt { get; init; }

    /// <summary>Gets when the task last failed, or null.</summary>
    public DateTimeOffset? LastFailureAt { get; init; }

    /// <summary>Gets when a scheduled task runs next, or null.</summary>
    public DateTimeOffset? NextRunAt { get; init; }

    /// <summary>Gets whether the task has ended and will not run again.</summary>
    [JsonIgnore]
    public bool IsTerminal => Status is
        BrinoRexBackgroundTaskStatus.Succeeded or
        BrinoRexBackgroundTaskStatus.Failed or
        BrinoRexBackgroundTaskStatus.Canceled or
        BrinoRexBackgroundTaskStatus.Interrupted;

    /// <summary>
    /// How long the last run took, or has taken so far while it runs; null before the first start.
    /// </summary>
    public TimeSpan? GetRuntime(DateTimeOffset now)
    {
        if (StartedAt is not { } started)
        {
            return null;
        }

        var end = Status == BrinoRexBackgroundTaskStatus.Running || CompletedAt is null || CompletedAt < started
            ? now
            : CompletedAt.Value;
        return end - started;
    }
}
