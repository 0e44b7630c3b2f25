using BrinoRex.Core.BackgroundTasks;

namespace BrinoRex.App.Host.Platform;

/// <summary>
/// Starts the background task manager with the web host (so kept and scheduled tasks run before any
/// page asks for them) and stops it when the host shuts down.
/// </summary>
internal sealed class BackgroundTaskManagerHostedService : IHostedService
{
    private readonly IBrinoRexBackgroundTaskManager _manager;

    public BackgroundTaskManagerHostedService(IBrinoRexBackgroundTaskManager manager)
    {
        _manager = manager;
    }

    public Task StartAsync(CancellationToken cancellationToken) => _manager.InitializeAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken)
        => _manager is BrinoRexBackgroundTaskManager manager
            ? manager.StopAsync(cancellationToken)
            : Task.CompletedTask;
}
