namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers server profiles, presets and the bootstrapper (issue: servers).
/// </summary>
internal static class ServersRegistration
{
    internal static IServiceCollection AddBrinoRexHostServers(this IServiceCollection services, BrinoRexHostOptions options)
    {
        return services;
    }
}
