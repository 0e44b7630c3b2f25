/*
 * Renders the background tasks page over the host's task manager with three tasks. One reports
 * progress and then blocks, one fails, and one is scheduled an hour ahead. The test waits for the
 * counters and the running status, then cancels the scheduled task from its tab. It then releases
 * the blocked task and checks the final statuses on the history tab. Clicks go through ClickAsync,
 * so they run inside the renderer's dispatcher while task changes re-render the page.
 */
using AngleSharp.Dom;
using BrinoRex.App.Pages;
using BrinoRex.Core.BackgroundTasks;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.BackgroundTasks;

/// <summary>
/// /background-tasks over the host's task manager: counts, the three tabs with live statuses, and
/// Cancel on a scheduled task.
/// </summary>
public sealed class BackgroundTasksPageTests : IDisposable
{
    private readonly AppTestContext _context = new();

    [Fact]
    public async Task TasksShowInTheirTabsWithTheirStatusAndAScheduledOneCanBeCanceled()
    {
        var release = new TaskCompletionSource();
        // Reports 30 with a detail text, then blocks on release. It therefore shows as running
        // with that detail until the test lets it finish.
        _context.Services.AddSingleton<IBrinoRexBackgroundTaskHandler>(new DelegateTaskHandler("test.block", async (context, ct) =>
        {
            await context.ReportProgressAsync(30, "Copying", ct);
            await release.Task.WaitAsync(ct);
        }));
        _context.Services.AddSingleton<IBrinoRexBackgroundTaskHandler>(new DelegateTaskHandler("test.fail", (_, _) => throw new InvalidOperationException("Server stopped")));
        var manager = _context.Services.GetRequiredService<IBrinoRexBackgroundTaskManager>();
        await manager.EnqueueAsync(new BrinoRexBackgroundTaskRequest { Name = "Copy", HandlerKey = "test.block" });
        var failing = await manager.EnqueueAsync(new BrinoRexBackgroundTaskRequest { Name = "Broken", HandlerKey = "test.fail" });
        var scheduled = await manager.ScheduleAsync(
            new BrinoRexBackgroundTaskRequest { Name = "Nightly", HandlerKey = "test.block" },
            BrinoRexBackgroundTaskSchedule.Every(TimeSpan.FromHours(24), DateTimeOffset.UtcNow.AddHours(1)));

        var page = _context.Render<BackgroundTasksPage>();

        // Retried until the task manager's changes have rendered.
        page.WaitForAssertion(() =>
        {
            var copy = Row(page, "Copy");
            Assert.Equal("Running", Status(copy));
            Assert.Contains("Copying", copy.TextContent);
            // The four counter values expected at this point, in page order.
            Assert.Equal(new[] { "3", "1", "1", "1" }, page.FindAll(".sx-background-tasks-metric__value").Select(value => value.TextContent));
        });

        await page.ClickAsync(() => page.Find("[role=tab][data-tab-id='scheduled']"));
        Assert.Equal("Waiting", Status(Row(page, "Nightly")));
        // The Cancel button is found by its aria-label within the Nightly row.
        await page.ClickAsync(() => Row(page, "Nightly").QuerySelector("button[aria-label='Cancel']")!);
        page.WaitForAssertion(() => Assert.Contains("No tasks are scheduled.", page.Find(".sx-tab-panel").TextContent));
        // The page's cancel reached the manager, which now reports the task as canceled.
        Assert.Equal(BrinoRexBackgroundTaskStatus.Canceled, manager.GetTasks().Single(task => task.Id == scheduled.Id).Status);

        // Releasing the block lets the Copy task succeed, so the history tab then lists all three
        // finished tasks.
        release.SetResult();
        await page.ClickAsync(() => page.Find("[role=tab][data-tab-id='history']"));
        page.WaitForAssertion(() =>
        {
            Assert.Equal("Succeeded", Status(Row(page, "Copy")));
            Assert.Equal("Canceled", Status(Row(page, "Nightly")));
            var broken = Row(page, "Broken");
            Assert.Equal("Failed", Status(broken));
            Assert.Contains("Server stopped", broken.TextContent);
        });
        Assert.Equal(BrinoRexBackgroundTaskStatus.Failed, manager.GetTasks().Single(task => task.Id == failing.Id).Status);
    }

    /// <summary>
    /// Matches a row by its exact title text inside the open tab panel. Single fails on no match or
    /// on more than one.
    /// </summary>
    private static IElement Row(IRenderedComponent<BackgroundTasksPage> page, string name)
        => page.FindAll(".sx-tab-panel .sx-background-tasks-row")
            .Single(row => row.QuerySelector(".sx-background-tasks-title")?.TextContent == name);

    private static string Status(IElement row) => row.QuerySelector(".sx-background-tasks-status")!.TextContent;

    public void Dispose() => _context.Dispose();
}
