using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace BrinoRex.Blazor.Services;

/// <summary>
/// The pages the user has walked through in this session, oldest first: a new page is pushed,
/// going back to an earlier page pops the pages above it.
/// </summary>
public interface INavStackService
{
    /// <summary>Gets the absolute URIs on the stack, oldest first; the last one is the current page.</summary>
    IReadOnlyList<string> StackUris { get; }
}

/// <summary>
/// <see cref="INavStackService"/> over <see cref="NavigationManager.LocationChanged"/>.
/// </summary>
public sealed class NavStackService : INavStackService, IDisposable
{
    private readonly NavigationManager _navigation;
    private readonly List<string> _stack = new();
    private readonly object _gate = new();
    private bool _seeded;

    public NavStackService(NavigationManager navigation)
    {
        _navigation = navigation;
        Seed();
        _navigation.LocationChanged += OnLocationChanged;
    }

    /// <inheritdoc />
    public IReadOnlyList<string> StackUris
    {
        get
        {
            lock (_gate)
            {
                Seed();
                return _stack.ToArray();
            }
        }
    }

    public void Dispose() => _navigation.LocationChanged -= OnLocationChanged;

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        lock (_gate)
        {
            Visit(e.Location);
        }
    }

    /// <summary>
    /// Puts the page the session started on at the bottom. Where the navigation manager is not
    /// initialized yet when this service is created, the first read or location change does it.
    /// </summary>
    private void Seed()
    {
        if (_seeded)
        {
            return;
        }

        try
        {
            _stack.Add(_navigation.Uri);
            _seeded = true;
        }
        catch (InvalidOperationException)
        {
            // Not initialized yet: the first location change seeds the stack.
        }
    }

    private void Visit(string uri)
    {
        _seeded = true;
        int index = _stack.FindIndex(entry => string.Equals(entry, uri, StringComparison.Ordinal));
        if (index >= 0)
        {
            // Back (or a link) to a page already on the stack pops the pages above it.
            _stack.RemoveRange(index + 1, _stack.Count - index - 1);
            return;
        }

        _stack.Add(uri);
    }
}
