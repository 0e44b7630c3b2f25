using BrinoRex.Core;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Base of the routed pages: gives them the localizer <see cref="L"/> and renders them again
/// when the culture changes.
/// </summary>
public abstract class LocalizedComponentBase : ComponentBase, IDisposable
{
    private IBrinoRexLocalizer? _subscribed;

    /// <summary>The program's text in the current culture.</summary>
    [Inject]
    protected IBrinoRexLocalizer L { get; set; } = default!;

    public override Task SetParametersAsync(ParameterView parameters)
    {
        if (_subscribed is null && L is not null)
        {
            _subscribed = L;
            _subscribed.Changed += OnLocalizerChanged;
        }

        return base.SetParametersAsync(parameters);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>Releases the page's resources; overrides call the base.</summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing && _subscribed is not null)
        {
            _subscribed.Changed -= OnLocalizerChanged;
            _subscribed = null;
        }
    }

    private void OnLocalizerChanged() => _ = InvokeAsync(StateHasChanged);
}
