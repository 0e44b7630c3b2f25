using BrinoRex.Blazor.Services;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>A navigation the shell is asked to do.</summary>
public sealed class SxAppShellNavigateRequest
{
    /// <summary>Gets the route to go to.</summary>
    public string Href { get; init; } = "/";

    /// <summary>Gets whether the browser is sent to the route even when it shows it already.</summary>
    public bool ForceBrowserSync { get; init; }
}

/// <summary>
/// The shell's navigation, cascaded by the shell layout to its pages: pages call it instead of the
/// <see cref="NavigationManager"/> so that the page being left can keep itself (see
/// <see cref="IGlobalPageService"/>) and going back follows the session's page stack.
/// </summary>
public sealed class SxAppShellNavigationContext
{
    private readonly NavigationManager _navigationManager;
    private readonly ISxNavigationService _navigation;
    private readonly INavStackService _stack;
    private readonly IGlobalPageService _globalPages;

    public SxAppShellNavigationContext(
        NavigationManager navigationManager,
        ISxNavigationService navigation,
        INavStackService stack,
        IGlobalPageService globalPages)
    {
        _navigationManager = navigationManager;
        _navigation = navigation;
        _stack = stack;
        _globalPages = globalPages;
    }

    /// <summary>Goes to <see cref="SxAppShellNavigateRequest.Href"/> unless the current page keeps itself.</summary>
    public Task NavigateAsync(SxAppShellNavigateRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return _navigation.NavigateToAsync(request.Href, new SxNavigateOptions { ForceBrowserSync = request.ForceBrowserSync });
    }

    /// <summary>
    /// Closes the current page: asks its handlers, then returns to the page below it on the
    /// stack, or to the home page when there is none.
    /// </summary>
    public async Task GoBackAsync()
    {
        string current = _navigationManager.Uri;
        if (!await _globalPages.CanTransitionAsync(_navigationManager.ToBaseRelativePath(current), GlobalPageTransitionKind.BeforeClose))
        {
            return;
        }

        IReadOnlyList<string> stack = _stack.StackUris;
        string target = stack.Count >= 2 && string.Equals(stack[^1], current, StringComparison.Ordinal)
            ? stack[^2]
            : "/";
        _navigationManager.NavigateTo(target);
    }
}
