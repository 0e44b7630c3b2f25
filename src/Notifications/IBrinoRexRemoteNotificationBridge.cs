/*
 * Keeps BrinoRexNotificationItem records in step with the server: refresh remotely, load local
 * copies, and mark items read, set their state, or delete them.
 */
using BrinoRex.Core.Notifications;

namespace BrinoRex.App.Notifications;

public interface IBrinoRexRemoteNotificationBridge
{
    /// <summary>
    /// By default a refresh asks for a server inbox sync and then runs sync afterwards; either flag
    /// can switch its step off.
    /// </summary>
    Task RefreshAsync(bool requestServerInboxSync = true, bool runSyncAfterServerInbox = true, CancellationToken cancellationToken = default);

    Task LoadLocalAsync(CancellationToken cancellationToken = default);

    Task SetReadStateAsync(BrinoRexNotificationItem notification, bool isRead, CancellationToken cancellationToken = default);

    Task SetStateAsync(BrinoRexNotificationItem notification, string state, CancellationToken cancellationToken = default);

    Task DeleteAsync(BrinoRexNotificationItem notification, CancellationToken cancellationToken = default);
}
