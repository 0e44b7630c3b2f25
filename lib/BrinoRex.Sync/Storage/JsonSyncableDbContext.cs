using System.Text.Json;
using System.Text.Json.Nodes;
using BrinoRex.Core.IO;

namespace BrinoRex.Sync.Storage;

/// <summary>
/// One user's local sync store, kept as a plain JSON file (<c>store.json</c> in the user's sync folder).
/// Every row carries a dirty flag until the engine has pushed it.
/// </summary>
public sealed class JsonSyncableDbContext : ISyncableDbContext
{
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _filePath;
    private readonly SyncEntityRegistry _registry;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private StoreDocument? _document;

    /// <summary>Creates the store of <paramref name="userId"/> in <paramref name="directory"/>.</summary>
    public JsonSyncableDbContext(string userId, string directory, SyncEntityRegistry registry)
    {
        UserId = userId;
        _registry = registry;
        _filePath = Path.Combine(directory, "store.json");
    }

    /// <inheritdoc />
    public string UserId { get; }

    /// <summary>Raised after a local change was saved.</summary>
    public event Action<string>? LocalChanged;

    /// <inheritdoc />
    public ISyncableStore<T> GetStore<T>() where T : SyncableEntity, new() =>
        new JsonSyncableStore<T>(this, _registry.GetOrAdd(typeof(T)));

    /// <summary>Gets the cursor of the last pull.</summary>
    public async Task<long> GetCursorAsync(CancellationToken cancellationToken = default) =>
        await ReadAsync(document => document.Cursor, cancellationToken).ConfigureAwait(false);

    /// <summary>Gets the rows waiting to be pushed, of the given sets.</summary>
    public Task<IReadOnlyList<SyncChange>> GetPendingChangesAsync(IEnumerable<SyncEntityRegistration> registrations, CancellationToken cancellationToken = default)
    {
        var keys = registrations.ToDictionary(registration => registration.Key);
        return ReadAsync<IReadOnlyList<SyncChange>>(document => document.Sets
            .Where(set => keys.ContainsKey(set.Key))
            .SelectMany(set => set.Value.Values
                .Where(row => row.Dirty)
                .Select(row => row.ToChange(keys[set.Key])))
            .ToList(), cancellationToken);
    }

    /// <summary>Gets how many rows wait to be pushed.</summary>
    public Task<int> CountPendingChangesAsync(CancellationToken cancellationToken = default) =>
        ReadAsync(document => document.Sets.Values.Sum(set => set.Values.Count(row => row.Dirty)), cancellationToken);

    /// <summary>Clears the dirty flag of pushed rows that did not change again meanwhile.</summary>
    public Task MarkPushedAsync(IEnumerable<SyncChange> pushed, CancellationToken cancellationToken = default) =>
        WriteAsync(document =>
        {
            foreach (var change in pushed)
            {
                if (document.Sets.TryGetValue(SyncEntityRegistration.CreateKey(change.Namespace, change.EntitySet), out var set) &&
                    set.TryGetValue(change.Id, out var row) &&
                    row.Version == change.Version &&
                    row.UpdatedAt == change.UpdatedAt)
                {
                    row.Dirty = false;
                }
            }

            return true;
        }, cancellationToken);

    /// <summary>
    /// Applies changes from the server (last writer wins against the local row) and stores the new
    /// cursor; returns how many rows changed.
    /// </summary>
    public Task<int> ApplyRemoteChangesAsync(IEnumerable<SyncChange> changes, long? cursor, CancellationToken cancellationToken = default) =>
        WriteAsync(document =>
        {
            var applied = 0;
            foreach (var change in changes)
            {
                var key = SyncEntityRegistration.CreateKey(change.Namespace, change.EntitySet);
                if (!document.Sets.TryGetValue(key, out var set))
                {
                    set = new Dictionary<string, StoredRow>(StringComparer.Ordinal);
                    document.Sets[key] = set;
                }

                if (set.TryGetValue(change.Id, out var local) && !change.IsNewerThan(local.UpdatedAt, local.Version))
                {
                    continue;
                }

                set[change.Id] = new StoredRow
                {
                    Id = change.Id,
                    IsDeleted = change.IsDeleted,
                    UpdatedAt = change.UpdatedAt,
                    Version = change.Version,
                    Dirty = false,
                    Data = (JsonObject)change.Data.DeepClone()
                };
                applied++;
            }

            if (cursor.HasValue && cursor.Value > document.Cursor)
            {
                document.Cursor = cursor.Value;
            }

            return applied;
        }, cancellationToken);

    internal Task<IReadOnlyList<StoredRow>> ReadRowsAsync(string key, CancellationToken cancellationToken) =>
        ReadAsync<IReadOnlyList<StoredRow>>(document => document.Sets.TryGetValue(key, out var set)
            ? set.Values.Select(row => row.Clone()).ToList()
            : Array.Empty<StoredRow>(), cancellationToken);

    internal async Task SaveLocalAsync(string key, string entitySet, string id, Func<StoredRow?, StoredRow?> update, CancellationToken cancellationToken)
    {
        var changed = await WriteAsync(document =>
        {
            if (!document.Sets.TryGetValue(key, out var set))
            {
                set = new Dictionary<string, StoredRow>(StringComparer.Ordinal);
                document.Sets[key] = set;
            }

            set.TryGetValue(id, out var existing);
            var updated = update(existing?.Clone());
            if (updated is null)
            {
                return false;
            }

            updated.Id = id;
            updated.Version = Math.Max(existing?.Version ?? 0, updated.Version) + 1;
            var now = DateTimeOffset.UtcNow;
            // A row written twice within one clock tick still moves forward.
            updated.UpdatedAt = existing is not null && now <= existing.UpdatedAt ? existing.UpdatedAt.AddTicks(1) : now;
            updated.Dirty = true;
            set[id] = updated;
            return true;
        }, cancellationToken).ConfigureAwait(false);

        if (changed)
        {
            LocalChanged?.Invoke(entitySet);
        }
    }

    private async Task<TResult> ReadAsync<TResult>(Func<StoreDocument, TResult> read, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return read(await LoadAsync(cancellationToken).ConfigureAwait(false));
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<TResult> WriteAsync<TResult>(Func<StoreDocument, TResult> write, CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = await LoadAsync(cancellationToken).ConfigureAwait(false);
            var result = write(document);
            await AtomicFile.WriteAllTextAsync(_filePath, JsonSerializer.Serialize(document, JsonOptions), cancellationToken).ConfigureAwait(false);
            return result;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<StoreDocument> LoadAsync(CancellationToken cancellationToken)
    {
        if (_document is not null)
        {
            return _document;
        }

        if (File.Exists(_filePath))
        {
            try
            {
                await using var stream = File.OpenRead(_filePath);
                _document = await JsonSerializer.DeserializeAsync<StoreDocument>(stream, JsonOptions, cancellationToken).ConfigureAwait(false);
            }
            catch (JsonException)
            {
                // A damaged store starts over empty; the next pull fills it again from the server.
                _document = null;
            }
        }

        _document ??= new StoreDocument();
        return _document;
    }

    internal sealed class StoreDocument
    {
        public long Cursor { get; set; }

        public Dictionary<string, Dictionary<string, StoredRow>> Sets { get; set; } = new(StringComparer.Ordinal);
    }

    internal sealed class StoredRow
    {
        public string Id { get; set; } = "";

        public bool IsDeleted { get; set; }

        public DateTimeOffset UpdatedAt { get; set; }

        public long Version { get; set; }

        public bool Dirty { get; set; }

        public JsonObject Data { get; set; } = new();

        public StoredRow Clone() => new()
        {
            Id = Id,
            IsDeleted = IsDeleted,
            UpdatedAt = UpdatedAt,
            Version = Version,
            Dirty = Dirty,
            Data = (JsonObject)Data.DeepClone()
        };

        public SyncChange ToChange(SyncEntityRegistration registration) => new()
        {
            Namespace = registration.Namespace,
            EntitySet = registration.EntitySet,
            Id = Id,
            IsDeleted = IsDeleted,
            UpdatedAt = UpdatedAt,
            Version = Version,
            Data = (JsonObject)Data.DeepClone()
        };
    }
}

/// <summary>
/// The table of one entity type inside a <see cref="JsonSyncableDbContext"/>.
/// </summary>
internal sealed class JsonSyncableStore<T> : ISyncableStore<T> where T : SyncableEntity, new()
{
    private readonly JsonSyncableDbContext _context;
    private readonly SyncEntityRegistration _registration;

    public JsonSyncableStore(JsonSyncableDbContext context, SyncEntityRegistration registration)
    {
        _context = context;
        _registration = registration;
    }

    public async Task<IReadOnlyList<T>> QueryAsync(CancellationToken cancellationToken = default)
    {
        var rows = await _context.ReadRowsAsync(_registration.Key, cancellationToken).ConfigureAwait(false);
        return rows.Select(ToEntity).ToList();
    }

    public async Task<T?> GetAsync(string id, CancellationToken cancellationToken = default)
    {
        var rows = await _context.ReadRowsAsync(_registration.Key, cancellationToken).ConfigureAwait(false);
        var row = rows.FirstOrDefault(candidate => string.Equals(candidate.Id, id, StringComparison.Ordinal));
        return row is null ? null : ToEntity(row);
    }

    public async Task SaveAsync(T entity, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(entity);
        if (string.IsNullOrWhiteSpace(entity.Id))
        {
            entity.Id = Guid.NewGuid().ToString("N");
        }

        var data = ToData(entity);
        await _context.SaveLocalAsync(_registration.Key, _registration.EntitySet, entity.Id, existing => new JsonSyncableDbContext.StoredRow
        {
            IsDeleted = entity.IsDeleted,
            Version = existing?.Version ?? 0,
            Data = data
        }, cancellationToken).ConfigureAwait(false);

        var saved = await GetAsync(entity.Id, cancellationToken).ConfigureAwait(false);
        if (saved is not null)
        {
            entity.UpdatedAt = saved.UpdatedAt;
            entity.Version = saved.Version;
        }
    }

    public Task DeleteAsync(string id, CancellationToken cancellationToken = default) =>
        _context.SaveLocalAsync(_registration.Key, _registration.EntitySet, id, existing =>
        {
            if (existing is null || existing.IsDeleted)
            {
                return null;
            }

            existing.IsDeleted = true;
            return existing;
        }, cancellationToken);

    private T ToEntity(JsonSyncableDbContext.StoredRow row)
    {
        var entity = new T { Id = row.Id, IsDeleted = row.IsDeleted, UpdatedAt = row.UpdatedAt, Version = row.Version };
        foreach (var field in _registration.Fields)
        {
            if (!row.Data.TryGetPropertyValue(field.Name, out var node))
            {
                continue;
            }

            try
            {
                field.Property.SetValue(entity, node?.Deserialize(field.Property.PropertyType, JsonSyncableDbContext.JsonOptions));
            }
            catch (JsonException)
            {
                // A value of another shape (written by a newer client) leaves the default.
            }
        }

        return entity;
    }

    private JsonObject ToData(T entity)
    {
        var data = new JsonObject();
        foreach (var field in _registration.Fields)
        {
            data[field.Name] = JsonSerializer.SerializeToNode(field.Property.GetValue(entity), field.Property.PropertyType, JsonSyncableDbContext.JsonOptions);
        }

        return data;
    }
}
