/*
 * Runs an end-to-end round trip against the stub server shared through StubServerFixture. A sync
 * test client signs in as a remote user, and two messages are posted over HTTP into that account's
 * inbox on the stub. The rendered NotificationsPage must show both after its refresh. The test
 * then reads, completes and deletes items in the UI and syncs repeatedly until the stub's inbox
 * rows show those actions.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using BrinoRex.App.Pages;
using BrinoRex.App.Tests.BackgroundTasks;
using BrinoRex.App.Tests.Sync;
using BrinoRex.Core.Notifications;
using BrinoRex.Core.Sync;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Notifications;

/// <summary>
/// The server inbox job: a message placed in the stub's inbox for the signed-in account shows on
/// /notifications after its refresh, and the user's actions on it reach the server row.
/// </summary>
public sealed class ServerInboxTests : IClassFixture<StubServerFixture>
{
    private readonly StubServerFixture _stub;

    public ServerInboxTests(StubServerFixture stub) => _stub = stub;

    [Fact]
    public async Task InboxMessagesAppearAndReadingCompletingAndDeletingReachTheServerRows()
    {
        // The client is disposed at the end of the test, along with the HttpClient below.
        using var client = await SyncTestClient.CreateAsync(_stub);
        client.Start();
        await client.SignInAsRemoteUserAsync("nina");
        using var http = new HttpClient();
        // Messages are placed through the stub's inbox endpoint for the signed-in account;
        // EnsureSuccessStatusCode stops the test at once if placing fails.
        var placed = await http.PostAsJsonAsync(_stub.BaseUrl + "/m/notifications/inbox/nina", new { title = "Welcome aboard", message = "Your account is ready.", kind = "message" });
        placed.EnsureSuccessStatusCode();
        (await http.PostAsJsonAsync(_stub.BaseUrl + "/m/notifications/inbox/nina", new { title = "Old news", kind = "notification" })).EnsureSuccessStatusCode();

        var page = client.Context.Render<NotificationsPage>();

        // The 10 s allowance covers the inbox refresh bringing both messages into the list.
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".sx-notifications-list__title").Count), TimeSpan.FromSeconds(10));
        var center = client.Services.GetRequiredService<IBrinoRexNotificationCenter>();
        var item = center.Notifications.Single(notification => notification.Title == "Welcome aboard");
        // Inbox messages arrive with Remote origin, and the posted kind "message" maps to Message.
        Assert.Equal(BrinoRexNotificationOrigin.Remote, item.Origin);
        Assert.Equal(BrinoRexNotificationKind.Message, item.Kind);

        // Selected, it is read after the dwell; then it is completed.
        await page.ClickAsync(() => page.FindAll(".sx-notifications-list__item").Single(element => element.TextContent.Contains("Welcome aboard")));
        // As on local items, reading happens after the dwell, not on the click.
        page.WaitForAssertion(() => Assert.True(center.Notifications.Single(n => n.Id == item.Id).IsRead), TimeSpan.FromSeconds(5));
        await page.ClickAsync(() => page.FindAll(".sx-notifications-detail__actions button").First(button => button.TextContent.Trim() == "Complete"));
        Assert.Equal(BrinoRexNotificationStatus.Completed, center.Notifications.Single(n => n.Id == item.Id).Status);
        await page.ClickAsync(() => page.FindAll(".sx-notifications-list__item").Single(element => element.TextContent.Contains("Old news")));
        // Delete sits in the More actions menu; Single fails if the open menu shows more than one
        // Delete entry.
        await page.ClickAsync(() => page.Find("button[aria-label='More actions']"));
        await page.ClickAsync(() => page.FindAll(".sx-menu-button--open .sx-menu-item").Single(button => button.TextContent.Trim() == "Delete"));
        Assert.DoesNotContain(center.Notifications, notification => notification.Title == "Old news");

        JsonObject? row = null;
        // Each retry runs a sync and then reads the stub's inbox, blocking on both because
        // WaitForAssertion takes a plain action; it stops when the completed state and the
        // deletion have both reached the server, or after 10 s.
        page.WaitForAssertion(() =>
        {
            var synced = client.Services.GetRequiredService<ISyncEngine>().SyncAsync().GetAwaiter().GetResult();
            Assert.True(synced.Success, synced.ErrorMessage);
            var inbox = http.GetFromJsonAsync<JsonArray>(_stub.BaseUrl + "/m/notifications/inbox/nina").GetAwaiter().GetResult()!;
            // row is kept outside the lambda so its read flag can be checked after the wait
            // succeeds.
            row = inbox.Single(message => message!["title"]!.GetValue<string>() == "Welcome aboard")!["row"]!.AsObject();
            var deleted = inbox.Single(message => message!["title"]!.GetValue<string>() == "Old news")!;
            Assert.Equal("completed", row["state"]!.GetValue<string>());
            Assert.True(deleted["isDeleted"]!.GetValue<bool>());
        }, TimeSpan.FromSeconds(10));
        Assert.True(row!["isRead"]!.GetValue<bool>());
    }
}
