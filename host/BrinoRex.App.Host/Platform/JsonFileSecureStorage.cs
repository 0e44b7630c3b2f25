using System.Text.Json;
using BrinoRex.Core.IO;
using BrinoRex.Core.Services;

namespace BrinoRex.App.Host.Platform;

/// <summary>
/// Keeps secrets in "secure-storage.json" in the app data directory, readable by the owner only
/// where the file system has modes. Background work can read it (no browser is needed).
/// </summary>
public sealed class JsonFileSecureStorage : ISecureStorage, ISecureStorageContextCapabilities
{
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Dictionary<string, string>? _values;

    public JsonFileSecureStorage(IUserDataPath dataPath)
    {
        _path = Path.Combine(dataPath.AppDataRoot, "secure-storage.json");
    }

    public bool CanReadWithoutBrowserContext => true;

    public async Task<string?> GetAsync(string key)
    {
        await _gate.WaitAsync();
        try
        {
            return Load().TryGetValue(key, out var value) ? value : null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task SetAsync(string key, string value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        await _gate.WaitAsync();
        try
        {
            Load()[key] = value;
            Save();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> RemoveAsync(string key)
    {
        await _gate.WaitAsync();
        try
        {
            if (!Load().Remove(key))
            {
                return false;
            }

            Save();
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private Dictionary<string, string> Load()
    {
        if (_values is not null)
        {
            return _values;
        }

        try
        {
            _values = File.Exists(_path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? new()
                : new();
        }
        catch (JsonException)
        {
            _values = new();
        }

        return _values;
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        string temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(_values));
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(temp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        File.Move(temp, _path, overwrite: true);
    }
}
