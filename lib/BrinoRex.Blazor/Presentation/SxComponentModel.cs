namespace BrinoRex.Blazor.Presentation;

/// <summary>
/// The state and behaviour behind a component, kept apart from its markup so that several
/// components (and an agent) can share one instance. <see cref="Components.SxModelHost{TModel}"/>
/// creates, initializes, shares and disposes it.
/// </summary>
public abstract class SxComponentModel : IAsyncDisposable
{
    private readonly List<Action> _disposeActions = new();
    private Task? _initialization;
    private bool _disposed;

    /// <summary>Raised when the model's state has changed and its views should render again.</summary>
    public event Action? Changed;

    /// <summary>Gets whether <see cref="OnInitializeAsync"/> has finished.</summary>
    public bool IsInitialized { get; private set; }

    /// <summary>
    /// Runs <see cref="OnInitializeAsync"/> once; later calls wait for the same run.
    /// </summary>
    public Task InitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken = default)
    {
        return _initialization ??= RunInitializationAsync(context, cancellationToken);
    }

    /// <summary>Tells the model's views to render again.</summary>
    public void NotifyChanged() => Changed?.Invoke();

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (Action action in _disposeActions)
        {
            action();
        }

        _disposeActions.Clear();
        await DisposeAsyncCore().ConfigureAwait(false);
        Changed = null;
        GC.SuppressFinalize(this);
    }

    /// <summary>Loads the model's state; called once, when a host first shows the model.</summary>
    protected virtual ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
        => ValueTask.CompletedTask;

    /// <summary>Releases the model's resources.</summary>
    protected virtual ValueTask DisposeAsyncCore() => ValueTask.CompletedTask;

    /// <summary>Registers an action that runs when the model is disposed.</summary>
    protected void OnDispose(Action action) => _disposeActions.Add(action);

    private async Task RunInitializationAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        await OnInitializeAsync(context, cancellationToken).ConfigureAwait(false);
        IsInitialized = true;
        NotifyChanged();
    }
}

/// <summary>
/// A model that backs a whole routed page.
/// </summary>
public abstract class SxPageModel : SxComponentModel
{
}

/// <summary>
/// What a model is given when it initializes.
/// </summary>
public sealed class SxPresentationModelContext
{
    public SxPresentationModelContext(IServiceProvider services, string modelKey)
    {
        Services = services;
        ModelKey = modelKey;
    }

    /// <summary>Gets the services of the component that hosts the model.</summary>
    public IServiceProvider Services { get; }

    /// <summary>Gets the key the model is shared under.</summary>
    public string ModelKey { get; }
}
