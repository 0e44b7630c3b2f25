using BrinoRex.Blazor.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// Registers the services of the component library.
/// </summary>
public static class BrinoRexBlazorServiceCollectionExtensions
{
    /// <summary>
    /// Adds the navigation stack, the navigation service, the page transition handlers (per
    /// session: they follow the session's <c>NavigationManager</c> and pages), the error service and
    /// the component documentation.
    /// </summary>
    public static IServiceCollection AddBrinoRexBlazor(this IServiceCollection services)
    {
        services.TryAddScoped<NavStackService>();
        services.TryAddScoped<INavStackService>(sp => sp.GetRequiredService<NavStackService>());
        services.TryAddScoped<IGlobalPageService, GlobalPageService>();
        services.TryAddScoped<ISxNavigationService, SxNavigationService>();
        services.TryAddSingleton<SxErrorService>();
        services.TryAddSingleton<ISxDocService, SxComponentDocService>();
        return services;
    }
}
