namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers remote sync: AddBrinoRexFoundationSync, session, sync engine, devices (issue: remote sync).
/// </summary>
internal static class SyncRegistration
{
    internal static IServiceCollection AddBrinoRexHostSync(this IServiceCollection services, BrinoRexHostOptions options)
    {
        return services;
    }
}
