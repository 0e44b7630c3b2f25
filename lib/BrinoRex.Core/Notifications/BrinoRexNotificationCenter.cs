/*
 * Holds the notification list in memory under one lock, loaded from a JSON file at construction
 * and written back after each change. Every mutating call changes the list under `_gate`, saves,
 * re-arms the date timer and then raises `Changed` outside the lock. Publications with a
 * deduplication key update the matching item instead of adding one, and keys of cleared server
 * rows are remembered so that republished rows stay out. The date timer and the `Notifications`
 * getter both turn active items past their expiry into expired ones, so the list stays current
 * whether or not the timer has fired.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using BrinoRex.Core.IO;

namespace BrinoRex.Core.Notifications;

/// <summary>
/// The notification center, kept in a JSON file. Items past their expiry turn
/// <see cref="BrinoRexNotificationStatus.Expired"/>, and <see cref="Changed"/> is raised when an
/// item becomes due or expires, so lists follow the items' dates without polling.
/// </summary>
public sealed class BrinoRexNotificationCenter : IBrinoRexNotificationCenter, IDisposable
{
    /// <summary>
    /// Web defaults write camelCase property names, and the enum converter stores statuses and
    /// kinds as names rather than numbers.
    /// </summary>
    private static readonly JsonSerializerOptions StoreJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly BrinoRexNotificationCenterOptions _options;
    private readonly ILogger<BrinoRexNotificationCenter> _logger;
    private readonly TimeProvider _time;
    private readonly object _gate = new();
    /// <summary>
    /// Newest first: sorted by CreatedAt at load, with new items inserted at index 0; updates keep
    /// an item's position.
    /// </summary>
    private readonly List<BrinoRexNotificationItem> _items;
    /// <summary>
    /// Only ever added to, in ClearInactive, and consulted only for Remote publications.
    /// </summary>
    private readonly HashSet<string> _clearedRemoteKeys;
    /// <summary>
    /// At most one timer at a time; every schedule disposes the previous one before arming a new
    /// one.
    /// </summary>
    private ITimer? _dateTimer;
    private bool _disposed;

    /// <summary>
    /// Creates the center and reads the kept list.
    /// </summary>
    public BrinoRexNotificationCenter(
        BrinoRexNotificationCenterOptions options,
        ILogger<BrinoRexNotificationCenter>? logger = null,
        TimeProvider? timeProvider = null)
    {
        _options = options;
        _logger = logger ?? NullLogger<BrinoRexNotificationCenter>.Instance;
        _time = timeProvider ?? TimeProvider.System;
        var document = Load();
        // A file whose items are null still loads, as an empty list.
        _items = document.Items?.OrderByDescending(item => item.CreatedAt).ToList() ?? new List<BrinoRexNotificationItem>();
        _clearedRemoteKeys = document.ClearedRemoteKeys.ToHashSet(StringComparer.Ordinal);
        lock (_gate)
        {
            // Items that expired while the program was closed are marked now and saved, so the
            // file matches the list from the start.
            if (ExpireDue(_time.GetUtcNow()))
            {
                Save();
            }

            ScheduleDateTimer();
        }
    }

    /// <inheritdoc />
    public event Action? Changed;

    /// <inheritdoc />
    public IReadOnlyList<BrinoRexNotificationItem> Notifications
    {
        get
        {
            lock (_gate)
            {
                // Expires lazily as well, so a reader never sees an overdue item as active even if
                // the timer has not fired yet; this path saves but does not raise Changed.
                if (ExpireDue(_time.GetUtcNow()))
                {
                    Save();
                }

                // Returns a copy, so callers can enumerate it while other threads change the list.
                return _items.ToArray();
            }
        }
    }

    /// <inheritdoc />
    public Task<BrinoRexNotificationItem> PublishAsync(BrinoRexNotificationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        BrinoRexNotificationItem item;
        bool changed;
        lock (_gate)
        {
            // A server row the user cleared from the history is published again on every refresh;
            // it stays out of the list.
            if (request.Origin == BrinoRexNotificationOrigin.Remote && request.DeduplicationKey is { } key && _clearedRemoteKeys.Contains(key))
            {
                // The returned item is built from the request but never stored: its Id is
                // Guid.Empty, and nothing is saved or raised.
                return Task.FromResult(Apply(new BrinoRexNotificationItem(), request));
            }

            var now = _time.GetUtcNow();
            // A blank key never matches, so each such request adds a new item.
            var index = string.IsNullOrWhiteSpace(request.DeduplicationKey)
                ? -1
                : _items.FindIndex(existing => string.Equals(existing.DeduplicationKey, request.DeduplicationKey, StringComparison.Ordinal));
            if (index < 0)
            {
                // Apply fills the request fields; the item gets a fresh Id, is unread, Active, and
                // has OccurrenceCount 1.
                item = Apply(new BrinoRexNotificationItem { Id = Guid.NewGuid(), CreatedAt = now }, request) with
                {
                    Status = BrinoRexNotificationStatus.Active,
                    UpdatedAt = now
                };
                _items.Insert(0, item);
                // Trim runs only on insert. With MaxItems 500 and 501 items, the single item
                // removed is the ended one with the oldest UpdatedAt.
                Trim();
                changed = true;
            }
            else
            {
                var existing = _items[index];
                var updated = Apply(existing, request);
                // Apply overwrites only request fields, so Id, CreatedAt, IsRead, Status and
                // OccurrenceCount stay as they were.
                if (existing.Origin == BrinoRexNotificationOrigin.Remote && request.Origin == BrinoRexNotificationOrigin.Remote)
                {
                    // A server row is published again on every refresh: it mirrors the row's
                    // content, and its read state, status and snooze (a later due date) stay as the
                    // user and the row left them.
                    updated = updated with { DueAt = new[] { existing.DueAt, request.DueAt }.Max() };
                    // Record value equality, so an identical republication causes no save, no
                    // timer work and no event. Max ignores nulls: a snooze to 10:00 against a
                    // request due at 08:00 keeps 10:00.
                    changed = updated != existing;
                    item = changed ? updated with { UpdatedAt = now } : existing;
                }
                else
                {
                    // The same event happened again: it counts once more and asks for attention anew.
                    item = updated with
                    {
                        OccurrenceCount = existing.OccurrenceCount + 1,
                        IsRead = false,
                        Status = BrinoRexNotificationStatus.Active,
                        UpdatedAt = now
                    };
                    // Any other pairing of origins reopens the item, even one that was completed
                    // or dismissed; the request's origin replaces the stored one.
                    changed = true;
                }

                _items[index] = item;
            }

            if (changed)
            {
                Save();
                // Due and expiry dates may have changed, so the next wake-up is recomputed.
                ScheduleDateTimer();
            }
        }

        if (changed)
        {
            // Listeners run outside the lock, so their code never holds up other threads waiting
            // on _gate.
            RaiseChanged();
        }

        return Task.FromResult(item);
    }

    /// <inheritdoc />
    public bool MarkRead(Guid id) => Update(id, item => item.IsRead ? null : item with { IsRead = true });

    /// <inheritdoc />
    public bool MarkUnread(Guid id) => Update(id, item => item.IsRead ? item with { IsRead = false } : null);

    /// <inheritdoc />
    public bool Complete(Guid id) => SetStatus(id, BrinoRexNotificationStatus.Completed);

    /// <inheritdoc />
    public bool Dismiss(Guid id) => SetStatus(id, BrinoRexNotificationStatus.Dismissed);

    /// <inheritdoc />
    public bool Archive(Guid id) => SetStatus(id, BrinoRexNotificationStatus.Archived);

    /// <inheritdoc />
    public bool Snooze(Guid id, DateTimeOffset until)
        => Update(id, item => item with
        {
            Status = BrinoRexNotificationStatus.Active,
            DueAt = until,
            // A snooze past the expiry would expire the item before it is shown again.
            ExpiresAt = item.ExpiresAt is { } expires && expires <= until ? null : item.ExpiresAt
        });

    /// <inheritdoc />
    public bool Delete(Guid id)
    {
        bool removed;
        lock (_gate)
        {
            // Compared by Id; an unknown id removes nothing and leaves the file untouched.
            removed = _items.RemoveAll(item => item.Id == id) > 0;
            if (removed)
            {
                Save();
                ScheduleDateTimer();
            }
        }

        if (removed)
        {
            RaiseChanged();
        }

        return removed;
    }

    /// <inheritdoc />
    public int ClearInactive()
    {
        int removed;
        lock (_gate)
        {
            // Expiring first lets items that are past their expiry but not yet marked be cleared
            // in this same pass.
            ExpireDue(_time.GetUtcNow());
            // Keys are taken before removal, so the server's next republication of these rows
            // returns early in PublishAsync instead of adding them again.
            _clearedRemoteKeys.UnionWith(_items
                .Where(item => item.Status != BrinoRexNotificationStatus.Active && item.Origin == BrinoRexNotificationOrigin.Remote && item.DeduplicationKey is not null)
                .Select(item => item.DeduplicationKey!));
            removed = _items.RemoveAll(item => item.Status != BrinoRexNotificationStatus.Active);
            if (removed > 0)
            {
                Save();
                ScheduleDateTimer();
            }
        }

        if (removed > 0)
        {
            RaiseChanged();
        }

        return removed;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_gate)
        {
            // Set under the lock, so a timer callback already waiting on _gate sees it and neither
            // saves nor re-arms.
            _disposed = true;
            _dateTimer?.Dispose();
            _dateTimer = null;
        }
    }

    /// <summary>
    /// Also marks the item read. Setting the status it already has returns null, so Update reports
    /// false and saves nothing.
    /// </summary>
    private bool SetStatus(Guid id, BrinoRexNotificationStatus status)
        => Update(id, item => item.Status == status ? null : item with { Status = status, IsRead = true });

    /// <summary>
    /// Replaces one item by what <paramref name="change"/> returns; null means nothing to change.
    /// </summary>
    private bool Update(Guid id, Func<BrinoRexNotificationItem, BrinoRexNotificationItem?> change)
    {
        lock (_gate)
        {
            var index = _items.FindIndex(item => item.Id == id);
            if (index < 0)
            {
                return false;
            }

            // Snooze's change never returns null, so snoozing a known item always saves and
            // raises.
            var updated = change(_items[index]);
            if (updated is null)
            {
                return false;
            }

            // UpdatedAt is stamped here, so the change functions do not set it themselves.
            _items[index] = updated with { UpdatedAt = _time.GetUtcNow() };
            Save();
            ScheduleDateTimer();
        }

        RaiseChanged();
        return true;
    }

    /// <summary>
    /// Copies every request field. A blank key becomes null, so it can never match a later lookup.
    /// </summary>
    private static BrinoRexNotificationItem Apply(BrinoRexNotificationItem item, BrinoRexNotificationRequest request)
        => item with
        {
            DeduplicationKey = string.IsNullOrWhiteSpace(request.DeduplicationKey) ? null : request.DeduplicationKey,
            Source = request.Source,
            Title = request.Title,
            Message = request.Message,
            Kind = request.Kind,
            Severity = request.Severity,
            Attention = request.Attention,
            Origin = request.Origin,
            Audience = request.Audience,
            IsSyncable = request.IsSyncable,
            Channel = request.Channel,
            UserId = request.UserId,
            NavigateTo = request.NavigateTo,
            DueAt = request.DueAt,
            ExpiresAt = request.ExpiresAt
        };

    /// <summary>Turns active items past their expiry into expired ones. Called under the lock.</summary>
    private bool ExpireDue(DateTimeOffset now)
    {
        var changed = false;
        for (var i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            // Only active items expire. A snoozed item still expires if its ExpiresAt passes
            // first.
            if (item.Status == BrinoRexNotificationStatus.Active && item.ExpiresAt is { } expires && expires <= now)
            {
                _items[i] = item with { Status = BrinoRexNotificationStatus.Expired, UpdatedAt = now };
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>Drops the oldest items over the limit, ended ones first. Called under the lock.</summary>
    private void Trim()
    {
        // Math.Max keeps at least one item: a MaxItems of 0 or below acts as 1.
        var excess = _items.Count - Math.Max(1, _options.MaxItems);
        if (excess <= 0)
        {
            return;
        }

        // OrderBy on a bool puts false first, so ended items go before active ones, oldest
        // UpdatedAt first within each group.
        var drop = _items
            .OrderBy(item => item.Status == BrinoRexNotificationStatus.Active)
            .ThenBy(item => item.UpdatedAt)
            .Take(excess)
            .Select(item => item.Id)
            .ToHashSet();
        _items.RemoveAll(item => drop.Contains(item.Id));
    }

    /// <summary>
    /// Arms one timer for the next time an active item becomes due or expires. Called under the lock.
    /// </summary>
    private void ScheduleDateTimer()
    {
        if (_disposed)
        {
            return;
        }

        var now = _time.GetUtcNow();
        // Only dates strictly after now count. Min over nullable values skips nulls and yields
        // null when no date is left.
        var next = _items
            .Where(item => item.Status == BrinoRexNotificationStatus.Active)
            .SelectMany(item => new[] { item.DueAt, item.ExpiresAt })
            .Where(date => date is { } value && value > now)
            .Min();

        _dateTimer?.Dispose();
        _dateTimer = null;
        if (next is null)
        {
            return;
        }

        // Timers take at most about 49 days; a later date re-arms the timer when it fires.
        var wait = next.Value - now + TimeSpan.FromMilliseconds(50);
        var maxWait = TimeSpan.FromDays(40);
        // One-shot: the period is infinite, and each firing schedules the next.
        _dateTimer = _time.CreateTimer(_ => OnDateReached(), null, wait < maxWait ? wait : maxWait, Timeout.InfiniteTimeSpan);
    }

    private void OnDateReached()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // A reached due date changes IsPendingAt without changing any stored item, so Changed
            // is raised below even when nothing expired.
            if (ExpireDue(_time.GetUtcNow()))
            {
                Save();
            }

            ScheduleDateTimer();
        }

        RaiseChanged();
    }

    private void RaiseChanged()
    {
        try
        {
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            // A throwing listener is logged rather than rethrown, so the mutating call or timer
            // callback that raised the event still completes.
            _logger.LogWarning(ex, "A notification change listener failed.");
        }
    }

    private NotificationStoreDocument Load()
    {
        var path = _options.StoreFilePath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            // A blank path or a missing file starts an empty list without logging.
            return new NotificationStoreDocument();
        }

        try
        {
            return JsonSerializer.Deserialize<NotificationStoreDocument>(File.ReadAllText(path), StoreJsonOptions) ?? new NotificationStoreDocument();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // Corrupt or unreadable files are logged and treated as empty, so construction still
            // succeeds.
            _logger.LogWarning(ex, "The notification list {Path} could not be read; starting empty.", path);
            return new NotificationStoreDocument();
        }
    }

    /// <summary>Writes the list to its file. Called under the lock.</summary>
    private void Save()
    {
        var path = _options.StoreFilePath;
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // Copies of the list and the key set are written, in the same shape that Load reads.
            AtomicFile.WriteAllText(path, JsonSerializer.Serialize(new NotificationStoreDocument { Items = _items.ToList(), ClearedRemoteKeys = _clearedRemoteKeys.ToList() }, StoreJsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The in-memory list keeps the change, so the file lags behind it until a later save
            // succeeds.
            _logger.LogWarning(ex, "The notification list could not be saved to {Path}.", path);
        }
    }

    /// <summary>
    /// The on-disk shape, with two properties: the items and the keys of cleared server rows.
    /// </summary>
    private sealed class NotificationStoreDocument
    {
        public List<BrinoRexNotificationItem> Items { get; set; } = new();

        /// <summary>The deduplication keys of server rows cleared from the history, so a refresh does not bring them back.</summary>
        public List<string> ClearedRemoteKeys { get; set; } = new();
    }
}
