namespace BrinoRex.Core.BackgroundTasks;

/// <summary>
/// Settings of <see cref="BrinoRexBackgroundTaskManager"/>.
/// </summary>
public sealed class BrinoRexBackgroundTaskManagerOptions
{
    /// <summary>
    /// Gets or sets the JSON file the task list is kept in between runs; null keeps it in memory only.
    /// </summary>
    public string? StoreFilePath { get; set; }

    /// <summary>Gets or sets how many tasks run at the same time.</summary>
    public int MaxConcurrency { get; set; } = 2;

    /// <summary>Gets or sets how many ended tasks are kept; older ones are dropped.</summary>
    public int HistoryLimit { get; set; } = 100;
}
