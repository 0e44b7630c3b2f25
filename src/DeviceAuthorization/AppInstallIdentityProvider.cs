using System.Text.Json;
using BrinoRex.Core;

namespace BrinoRex.App.DeviceAuthorization;

/// <summary>
/// The id of this install: a random id made on first use and kept in <c>install-identity.json</c> under the
/// app data directory, so the data server recognizes the same device across restarts.
/// </summary>
public sealed class AppInstallIdentityProvider : IAppInstallIdentityProvider
{
    private static readonly SemaphoreSlim FileLock = new(1, 1);
    private readonly string _filePath;
    private string? _installId;

    public AppInstallIdentityProvider(IDeviceFeatures? deviceFeatures = null)
    {
        var root = deviceFeatures?.AppDataDirectory;
        if (string.IsNullOrWhiteSpace(root))
        {
            root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BrinoRex");
        }

        _filePath = Path.Combine(root, "install-identity.json");
    }

    public async Task<string> GetInstallIdAsync(CancellationToken cancellationToken = default)
    {
        if (_installId is not null)
        {
            return _installId;
        }

        await FileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (File.Exists(_filePath))
            {
                try
                {
                    var stored = JsonSerializer.Deserialize<InstallIdentity>(await File.ReadAllTextAsync(_filePath, cancellationToken).ConfigureAwait(false));
                    if (!string.IsNullOrWhiteSpace(stored?.InstallId))
                    {
                        return _installId = stored.InstallId;
                    }
                }
                catch (JsonException)
                {
                    // A damaged file is replaced by a new id below; the server then sees a new device.
                }
            }

            var created = new InstallIdentity(Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow);
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            await File.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(created), cancellationToken).ConfigureAwait(false);
            return _installId = created.InstallId;
        }
        finally
        {
            FileLock.Release();
        }
    }

    private sealed record InstallIdentity(string InstallId, DateTimeOffset CreatedAt);
}
