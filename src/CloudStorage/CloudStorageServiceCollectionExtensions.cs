using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrinoRex.Core;
using BrinoRex.Core.Services;

namespace BrinoRex.App.CloudStorage;

/// <summary>
/// Cloud-storage provider registration.
/// Registers CloudStorageOptions (with the native callback derived from
/// BrinoRexAppIdentityOptions, or the brinorex.nativeclients callback), the
/// SecureCloudStorageTokenStore (when ISecureStorage is registered) or the
/// InMemoryCloudStorageTokenStore fallback, the OAuth PKCE client and both
/// providers as enumerable ICloudStorageProvider implementations behind the
/// CloudStorageProviderRegistry, using TryAdd-style registration: options singleton,
/// token store, OAuth client, providers and the registry scoped.
/// </summary>
public static class CloudStorageServiceCollectionExtensions
{
    /// <summary>
    /// Registers the cloud-storage provider services: default
    /// <see cref="CloudStorageOptions"/> (with the native callback derived from
    /// <see cref="BrinoRexAppIdentityOptions"/>), the
    /// <see cref="SecureCloudStorageTokenStore"/> (or the in-memory fallback when
    /// no ISecureStorage is registered), the PKCE client and provider registry.
    /// </summary>
    /// <param name="configure">Optional configuration override (all <c>Try*</c>-style so host
    /// registrations win; applied after defaults).</param>
    public static IServiceCollection AddBrinoRexCloudStorage(
        this IServiceCollection services,
        Action<CloudStorageOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Native callback: the identity options' native client id, or the default native client.
        services.TryAddSingleton(sp =>
        {
            var identity = sp.GetService<BrinoRexAppIdentityOptions>();
            var options = CloudStorageOptions.FromEnvironment(identity is null
                ? "brinorex.nativeclients://callback"
                : identity.NativeOidcClientId + "://callback");
            // Runs after FromEnvironment, so the delegate's values override environment defaults;
            // it only takes effect if this registration wins over a host-supplied
            // CloudStorageOptions.
            configure?.Invoke(options);
            return options;
        });

        // Tokens live in the platform secure store when one is registered; otherwise
        // they are kept in memory only.
        services.TryAddScoped<ICloudStorageTokenStore>(sp =>
        {
            var secureStorage = sp.GetService<ISecureStorage>();
            // Chosen per scope at resolution time; without secure storage, credentials vanish when
            // the scope ends and each scope starts with none.
            return secureStorage is not null
                ? new SecureCloudStorageTokenStore(secureStorage)
                : new InMemoryCloudStorageTokenStore();
        });
        services.TryAddScoped<OAuthPkceClient>();

        // TryAddEnumerable skips only an identical service/implementation pair, so repeated calls
        // never add duplicate providers while other providers still add up.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ICloudStorageProvider, GoogleDriveCloudStorageProvider>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ICloudStorageProvider, OneDriveCloudStorageProvider>());
        // The registry is scoped because it depends on the scoped providers; a singleton registry
        // would hold them beyond their scope.
        services.TryAddScoped<ICloudStorageProviderRegistry, CloudStorageProviderRegistry>();

        return services;
    }
}
