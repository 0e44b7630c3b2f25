/*
 * Holds one server notification as plain strings and flags, replicated in both directions under
 * the "notifications" set; the bridge parses these strings into typed notification fields and
 * writes read, state and update-time changes back.
 */
using BrinoRex.Core.Sync;
using BrinoRex.Sync.Storage;

namespace BrinoRex.App.Notifications;

/// <summary>View-local notification row synchronized from the data server.</summary>
[Syncable("notifications", Strategy = SyncStrategy.Bidirectional)]
public sealed class BrinoRexRemoteNotificationEntity : SyncableEntity
{
    [Syncable("source")] public string Source { get; set; } = "dataserver";
    /// <summary>
    /// Defaults to empty, so the bridge uses the row Id as the remote id until a server id is set.
    /// </summary>
    [Syncable("serverMessageId")] public string? ServerMessageId { get; set; } = "";
    [Syncable("title")] public string Title { get; set; } = "";
    [Syncable("message")] public string Message { get; set; } = "";
    [Syncable("kind")] public string Kind { get; set; } = "notification";
    [Syncable("severity")] public string Severity { get; set; } = "info";
    [Syncable("attention")] public string Attention { get; set; } = "normal";
    [Syncable("channel")] public string? Channel { get; set; }
    [Syncable("contentType")] public string? ContentType { get; set; }
    [Syncable("navigateTo")] public string? NavigateTo { get; set; }
    [Syncable("startsAtUtc")] public string? StartsAtUtc { get; set; }
    [Syncable("expiresAtUtc")] public string? ExpiresAtUtc { get; set; }
    [Syncable("createdAtUtc")] public string? CreatedAtUtc { get; set; }
    [Syncable("updatedAtUtc")] public string? UpdatedAtUtc { get; set; }
    [Syncable("isRead")] public bool IsRead { get; set; }
    [Syncable("audienceKind")] public string AudienceKind { get; set; } = "all";
    /// <summary>
    /// Values "deleted" and "hidden" keep the row out of the notification center, and "active" rows
    /// are also skipped once expired.
    /// </summary>
    [Syncable("state")] public string State { get; set; } = "active";
    [Syncable("appKeysJson")] public string? AppKeysJson { get; set; }
    [Syncable("targetKind")] public string TargetKind { get; set; } = "all";
    [Syncable("sourceId")] public string SourceId { get; set; } = "dataserver";
    [Syncable("metadataJson")] public string? MetadataJson { get; set; }
}
