namespace BrinoRex.Core.BackgroundTasks;

/// <summary>
/// What a handler gets for one run of a task: its payload and a way to report progress.
/// </summary>
public sealed class BrinoRexBackgroundTaskContext
{
    private readonly Func<int, string?, CancellationToken, ValueTask>? _progress;

    /// <summary>
    /// Creates the context of one run.
    /// </summary>
    /// <param name="taskId">The task's id.</param>
    /// <param name="handlerKey">The handler key the task was queued with.</param>
    /// <param name="payloadJson">The task's payload.</param>
    /// <param name="attempt">The run number, starting at 1.</param>
    /// <param name="progress">Receives progress reports; null ignores them.</param>
    public BrinoRexBackgroundTaskContext(
        string taskId,
        string handlerKey,
        string? payloadJson,
        int attempt = 1,
        Func<int, string?, CancellationToken, ValueTask>? progress = null)
    {
        TaskId = taskId;
        HandlerKey = handlerKey;
        PayloadJson = payloadJson;
        Attempt = attempt;
        _progress = progress;
    }

    /// <summary>Gets the task's id.</summary>
    public string TaskId { get; }

    /// <summary>Gets the handler key the task was queued with.</summary>
    public string HandlerKey { get; }

    /// <summary>Gets the payload of the request, or null.</summary>
    public string? PayloadJson { get; }

    /// <summary>Gets the run number, starting at 1.</summary>
    public int Attempt { get; }

    /// <summary>
    /// Reports how far the run is.
    /// </summary>
    /// <param name="percent">0 to 100; values outside are clamped.</param>
    /// <param name="detail">A short text shown beside the task.</param>
    /// <param name="cancellationToken">Cancels the report.</param>
    public ValueTask ReportProgressAsync(int percent, string? detail, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return _progress?.Invoke(Math.Clamp(percent, 0, 100), detail, cancellationToken) ?? ValueTask.CompletedTask;
    }
}
