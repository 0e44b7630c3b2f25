using BrinoRex.Core.Notifications;

namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers the notification center. The remote bridge is registered by
/// AddBrinoRexFoundationSync (the sync registration) together with the sync services it needs.
/// </summary>
internal static class NotificationsRegistration
{
    internal static IServiceCollection AddBrinoRexHostNotifications(this IServiceCollection services, BrinoRexHostOptions options)
    {
        services.AddSingleton(new BrinoRexNotificationCenterOptions
        {
            StoreFilePath = Path.Combine(options.AppDataDirectory, "notifications.json")
        });
        services.AddSingleton<IBrinoRexNotificationCenter, BrinoRexNotificationCenter>();
        return services;
    }
}
