using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Services;

/// <summary>How <see cref="ISxNavigationService.NavigateToAsync"/> navigates.</summary>
public sealed class SxNavigateOptions
{
    /// <summary>
    /// Gets or sets whether the browser is sent to the route even when it shows it already, so
    /// its address bar and history always end at the route.
    /// </summary>
    public bool ForceBrowserSync { get; set; }

    /// <summary>Gets or sets whether the route replaces the current history entry.</summary>
    public bool Replace { get; set; }
}

/// <summary>
/// Navigation for code outside the shell: asks the page being left (through
/// <see cref="IGlobalPageService"/>) before it moves on.
/// </summary>
public interface ISxNavigationService
{
    /// <summary>Navigates to <paramref name="route"/>; does nothing when the current page keeps itself.</summary>
    Task NavigateToAsync(string route, SxNavigateOptions? options = null);
}

/// <summary><see cref="ISxNavigationService"/> over <see cref="NavigationManager"/>.</summary>
public sealed class SxNavigationService : ISxNavigationService
{
    private readonly NavigationManager _navigation;
    private readonly IGlobalPageService _globalPages;

    public SxNavigationService(NavigationManager navigation, IGlobalPageService globalPages)
    {
        _navigation = navigation;
        _globalPages = globalPages;
    }

    /// <inheritdoc />
    public async Task NavigateToAsync(string route, SxNavigateOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(route);
        options ??= new SxNavigateOptions();

        string target = _navigation.ToAbsoluteUri(route).ToString();
        string current = _navigation.Uri;
        if (string.Equals(target, current, StringComparison.Ordinal) && !options.ForceBrowserSync)
        {
            return;
        }

        string currentPath = _navigation.ToBaseRelativePath(current);
        if (!await _globalPages.CanTransitionAsync(currentPath, GlobalPageTransitionKind.BeforeReplace, route))
        {
            return;
        }

        _navigation.NavigateTo(route, forceLoad: false, replace: options.Replace);
    }
}
