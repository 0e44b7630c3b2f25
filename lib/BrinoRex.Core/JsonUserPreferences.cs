/*
 * Keeps one JsonObject per scope in memory, loaded from its file on first use and then cached.
 * Reads and writes go to the scope chosen by SetUserId. Each change is saved at once by writing
 * the whole file through AtomicFile and is then announced through PreferenceChanged; a scope
 * switch is announced through ScopeChanged. The cache and the current scope are guarded by one
 * lock, and the events are raised after it is released.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.Core.IO;

namespace BrinoRex.Core;

/// <summary>
/// Keeps user preferences as one JSON object per user scope in the "preferences" folder of the app
/// data directory; the device scope (no user yet) has its own file.
/// </summary>
public sealed class JsonUserPreferences : IUserPreferences, IUserPreferencesChangeNotifier, IUserPreferenceSyncStore, IUserPreferenceSyncWarmup
{
    private const string DeviceScopeFile = "device.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string _directory;
    private readonly object _gate = new();
    private readonly Dictionary<string, JsonObject> _scopes = new(StringComparer.Ordinal);
    private string? _userId;

    public JsonUserPreferences(IUserDataPath dataPath)
    {
        _directory = Path.Combine(dataPath.AppDataRoot, "preferences");
    }

    public string? UserId => _userId;

    public event Action? ScopeChanged;

    public event Action<string>? PreferenceChanged;

    public T Get<T>(string key, T defaultValue)
    {
        JsonNode? node;
        lock (_gate)
        {
            // The node is cloned under the lock, so deserializing it outside the lock cannot race
            // with Set or Remove changing the shared cached object.
            node = LoadScope(_userId)[key]?.DeepClone();
        }

        if (node is null)
        {
            return defaultValue;
        }

        try
        {
            T? value = node.Deserialize<T>(JsonOptions);
            // A stored JSON null, or a value of the wrong shape such as a string read as int,
            // gives the default instead of an exception.
            return value is null ? defaultValue : value;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException or FormatException)
        {
            return defaultValue;
        }
    }

    public void Set<T>(string key, T value)
    {
        ArgumentException.ThrowIfNullOrEmpty(key);
        JsonNode? node = JsonSerializer.SerializeToNode(value, JsonOptions);
        lock (_gate)
        {
            JsonObject scope = LoadScope(_userId);
            // DeepEquals is also true for a null value against a missing key. ContainsKey keeps
            // Set(key, null) from being skipped when the key is absent.
            if (JsonNode.DeepEquals(scope[key], node) && scope.ContainsKey(key))
            {
                return;
            }

            scope[key] = node;
            Save(_userId, scope);
        }

        PreferenceChanged?.Invoke(key);
    }

    public void Remove(string key)
    {
        lock (_gate)
        {
            JsonObject scope = LoadScope(_userId);
            if (!scope.Remove(key))
            {
                return;
            }

            Save(_userId, scope);
        }

        PreferenceChanged?.Invoke(key);
    }

    public void SetUserId(string? userId)
    {
        // Blank ids select the device scope and other ids are trimmed, so " u1 " and "u1" are the
        // same scope.
        string? normalized = string.IsNullOrWhiteSpace(userId) ? null : userId.Trim();
        lock (_gate)
        {
            if (string.Equals(_userId, normalized, StringComparison.Ordinal))
            {
                return;
            }

            _userId = normalized;
            // The new scope's file is read here, before handlers run, so their reads come from the
            // cache.
            LoadScope(normalized);
        }

        ScopeChanged?.Invoke();
    }

    public Task PreloadUserAsync(string userId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_gate)
        {
            // This only fills the cache and leaves the current scope and the events untouched. The
            // work is synchronous, so the returned task is already complete.
            LoadScope(string.IsNullOrWhiteSpace(userId) ? null : userId.Trim());
        }

        return Task.CompletedTask;
    }

    private JsonObject LoadScope(string? userId)
    {
        string fileName = FileNameOf(userId);
        if (_scopes.TryGetValue(fileName, out var cached))
        {
            return cached;
        }

        JsonObject scope = new();
        string path = Path.Combine(_directory, fileName);
        try
        {
            if (File.Exists(path))
            {
                // A root that is not an object, or a file that cannot be read or parsed, yields an
                // empty scope that stays cached. The next Set then writes that scope over the
                // file.
                scope = JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            scope = new JsonObject();
        }

        _scopes[fileName] = scope;
        return scope;
    }

    private void Save(string? userId, JsonObject scope)
    {
        AtomicFile.WriteAllText(Path.Combine(_directory, FileNameOf(userId)), scope.ToJsonString(JsonOptions));
    }

    private static string FileNameOf(string? userId)
    {
        if (userId is null)
        {
            return DeviceScopeFile;
        }

        char[] invalid = Path.GetInvalidFileNameChars();
        // Characters invalid in file names, and dots, become underscores, so "u1.a" gives
        // "user-u1_a.json".
        string safe = new(userId.Select(c => invalid.Contains(c) || c == '.' ? '_' : c).ToArray());
        return "user-" + safe + ".json";
    }
}
