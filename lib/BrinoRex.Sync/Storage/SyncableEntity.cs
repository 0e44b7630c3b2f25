using BrinoRex.Core.Sync;

namespace BrinoRex.Sync.Storage;

/// <summary>
/// A row that the sync engine replicates between the local store and the data server.
/// Subclasses mark their class with <see cref="SyncableAttribute"/> (the entity set's name) and each
/// replicated property with <see cref="SyncableAttribute"/> (the field's name on the wire).
/// </summary>
public abstract class SyncableEntity
{
    /// <summary>Gets or sets the row id, unique within the entity set.</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Gets or sets whether the row was deleted (a tombstone that still syncs).</summary>
    public bool IsDeleted { get; set; }

    /// <summary>Gets or sets when the row last changed (the last writer wins).</summary>
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Gets or sets the row's version; bumped on every local change.</summary>
    public long Version { get; set; }
}

/// <summary>
/// Names an entity set (on a class) or a replicated field (on a property).
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
public sealed class SyncableAttribute : Attribute
{
    /// <summary>Creates the attribute with the set's or field's name.</summary>
    public SyncableAttribute(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Name = name;
    }

    /// <summary>Gets the set's or field's name on the wire.</summary>
    public string Name { get; }

    /// <summary>Gets or sets the direction changes of the set move in (on a class only).</summary>
    public SyncStrategy Strategy { get; set; } = SyncStrategy.Bidirectional;
}

/// <summary>
/// Gives the local store of the current (sync) user.
/// </summary>
public interface ISyncableDbContextAccessor
{
    /// <summary>Gets the current user's store, or null when there is no user.</summary>
    Task<ISyncableDbContext?> GetCurrentAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// One user's local store: a table per registered entity set.
/// </summary>
public interface ISyncableDbContext
{
    /// <summary>Gets the sync user the store belongs to.</summary>
    string UserId { get; }

    /// <summary>Gets the table of <typeparamref name="T"/>.</summary>
    ISyncableStore<T> GetStore<T>() where T : SyncableEntity, new();
}

/// <summary>
/// One entity set of one user's local store. Deleting leaves a tombstone so the deletion syncs.
/// </summary>
public interface ISyncableStore<T> where T : SyncableEntity
{
    /// <summary>Gets every row, tombstones included.</summary>
    Task<IReadOnlyList<T>> QueryAsync(CancellationToken cancellationToken = default);

    /// <summary>Gets one row, or null.</summary>
    Task<T?> GetAsync(string id, CancellationToken cancellationToken = default);

    /// <summary>Inserts or updates a row, stamping it as a local change.</summary>
    Task SaveAsync(T entity, CancellationToken cancellationToken = default);

    /// <summary>Marks a row deleted, as a local change.</summary>
    Task DeleteAsync(string id, CancellationToken cancellationToken = default);
}
