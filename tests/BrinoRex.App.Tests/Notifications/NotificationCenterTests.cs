/*
 * Exercises the notification center resolved from an app context. It covers merging by
 * deduplication key, the way republished server-origin rows keep the user's state, persistence
 * into a second context on the same app data directory, and timed expiry and snooze with their
 * Changed events. Current re-reads an item from Notifications by id, so each check sees the
 * center's state after the preceding action.
 */
using BrinoRex.App.Tests.BackgroundTasks;
using BrinoRex.Core.Notifications;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Notifications;

/// <summary>
/// The center's rules behind the page: de-duplication and the items' dates.
/// </summary>
public sealed class NotificationCenterTests : IDisposable
{
    private readonly AppTestContext _context = new();

    private IBrinoRexNotificationCenter Center => _context.Services.GetRequiredService<IBrinoRexNotificationCenter>();

    [Fact]
    public async Task ADeduplicationKeyCountsARepeatAndAsksForAttentionAgain()
    {
        // The first item is completed before the repeat so the test can show that republishing
        // resets it to Active and unread.
        var first = await Center.PublishAsync(new BrinoRexNotificationRequest { DeduplicationKey = "sync-failed", Title = "Sync failed", Message = "once" });
        Center.Complete(first.Id);

        var again = await Center.PublishAsync(new BrinoRexNotificationRequest { DeduplicationKey = "sync-failed", Title = "Sync failed", Message = "twice" });
        // Requests without a key are never merged, so these two items plus the keyed one make the
        // three asserted below.
        await Center.PublishAsync(new BrinoRexNotificationRequest { Title = "No key" });
        await Center.PublishAsync(new BrinoRexNotificationRequest { Title = "No key" });

        Assert.Equal(first.Id, again.Id);
        // The repeat reuses the same id, raises the count from 1 to 2 and takes the newer message.
        Assert.Equal(2, again.OccurrenceCount);
        Assert.Equal("twice", again.Message);
        Assert.Equal(BrinoRexNotificationStatus.Active, again.Status);
        Assert.False(again.IsRead);
        Assert.Equal(3, Center.Notifications.Count);
    }

    [Fact]
    public async Task AServerRowPublishedAgainKeepsItsCountAndTheUsersState()
    {
        // The request has server origin and is syncable; unlike the local case above, republishing
        // it leaves the count at 1 and keeps the Archived status and read state the user set.
        var request = new BrinoRexNotificationRequest { DeduplicationKey = "remote:m1", Title = "Hello", Origin = BrinoRexNotificationOrigin.Server, IsSyncable = true };
        var item = await Center.PublishAsync(request);
        Center.Archive(item.Id);

        var again = await Center.PublishAsync(request);

        Assert.Equal(1, again.OccurrenceCount);
        Assert.Equal(BrinoRexNotificationStatus.Archived, again.Status);
        Assert.True(again.IsRead);
    }

    [Fact]
    public async Task ASnoozeAndAClearedServerRowOutlastARestartAndARepublish()
    {
        var later = new BrinoRexNotificationRequest { DeduplicationKey = "remote:m1", Title = "Later", Origin = BrinoRexNotificationOrigin.Server, IsSyncable = true };
        // The with expression copies the request and changes only the key and the title.
        var done = later with { DeduplicationKey = "remote:m2", Title = "Done" };
        var until = DateTimeOffset.UtcNow.AddHours(1);
        Center.Snooze((await Center.PublishAsync(later)).Id, until);
        Center.Complete((await Center.PublishAsync(done)).Id);
        // ClearInactive removes the completed row "Done", while the snoozed row stays.
        Center.ClearInactive();

        // A second context on the same app data directory stands for a restart, so only what the
        // center persisted is visible.
        using var restarted = new AppTestContext(appDataDirectory: _context.AppDataDirectory);
        var center = restarted.Services.GetRequiredService<IBrinoRexNotificationCenter>();
        await center.PublishAsync(later);
        await center.PublishAsync(done);

        // Republishing does not bring back the cleared row, so Single passes, and the snoozed row
        // keeps its original due time.
        Assert.Equal(until, Assert.Single(center.Notifications).DueAt);
    }

    [Fact]
    public async Task ExpiredAndSnoozedItemsFollowTheirDates()
    {
        // The lock guards the list because Changed may be raised on another thread while the check
        // below reads it.
        var changes = new List<DateTimeOffset>();
        Center.Changed += () =>
        {
            lock (changes)
            {
                changes.Add(DateTimeOffset.UtcNow);
            }
        };
        // Expiry falls at +800 ms and the end of the snooze at +1300 ms. A change in the range
        // from expiresAt up to until can therefore only be the expiry, and one at or after until
        // is the end of the snooze.
        var expiresAt = DateTimeOffset.UtcNow.AddMilliseconds(800);
        var until = DateTimeOffset.UtcNow.AddMilliseconds(1300);
        var expiring = await Center.PublishAsync(new BrinoRexNotificationRequest { Title = "Short", ExpiresAt = expiresAt });
        var snoozed = await Center.PublishAsync(new BrinoRexNotificationRequest { Title = "Later" });

        Assert.True(Center.Snooze(snoozed.Id, until));
        Assert.False(Current(snoozed.Id).IsPendingAt(DateTimeOffset.UtcNow));
        Assert.True(Current(snoozed.Id).IsPendingAt(until));
        // An item is no longer pending at the instant it expires.
        Assert.False(Current(expiring.Id).IsPendingAt(expiresAt));

        // The center tells of the expiry and of the end of the snooze when they come.
        await Eventually.HoldsAsync(() =>
        {
            lock (changes)
            {
                return changes.Any(at => at >= expiresAt && at < until) && changes.Any(at => at >= until);
            }
        }, "a change at the expiry and one at the end of the snooze");
        Assert.Equal(BrinoRexNotificationStatus.Expired, Current(expiring.Id).Status);
        Assert.True(Current(snoozed.Id).IsPendingAt(DateTimeOffset.UtcNow));

        // Only the expired item is inactive, so one item is cleared and the snoozed one remains.
        Assert.Equal(1, Center.ClearInactive());
        Assert.Equal(new[] { snoozed.Id }, Center.Notifications.Select(item => item.Id));
    }

    private BrinoRexNotificationItem Current(Guid id) => Center.Notifications.Single(item => item.Id == id);

    public void Dispose() => _context.Dispose();
}
