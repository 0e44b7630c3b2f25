using BrinoRex.App.Host.Platform;
using BrinoRex.Core.BackgroundTasks;

namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers the background task manager.
/// </summary>
internal static class BackgroundTasksRegistration
{
    internal static IServiceCollection AddBrinoRexHostBackgroundTasks(this IServiceCollection services, BrinoRexHostOptions options)
    {
        services.AddSingleton(new BrinoRexBackgroundTaskManagerOptions
        {
            StoreFilePath = Path.Combine(options.AppDataDirectory, "background-tasks.json")
        });
        services.AddSingleton<BrinoRexBackgroundTaskManager>();
        services.AddSingleton<IBrinoRexBackgroundTaskManager>(provider => provider.GetRequiredService<BrinoRexBackgroundTaskManager>());
        services.AddHostedService<BackgroundTaskManagerHostedService>();
        return services;
    }
}
