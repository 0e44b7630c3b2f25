using BrinoRex.App.Discovery;
using BrinoRex.App.Host.Platform;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Discovery;
using BrinoRex.Core.Icons;
using BrinoRex.Core.IO;
using BrinoRex.Core.Services;
using Microsoft.AspNetCore.Components.Server.Circuits;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers the shell, theme, locale, preferences, app settings, icons, device features, clipboard, discovery.
/// </summary>
internal static class ShellRegistration
{
    internal static IServiceCollection AddBrinoRexHostShell(this IServiceCollection services, BrinoRexHostOptions options)
    {
        // The component library's navigation services (per session, over NavigationManager).
        services.AddBrinoRexBlazor();

        // The web host's platform: data folders, the browser's clipboard, secrets on disk.
        services.AddSingleton<IUserDataPath, HostUserDataPath>();
        services.AddSingleton<CircuitServicesAccessor>();
        services.TryAddEnumerable(ServiceDescriptor.Scoped<CircuitHandler, ServicesAccessorCircuitHandler>());
        services.AddScoped<IClipboardService, BrowserClipboardService>();
        services.AddSingleton<IDeviceFeatures, WebDeviceFeatures>();
        services.AddSingleton<JsonFileSecureStorage>();
        services.AddSingleton<ISecureStorage>(sp => sp.GetRequiredService<JsonFileSecureStorage>());

        // Preferences per user scope, and the states kept in them.
        services.AddSingleton<JsonUserPreferences>();
        services.AddSingleton<IUserPreferences>(sp => sp.GetRequiredService<JsonUserPreferences>());
        services.AddSingleton<IUserPreferencesChangeNotifier>(sp => sp.GetRequiredService<JsonUserPreferences>());
        services.AddSingleton<IUserPreferenceSyncStore>(sp => sp.GetRequiredService<JsonUserPreferences>());
        services.AddSingleton<IThemeState, ThemeState>();
        services.AddSingleton<IAppSettingsService, AppSettingsService>();
        services.AddSingleton<ILanguageProvider>(_ => new LanguageProvider());
        services.AddSingleton<IThemeBackgroundState, ThemeBackgroundState>();
        services.AddSingleton<IThemeBackgroundProvider, CuratedGradientBackgroundProvider>();
        services.AddSingleton<IThemeBackgroundProvider, PromptPatternBackgroundProvider>();
        services.AddSingleton<IIconProviderRegistry>(_ => new IconProviderRegistry());
        services.AddSingleton<IIconThemeState, IconThemeState>();

        // The home page's discovery board.
        services.AddScoped<IDiscoveryGroupProvider, BuiltInDiscoveryProvider>();
        return services;
    }
}
