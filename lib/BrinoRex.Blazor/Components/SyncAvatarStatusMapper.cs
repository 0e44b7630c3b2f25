using BrinoRex.Core;
using BrinoRex.Core.Sync;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Turns the sync state into the status dot of a user's avatar: syncing (informative), failed
/// (danger), local changes waiting (warning), synced (success). Idle with nothing waiting shows no
/// dot, and neither does an app without a sync status service.
/// </summary>
public static class SyncAvatarStatusMapper
{
    /// <summary>The <see cref="AvatarStatusItem.Key"/> of the sync dot.</summary>
    public const string StatusKey = "sync";

    /// <summary>Gets the sync dot for <paramref name="syncStatus"/>, or null when there is none to show.</summary>
    public static AvatarStatusItem? ToAvatarStatus(ISyncStatusService? syncStatus, IBrinoRexLocalizer localizer)
    {
        ArgumentNullException.ThrowIfNull(localizer);
        if (syncStatus is null)
            return null;

        if (syncStatus.IsSyncing || syncStatus.State == SyncStatusState.Syncing)
            return Item(localizer, "Sync.Status.Syncing", "Syncing…", BadgeAppearance.Informative, "arrows-rotate");

        if (syncStatus.State == SyncStatusState.Error)
        {
            var label = Text(localizer, "Sync.Status.Error", "Sync failed");
            return new AvatarStatusItem
            {
                Key = StatusKey,
                Label = string.IsNullOrWhiteSpace(syncStatus.LastError) ? label : $"{label}: {syncStatus.LastError}",
                Appearance = BadgeAppearance.Danger,
                Icon = "exclamation"
            };
        }

        if (syncStatus.PendingChangeCount > 0)
            return Item(localizer, "Sync.Status.Pending", "Changes waiting to sync", BadgeAppearance.Warning, null);

        return syncStatus.State == SyncStatusState.Synced
            ? Item(localizer, "Sync.Status.Synced", "Synced", BadgeAppearance.Success, null)
            : null;
    }

    private static AvatarStatusItem Item(IBrinoRexLocalizer localizer, string key, string fallback, BadgeAppearance appearance, string? icon)
        => new() { Key = StatusKey, Label = Text(localizer, key, fallback), Appearance = appearance, Icon = icon };

    // The localizer returns the key itself while a key has no text; the English fallback shows then.
    private static string Text(IBrinoRexLocalizer localizer, string key, string fallback)
    {
        string text = localizer[key];
        return string.IsNullOrEmpty(text) || text == key ? fallback : text;
    }
}
