namespace BrinoRex.Core.Services;

/// <summary>
/// Reads and writes the clipboard of the device (through the browser on the web).
/// </summary>
public interface IClipboardService
{
    /// <summary>Gets the clipboard's text, or null when there is none or it cannot be read.</summary>
    ValueTask<string?> GetTextAsync();

    /// <summary>Puts <paramref name="text"/> on the clipboard.</summary>
    ValueTask SetTextAsync(string text);
}
