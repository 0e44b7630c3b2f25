using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.Local;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers local users, identity and the shared profile.
/// </summary>
internal static class UsersRegistration
{
    internal static IServiceCollection AddBrinoRexHostUsers(this IServiceCollection services, BrinoRexHostOptions options)
    {
        services.TryAddSingleton(new BrinoRexAppIdentityOptions());
        services.AddSingleton(new LocalIdentityOptions { DataDirectory = options.AppDataDirectory });
        services.AddSingleton<ILocalUserStore, LocalUserStore>();
        services.AddSingleton<ILocalUserService, LocalUserService>();
        services.AddSingleton<LocalIdentityService>();
        services.AddSingleton<IIdentityService>(sp => sp.GetRequiredService<LocalIdentityService>());
        // One long-lived current user that follows the signed-in local user and raises Changed.
        services.AddSingleton<ICurrentUser>(sp => sp.GetRequiredService<LocalIdentityService>().CurrentUser);
        return services;
    }
}
