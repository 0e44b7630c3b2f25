/*
 * Holds the state behind the background task page: a snapshot list of tasks from the task manager
 * and the id of the active tab. The snapshot is fetched on initialization and replaced whenever
 * the manager raises TaskChanged or a refresh or cancel runs. Every count and filtered list is
 * recomputed from that snapshot on each read. Changes are announced with NotifyChanged so that the
 * hosting view re-renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;
using BrinoRex.Core.BackgroundTasks;

namespace BrinoRex.App.Views;
[SxAgentObject("Background Tasks", Name = "backgroundTasks", Description = "Live background task monitor object.")]
[SxAgentRoute("/background-tasks", DisplayName = "Background Tasks")]
public sealed class SxBackgroundTasksPageModel : SxComponentModel
{
    private readonly IBrinoRexBackgroundTaskManager _backgroundTasks;
    /// <summary>
    /// The list starts empty, so counts read zero until the first refresh completes.
    /// </summary>
    private IReadOnlyList<BrinoRexBackgroundTaskSnapshot> _tasks = Array.Empty<BrinoRexBackgroundTaskSnapshot>();
    /// <summary>
    /// The value is always "running", "scheduled" or "history", because every write passes through
    /// NormalizeViewId.
    /// </summary>
    private string _activeView = "running";

    public SxBackgroundTasksPageModel(IBrinoRexBackgroundTaskManager backgroundTasks)
    {
        _backgroundTasks = backgroundTasks;
    }

    [SxAgentState("Id of the currently selected background task manager view.", Name = "active-view", Domain = "background-tasks")]
    public string ActiveView => _activeView;

    [SxAgentState("Total number of tracked background tasks.", Name = "task-count", Domain = "background-tasks")]
    public int TaskCount => _tasks.Count;

    /// <summary>
    /// This counts RunningTasks, so only Queued and Running statuses are included and Waiting is
    /// not.
    /// </summary>
    [SxAgentState("Number of background tasks currently running or queued.", Name = "active-task-count", Domain = "background-tasks")]
    public int ActiveTaskCount => RunningTasks.Count;

    [SxAgentState("Number of background tasks scheduled for a future run.", Name = "scheduled-task-count", Domain = "background-tasks")]
    public int ScheduledTaskCount => ScheduledTasks.Count;

    [SxAgentState("Number of tracked background tasks currently in a failed or interrupted state.", Name = "failed-task-count", Domain = "background-tasks")]
    public int FailedTaskCount => _tasks.Count(task => task.Status is BrinoRexBackgroundTaskStatus.Failed or BrinoRexBackgroundTaskStatus.Interrupted);

    public IReadOnlyList<BrinoRexBackgroundTaskSnapshot> Tasks => _tasks;

    /// <summary>
    /// Tasks are ordered by earliest known start, using queue time and then creation time for tasks
    /// that have not yet started.
    /// </summary>
    public IReadOnlyList<BrinoRexBackgroundTaskSnapshot> RunningTasks => _tasks
        .Where(task => task.Status is BrinoRexBackgroundTaskStatus.Queued or BrinoRexBackgroundTaskStatus.Running)
        .OrderBy(task => task.StartedAt ?? task.QueuedAt ?? task.CreatedAt)
        .ToArray();

    public IReadOnlyList<BrinoRexBackgroundTaskSnapshot> ScheduledTasks => _tasks
        .Where(task => task.Status == BrinoRexBackgroundTaskStatus.Scheduled)
        .OrderBy(task => task.NextRunAt ?? DateTimeOffset.MaxValue)
        .ToArray();

    public IReadOnlyList<BrinoRexBackgroundTaskSnapshot> HistoryTasks => _tasks
        .Where(task => task.Status is
            BrinoRexBackgroundTaskStatus.Completed or
            BrinoRexBackgroundTaskStatus.Canceled or
            BrinoRexBackgroundTaskStatus.Failed or
            BrinoRexBackgroundTaskStatus.Interrupted)
        .OrderByDescending(task => task.CompletedAt ?? task.LastFailureAt ?? task.CreatedAt)
        .ToArray();

    protected override async ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        // The handler is subscribed before the first refresh, so changes raised while that load is
        // awaited still update the list.
        _backgroundTasks.TaskChanged += OnTaskChanged;
        await RefreshAsync(cancellationToken);
    }

    protected override ValueTask DisposeAsyncCore()
    {
        _backgroundTasks.TaskChanged -= OnTaskChanged;
        return ValueTask.CompletedTask;
    }

    [SxAgentAction("Refresh the background task manager snapshot.", Name = "refresh-background-tasks", Domain = "background-tasks", ReadOnly = true)]
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // InitializeAsync is awaited on every refresh, not only the first one, before the snapshot
        // is read.
        await _backgroundTasks.InitializeAsync(cancellationToken);
        _tasks = _backgroundTasks.GetTasks();
        NotifyChanged();
    }

    [SxAgentAction("Switch the background task manager view (running, scheduled, or history).", Name = "select-background-task-view", Domain = "background-tasks")]
    public void SetActiveView(string? viewId)
    {
        var normalized = NormalizeViewId(viewId);
        // Selecting the current view again returns without notifying, so no re-render is
        // triggered.
        if (string.Equals(_activeView, normalized, StringComparison.Ordinal))
        {
            return;
        }

        _activeView = normalized;
        NotifyChanged();
    }

    [SxAgentAction("Cancel a queued, running, or scheduled background task by id.", Name = "cancel-background-task", Domain = "background-tasks", Risk = BrinoRexToolRiskLevel.StateChange)]
    public async Task<bool> CancelTaskAsync(string taskId, CancellationToken cancellationToken = default)
    {
        var canceled = await _backgroundTasks.CancelAsync(taskId, cancellationToken);
        // The snapshot is refreshed whether or not the cancel took effect, and the manager's
        // result is returned unchanged.
        await RefreshAsync(cancellationToken);
        return canceled;
    }

    private void OnTaskChanged(object? sender, BrinoRexBackgroundTaskChangedEventArgs args)
    {
        // A fresh full snapshot replaces the list; the single change described in args is not
        // applied on its own.
        _tasks = _backgroundTasks.GetTasks();
        NotifyChanged();
    }

    private static string NormalizeViewId(string? viewId)
    {
        // The id is trimmed and lowercased, and null or unknown ids fall back to "running"; for
        // example, " History " gives "history".
        return viewId?.Trim().ToLowerInvariant() switch
        {
            "scheduled" => "scheduled",
            "history" => "history",
            _ => "running"
        };
    }
}
