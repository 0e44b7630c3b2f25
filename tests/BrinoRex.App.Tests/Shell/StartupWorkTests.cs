using BrinoRex.App.Sync;
using BrinoRex.Core.BackgroundTasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Shell;

/// <summary>
/// The host as it is started (Program): a plain GET of a page serves it without running the
/// app's start-up work, which waits for the live connection.
/// </summary>
public sealed class StartupWorkTests
{
    [Fact]
    public async Task APlainGetRunsNoStartUpWork()
    {
        var appData = Directory.CreateTempSubdirectory("brinorex-host-").FullName;
        Environment.SetEnvironmentVariable("BRINOREX_APP_DATA", appData);
        await using var factory = new WebApplicationFactory<BrinoRex.App.Host.BrinoRexHostOptions>();
        using var client = factory.CreateClient();

        var response = await client.GetAsync("/about");

        response.EnsureSuccessStatusCode();
        var manager = factory.Services.GetRequiredService<IBrinoRexBackgroundTaskManager>();
        await Task.Delay(500);
        Assert.DoesNotContain(manager.GetTasks(), task => task.HandlerKey == BrinoRexSyncLifecycleService.BackgroundTaskHandlerKey);
    }
}
