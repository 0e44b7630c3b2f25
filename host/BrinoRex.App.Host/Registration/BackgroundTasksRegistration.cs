namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers the background task manager (issue: background tasks).
/// </summary>
internal static class BackgroundTasksRegistration
{
    internal static IServiceCollection AddBrinoRexHostBackgroundTasks(this IServiceCollection services, BrinoRexHostOptions options)
    {
        return services;
    }
}
