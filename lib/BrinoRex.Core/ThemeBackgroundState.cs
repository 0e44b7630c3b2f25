/*
 * Persists the theme background settings as indented JSON in a single file in the app data
 * directory. The constructor loads the file once and keeps the result in memory. Every change goes
 * through Store, which replaces the in-memory value and rewrites the whole file under a lock, then
 * raises Changed. Load turns the stored record back into settings and falls back to Empty when the
 * file is missing, deserializes to null or cannot be read.
 */
using System.Text.Json;
using BrinoRex.Core.IO;

namespace BrinoRex.Core;

/// <summary>
/// Keeps the theme background in "theme-background.json" in the app data directory (a file of its
/// own, since an uploaded image is inlined as a data URL).
/// </summary>
public sealed class ThemeBackgroundState : IThemeBackgroundState
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly object _gate = new();
    private ThemeBackgroundSettings _current;

    public ThemeBackgroundState(IUserDataPath dataPath)
    {
        _path = Path.Combine(dataPath.AppDataRoot, "theme-background.json");
        _current = Load();
    }

    public ThemeBackgroundSettings Current => _current;

    public event Action? Changed;

    public void SetEnabled(bool enabled)
    {
        // Returns early, so setting the same value again neither rewrites the file nor raises
        // Changed; Set and Clear always do both.
        if (_current.Enabled == enabled)
        {
            return;
        }

        Store(_current.WithEnabled(enabled));
    }

    public void Set(ThemeBackgroundSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Store(settings);
    }

    public void Clear() => Store(ThemeBackgroundSettings.Empty);

    private void Store(ThemeBackgroundSettings settings)
    {
        lock (_gate)
        {
            _current = settings;
            // The source kind is stored as its enum name so that Load can parse it back.
            var record = new Persisted(settings.Enabled, settings.SourceKind.ToString(), settings.ImageUrl, settings.NativeImageUrl,
                settings.ProviderId, settings.Prompt, settings.GeneratedImageUrl, settings.Attribution);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(record, JsonOptions));
        }

        // This runs after the lock is released, so handlers run without holding _gate.
        Changed?.Invoke();
    }

    private ThemeBackgroundSettings Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return ThemeBackgroundSettings.Empty;
            }

            var record = JsonSerializer.Deserialize<Persisted>(File.ReadAllText(_path), JsonOptions);
            if (record is null)
            {
                return ThemeBackgroundSettings.Empty;
            }

            // Matching ignores case, and an unknown or missing name becomes None instead of
            // failing the load.
            var kind = Enum.TryParse(record.SourceKind, true, out ThemeBackgroundSourceKind parsed) ? parsed : ThemeBackgroundSourceKind.None;
            return new ThemeBackgroundSettings(record.Enabled, kind, record.ImageUrl, record.NativeImageUrl, record.ProviderId,
                record.Prompt, record.GeneratedImageUrl, record.Attribution);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only I/O, JSON and access failures are caught here; any other exception escapes from
            // the constructor.
            return ThemeBackgroundSettings.Empty;
        }
    }

    private sealed record Persisted(bool Enabled, string SourceKind, string? ImageUrl, string? NativeImageUrl, string? ProviderId,
        string? Prompt, string? GeneratedImageUrl, string? Attribution);
}
