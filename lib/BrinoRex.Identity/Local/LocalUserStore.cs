using System.Text.Json;
using BrinoRex.Core.IO;

namespace BrinoRex.Identity.Local;

/// <summary>
/// Keeps the local users in one JSON file under the app data directory
/// (<see cref="LocalIdentityOptions.DataDirectory"/>/<see cref="LocalIdentityOptions.FileName"/>).
/// The file is read once and written in full after each change (through a temporary file, so a
/// crash never leaves half a file). Callers always get copies, never the stored instances.
/// </summary>
public sealed class LocalUserStore : ILocalUserStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly object _gate = new();
    private readonly string _filePath;
    private StoreFile? _file;

    public LocalUserStore(LocalIdentityOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _filePath = Path.Combine(options.DataDirectory, options.FileName);
    }

    /// <summary>Gets the path of the file the users are kept in.</summary>
    public string FilePath => _filePath;

    public Task<IReadOnlyList<LocalUser>> GetAllAsync()
    {
        lock (_gate)
        {
            IReadOnlyList<LocalUser> users = Load().Users.Select(Copy).ToList();
            return Task.FromResult(users);
        }
    }

    public Task<LocalUser?> FindByIdAsync(string userId)
    {
        lock (_gate)
        {
            var user = Load().Users.FirstOrDefault(u => string.Equals(u.UserId, userId, StringComparison.Ordinal));
            return Task.FromResult(user is null ? null : Copy(user));
        }
    }

    public Task SaveAsync(LocalUser user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (string.IsNullOrWhiteSpace(user.UserId))
            throw new ArgumentException("A local user needs an id.", nameof(user));

        lock (_gate)
        {
            var file = Load();
            var index = file.Users.FindIndex(u => string.Equals(u.UserId, user.UserId, StringComparison.Ordinal));
            if (index >= 0)
                file.Users[index] = Copy(user);
            else
                file.Users.Add(Copy(user));
            Write(file);
        }

        return Task.CompletedTask;
    }

    public Task<bool> DeleteAsync(string userId)
    {
        lock (_gate)
        {
            var file = Load();
            var removed = file.Users.RemoveAll(u => string.Equals(u.UserId, userId, StringComparison.Ordinal)) > 0;
            if (removed && string.Equals(file.LastSignedInUserId, userId, StringComparison.Ordinal))
                file.LastSignedInUserId = null;
            if (removed)
                Write(file);
            return Task.FromResult(removed);
        }
    }

    public Task<string?> GetLastSignedInUserIdAsync()
    {
        lock (_gate)
        {
            return Task.FromResult(Load().LastSignedInUserId);
        }
    }

    public Task SetLastSignedInUserIdAsync(string? userId)
    {
        lock (_gate)
        {
            var file = Load();
            if (!string.Equals(file.LastSignedInUserId, userId, StringComparison.Ordinal))
            {
                file.LastSignedInUserId = userId;
                Write(file);
            }
        }

        return Task.CompletedTask;
    }

    private StoreFile Load()
    {
        if (_file is not null)
            return _file;

        StoreFile? file = null;
        if (File.Exists(_filePath))
        {
            var json = File.ReadAllText(_filePath);
            // An empty file counts as no users; malformed JSON throws rather than silently
            // dropping everyone's profile.
            if (!string.IsNullOrWhiteSpace(json))
                file = JsonSerializer.Deserialize<StoreFile>(json, JsonOptions);
        }

        file ??= new StoreFile();
        file.Users ??= new List<LocalUser>();
        foreach (var user in file.Users)
            Normalize(user);
        return _file = file;
    }

    private void Write(StoreFile file)
    {
        AtomicFile.WriteAllText(_filePath, JsonSerializer.Serialize(file, JsonOptions));
    }

    private static LocalUser Copy(LocalUser user)
    {
        var copy = JsonSerializer.Deserialize<LocalUser>(JsonSerializer.Serialize(user, JsonOptions), JsonOptions)!;
        Normalize(copy);
        return copy;
    }

    /// <summary>
    /// Metadata values come back from JSON as JsonElements; they are turned into plain values
    /// (string, bool, long, double) so readers see what was stored.
    /// </summary>
    private static void Normalize(LocalUser user)
    {
        user.Metadata = user.Metadata is null
            ? new Dictionary<string, object?>(StringComparer.Ordinal)
            : new Dictionary<string, object?>(user.Metadata.Select(pair =>
                new KeyValuePair<string, object?>(pair.Key, pair.Value is JsonElement element ? FromJson(element) : pair.Value)), StringComparer.Ordinal);
        user.RemoteBindings = user.RemoteBindings is null
            ? new Dictionary<string, LocalUserRemoteBinding>(StringComparer.Ordinal)
            : new Dictionary<string, LocalUserRemoteBinding>(user.RemoteBindings, StringComparer.Ordinal);
    }

    private static object? FromJson(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.String => element.GetString(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Number => element.TryGetInt64(out var number) ? number : element.GetDouble(),
        _ => element.GetRawText()
    };

    private sealed class StoreFile
    {
        public string? LastSignedInUserId { get; set; }

        public List<LocalUser> Users { get; set; } = new();
    }
}
