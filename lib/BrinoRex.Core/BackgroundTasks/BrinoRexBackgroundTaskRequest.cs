namespace BrinoRex.Core.BackgroundTasks;

/// <summary>
/// What a caller asks the <see cref="IBrinoRexBackgroundTaskManager"/> to run.
/// </summary>
public sealed record BrinoRexBackgroundTaskRequest
{
    /// <summary>Gets the name shown in the task list.</summary>
    public string Name { get; init; } = "";

    /// <summary>Gets the <see cref="IBrinoRexBackgroundTaskHandler.Key"/> of the handler that runs the task.</summary>
    public required string HandlerKey { get; init; }

    /// <summary>
    /// Gets an optional key that keeps one live task per key: a request whose key is already queued,
    /// running or scheduled is not added twice.
    /// </summary>
    public string? UniqueKey { get; init; }

    /// <summary>Gets a description shown while the task has no progress detail.</summary>
    public string? Description { get; init; }

    /// <summary>Gets the JSON handed to the handler as <see cref="BrinoRexBackgroundTaskContext.PayloadJson"/>.</summary>
    public string? PayloadJson { get; init; }

    /// <summary>Gets the order in which queued tasks get a runner slot.</summary>
    public BrinoRexBackgroundTaskPriority Priority { get; init; } = BrinoRexBackgroundTaskPriority.Normal;

    /// <summary>Gets what happens to the task when the program stops while it is queued or running.</summary>
    public BrinoRexBackgroundTaskResumePolicy ResumePolicy { get; init; }

    /// <summary>Gets how a platform scheduler may run the task; null when only the app runs it.</summary>
    public BrinoRexBackgroundTaskSystemPolicy? SystemPolicy { get; init; }
}
