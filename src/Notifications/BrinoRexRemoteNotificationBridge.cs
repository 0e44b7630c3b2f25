/*
 * Projects locally stored remote notification rows into the notification center and writes user
 * actions on those notifications back to the rows. RefreshAsync may first ask the data server to
 * rebuild this app's inbox over HTTP and then run a sync, and it always finishes by reading the
 * local store. Read, state and delete changes find the row through the id after the "remote:"
 * prefix of the notification's deduplication key, save or delete it, and flag the "notifications"
 * set as changed so the sync engine picks it up. Each path returns quietly when its database,
 * profile, token or matching row is missing.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BrinoRex.Core;
using BrinoRex.Core.Notifications;
using BrinoRex.Core.Sync;
using BrinoRex.Identity;
using BrinoRex.Identity.ServerProfile;
using BrinoRex.Sync.Storage;

namespace BrinoRex.App.Notifications;

/// <summary>
/// Merges replicated remote notification rows into the local notification center.
/// The sync engine owns replication; this bridge only projects supported rows into
/// notification-center entries using a deterministic remote deduplication key.
/// </summary>
public sealed class BrinoRexRemoteNotificationBridge : IBrinoRexRemoteNotificationBridge
{
    /// <summary>
    /// Prefix of every deduplication key this bridge publishes; TryGetRemoteId uses it to tell
    /// server rows from other notifications and strips it back off.
    /// </summary>
    private const string RemoteDeduplicationPrefix = "remote:";
    /// <summary>
    /// Web defaults give camelCase names, so the inbox request body carries appKey, groupIds and
    /// roleKeys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Used only for optional lookups (profile service, token providers, HTTP client factory); each
    /// may be unregistered, and GetService then yields null.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ISyncableDbContextAccessor _dbContextAccessor;
    private readonly IBrinoRexNotificationCenter _notificationCenter;
    private readonly ISyncEngine _syncEngine;
    private readonly BrinoRexAppIdentityOptions _identity;
    private readonly ILogger<BrinoRexRemoteNotificationBridge> _logger;

    public BrinoRexRemoteNotificationBridge(
        IServiceProvider services,
        ISyncableDbContextAccessor dbContextAccessor,
        IBrinoRexNotificationCenter notificationCenter,
        ISyncEngine syncEngine,
        BrinoRexAppIdentityOptions identity,
        ILogger<BrinoRexRemoteNotificationBridge> logger)
    {
        _services = services;
        _dbContextAccessor = dbContextAccessor;
        _notificationCenter = notificationCenter;
        _syncEngine = syncEngine;
        _identity = identity;
        _logger = logger;
    }

    public async Task RefreshAsync(
        bool requestServerInboxSync = true,
        bool runSyncAfterServerInbox = true,
        CancellationToken cancellationToken = default)
    {
        // The sync runs only when the inbox request succeeded and the caller allowed it; the local
        // load below runs either way, even if the server was unreachable.
        if (requestServerInboxSync && await RequestServerInboxSyncAsync(cancellationToken).ConfigureAwait(false) && runSyncAfterServerInbox)
        {
            await _syncEngine.SyncAsync(cancellationToken).ConfigureAwait(false);
        }

        await LoadLocalAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task LoadLocalAsync(CancellationToken cancellationToken = default)
    {
        var db = await _dbContextAccessor.GetCurrentAsync(cancellationToken).ConfigureAwait(false);
        // With no open database nothing is published and no error is raised.
        if (db is null)
        {
            return;
        }

        var rows = await db.GetStore<BrinoRexRemoteNotificationEntity>().QueryAsync().ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow;

        // Soft-deleted rows are skipped, and the cancellation check sits inside the loop so a
        // large store stops between rows.
        foreach (var row in rows.Where(row => !row.IsDeleted))
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (IsHiddenState(row.State))
            {
                continue;
            }

            // Expiry only hides rows still in the "active" state; an expired row whose state is
            // "completed" is still published and then completed below. This state compare is not
            // trimmed, unlike IsHiddenState.
            var expiresAt = ParseDate(row.ExpiresAtUtc);
            if (expiresAt.HasValue && expiresAt.Value <= now && string.Equals(row.State, "active", StringComparison.OrdinalIgnoreCase))
            {
                // Keep expired rows out of the active surface during the same refresh.
                continue;
            }

            // The key is "remote:" plus the server message id or, without one, the row id, so the
            // same row gives the same key on every refresh.
            var item = await _notificationCenter.PublishAsync(new BrinoRexNotificationRequest
            {
                Source = row.Source,
                DeduplicationKey = RemoteDeduplicationPrefix + NormalizeRemoteId(row),
                Title = row.Title,
                Message = row.Message,
                Kind = ParseKind(row.Kind),
                Severity = ParseSeverity(row.Severity),
                Attention = ParseAttention(row.Attention),
                Origin = BrinoRexNotificationOrigin.Server,
                Audience = ParseAudience(row.AudienceKind),
                IsSyncable = true,
                Channel = row.Channel,
                NavigateTo = row.NavigateTo,
                DueAt = ParseDate(row.StartsAtUtc),
                ExpiresAt = expiresAt
            }, cancellationToken).ConfigureAwait(false);

            // Read and state flags are applied after publishing, using the id the center returned;
            // a row marked unread makes no call at all.
            if (row.IsRead)
            {
                _notificationCenter.MarkRead(item.Id);
            }

            ApplyState(item.Id, row.State);
        }
    }

    public Task SetReadStateAsync(
        BrinoRexNotificationItem notification,
        bool isRead,
        CancellationToken cancellationToken = default)
        => UpdateRemoteRowAsync(
            notification,
            row =>
            {
                row.IsRead = isRead;
                // Round-trip "O" format keeps the offset, so ParseDate can read the value back.
                row.UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O");
            },
            cancellationToken);

    public Task SetStateAsync(
        BrinoRexNotificationItem notification,
        string state,
        CancellationToken cancellationToken = default)
        => UpdateRemoteRowAsync(
            notification,
            row =>
            {
                // Blank input resets to "active"; anything else is trimmed and lower-cased, so "
                // Dismissed " is stored as "dismissed", which ApplyState recognises. Changing
                // state also marks the row read.
                row.State = string.IsNullOrWhiteSpace(state) ? "active" : state.Trim().ToLowerInvariant();
                row.IsRead = true;
                row.UpdatedAtUtc = DateTimeOffset.UtcNow.ToString("O");
            },
            cancellationToken);

    public async Task DeleteAsync(
        BrinoRexNotificationItem notification,
        CancellationToken cancellationToken = default)
    {
        var remoteId = TryGetRemoteId(notification);
        if (remoteId is null)
        {
            return;
        }

        var db = await _dbContextAccessor.GetCurrentAsync(cancellationToken).ConfigureAwait(false);
        if (db is null)
        {
            return;
        }

        var store = db.GetStore<BrinoRexRemoteNotificationEntity>();
        var entity = await FindRowAsync(store, remoteId).ConfigureAwait(false);
        // If no row matches, the remote id is passed as the key anyway, which equals the row id
        // when the row had no server message id.
        await store.DeleteAsync(entity?.Id ?? remoteId).ConfigureAwait(false);
        // The name matches the entity's Syncable set, telling the sync engine the set has local
        // changes to push.
        _syncEngine.NotifyChanged("notifications");
    }

    private async Task UpdateRemoteRowAsync(
        BrinoRexNotificationItem notification,
        Action<BrinoRexRemoteNotificationEntity> update,
        CancellationToken cancellationToken)
    {
        var remoteId = TryGetRemoteId(notification);
        if (remoteId is null)
        {
            return;
        }

        var db = await _dbContextAccessor.GetCurrentAsync(cancellationToken).ConfigureAwait(false);
        if (db is null)
        {
            return;
        }

        var store = db.GetStore<BrinoRexRemoteNotificationEntity>();
        var entity = await FindRowAsync(store, remoteId).ConfigureAwait(false);
        // A vanished row ends quietly with no save and no change notice.
        if (entity is null)
        {
            return;
        }

        // The caller's update runs on the loaded entity before it is saved, so the lambda only has
        // to set fields.
        update(entity);
        await store.SaveAsync(entity).ConfigureAwait(false);
        _syncEngine.NotifyChanged("notifications");
    }

    private async Task<bool> RequestServerInboxSyncAsync(CancellationToken cancellationToken)
    {
        var profileService = _services.GetService<IServerProfileService>();
        var profile = profileService is null ? null : await profileService.GetActiveProfileAsync().ConfigureAwait(false);
        // Trailing slashes are trimmed so appending the inbox path gives a single slash; a missing
        // profile, data server or URL returns false and skips the sync.
        var baseUrl = profile?.DataServer?.Url?.Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return false;
        }

        // Without a token no request is sent; RefreshAsync then loads local rows only.
        var token = await GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        try
        {
            // Prefers the named client from the factory; without a factory a new HttpClient is
            // made for this call.
            var httpClient = _services.GetService<IHttpClientFactory>()?.CreateClient("BrinoRexNotifications")
                ?? new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/m/notifications/inbox/sync");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Group and role lists are always sent as null, leaving only the app key filled.
            request.Content = JsonContent.Create(new NotificationInboxSyncRequest(_identity.AppKey, null, null), options: JsonOptions);
            using var response = await httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // A non-success status is logged at debug level and reported as false, not thrown.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogDebug("Remote notification inbox sync skipped with HTTP {StatusCode}.", (int)response.StatusCode);
                return false;
            }

            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Network and other errors become false, but the filter lets cancellation propagate so
            // callers see it.
            _logger.LogDebug(ex, "Remote notification inbox sync failed.");
            return false;
        }
    }

    private async Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken)
    {
        // The sync token provider wins when registered, even if it returns null; the identity
        // service is asked only when no provider exists.
        var syncTokenProvider = _services.GetService<ISyncAccessTokenProvider>();
        if (syncTokenProvider is not null)
        {
            return await syncTokenProvider.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        }

        var identityService = _services.GetService<IIdentityService>();
        return identityService is null ? null : await identityService.GetAccessTokenAsync().ConfigureAwait(false);
    }

    private void ApplyState(Guid notificationId, string? state)
    {
        // Blank states and unlisted values such as "active" leave the item as published.
        if (string.IsNullOrWhiteSpace(state))
        {
            return;
        }

        switch (state.Trim().ToLowerInvariant())
        {
            case "completed":
                _notificationCenter.Complete(notificationId);
                break;

            case "dismissed":
                _notificationCenter.Dismiss(notificationId);
                break;

            case "archived":
                _notificationCenter.Archive(notificationId);
                break;
        }
    }

    private static bool IsHiddenState(string? state)
    {
        // A blank state counts as visible.
        if (string.IsNullOrWhiteSpace(state))
        {
            return false;
        }

        // Rows with "deleted" or "hidden", in any case and with surrounding spaces, never reach
        // the notification center.
        return state.Trim().Equals("deleted", StringComparison.OrdinalIgnoreCase) ||
               state.Trim().Equals("hidden", StringComparison.OrdinalIgnoreCase);
    }

    private static string? TryGetRemoteId(BrinoRexNotificationItem notification)
    {
        // Only syncable, server-origin items whose key starts with the case-sensitive "remote:"
        // prefix map back to a row; other notifications return null and leave the store untouched.
        if (!notification.IsSyncable ||
            notification.Origin != BrinoRexNotificationOrigin.Server ||
            string.IsNullOrWhiteSpace(notification.DeduplicationKey) ||
            !notification.DeduplicationKey.StartsWith(RemoteDeduplicationPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        // Example: key "remote: msg-7 " yields "msg-7", while "remote:" alone yields null.
        var id = notification.DeduplicationKey[RemoteDeduplicationPrefix.Length..].Trim();
        return string.IsNullOrWhiteSpace(id) ? null : id;
    }

    /// <summary>
    /// Finds the stored row by its remote id, which is the server message id when the row has one,
    /// so it may differ from the row's own key.
    /// </summary>
    private static async Task<BrinoRexRemoteNotificationEntity?> FindRowAsync(
        ISyncableStore<BrinoRexRemoteNotificationEntity> store,
        string remoteId)
        => (await store.QueryAsync().ConfigureAwait(false))
            .FirstOrDefault(row => string.Equals(NormalizeRemoteId(row), remoteId, StringComparison.Ordinal));

    /// <summary>
    /// A non-blank server message id wins and is trimmed; otherwise the row's own Id is used as is.
    /// FindRowAsync compares with this same function, so publish and lookup agree.
    /// </summary>
    private static string NormalizeRemoteId(BrinoRexRemoteNotificationEntity row)
        => string.IsNullOrWhiteSpace(row.ServerMessageId) ? row.Id : row.ServerMessageId.Trim();

    /// <summary>
    /// Null or unparseable text gives null; parsed values are converted to UTC so comparisons with
    /// UtcNow line up.
    /// </summary>
    private static DateTimeOffset? ParseDate(string? value)
        => DateTimeOffset.TryParse(value, out var parsed) ? parsed.ToUniversalTime() : null;

    /// <summary>
    /// Unknown or blank kinds fall back to Notification.
    /// </summary>
    private static BrinoRexNotificationKind ParseKind(string? value)
        => Normalize(value) switch
        {
            "reminder" => BrinoRexNotificationKind.Reminder,
            "message" => BrinoRexNotificationKind.Message,
            "alert" => BrinoRexNotificationKind.Alert,
            _ => BrinoRexNotificationKind.Notification
        };

    /// <summary>
    /// "danger" and "error" are aliases for Critical; anything unrecognised becomes Info.
    /// </summary>
    private static BrinoRexNotificationSeverity ParseSeverity(string? value)
        => Normalize(value) switch
        {
            "success" => BrinoRexNotificationSeverity.Success,
            "warning" => BrinoRexNotificationSeverity.Warning,
            "critical" or "danger" or "error" => BrinoRexNotificationSeverity.Critical,
            _ => BrinoRexNotificationSeverity.Info
        };

    private static BrinoRexNotificationAttention ParseAttention(string? value)
        => Normalize(value) switch
        {
            "passive" => BrinoRexNotificationAttention.Passive,
            "prominent" => BrinoRexNotificationAttention.Prominent,
            _ => BrinoRexNotificationAttention.Normal
        };

    /// <summary>
    /// Only "app" or "apps" yield App; every other value, including the entity default "all", maps
    /// to User.
    /// </summary>
    private static BrinoRexNotificationAudience ParseAudience(string? value)
        => Normalize(value) switch
        {
            "apps" or "app" => BrinoRexNotificationAudience.App,
            "users" or "user" or "groups" or "roles" => BrinoRexNotificationAudience.User,
            _ => BrinoRexNotificationAudience.User
        };

    /// <summary>
    /// Blank becomes the empty string, which no switch arm matches, so each parser returns its
    /// default.
    /// </summary>
    private static string Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? "" : value.Trim().ToLowerInvariant();

    /// <summary>
    /// Body of the inbox sync request, serialized with JsonOptions.
    /// </summary>
    private sealed record NotificationInboxSyncRequest(string AppKey, IReadOnlyList<string>? GroupIds, IReadOnlyList<string>? RoleKeys);
}
