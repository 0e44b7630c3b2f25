namespace BrinoRex.Core;

/// <summary>
/// What the device the program runs on offers: its data folder, the clipboard, a file browser.
/// </summary>
public interface IDeviceFeatures
{
    /// <summary>Gets the folder the program keeps its data in.</summary>
    string AppDataDirectory { get; }

    /// <summary>Gets whether <see cref="OpenDirectoryAsync"/> can show a folder on this device.</summary>
    bool CanOpenDirectory { get; }

    /// <summary>Puts <paramref name="text"/> on the clipboard.</summary>
    Task SetClipboardTextAsync(string text);

    /// <summary>Shows <paramref name="path"/> in the device's file browser; false when it could not.</summary>
    Task<bool> OpenDirectoryAsync(string path);
}
