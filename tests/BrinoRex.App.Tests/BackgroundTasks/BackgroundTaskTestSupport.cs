using AngleSharp.Dom;
using BrinoRex.Core.BackgroundTasks;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.App.Tests.BackgroundTasks;

/// <summary>A handler whose run is given by the test.</summary>
internal sealed class DelegateTaskHandler : IBrinoRexBackgroundTaskHandler
{
    private readonly Func<BrinoRexBackgroundTaskContext, CancellationToken, Task> _run;

    public DelegateTaskHandler(string key, Func<BrinoRexBackgroundTaskContext, CancellationToken, Task> run)
    {
        Key = key;
        _run = run;
    }

    public string Key { get; }

    public async ValueTask ExecuteAsync(BrinoRexBackgroundTaskContext context, CancellationToken cancellationToken)
        => await _run(context, cancellationToken);
}

internal static class Eventually
{
    /// <summary>Polls until <paramref name="condition"/> holds, failing after a few seconds.</summary>
    public static async Task HoldsAsync(Func<bool> condition, string because, int timeoutMilliseconds = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                Assert.Fail("Timed out waiting: " + because);
            }

            await Task.Delay(20);
        }
    }
}

internal static class RenderedEvents
{
    /// <summary>
    /// Finds an element and clicks it inside the renderer's dispatcher, so a render coming from
    /// another thread (task changes, timers) cannot replace the element in between.
    /// </summary>
    public static Task ClickAsync<TComponent>(this IRenderedComponent<TComponent> rendered, Func<IElement> find)
        where TComponent : IComponent
        => rendered.InvokeAsync(() => find().ClickAsync(new MouseEventArgs()));
}
