using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrinoRex.App;

/// <summary>
/// Generic settings-page configuration supplied by the app host and consumed
/// by the Settings module when composing the top-level settings experience.
/// </summary>
public sealed class SettingsPageConfiguration : ISettingsPageConfiguration
{
    public string? AboutAppName { get; set; }
    public string? AboutAppVersion { get; set; }
    public string? AboutLogoUrl { get; set; }
    public string? AboutCopyright { get; set; }
    public Assembly? AboutInfoAssembly { get; set; }
    public RenderFragment? AboutAdditionalContent { get; set; }
    public RenderFragment? AdditionalMoreItems { get; set; }
    public RenderFragment? AdditionalAppearanceItems { get; set; }
    public RenderFragment? AdditionalSupportItems { get; set; }
    public RenderFragment? AdditionalGroups { get; set; }

    public static RenderFragment RenderComponent<TComponent>()
        where TComponent : IComponent
    {
        // Sequence number 0 is enough because the fragment renders only one component.
        return builder =>
        {
            builder.OpenComponent<TComponent>(0);
            builder.CloseComponent();
        };
    }
}

/// <summary>
/// Host-side registration helpers for the generic Settings hub contract.
/// </summary>
public static class SettingsPageConfigurationServiceCollectionExtensions
{
    public static IServiceCollection AddSettingsPageConfiguration(
        this IServiceCollection services,
        Action<SettingsPageConfiguration> configure)
    {
        var options = new SettingsPageConfiguration();
        configure(options);
        // Replace, rather than TryAdd or Add, means that when this is called more than once, only
        // the last configuration is registered.
        services.Replace(ServiceDescriptor.Singleton<ISettingsPageConfiguration>(options));
        return services;
    }
}
