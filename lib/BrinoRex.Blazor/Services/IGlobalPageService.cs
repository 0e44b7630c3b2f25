namespace BrinoRex.Blazor.Services;

/// <summary>What is about to happen to a page the shell shows.</summary>
public enum GlobalPageTransitionKind
{
    /// <summary>The page is about to be closed (back, the shell's close button).</summary>
    BeforeClose,

    /// <summary>Another page is about to take the page's place.</summary>
    BeforeReplace,
}

/// <summary>A pending transition of a page, handed to its transition handlers.</summary>
public sealed class GlobalPageTransitionContext
{
    public GlobalPageTransitionContext(GlobalPageTransitionKind kind, string routeOrPageName, string? targetRoute = null)
    {
        Kind = kind;
        RouteOrPageName = routeOrPageName;
        TargetRoute = targetRoute;
    }

    /// <summary>Gets what is about to happen.</summary>
    public GlobalPageTransitionKind Kind { get; }

    /// <summary>Gets the route or page name of the page that is left.</summary>
    public string RouteOrPageName { get; }

    /// <summary>Gets the route that takes its place on <see cref="GlobalPageTransitionKind.BeforeReplace"/>, else null.</summary>
    public string? TargetRoute { get; }
}

/// <summary>
/// Lets a page veto leaving it: the shell asks the page's handlers before it closes or replaces
/// the page, and any handler that answers false keeps the page (e.g. a page steps back inside
/// itself first).
/// </summary>
public interface IGlobalPageService
{
    /// <summary>
    /// Adds a handler for the page at <paramref name="routeOrPageName"/> ("/settings" and
    /// "settings" name the same page). Dispose the result to remove it.
    /// </summary>
    IDisposable RegisterTransitionHandler(string routeOrPageName, Func<GlobalPageTransitionContext, CancellationToken, ValueTask<bool>> handler);

    /// <summary>
    /// Asks the handlers of the page at <paramref name="routeOrPageName"/>, in the order they were
    /// added, whether the transition may go on; the first false stops it.
    /// </summary>
    ValueTask<bool> CanTransitionAsync(string routeOrPageName, GlobalPageTransitionKind kind, string? targetRoute = null, CancellationToken cancellationToken = default);
}

/// <summary>The transition handlers of one session's pages.</summary>
public sealed class GlobalPageService : IGlobalPageService
{
    private readonly object _gate = new();
    private readonly List<Registration> _registrations = new();

    /// <inheritdoc />
    public IDisposable RegisterTransitionHandler(string routeOrPageName, Func<GlobalPageTransitionContext, CancellationToken, ValueTask<bool>> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        var registration = new Registration(this, NormalizeKey(routeOrPageName), handler);
        lock (_gate)
        {
            _registrations.Add(registration);
        }

        return registration;
    }

    /// <inheritdoc />
    public async ValueTask<bool> CanTransitionAsync(string routeOrPageName, GlobalPageTransitionKind kind, string? targetRoute = null, CancellationToken cancellationToken = default)
    {
        string key = NormalizeKey(routeOrPageName);
        Registration[] handlers;
        lock (_gate)
        {
            handlers = _registrations.Where(r => r.Key == key).ToArray();
        }

        var context = new GlobalPageTransitionContext(kind, routeOrPageName, targetRoute);
        foreach (Registration registration in handlers)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!await registration.Handler(context, cancellationToken))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The path of a route or a page name without slashes, query or fragment, lower case:
    /// "/Settings/?section=ai" and "settings" give "settings"; an absolute URI gives its path.
    /// </summary>
    internal static string NormalizeKey(string? routeOrPageName)
    {
        string value = routeOrPageName?.Trim() ?? string.Empty;
        if (Uri.TryCreate(value, UriKind.Absolute, out Uri? absolute) && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
        {
            value = absolute.AbsolutePath;
        }

        int end = value.IndexOfAny(['?', '#']);
        if (end >= 0)
        {
            value = value[..end];
        }

        return value.Trim('/').ToLowerInvariant();
    }

    private void Remove(Registration registration)
    {
        lock (_gate)
        {
            _registrations.Remove(registration);
        }
    }

    private sealed class Registration(GlobalPageService owner, string key, Func<GlobalPageTransitionContext, CancellationToken, ValueTask<bool>> handler) : IDisposable
    {
        public string Key { get; } = key;

        public Func<GlobalPageTransitionContext, CancellationToken, ValueTask<bool>> Handler { get; } = handler;

        public void Dispose() => owner.Remove(this);
    }
}
