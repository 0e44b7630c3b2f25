using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using BrinoRex.App;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.BackgroundTasks;
using BrinoRex.Core.Services;
using BrinoRex.Core.Sync;
using BrinoRex.Core.ValidationEvidence;
using BrinoRex.Identity;
using BrinoRex.Sync;
using BrinoRex.Sync.Engine;
using BrinoRex.Sync.Storage;
using BrinoRex.App.DeviceAuthorization;
using BrinoRex.App.Notifications;
using BrinoRex.App.Sync;
using BrinoRex.App.Pages;
using BrinoRex.App.Views;

namespace BrinoRex.App;

/// <summary>
/// Registers the BrinoRex Foundation sync as a single service-collection extension so the client can't get it
/// half-wired:
///
/// <para>Explicit per-entity sync registration: the <see cref="BrinoRexNotificationsSyncNamespace"/> sync
/// namespace with its <see cref="Notifications.BrinoRexRemoteNotificationEntity"/>.</para>
/// <para>Remote sync: the session/token-store stack
/// (<see cref="RemoteSyncSessionService"/>, <see cref="ISyncAccessTokenProvider"/>,
/// <see cref="RemoteSyncAccessTokenCache"/>, <see cref="RemoteSyncInteractiveAuthStatus"/>,
/// <see cref="IRemoteSyncTokenStore"/>/<see cref="SecureRemoteSyncTokenStore"/> with its null
/// fallback, <see cref="CurrentUserSyncableDbContextAccessor"/>).</para>
/// <para>The current-user boundary and device authorization: <see cref="BrinoRexCurrentUserProvider"/>
/// (<see cref="ICurrentUserProvider"/> + <see cref="ISyncUserIdProvider"/> +
/// <see cref="ICurrentUserStateNotifier"/>).</para>
/// <para>Engine wiring (<c>AddBrinoRexSync</c> with <c>UseInternalAutoSyncTimer=false</c>) plus the
/// <see cref="IBrinoRexRemoteNotificationBridge"/>.</para>
/// <para>Lifecycle owner: <see cref="BrinoRexSyncLifecycleService"/> (an <see cref="ISyncLifecycleService"/>
/// and a scoped <see cref="BrinoRex.Core.BackgroundTasks.IBrinoRexBackgroundTaskHandler"/>) and the
/// <see cref="SharedProfilePreferenceBridge"/>.</para>
/// </summary>
public static class BrinoRexFoundationSyncServiceCollectionExtensions
{
    // Sync namespace the remote notification entity is registered under.
    private const string BrinoRexNotificationsSyncNamespace = "brinorex";

    /// <summary>
    /// Registers the BrinoRex Foundation sync on <paramref name="services"/>. Optionally tweaks
    /// <see cref="SyncOptions"/> via <paramref name="configure"/>. Returns the same collection for fluent chaining.
    /// </summary>
    public static IServiceCollection AddBrinoRexFoundationSync(
        this IServiceCollection services,
        Action<SyncOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAdd registrations keep any implementation the host registered beforehand. A
        // replacement must therefore be added before this call.
        services.TryAddScoped<IBrinoRexServerProfileBootstrapper, BrinoRexServerProfileBootstrapper>();
        // One options instance is shared for the app's lifetime, and only when the host hasn't
        // supplied its own.
        services.TryAddSingleton(new BrinoRexAppIdentityOptions());
        services.TryAddScoped<IAppInstallIdentityProvider, AppInstallIdentityProvider>();
        services.TryAddScoped<IAppDeviceAuthorizationClient, AppDeviceAuthorizationClient>();
        services.TryAddScoped<IAppDeviceAuthorizationGate, AppDeviceAuthorizationGate>();

        // One singleton instance is exposed through three interfaces by the forwarding factories
        // below. Registering each interface against the type itself would create separate
        // instances with separate user state.
        services.AddSingleton<BrinoRexCurrentUserProvider>();
        services.AddSingleton<ICurrentUserProvider>(sp => sp.GetRequiredService<BrinoRexCurrentUserProvider>());
        services.AddSingleton<ISyncUserIdProvider>(sp => sp.GetRequiredService<BrinoRexCurrentUserProvider>());
        services.AddSingleton<ICurrentUserStateNotifier>(sp => sp.GetRequiredService<BrinoRexCurrentUserProvider>());

        // Foundation sync lifecycle events. This is intentionally in Core so visual hosts and static demos can
        // subscribe without pulling Blazor UI types into the shared app project.
        services.TryAddSingleton<ISyncLifecycleEventSource, SyncLifecycleEventSource>();

        // A singleton, so cached tokens outlive individual scopes. The scoped session services
        // share it.
        services.AddSingleton<RemoteSyncAccessTokenCache>();
        services.TryAddScoped<IRemoteSyncInteractiveAuthStatus, RemoteSyncInteractiveAuthStatus>();
        // The secure-storage check runs at resolution time, so the host must register
        // ISecureStorage first. Without it, tokens go to the null store. TryAdd keeps any token
        // store the host registered earlier.
        services.TryAddScoped<IRemoteSyncTokenStore>(sp =>
            sp.GetService<ISecureStorage>() is { } secure
                ? new SecureRemoteSyncTokenStore(secure)
                : NullRemoteSyncTokenStore.Instance);
        // A singleton, so it is shared across scopes rather than created per scope.
        services.AddSingleton<ISyncableDbContextAccessor, CurrentUserSyncableDbContextAccessor>();

        // Every session-related interface below forwards to this one scoped instance, so within a
        // scope sign-in, token and identity-binding state is shared.
        services.AddScoped<RemoteSyncSessionService>();
        services.AddScoped<IRemoteSyncSessionService>(
            sp => sp.GetRequiredService<RemoteSyncSessionService>());
        services.AddScoped<IRemoteSyncUserSignInService>(
            sp => sp.GetRequiredService<RemoteSyncSessionService>());
        services.AddScoped<IRemoteIdentityBindingService>(
            sp => sp.GetRequiredService<RemoteSyncSessionService>());
        services.AddScoped<ISyncAccessTokenProvider>(
            sp => sp.GetRequiredService<RemoteSyncSessionService>());
        // Same session service also implements the validation collector's access-token seam, so the
        // collector and sync share one token cache.
        services.AddScoped<IValidationEvidenceAccessTokenProvider>(
            sp => sp.GetRequiredService<RemoteSyncSessionService>());
        services.AddScoped<ISyncEmailActionService>(
            sp => sp.GetRequiredService<RemoteSyncSessionService>());
        services.AddScoped<RemoteSharedProfileService>();
        // Register the facade under ISharedProfileService.
        services.AddScoped<ISharedProfileService>(
            sp => sp.GetRequiredService<RemoteSharedProfileService>());

        // The remote notification entity is registered through BrinoRex's normal sync namespace API.
        services.AddSyncableEntity<BrinoRexRemoteNotificationEntity>(BrinoRexNotificationsSyncNamespace);

        // Registration only. Automatic timing is intentionally disabled below:
        // BrinoRexSyncLifecycleService is the foundation sync owner.
        services.AddBrinoRexSync(options =>
        {
            configure?.Invoke(options);
            // Assigned after the caller's delegate runs, so a configure callback can't switch the
            // internal timer back on.
            options.UseInternalAutoSyncTimer = false;
        });

        services.TryAddScoped<IBrinoRexRemoteNotificationBridge, BrinoRexRemoteNotificationBridge>();

        // Lifecycle owner (ISyncLifecycleService), also a background-task handler.
        services.AddScoped<BrinoRexSyncLifecycleService>();
        services.AddScoped<ISyncLifecycleService>(
            sp => sp.GetRequiredService<BrinoRexSyncLifecycleService>());
        // TryAddEnumerable skips the add when this implementation type is already registered as a
        // handler, so calling this method twice doesn't run the sync handler twice.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<IBrinoRexBackgroundTaskHandler, BrinoRexSyncLifecycleService>(
            sp => sp.GetRequiredService<BrinoRexSyncLifecycleService>()));

        services.AddScoped<SharedProfilePreferenceBridge>();

        services.AddScoped<BrinoRexStartupThemeBootstrapper>();
        services.AddScoped<ISxAppRootInitializer, BrinoRexFoundationSyncInitializer>();

        // One agent-page registration per action page this app ships.
        services.AddBrinoRexAgentPage<SxSettingsPageModel>();
        services.AddBrinoRexAgentPage<ProfilePageModel>();
        services.AddBrinoRexAgentPage<SxAboutPageModel>();
        services.AddBrinoRexAgentPage<SxDiagnosticsPageModel>();
        services.AddBrinoRexAgentPage<SxBackgroundTasksPageModel>();
        services.AddBrinoRexAgentPage<SxDeviceInfoModel>();
        services.AddBrinoRexAgentPage<SxServerManagementModel>();
        return services;
    }
}
