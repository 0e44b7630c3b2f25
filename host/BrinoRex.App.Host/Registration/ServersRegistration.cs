using BrinoRex.Identity.ServerProfile;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers server profiles, presets and the bootstrapper.
/// </summary>
internal static class ServersRegistration
{
    internal static IServiceCollection AddBrinoRexHostServers(this IServiceCollection services, BrinoRexHostOptions options)
    {
        services.AddSingleton(new ServerProfileOptions { DataDirectory = options.AppDataDirectory });
        services.AddSingleton<IServerProfileService>(sp => new ServerProfileService(
            sp.GetRequiredService<ServerProfileOptions>(),
            sp.GetService<IHttpClientFactory>()?.CreateClient(nameof(ServerProfileService)) ?? new HttpClient()));
        // AddBrinoRexFoundationSync registers the same with TryAdd; registering it here too lets
        // the servers work out their active profile on their own.
        services.TryAddScoped<IBrinoRexServerProfileBootstrapper, BrinoRexServerProfileBootstrapper>();
        return services;
    }
}
