using BrinoRex.App;

namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers remote sync: AddBrinoRexFoundationSync, session, sync engine, devices.
/// The host's <c>AppRootInitializer</c> component runs the registered app-root initializers before the shell's body renders.
/// </summary>
internal static class SyncRegistration
{
    internal static IServiceCollection AddBrinoRexHostSync(this IServiceCollection services, BrinoRexHostOptions options)
    {
        services.AddBrinoRexFoundationSync();
        return services;
    }
}
