/*
 * Renders NotificationsPage with bUnit over the host's notification center and drives it as a user
 * would, through CSS classes and aria labels: the search box, the filter radios, the list and
 * detail menus, the item checkboxes and the detail buttons. Items are published straight into the
 * center. Assertions check both the rendered list and the center's state, which Current re-reads
 * by id. The helpers at the bottom match elements by their visible English text, so they depend on
 * those strings. The restart test renders again in a second context on the same app data
 * directory.
 */
using AngleSharp.Dom;
using BrinoRex.App.Pages;
using BrinoRex.App.Tests.BackgroundTasks;
using BrinoRex.Core;
using BrinoRex.Core.Notifications;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Notifications;

/// <summary>
/// /notifications over the host's notification center: list, search and filters, mark read after
/// the dwell, selection mode, the item actions, and the list kept across a restart.
/// </summary>
public sealed class NotificationsPageTests : IDisposable
{
    /// <summary>
    /// Owns the services and the app data directory for one test; Dispose releases it.
    /// </summary>
    private readonly AppTestContext _context = new();

    private IBrinoRexNotificationCenter Center => _context.Services.GetRequiredService<IBrinoRexNotificationCenter>();

    [Fact]
    public async Task ListsPublishedItemsWithSearchAndFilters()
    {
        // Publish also sets Source to "tests" and builds the message from the title, for example
        // "Pay rent message".
        await Publish("Pay rent", BrinoRexNotificationKind.Reminder);
        await Publish("Disk almost full", BrinoRexNotificationKind.Alert);
        await Publish("Hello from Ann", BrinoRexNotificationKind.Message);
        var page = _context.Render<NotificationsPage>();
        Assert.Equal(3, Titles(page).Count);

        // WaitForAssertion retries until the list re-renders with the search applied; "rent"
        // leaves only "Pay rent".
        await page.Find(".sx-notifications-page__search input").InputAsync(new ChangeEventArgs { Value = "rent" });
        page.WaitForAssertion(() => Assert.Equal(new[] { "Pay rent" }, Titles(page)));
        await page.Find(".sx-notifications-page__search input").InputAsync(new ChangeEventArgs { Value = "" });
        page.WaitForAssertion(() => Assert.Equal(3, Titles(page).Count));

        await Click(page, "button[aria-label='Show filters']");
        // Expanding the filters is stored as a user preference under this key, read here with
        // false as the default.
        Assert.True(_context.Services.GetRequiredService<IUserPreferences>().Get("brinorex.notifications.filters-expanded", false));
        await Click(page, "[role=radio][aria-label='Alerts']");
        Assert.Equal(new[] { "Disk almost full" }, Titles(page));
        // The kind is reset to All kinds first. None of the fresh items is completed or archived,
        // so History is empty; none is remote, so Remote is empty; none is read yet, so Unread
        // shows all three.
        await Click(page, "[role=radio][aria-label='All kinds']");
        await Click(page, "[role=radio][aria-label='History']");
        Assert.Empty(Titles(page));
        await Click(page, "[role=radio][aria-label='Remote']");
        Assert.Empty(Titles(page));
        await Click(page, "[role=radio][aria-label='Unread']");
        Assert.Equal(3, Titles(page).Count);
    }

    [Fact]
    public async Task TheSelectedItemIsMarkedReadAfterTheDwell()
    {
        var first = await Publish("First", BrinoRexNotificationKind.Notification);
        var second = await Publish("Second", BrinoRexNotificationKind.Notification);
        var page = _context.Render<NotificationsPage>();

        // Clicking only selects the item, so it is still unread at first and is marked read once
        // the dwell has passed, within the 5 s allowed.
        await page.ClickAsync(() => Item(page, "First"));
        Assert.False(Current(first.Id).IsRead);
        page.WaitForAssertion(() => Assert.True(Current(first.Id).IsRead), TimeSpan.FromSeconds(5));
        // The list reflects the read state through the item's read modifier class.
        page.WaitForAssertion(() => Assert.Contains("sx-notifications-list__item--read", Item(page, "First").ClassName));
        // The item shown first (the newest) was left before its dwell ended.
        Assert.False(Current(second.Id).IsRead);
    }

    [Fact]
    public async Task OpeningThePageReadsOnlyTheItemItShows()
    {
        var older = await Publish("Older", BrinoRexNotificationKind.Notification);
        var shown = await Publish("Shown", BrinoRexNotificationKind.Notification);
        var page = _context.Render<NotificationsPage>();

        // On opening, the page selects the newest item, which is read after the dwell. The extra
        // 2.5 s wait then shows that the older item was not read as well.
        page.WaitForAssertion(() => Assert.True(Current(shown.Id).IsRead), TimeSpan.FromSeconds(5));
        await Task.Delay(2500);
        Assert.False(Current(older.Id).IsRead);
        Assert.Contains("sx-notifications-list__item--selected", Item(page, "Shown").ClassName);
    }

    [Fact]
    public async Task SelectionModeActsOnTheCheckedItems()
    {
        await Publish("One", BrinoRexNotificationKind.Notification);
        await Publish("Two", BrinoRexNotificationKind.Notification);
        var three = await Publish("Three", BrinoRexNotificationKind.Notification);
        var page = _context.Render<NotificationsPage>();

        // ListMenu opens the list's actions menu if needed and clicks the named entry.
        await ListMenu(page, "Select all");
        Assert.Equal(3, page.FindAll(".sx-notifications-list__checkbox").Count(box => box.HasAttribute("checked")));
        await ListMenu(page, "Invert selection");
        Assert.DoesNotContain(page.FindAll(".sx-notifications-list__checkbox"), box => box.HasAttribute("checked"));

        // The change event is raised through InvokeAsync so the handler runs on the renderer's
        // dispatcher; only "Three" is checked.
        await page.InvokeAsync(() => Item(page, "Three").QuerySelector(".sx-notifications-list__checkbox")!.ChangeAsync(new ChangeEventArgs { Value = true }));
        // The header's "Mark as read" acts on the checked items, so "Three" becomes the only read
        // item in the center.
        await page.ClickAsync(() => page.Find(".sx-page-header__actions").QuerySelectorAll("button")
            .Single(button => button.TextContent.Trim() == "Mark as read"));

        Assert.Equal(new[] { three.Id }, Center.Notifications.Where(item => item.IsRead).Select(item => item.Id));
        await ListMenu(page, "Clear selection");
        Assert.DoesNotContain(page.FindAll(".sx-notifications-list__checkbox"), box => box.HasAttribute("checked"));
    }

    [Fact]
    public async Task CompleteSnoozeArchiveDeleteAndClearHistory()
    {
        var done = await Publish("Done", BrinoRexNotificationKind.Reminder);
        var later = await Publish("Later", BrinoRexNotificationKind.Reminder);
        var away = await Publish("Away", BrinoRexNotificationKind.Message);
        var gone = await Publish("Gone", BrinoRexNotificationKind.Message);
        var page = _context.Render<NotificationsPage>();

        await page.ClickAsync(() => Item(page, "Done"));
        // DetailButton picks the first button in the detail actions whose trimmed text matches.
        await page.ClickAsync(() => DetailButton(page, "Complete"));
        Assert.Equal(BrinoRexNotificationStatus.Completed, Current(done.Id).Status);

        await page.ClickAsync(() => Item(page, "Later"));
        await page.ClickAsync(() => DetailButton(page, "Snooze 1 hour"));
        // "Snooze 1 hour" sets DueAt to about one hour from now; the one-minute margin on each
        // side covers the time between the click and the check.
        Assert.InRange(Current(later.Id).DueAt!.Value, DateTimeOffset.UtcNow.AddMinutes(59), DateTimeOffset.UtcNow.AddMinutes(61));
        Assert.False(Current(later.Id).IsPendingAt(DateTimeOffset.UtcNow));
        // A snoozed item's detail header shows it as Scheduled.
        Assert.Contains("Scheduled", page.Find(".sx-notifications-detail__eyebrow").TextContent);

        await page.ClickAsync(() => Item(page, "Away"));
        await DetailMenu(page, "Archive");
        Assert.Equal(BrinoRexNotificationStatus.Archived, Current(away.Id).Status);
        // Archived items drop out of the list under the current filters, while the center still
        // holds them.
        Assert.DoesNotContain("Away", Titles(page));

        await page.ClickAsync(() => Item(page, "Gone"));
        await DetailMenu(page, "Delete");
        // Delete removes the item from the center outright, unlike Archive.
        Assert.DoesNotContain(Center.Notifications, item => item.Id == gone.Id);

        // "Clear history" removes the completed "Done" and the archived "Away", which leaves only
        // the snoozed "Later".
        await ListMenu(page, "Clear history");
        Assert.Equal(new[] { later.Id }, Center.Notifications.Select(item => item.Id));
        Assert.Equal(new[] { "Later" }, Titles(page));
    }

    [Fact]
    public async Task OpenGoesToTheTargetAndPropertiesShowTheItem()
    {
        // Publishing twice with the same key gives one item with two occurrences.
        var item = await Center.PublishAsync(new BrinoRexNotificationRequest { Title = "Check settings", Source = "tests", NavigateTo = "/settings", DeduplicationKey = "settings" });
        await Center.PublishAsync(new BrinoRexNotificationRequest { Title = "Check settings", Source = "tests", NavigateTo = "/settings", DeduplicationKey = "settings" });
        var page = _context.Render<NotificationsPage>();

        // No item is clicked here because the page selects the newest item when it opens.
        await DetailMenu(page, "Properties");
        var occurrences = page.FindAll(".sx-notifications-properties__row").Single(row => row.QuerySelector("span")!.TextContent == "Occurrences");
        Assert.Equal("2", occurrences.QuerySelector("strong")!.TextContent);
        // The properties dialog is closed before the detail buttons are used.
        await page.InvokeAsync(() => page.Find(".sx-dialog__close").ClickAsync(new()));

        await page.ClickAsync(() => DetailButton(page, "Open Settings"));
        Assert.EndsWith("/settings", _context.Services.GetRequiredService<NavigationManager>().Uri);
        // Opening the target both navigates and marks the item read.
        Assert.True(Current(item.Id).IsRead);
    }

    [Fact]
    public async Task TheListAndTheFilterTogglesAreKeptAcrossARestart()
    {
        var kept = await Publish("Kept", BrinoRexNotificationKind.Alert);
        Center.Archive(kept.Id);
        var page = _context.Render<NotificationsPage>();
        await Click(page, "button[aria-label='Show filters']");
        // The archived toggle comes from the list menu and, like the expanded filters, is expected
        // to persist.
        await ListMenu(page, "Show archived");

        using var restarted = new AppTestContext(appDataDirectory: _context.AppDataDirectory);
        var again = restarted.Render<NotificationsPage>();

        // The filter panel renders at once, so the expanded state was restored, and the archived
        // item shows, so the "Show archived" toggle and the item itself were kept.
        Assert.NotEmpty(again.FindAll(".sx-notifications-page__filters"));
        var item = Assert.Single(again.FindAll(".sx-notifications-list__item"));
        Assert.Contains("sx-notifications-list__item--archived", item.ClassName);
        Assert.Equal("Kept", item.QuerySelector(".sx-notifications-list__title")!.TextContent);
    }

    private Task<BrinoRexNotificationItem> Publish(string title, BrinoRexNotificationKind kind)
        => Center.PublishAsync(new BrinoRexNotificationRequest { Title = title, Message = title + " message", Kind = kind, Source = "tests" });

    private BrinoRexNotificationItem Current(Guid id) => Center.Notifications.Single(item => item.Id == id);

    private static Task Click(IRenderedComponent<NotificationsPage> page, string selector)
        => page.ClickAsync(() => page.Find(selector));

    private static IReadOnlyList<string> Titles(IRenderedComponent<NotificationsPage> page)
        => page.FindAll(".sx-notifications-list__title").Select(title => title.TextContent).ToArray();

    /// <summary>
    /// Single throws unless exactly one list item has this title, so duplicate titles fail the
    /// lookup.
    /// </summary>
    private static IElement Item(IRenderedComponent<NotificationsPage> page, string title)
        => page.FindAll(".sx-notifications-list__item").Single(item => item.QuerySelector(".sx-notifications-list__title")!.TextContent == title);

    private static IElement DetailButton(IRenderedComponent<NotificationsPage> page, string text)
        => page.FindAll(".sx-notifications-detail__actions button").First(button => button.TextContent.Trim() == text);

    private static Task ListMenu(IRenderedComponent<NotificationsPage> page, string item)
        => OpenMenuItem(page, "button[aria-label='Notification actions']", item);

    private static Task DetailMenu(IRenderedComponent<NotificationsPage> page, string item)
        => OpenMenuItem(page, "button[aria-label='More actions']", item);

    private static async Task OpenMenuItem(IRenderedComponent<NotificationsPage> page, string trigger, string item)
    {
        // The trigger is clicked only when its menu-button ancestor lacks the open class, so a
        // menu that is already open is left as it is.
        if (!page.Find(trigger).Closest(".sx-menu-button")!.ClassList.Contains("sx-menu-button--open"))
        {
            await Click(page, trigger);
        }

        // Takes the first entry with matching text in any open menu.
        await page.ClickAsync(() => page.FindAll(".sx-menu-button--open .sx-menu-item").First(button => button.TextContent.Trim() == item));
    }

    public void Dispose() => _context.Dispose();
}
