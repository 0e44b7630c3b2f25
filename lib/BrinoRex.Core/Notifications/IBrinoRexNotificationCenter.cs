namespace BrinoRex.Core.Notifications;

/// <summary>
/// The program's notification list: publishing, read state and the user's actions on items. The
/// list is kept across restarts.
/// </summary>
public interface IBrinoRexNotificationCenter
{
    /// <summary>Gets every notification, newest first.</summary>
    IReadOnlyList<BrinoRexNotificationItem> Notifications { get; }

    /// <summary>Raised after any change of the list, also when an item becomes due or expires; may come from any thread.</summary>
    event Action? Changed;

    /// <summary>
    /// Adds a notification. When an item with the request's deduplication key exists, that item is
    /// updated instead and its occurrence count goes up.
    /// </summary>
    Task<BrinoRexNotificationItem> PublishAsync(BrinoRexNotificationRequest request, CancellationToken cancellationToken = default);

    /// <summary>Marks an item read; false when it is unknown or already read.</summary>
    bool MarkRead(Guid id);

    /// <summary>Marks an item unread; false when it is unknown or already unread.</summary>
    bool MarkUnread(Guid id);

    /// <summary>Sets an item completed (and read); false when unknown or already so.</summary>
    bool Complete(Guid id);

    /// <summary>Sets an item dismissed (and read); false when unknown or already so.</summary>
    bool Dismiss(Guid id);

    /// <summary>Sets an item archived (and read); false when unknown or already so.</summary>
    bool Archive(Guid id);

    /// <summary>Removes an item; false when it is unknown.</summary>
    bool Delete(Guid id);

    /// <summary>Keeps an item active but not pending until <paramref name="until"/>; false when unknown.</summary>
    bool Snooze(Guid id, DateTimeOffset until);

    /// <summary>Removes every item that is no longer active; returns how many.</summary>
    int ClearInactive();
}
