using System.Reflection;
using BrinoRex.App.Pages;
using BrinoRex.App.Views;
using BrinoRex.App.Host.Registration;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Blazor.Presentation.Agent;
using BrinoRex.Core;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrinoRex.App.Host;

/// <summary>
/// Registers every service of the web host; the tests call it too.
/// </summary>
public static class BrinoRexHostServiceCollectionExtensions
{
    /// <summary>The assemblies beside the host's whose pages the router serves.</summary>
    public static readonly Assembly[] PageAssemblies = { typeof(AboutPage).Assembly };

    public static IServiceCollection AddBrinoRexHost(this IServiceCollection services, Action<BrinoRexHostOptions>? configure = null)
    {
        var options = new BrinoRexHostOptions();
        configure?.Invoke(options);
        services.AddSingleton(options);

        services.AddSingleton<ILocaleState>(_ => new LocaleState(options.InitialCulture, Path.Combine(options.AppDataDirectory, "locale.json")));
        services.AddSingleton(new BrinoRexLocalizationOptions().AddResource(typeof(AboutPage).Assembly, "BrinoRex.App.Resources.strings.json"));
        services.AddSingleton<IBrinoRexLocalizer, JsonBrinoRexLocalizer>();
        services.AddSingleton(new BrinoRexAppBrandingOptions());
        services.AddSettingsPageConfiguration(configuration => configuration.AboutInfoAssembly = typeof(Program).Assembly);
        services.AddScoped<SxModelCache>();
        services.AddHttpClient();
        services.AddTransient(sp => sp.GetRequiredService<IHttpClientFactory>().CreateClient());

        services.AddBrinoRexAgentPage<SxAboutPageModel>();

        services.AddBrinoRexHostShell(options);
        services.AddBrinoRexHostUsers(options);
        services.AddBrinoRexHostServers(options);
        services.AddBrinoRexHostSync(options);
        services.AddBrinoRexHostNotifications(options);
        services.AddBrinoRexHostBackgroundTasks(options);
        services.AddBrinoRexHostDiagnostics(options);
        services.AddBrinoRexHostAi(options);
        services.AddBrinoRexHostCloudStorage(options);
        services.AddBrinoRexHostExtras(options);
        return services;
    }
}

/// <summary>
/// What the web host is started with.
/// </summary>
public sealed class BrinoRexHostOptions
{
    /// <summary>Gets or sets the culture shown before a saved choice is read.</summary>
    public string? InitialCulture { get; set; }

    /// <summary>
    /// Gets or sets the server that stands in for the Google and Microsoft hosts of the cloud
    /// storage providers (env BRINOREX_CLOUD_STORAGE_URL, e.g. the stub server); unset, the real hosts.
    /// </summary>
    public string? CloudStorageServerUrl { get; set; } = Environment.GetEnvironmentVariable("BRINOREX_CLOUD_STORAGE_URL");

    /// <summary>Gets or sets what the host changes in the cloud storage options (client ids, redirects).</summary>
    public Action<BrinoRex.App.CloudStorage.CloudStorageOptions>? ConfigureCloudStorage { get; set; }

    /// <summary>
    /// Gets or sets the app data directory; env BRINOREX_APP_DATA, else the OS local app-data folder.
    /// </summary>
    public string AppDataDirectory { get; set; } = DefaultAppDataDirectory();

    private static string DefaultAppDataDirectory()
    {
        string? fromEnvironment = Environment.GetEnvironmentVariable("BRINOREX_APP_DATA");
        return string.IsNullOrWhiteSpace(fromEnvironment)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BrinoRex")
            : fromEnvironment;
    }
}
