using BrinoRex.App.Components;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers what the components without a caller need when a page places them: the component
/// playground's documentation covers the App's components as well as the library's. The gateway
/// downloads panel reads <c>gateway-release-manifest.json</c> from the app data directory
/// (<see cref="BrinoRexHostOptions.AppDataDirectory"/>) and needs nothing here.
/// </summary>
internal static class ExtrasRegistration
{
    internal static IServiceCollection AddBrinoRexHostExtras(this IServiceCollection services, BrinoRexHostOptions options)
    {
        services.Replace(ServiceDescriptor.Singleton<ISxDocService>(
            new SxComponentDocService([typeof(SxComponentBase).Assembly, typeof(SxComponentPlayground).Assembly])));
        return services;
    }
}
