using System.Text.Json.Nodes;

namespace BrinoRex.Sync.Storage;

/// <summary>
/// One row change as it travels between a local store and the data server's sync API.
/// </summary>
public sealed class SyncChange
{
    /// <summary>Gets or sets the sync namespace.</summary>
    public string Namespace { get; set; } = "";

    /// <summary>Gets or sets the entity set.</summary>
    public string EntitySet { get; set; } = "";

    /// <summary>Gets or sets the row id.</summary>
    public string Id { get; set; } = "";

    /// <summary>Gets or sets whether the row is deleted.</summary>
    public bool IsDeleted { get; set; }

    /// <summary>Gets or sets when the row last changed.</summary>
    public DateTimeOffset UpdatedAt { get; set; }

    /// <summary>Gets or sets the row's version.</summary>
    public long Version { get; set; }

    /// <summary>Gets or sets the replicated fields by wire name.</summary>
    public JsonObject Data { get; set; } = new();

    /// <summary>
    /// Tells whether this change wins over <paramref name="other"/> (last writer wins: the later
    /// <see cref="UpdatedAt"/>, then the higher <see cref="Version"/>).
    /// </summary>
    public bool IsNewerThan(DateTimeOffset otherUpdatedAt, long otherVersion) =>
        UpdatedAt > otherUpdatedAt || (UpdatedAt == otherUpdatedAt && Version > otherVersion);
}
