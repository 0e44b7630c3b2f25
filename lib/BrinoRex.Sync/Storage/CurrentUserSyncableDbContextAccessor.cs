using System.Collections.Concurrent;
using BrinoRex.Core;
using BrinoRex.Core.Sync;

namespace BrinoRex.Sync.Storage;

/// <summary>
/// Gives the local store of the current sync user (<see cref="ISyncUserIdProvider.SyncUserId"/>, else the
/// local user): one JSON store per user under <c>{app data}/sync/{user}/</c>.
/// </summary>
public sealed class CurrentUserSyncableDbContextAccessor : ISyncableDbContextAccessor
{
    private readonly ICurrentUserProvider? _currentUser;
    private readonly ISyncUserIdProvider? _syncUserId;
    private readonly SyncEntityRegistry _registry;
    private readonly string _rootDirectory;
    // One store object per folder for the whole process: two accessors of one app data folder (say one
    // registered per interface) must not each hold their own copy of the same file.
    private static readonly ConcurrentDictionary<string, JsonSyncableDbContext> Contexts = new(StringComparer.Ordinal);

    /// <summary>Creates the accessor.</summary>
    public CurrentUserSyncableDbContextAccessor(
        SyncEntityRegistry registry,
        SyncStorageOptions storageOptions,
        ICurrentUserProvider? currentUser = null,
        ISyncUserIdProvider? syncUserId = null,
        IDeviceFeatures? deviceFeatures = null)
    {
        _registry = registry;
        _currentUser = currentUser;
        _syncUserId = syncUserId;
        var appData = storageOptions.RootDirectory
            ?? (deviceFeatures is not null ? Path.Combine(deviceFeatures.AppDataDirectory, "sync") : null)
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "BrinoRex", "sync");
        _rootDirectory = appData;
    }

    /// <summary>Gets the user whose store <see cref="GetCurrentAsync"/> returns now.</summary>
    public string? CurrentUserId => _syncUserId?.SyncUserId is { Length: > 0 } syncUserId ? syncUserId : _currentUser?.UserId;

    /// <inheritdoc />
    public Task<ISyncableDbContext?> GetCurrentAsync(CancellationToken cancellationToken = default)
    {
        var userId = CurrentUserId;
        return Task.FromResult<ISyncableDbContext?>(string.IsNullOrWhiteSpace(userId) ? null : GetForUser(userId));
    }

    /// <summary>Gets the store of <paramref name="userId"/>.</summary>
    public JsonSyncableDbContext GetForUser(string userId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userId);
        var directory = Path.GetFullPath(Path.Combine(_rootDirectory, ToFolderName(userId)));
        return Contexts.GetOrAdd(directory, path => new JsonSyncableDbContext(userId, path, _registry));
    }

    private static string ToFolderName(string userId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(userId.Select(character => invalid.Contains(character) || character is ':' or '/' or '\\' ? '_' : character).ToArray());
        if (safe.Length > 80)
        {
            safe = safe[..80];
        }

        // Ids that had to be changed get a short hash, so two of them never share a folder.
        return safe == userId
            ? safe
            : safe + "-" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(userId)))[..8].ToLowerInvariant();
    }
}

/// <summary>
/// Where the local sync stores live.
/// </summary>
public sealed class SyncStorageOptions
{
    /// <summary>Gets or sets the root folder; null uses <c>{app data}/sync</c>.</summary>
    public string? RootDirectory { get; set; }
}
