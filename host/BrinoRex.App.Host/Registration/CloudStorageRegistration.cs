namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers cloud storage providers (issue: cloud storage).
/// </summary>
internal static class CloudStorageRegistration
{
    internal static IServiceCollection AddBrinoRexHostCloudStorage(this IServiceCollection services, BrinoRexHostOptions options)
    {
        return services;
    }
}
