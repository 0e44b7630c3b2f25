namespace BrinoRex.Core.BackgroundTasks;

/// <summary>
/// Runs the tasks whose <see cref="BrinoRexBackgroundTaskRequest.HandlerKey"/> equals <see cref="Key"/>.
/// Handlers are registered in DI; the manager resolves them in a fresh scope for each run.
/// </summary>
public interface IBrinoRexBackgroundTaskHandler
{
    /// <summary>Gets the handler key tasks name to be run by this handler.</summary>
    string Key { get; }

    /// <summary>
    /// Runs one task. Returning ends the task as succeeded; throwing ends it as failed with the
    /// exception's message; honouring <paramref name="cancellationToken"/> ends it as canceled.
    /// </summary>
    ValueTask ExecuteAsync(BrinoRexBackgroundTaskContext context, CancellationToken cancellationToken);
}
