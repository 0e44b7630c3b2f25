using BrinoRex.App.CloudStorage;
using BrinoRex.App.Host.Platform;

namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers cloud storage providers: Google Drive and OneDrive behind
/// the provider registry, the sign-in page opened in the user's browser, and the optional
/// redirection of the providers' hosts to the stub server.
/// </summary>
internal static class CloudStorageRegistration
{
    internal static IServiceCollection AddBrinoRexHostCloudStorage(this IServiceCollection services, BrinoRexHostOptions options)
    {
        services.AddSingleton<CloudStorageHostOverride>();
        services.AddTransient<CloudStorageHostOverrideHandler>();
        services.ConfigureHttpClientDefaults(builder => builder.AddHttpMessageHandler<CloudStorageHostOverrideHandler>());
        services.AddScoped<IOAuthBrowser, BrowserTabOAuthBrowser>();
        services.AddBrinoRexCloudStorage(options.ConfigureCloudStorage);
        return services;
    }
}
