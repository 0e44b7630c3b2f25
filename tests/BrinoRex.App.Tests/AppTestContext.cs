using BrinoRex.App.Host;
using Bunit;

namespace BrinoRex.App.Tests;

/// <summary>
/// A bunit context over the host's own registration, with its own app data directory that is
/// removed again on dispose.
/// </summary>
public class AppTestContext : BunitContext
{
    public AppTestContext(Action<BrinoRexHostOptions>? configure = null, string? appDataDirectory = null)
    {
        AppDataDirectory = appDataDirectory ?? Directory.CreateTempSubdirectory("brinorex-test-").FullName;
        _ownsDirectory = appDataDirectory is null;
        JSInterop.Mode = JSRuntimeMode.Loose;
        // A busy CI machine renders slower than a developer's; WaitFor* polls for longer there.
        DefaultWaitTimeout = TimeSpan.FromSeconds(5);
        Services.AddBrinoRexHost(options =>
        {
            options.AppDataDirectory = AppDataDirectory;
            configure?.Invoke(options);
        });
    }

    private readonly bool _ownsDirectory;

    /// <summary>Gets the app data directory this context's services keep their files in.</summary>
    public string AppDataDirectory { get; }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing && _ownsDirectory)
        {
            try
            {
                Directory.Delete(AppDataDirectory, recursive: true);
            }
            catch (IOException)
            {
            }
        }
    }
}
