using System.Diagnostics;
using BrinoRex.Core;
using BrinoRex.Core.IO;
using BrinoRex.Core.Services;

namespace BrinoRex.App.Host.Platform;

/// <summary>
/// The web host's device: its app data directory on disk, the clipboard of the browser whose
/// event is being handled, and the file browser of the machine the host runs on (the host serves
/// the loopback address, so that is the user's machine) where it has one.
/// </summary>
public sealed class WebDeviceFeatures : IDeviceFeatures
{
    private readonly IUserDataPath _dataPath;
    private readonly CircuitServicesAccessor _circuit;
    private readonly IServiceScopeFactory _scopes;
    private readonly Lazy<string?> _opener = new(FindOpener);

    public WebDeviceFeatures(IUserDataPath dataPath, CircuitServicesAccessor circuit, IServiceScopeFactory scopes)
    {
        _dataPath = dataPath;
        _circuit = circuit;
        _scopes = scopes;
    }

    public string AppDataDirectory => _dataPath.AppDataRoot;

    public bool CanOpenDirectory => _opener.Value is not null;

    public async Task SetClipboardTextAsync(string text)
    {
        // The session's own clipboard service reaches its browser; outside a session's event a
        // scope of its own is asked (where no browser is attached, its JS call fails).
        if (_circuit.Services is { } sessionServices)
        {
            await sessionServices.GetRequiredService<IClipboardService>().SetTextAsync(text);
            return;
        }

        await using AsyncServiceScope scope = _scopes.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<IClipboardService>().SetTextAsync(text);
    }

    public Task<bool> OpenDirectoryAsync(string path)
    {
        string? opener = _opener.Value;
        if (opener is null || string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            return Task.FromResult(false);
        }

        try
        {
            var start = new ProcessStartInfo(opener) { UseShellExecute = false };
            start.ArgumentList.Add(Path.GetFullPath(path));
            using Process? process = Process.Start(start);
            return Task.FromResult(process is not null);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>Finds the program that shows a folder: explorer, open, or xdg-open with a display.</summary>
    private static string? FindOpener()
    {
        if (OperatingSystem.IsWindows())
        {
            return "explorer.exe";
        }

        if (OperatingSystem.IsMacOS())
        {
            return "open";
        }

        bool hasDisplay = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))
            || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
        if (!hasDisplay)
        {
            return null;
        }

        string? pathVariable = Environment.GetEnvironmentVariable("PATH");
        return pathVariable?.Split(Path.PathSeparator)
            .Select(dir => Path.Combine(dir, "xdg-open"))
            .FirstOrDefault(File.Exists);
    }
}
