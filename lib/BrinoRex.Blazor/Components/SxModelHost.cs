using BrinoRex.Blazor.Presentation;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Hosts a <see cref="SxComponentModel"/> under a key: takes it from the shared cache or creates
/// it (with <see cref="ModelFactory"/>, else from the services), initializes it once, renders
/// <see cref="ChildContent"/> with it, renders again when it changes and lets go of it on dispose.
/// </summary>
public sealed class SxModelHost<TModel> : ComponentBase, IAsyncDisposable
    where TModel : SxComponentModel
{
    private TModel? _model;
    private string? _acquiredKey;

    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    /// <summary>The key under which the model is shared.</summary>
    [Parameter]
    public string? ModelKey { get; set; }

    /// <summary>Creates the model; when unset the model is created from the services.</summary>
    [Parameter]
    public Func<IServiceProvider, TModel>? ModelFactory { get; set; }

    /// <summary>The content, rendered with the model.</summary>
    [Parameter]
    public RenderFragment<TModel>? ChildContent { get; set; }

    /// <summary>Gets the hosted model.</summary>
    public TModel? Model => _model;

    private SxModelCache? _cache;

    private SxModelCache Cache => _cache ??= Services.GetService<SxModelCache>() ?? new SxModelCache();

    protected override async Task OnParametersSetAsync()
    {
        string key = ModelKey ?? typeof(TModel).FullName!;
        if (_model is not null && key == _acquiredKey)
        {
            return;
        }

        await ReleaseAsync();
        _acquiredKey = key;
        _model = Cache.Acquire(key, CreateModel);
        _model.Changed += OnModelChanged;
        await _model.InitializeAsync(new SxPresentationModelContext(Services, key));
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_model is not null && ChildContent is not null)
        {
            builder.AddContent(0, ChildContent(_model));
        }
    }

    public async ValueTask DisposeAsync() => await ReleaseAsync();

    private TModel CreateModel()
        => ModelFactory is not null
            ? ModelFactory(Services)
            : ActivatorUtilities.CreateInstance<TModel>(Services);

    private void OnModelChanged() => _ = InvokeAsync(StateHasChanged);

    private async ValueTask ReleaseAsync()
    {
        if (_model is null || _acquiredKey is null)
        {
            return;
        }

        _model.Changed -= OnModelChanged;
        TModel model = _model;
        _model = null;
        await Cache.ReleaseAsync(_acquiredKey, model);
    }
}
