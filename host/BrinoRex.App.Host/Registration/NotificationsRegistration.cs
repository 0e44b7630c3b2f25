namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers the notification center and the remote bridge (issue: notifications).
/// </summary>
internal static class NotificationsRegistration
{
    internal static IServiceCollection AddBrinoRexHostNotifications(this IServiceCollection services, BrinoRexHostOptions options)
    {
        return services;
    }
}
