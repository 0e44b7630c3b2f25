/*
 * Runs the sync lifecycle through the background task manager end to end. A signed-in client's
 * start-up sync must first succeed as a task. The server fixture is then disposed and a manual
 * user-changed run is enqueued. That run must end Failed with an error mentioning the refusal,
 * while the periodic sync stays scheduled.
 */
using BrinoRex.App.Sync;
using BrinoRex.App.Tests.Sync;
using BrinoRex.Core.BackgroundTasks;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.BackgroundTasks;

/// <summary>
/// The program's own work through the manager: the sync lifecycle's runs, and one against a data
/// server that has stopped, which ends failed with the sync's message.
/// </summary>
public sealed class SyncLifecycleTaskTests
{
    [Fact]
    public async Task ASyncRunAgainstAStoppedServerEndsFailed()
    {
        var stub = new StubServerFixture();
        await stub.InitializeAsync();
        using var client = await SyncTestClient.CreateAsync(stub);
        client.Start();
        await client.SignInAsRemoteUserAsync("tom");
        var manager = client.Services.GetRequiredService<IBrinoRexBackgroundTaskManager>();
        // Waiting for the start-up run to succeed first means the later failure can only come from
        // the stopped server, not from a sync still racing sign-in. Ten seconds is the ceiling.
        await Eventually.HoldsAsync(() => manager.GetTasks().Any(task =>
            task.HandlerKey == BrinoRexSyncLifecycleService.BackgroundTaskHandlerKey && task.Status == BrinoRexBackgroundTaskStatus.Succeeded), "the start-up sync ran as a task", 10000);

        await stub.DisposeAsync();
        var run = await manager.EnqueueAsync(new BrinoRexBackgroundTaskRequest
        {
            Name = "Sync: User changed",
            HandlerKey = BrinoRexSyncLifecycleService.BackgroundTaskHandlerKey,
            PayloadJson = "{\"trigger\":\"UserChanged\"}"
        });

        await Eventually.HoldsAsync(() => manager.GetTasks().Single(task => task.Id == run.Id).IsTerminal, "the sync run ends", 10000);
        var ended = manager.GetTasks().Single(task => task.Id == run.Id);
        Assert.Equal(BrinoRexBackgroundTaskStatus.Failed, ended.Status);
        Assert.Contains("refused", ended.ErrorMessage, StringComparison.OrdinalIgnoreCase);
        // A failed manual run leaves the recurring work alone: the task with the periodic unique
        // key must still be Scheduled.
        Assert.Contains(manager.GetTasks(), task => task.UniqueKey == "brinorex.sync.periodic" && task.Status == BrinoRexBackgroundTaskStatus.Scheduled);
    }
}
