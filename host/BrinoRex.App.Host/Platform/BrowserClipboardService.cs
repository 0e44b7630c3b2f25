using BrinoRex.Core.Services;
using Microsoft.JSInterop;

namespace BrinoRex.App.Host.Platform;

/// <summary>
/// The clipboard of the browser the session runs in, through <c>navigator.clipboard</c>.
/// One per session, as the JS runtime is.
/// </summary>
public sealed class BrowserClipboardService : IClipboardService
{
    private readonly IJSRuntime _js;

    public BrowserClipboardService(IJSRuntime js)
    {
        _js = js;
    }

    public async ValueTask<string?> GetTextAsync()
    {
        try
        {
            return await _js.InvokeAsync<string?>("navigator.clipboard.readText");
        }
        catch (Exception ex) when (ex is JSException or InvalidOperationException or TaskCanceledException)
        {
            // The browser refused (no permission, no focus) or no browser is attached.
            return null;
        }
    }

    public ValueTask SetTextAsync(string text) =>
        _js.InvokeVoidAsync("navigator.clipboard.writeText", text ?? string.Empty);
}
