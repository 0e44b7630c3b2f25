using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrinoRex.Core.Sync;
using BrinoRex.Sync.Engine;
using BrinoRex.Sync.Storage;

namespace BrinoRex.Sync;

/// <summary>
/// Registers the sync engine and the entity sets it replicates.
/// </summary>
public static class SyncServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="SyncOptions"/> (set by <paramref name="configure"/>), the entity registry, the
    /// per-user JSON stores and the engine (<see cref="ISyncEngine"/>, <see cref="ISyncStatusService"/>; one per scope,
    /// so it reaches the scope's session token).
    /// </summary>
    public static IServiceCollection AddBrinoRexSync(this IServiceCollection services, Action<SyncOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        var options = new SyncOptions();
        configure?.Invoke(options);
        services.RemoveAll<SyncOptions>();
        services.AddSingleton(options);
        GetOrAddRegistry(services);
        services.TryAddSingleton(new SyncStorageOptions());
        services.TryAddSingleton<CurrentUserSyncableDbContextAccessor>();
        services.TryAddSingleton<ISyncableDbContextAccessor>(sp => sp.GetRequiredService<CurrentUserSyncableDbContextAccessor>());
        services.TryAddScoped<SyncEngine>();
        services.TryAddScoped<ISyncEngine>(sp => sp.GetRequiredService<SyncEngine>());
        services.TryAddScoped<ISyncStatusService>(sp => sp.GetRequiredService<SyncEngine>());
        return services;
    }

    /// <summary>
    /// Registers the entity set of <typeparamref name="T"/> (named by its class's <see cref="SyncableAttribute"/>)
    /// in the sync namespace <paramref name="syncNamespace"/>.
    /// </summary>
    public static IServiceCollection AddSyncableEntity<T>(this IServiceCollection services, string syncNamespace)
        where T : SyncableEntity, new()
    {
        ArgumentNullException.ThrowIfNull(services);
        GetOrAddRegistry(services).Register(typeof(T), syncNamespace);
        return services;
    }

    private static SyncEntityRegistry GetOrAddRegistry(IServiceCollection services)
    {
        if (services.FirstOrDefault(descriptor => descriptor.ServiceType == typeof(SyncEntityRegistry))?.ImplementationInstance is SyncEntityRegistry existing)
        {
            return existing;
        }

        var registry = new SyncEntityRegistry();
        services.AddSingleton(registry);
        return registry;
    }
}
