/*
 * Exercises the background task manager through the host's registration, with test handlers added
 * as singletons to the context. Each test enqueues or schedules requests that name a handler key.
 * It then polls snapshots from GetTasks until a task reaches a terminal status, and checks status,
 * progress, attempt and error fields. The unique-key and scheduling tests check that a key already
 * in use is reused rather than added. The cancel test fills every concurrency slot first, so a
 * further task has to wait in the queue. The restart test writes tasks through a first context and
 * reads them back on the same directory.
 */
using BrinoRex.Core.BackgroundTasks;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.BackgroundTasks;

/// <summary>
/// The manager's rules, through the host's registration: handler by key, unique key, schedule,
/// cancel, failure, and resuming after a restart.
/// </summary>
public sealed class BackgroundTaskManagerTests : IDisposable
{
    /// <summary>
    /// One context per test instance. Its temporary app data directory is deleted when the test
    /// disposes it.
    /// </summary>
    private readonly AppTestContext _context = new();

    /// <summary>
    /// Resolved on each access. Every test registers its handlers before the first access.
    /// </summary>
    private IBrinoRexBackgroundTaskManager Manager => _context.Services.GetRequiredService<IBrinoRexBackgroundTaskManager>();

    /// <summary>
    /// Finds the current snapshot by id; Single throws when the id is missing or appears twice.
    /// </summary>
    private BrinoRexBackgroundTaskSnapshot Task(string id) => Manager.GetTasks().Single(task => task.Id == id);

    [Fact]
    public async Task EnqueueRunsTheHandlerWithTheRequestsKeyPayloadAndProgress()
    {
        string? payloadSeen = null;
        var progress = new List<(double?, string?)>();
        // A handler under another key that throws, so the task would fail if the manager picked it
        // instead of the requested key.
        _context.Services.AddSingleton<IBrinoRexBackgroundTaskHandler>(new DelegateTaskHandler("test.other", (_, _) => throw new InvalidOperationException("wrong handler")));
        _context.Services.AddSingleton<IBrinoRexBackgroundTaskHandler>(new DelegateTaskHandler("test.echo", async (context, ct) =>
        {
            payloadSeen = context.PayloadJson;
            await context.ReportProgressAsync(40, "Halfway", ct);
        }));
        // Each change is added under a lock that matches the locked read below, so the list is
        // never read while an event is adding to it.
        Manager.TaskChanged += (_, args) =>
        {
            lock (progress)
            {
                progress.Add((args.Task.Progress, args.Task.Detail));
            }
        };

        var queued = await Manager.EnqueueAsync(new BrinoRexBackgroundTaskRequest { Name = "Echo", HandlerKey = "test.echo", PayloadJson = "{\"n\":1}" });

        // Polls every 20 ms for up to five seconds until the snapshot reports a terminal status.
        await Eventually.HoldsAsync(() => Task(queued.Id).IsTerminal, "the task ends");
        var done = Task(queued.Id);
        Assert.Equal(BrinoRexBackgroundTaskStatus.Succeeded, done.Status);
        Assert.Equal("{\"n\":1}", payloadSeen);
        Assert.Equal("Halfway", done.Detail);
        // The handler reported 40, yet a succeeded task ends at 100 while keeping the last detail
        // text.
        Assert.Equal(100, done.Progress);
        Assert.Equal(1, done.Attempt);
        lock (progress)
        {
            // The intermediate report of 40 with its detail must have reached the TaskChanged
            // subscriber.
            Assert.Contains((40d, "Halfway"), progress);
        }
    }

    [Fact]
    public async Task AUniqueKeyThatIsQueuedOrRunningIsNotQueuedTwice()
    {
        var release = new TaskCompletionSource();
        var runs = 0;
        // Blocks on release, so the first task stays queued or running while the same unique key
        // is enqueued again.
        _context.Services.AddSingleton<IBrinoRexBackgroundTaskHandler>(new DelegateTaskHandler("test.block", async (_, ct) =>
        {
            Interlocked.Increment(ref runs);
            await release.Task.WaitAsync(ct);
        }));
        var request = new BrinoRexBackgroundTaskRequest { Name = "Once", HandlerKey = "test.block", UniqueKey = "test.once" };

        var first = await Manager.EnqueueAsync(request);
        // The second enqueue returns the existing task instead of adding one.
        var second = await Manager.EnqueueAsync(request);
        Assert.Equal(first.Id, second.Id);
        Assert.Single(Manager.GetTasks());

        release.SetResult();
        await Eventually.HoldsAsync(() => Task(first.Id).IsTerminal, "the first run ends");
        // Once the first task is terminal the key is free again, so a new task with a new id is
        // created and runs.
        var third = await Manager.EnqueueAsync(request);
        Assert.NotEqual(first.Id, third.Id);
        await Eventually.HoldsAsync(() => Task(third.Id).IsTerminal, "the second run ends");
        Assert.Equal(2, runs);
    }

    [Fact]
    public async Task AScheduledTaskRepeatsAndStaysScheduled()
    {
        var runs = 0;
        _context.Services.AddSingleton<IBrinoRexBackgroundTaskHandler>(new DelegateTaskHandler("test.tick", (_, _) =>
        {
            Interlocked.Increment(ref runs);
            return System.Threading.Tasks.Task.CompletedTask;
        }));

        // Repeats every 150 ms starting now; the returned snapshot is the schedule's root task.
        var scheduled = await Manager.ScheduleAsync(
            new BrinoRexBackgroundTaskRequest { Name = "Tick", HandlerKey = "test.tick", UniqueKey = "test.tick" },
            BrinoRexBackgroundTaskSchedule.Every(TimeSpan.FromMilliseconds(150), DateTimeOffset.UtcNow));

        // Read with Volatile.Read because the handler increments it with Interlocked from the
        // task's run.
        await Eventually.HoldsAsync(() => Volatile.Read(ref runs) >= 3, "three runs");
        var root = Task(scheduled.Id);
        Assert.Equal(BrinoRexBackgroundTaskStatus.Scheduled, root.Status);
        Assert.True(root.NextRunAt > DateTimeOffset.UtcNow.AddSeconds(-1));
        // Each run appears as its own task, linked to the root through ScheduledTaskId.
        Assert.Contains(Manager.GetTasks(), task => task.ScheduledTaskId == scheduled.Id && task.Status == BrinoRexBackgroundTaskStatus.Completed);

        // Scheduling the same key again replaces the schedule rather than adding one.
        await Manager.ScheduleAsync(
            new BrinoRexBackgroundTaskRequest { Name = "Tick 2", HandlerKey = "test.tick", UniqueKey = "test.tick" },
            BrinoRexBackgroundTaskSchedule.Every(TimeSpan.FromHours(1), DateTimeOffset.UtcNow.AddHours(1)));
        // Only one task carries a repeat interval, and the root keeps its id while taking the new
        // name.
        Assert.Single(Manager.GetTasks(), task => task.RepeatInterval is not null);
        Assert.Equal("Tick 2", Task(scheduled.Id).Name);
    }

    [Fact]
    public async Task CancelStopsARunningAQueuedAndAScheduledTask()
    {
        var canceledRuns = 0;
        var started = 0;
        // The delay ends only through the token, so the finally counts handlers that saw a
        // cancellation.
        _context.Services.AddSingleton<IBrinoRexBackgroundTaskHandler>(new DelegateTaskHandler("test.wait", async (_, ct) =>
        {
            Interlocked.Increment(ref started);
            try
            {
                await System.Threading.Tasks.Task.Delay(Timeout.Infinite, ct);
            }
            finally
            {
                Interlocked.Increment(ref canceledRuns);
            }
        }));

        var options = _context.Services.GetRequiredService<BrinoRexBackgroundTaskManagerOptions>();
        var running = new List<BrinoRexBackgroundTaskSnapshot>();
        // Filling every concurrency slot leaves none free, so the next enqueue has to stay queued.
        for (var i = 0; i < options.MaxConcurrency; i++)
        {
            running.Add(await Manager.EnqueueAsync(new BrinoRexBackgroundTaskRequest { Name = "Wait", HandlerKey = "test.wait" }));
        }

        var queued = await Manager.EnqueueAsync(new BrinoRexBackgroundTaskRequest { Name = "Behind", HandlerKey = "test.wait" });
        var scheduled = await Manager.ScheduleAsync(
            new BrinoRexBackgroundTaskRequest { Name = "Later", HandlerKey = "test.wait" },
            BrinoRexBackgroundTaskSchedule.Every(TimeSpan.FromHours(1), DateTimeOffset.UtcNow.AddHours(1)));
        // Waits until all slots are running before asserting that the extra task is still queued.
        await Eventually.HoldsAsync(() => running.All(task => Task(task.Id).Status == BrinoRexBackgroundTaskStatus.Running), "the first tasks run");
        Assert.Equal(BrinoRexBackgroundTaskStatus.Queued, Task(queued.Id).Status);

        Assert.True(await Manager.CancelAsync(queued.Id));
        Assert.True(await Manager.CancelAsync(scheduled.Id));
        Assert.True(await Manager.CancelAsync(running[0].Id));

        // Only the running task has a live handler, so the count settles at one.
        await Eventually.HoldsAsync(() => Volatile.Read(ref canceledRuns) == 1, "the running handler sees the cancellation");
        Assert.Equal(BrinoRexBackgroundTaskStatus.Canceled, Task(running[0].Id).Status);
        Assert.Equal(BrinoRexBackgroundTaskStatus.Canceled, Task(queued.Id).Status);
        Assert.Equal(BrinoRexBackgroundTaskStatus.Canceled, Task(scheduled.Id).Status);
        Assert.Null(Task(scheduled.Id).NextRunAt);
        // Started equals the slot count, so the queued task never ran before it was canceled.
        Assert.Equal(options.MaxConcurrency, started);
        // Canceling a task that is already canceled returns false.
        Assert.False(await Manager.CancelAsync(queued.Id));
    }

    [Fact]
    public async Task AFailingHandlerOrAMissingOneEndsTheTaskFailedWithItsMessage()
    {
        _context.Services.AddSingleton<IBrinoRexBackgroundTaskHandler>(new DelegateTaskHandler("test.fail", (_, _) =>
            throw new InvalidOperationException("The data server did not answer.")));

        var failing = await Manager.EnqueueAsync(new BrinoRexBackgroundTaskRequest { Name = "Fail", HandlerKey = "test.fail" });
        // No handler is registered under this key.
        var orphan = await Manager.EnqueueAsync(new BrinoRexBackgroundTaskRequest { Name = "Orphan", HandlerKey = "test.none" });

        await Eventually.HoldsAsync(() => Task(failing.Id).IsTerminal && Task(orphan.Id).IsTerminal, "both tasks end");
        Assert.Equal(BrinoRexBackgroundTaskStatus.Failed, Task(failing.Id).Status);
        Assert.Equal("The data server did not answer.", Task(failing.Id).ErrorMessage);
        Assert.NotNull(Task(failing.Id).LastFailureAt);
        Assert.Equal(BrinoRexBackgroundTaskStatus.Failed, Task(orphan.Id).Status);
        // The failure message names the missing key.
        Assert.Contains("test.none", Task(orphan.Id).ErrorMessage);
    }

    [Fact]
    public async Task LiveTasksAreResumedOrInterruptedByTheirPolicyAfterARestart()
    {
        // The first context reuses this directory, so it does not delete it; _context does that on
        // dispose.
        var directory = _context.AppDataDirectory;
        string resumedId, interruptedId;
        using (var first = new AppTestContext(appDataDirectory: directory))
        {
            // This handler never finishes on its own, so both tasks are still running when the
            // manager is stopped.
            first.Services.AddSingleton<IBrinoRexBackgroundTaskHandler>(new DelegateTaskHandler("test.slow", (_, ct) => System.Threading.Tasks.Task.Delay(Timeout.Infinite, ct)));
            var manager = first.Services.GetRequiredService<BrinoRexBackgroundTaskManager>();
            // Only this request asks to resume immediately; the next one uses the default policy.
            resumedId = (await manager.EnqueueAsync(new BrinoRexBackgroundTaskRequest
            {
                HandlerKey = "test.slow",
                ResumePolicy = BrinoRexBackgroundTaskResumePolicy.ResumeImmediately
            })).Id;
            interruptedId = (await manager.EnqueueAsync(new BrinoRexBackgroundTaskRequest { HandlerKey = "test.slow" })).Id;
            await Eventually.HoldsAsync(() => manager.GetTasks().All(task => task.Status == BrinoRexBackgroundTaskStatus.Running), "both run");
            // Stops the first manager while both tasks are still running.
            await manager.StopAsync();
        }

        var resumedRuns = 0;
        // The handler under the same key now completes at once, so the resumed run ends quickly.
        _context.Services.AddSingleton<IBrinoRexBackgroundTaskHandler>(new DelegateTaskHandler("test.slow", (_, _) =>
        {
            Interlocked.Increment(ref resumedRuns);
            return System.Threading.Tasks.Task.CompletedTask;
        }));
        // Loads the tasks from the shared directory and applies each one's resume policy.
        await Manager.InitializeAsync();

        await Eventually.HoldsAsync(() => Task(resumedId).IsTerminal, "the resumed task ends");
        Assert.Equal(BrinoRexBackgroundTaskStatus.Succeeded, Task(resumedId).Status);
        // Attempt 2, because the run in the first context counted as the first attempt.
        Assert.Equal(2, Task(resumedId).Attempt);
        Assert.Equal(BrinoRexBackgroundTaskStatus.Interrupted, Task(interruptedId).Status);
        // Only the resumed task ran again; the interrupted one was not rerun.
        Assert.Equal(1, resumedRuns);
    }

    public void Dispose() => _context.Dispose();
}
