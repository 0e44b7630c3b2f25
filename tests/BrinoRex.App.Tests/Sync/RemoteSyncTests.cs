/*
 * Tests the app's remote sync features against the stub server that StubServerFixture runs
 * in-process. Each test builds one or more SyncTestClient installs, each with its own app data and
 * the stub as the active server profile. It starts each app root, then signs in through the stub's
 * authorize form, either with AuthorizeAsync plus ReturnToCallback or with
 * SignInAsRemoteUserAsync. Assertions read the install's services: identity, session, sync engine,
 * shared profile and the device gate. Several tests sign two or three installs in to one remote
 * name, so data can only pass between them through the stub. Background work is awaited by polling
 * (Eventually.HoldsAsync, WaitFor, WaitForAssertion), not by fixed delays.
 */
using System.Net;
using System.Runtime.CompilerServices;
using BrinoRex.App.DeviceAuthorization;
using BrinoRex.App.Notifications;
using BrinoRex.App.Pages;
using BrinoRex.App.Sync;
using BrinoRex.App.Tests.BackgroundTasks;
using BrinoRex.Core;
using BrinoRex.Core.Sync;
using BrinoRex.Identity;
using BrinoRex.Identity.Local;
using BrinoRex.Identity.ServerProfile;
using BrinoRex.Sync.Storage;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Sync;

/// <summary>
/// The remote sync jobs against the stub server: start-up, sign-in, session, sync, shared profile, devices.
/// Each test uses its own remote account, so the stub's device limit and data stay apart.
/// </summary>
public sealed class RemoteSyncTests : IClassFixture<StubServerFixture>
{
    /// <summary>
    /// xUnit creates this fixture once and shares it across every test in the class, so the stub's
    /// accounts, devices and rows persist between tests; hence each test uses a remote name no
    /// other test uses.
    /// </summary>
    private readonly StubServerFixture _stub;

    public RemoteSyncTests(StubServerFixture stub) => _stub = stub;

    [Fact]
    public async Task StartUp_RunsTheAppRootInitializersBeforeTheContent()
    {
        // Creating the client with "Ann" makes and logs in a local user, but no remote sign-in
        // happens in this test.
        using var client = await SyncTestClient.CreateAsync(_stub, "Ann");

        // Start renders AppRootInitializer and waits for its #app-ready child, so the initializers
        // have finished before anything is asserted.
        client.Start();

        var provider = client.Services.GetRequiredService<BrinoRexCurrentUserProvider>();
        Assert.True(provider.HasServerConfigured);
        Assert.False(provider.IsLocalMode);
        Assert.Equal(client.Services.GetRequiredService<IIdentityService>().CurrentUser.UserId, provider.UserId);
        Assert.False(provider.IsAuthenticated); // not bound to a remote account yet
    }

    [Fact]
    public async Task BindRemoteAccount_SignsInAtTheAuthServerAndBindsTheLocalUser()
    {
        using var client = await SyncTestClient.CreateAsync(_stub, "Bea");
        client.Start();
        var binding = client.Services.GetRequiredService<IRemoteIdentityBindingService>();

        // AuthorizeAsync runs the binding, which navigates to the stub's authorize page. It posts
        // the form with username bea-remote and action approve, then returns the redirect
        // Location. ReturnToCallback then waits until the path ends in /profile, the return path
        // given here.
        var callback = await client.AuthorizeAsync(() => binding.BeginInteractiveBindingAsync("/profile"), "bea-remote");
        client.ReturnToCallback(callback);

        var localUser = await client.Services.GetRequiredService<ILocalUserService>().GetCurrentUserAsync();
        Assert.Equal("Bea", localUser!.DisplayName);
        // The test expects the canonical sync id to be "user-" plus the remote name, the same form
        // the change-email test posts as user-jo-remote.
        Assert.Contains(localUser.RemoteBindings.Values, bound => bound.CanonicalSyncUserId == "user-bea-remote");
        Assert.True(client.Session.CurrentState.IsAuthenticated);
        Assert.Equal(RemoteSyncInteractiveAuthPhase.Succeeded, client.Services.GetRequiredService<IRemoteSyncInteractiveAuthStatus>().CurrentState.Phase);
        Assert.Equal("user-bea-remote", client.Services.GetRequiredService<ISyncUserIdProvider>().SyncUserId);
    }

    [Fact]
    public async Task FirstBind_KeepsTheLocalProfileAndSendsIt_ASecondClientTakesItFromTheServer()
    {
        // A short data URL, so the avatar round trip compares one exact string.
        const string avatar = "data:image/png;base64,AAAA";
        using var first = await SyncTestClient.CreateAsync(_stub, "Ivy");
        first.Start();
        var firstProfiles = first.Services.GetRequiredService<ISharedProfileService>();
        // The profile is edited before binding, so at bind time it exists only locally; the test
        // checks the bind keeps and sends it rather than replacing it.
        await firstProfiles.UpdateSharedProfileAsync(new Dictionary<string, object?> { ["bio"] = "Grows tomatoes", ["avatarUrl"] = avatar, ["themePreference"] = "dark" });
        var binding = first.Services.GetRequiredService<IRemoteIdentityBindingService>();
        first.ReturnToCallback(await first.AuthorizeAsync(() => binding.BeginInteractiveBindingAsync("/profile"), "ivy-remote"));
        // The push runs in the background after the callback; Version is polled until it is set.
        // The .Result blocks on the task inside each poll.
        await Eventually.HoldsAsync(() => firstProfiles.GetSharedProfileAsync().Result!.Version is not null, "the server's answer");

        // No local user is given here: SignInAsRemoteUserAsync makes one, and its profile should
        // then come from the server.
        using var second = await SyncTestClient.CreateAsync(_stub);
        second.Start();
        await second.SignInAsRemoteUserAsync("ivy-remote");

        // Both installs must end with the first one's profile: dark theme applied and the same
        // name, bio and avatar.
        foreach (var client in new[] { first, second })
        {
            var user = client.Services.GetRequiredService<ILocalUserService>();
            await Eventually.HoldsAsync(() => client.Services.GetRequiredService<IThemeState>().Mode == ThemeMode.Dark, "the dark theme");
            Assert.Equal(("Ivy", "Grows tomatoes", avatar), (user.CurrentUser!.DisplayName, user.CurrentUser.Metadata.GetValueOrDefault("bio")?.ToString(), user.CurrentUser.AvatarUrl));
        }
    }

    [Fact]
    public async Task ProfilePage_ShowsTheNewAddressAfterChangeEmail()
    {
        using var client = await SyncTestClient.CreateAsync(_stub, "Jo");
        client.Start();
        var binding = client.Services.GetRequiredService<IRemoteIdentityBindingService>();
        client.ReturnToCallback(await client.AuthorizeAsync(() => binding.BeginInteractiveBindingAsync("/profile"), "jo-remote"));

        using var http = new HttpClient();
        // Changes the address directly at the stub, as if done elsewhere; the user field carries
        // the canonical id the bind produced.
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["user"] = "user-jo-remote", ["email"] = "jo@new.example" });
        (await http.PostAsync(_stub.BaseUrl + "/account/change-email", form)).EnsureSuccessStatusCode();
        // Back on /profile the session asks the auth server about the account again (here: with a renewed token).
        var state = client.Session.CurrentState;
        // Both keys come from the session state; the ! asserts they are set after a successful
        // bind.
        client.Services.GetRequiredService<RemoteSyncAccessTokenCache>().Remove(state.LocalUserId!, state.ServerKey!);
        var page = client.Context.Render<ProfilePage>();

        // Waits up to 10 seconds, twice the context's default, since the page must first fetch a
        // new token and then the account.
        page.WaitForAssertion(() => Assert.Equal("jo@new.example", page.Find("input[aria-label=profile-page-email]").GetAttribute("value")), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task CancelledSignIn_IsReportedAsCancelled()
    {
        using var client = await SyncTestClient.CreateAsync(_stub, "Cid");
        client.Start();
        var binding = client.Services.GetRequiredService<IRemoteIdentityBindingService>();

        // With cancel the form posts action=cancel; the stub still answers with a redirect, so a
        // callback URL comes back.
        var callback = await client.AuthorizeAsync(() => binding.BeginInteractiveBindingAsync("/profile"), "cid-remote", cancel: true);
        // expectSuccess false skips waiting for the return path, which a cancelled flow is not
        // expected to reach; the wait is on the page markup instead.
        var page = client.ReturnToCallback(callback, expectSuccess: false);

        // Compares against the localized text, not a literal, so the assertion follows the current
        // resources.
        var canceledText = client.Services.GetRequiredService<IBrinoRexLocalizer>()["RemoteAuth.Canceled"];
        page.WaitForAssertion(() => Assert.Contains(canceledText, page.Markup));
        var status = client.Services.GetRequiredService<IRemoteSyncInteractiveAuthStatus>().CurrentState;
        Assert.Equal(RemoteSyncInteractiveAuthPhase.Canceled, status.Phase);
        // A cancel answered on the server's form is expected to leave UserInitiatedCancellation
        // false.
        Assert.False(status.UserInitiatedCancellation);
        var localUser = await client.Services.GetRequiredService<ILocalUserService>().GetCurrentUserAsync();
        // No binding and no authenticated session: a cancelled flow leaves nothing half done.
        Assert.Empty(localUser!.RemoteBindings);
        Assert.False(client.Session.CurrentState.IsAuthenticated);
    }

    [Fact]
    public async Task Session_RenewsTheAccessTokenWithTheRefreshTokenAndSignsOut()
    {
        using var client = await SyncTestClient.CreateAsync(_stub);
        client.Start();
        await client.SignInAsRemoteUserAsync("dora");
        var state = client.Session.CurrentState;
        var first = await client.Session.GetAccessTokenAsync();
        Assert.NotNull(first);

        // The access token is gone (as after a restart): the refresh token in the token store brings a new one.
        client.Services.GetRequiredService<RemoteSyncAccessTokenCache>().Remove(state.LocalUserId!, state.ServerKey!);
        var renewed = await client.Session.RefreshAsync();
        Assert.True(renewed.IsAuthenticated);
        var second = await client.Session.GetAccessTokenAsync();
        Assert.NotNull(second);
        // A different value proves RefreshAsync fetched a new token instead of returning a cached
        // one.
        Assert.NotEqual(first, second);

        await client.Session.SignOutAsync();

        Assert.False(client.Session.CurrentState.IsAuthenticated);
        // Sign-out ends the session but keeps the link; because the refresh token is also gone, a
        // later refresh cannot quietly restore the session.
        Assert.True(client.Session.CurrentState.IsLinked);
        Assert.Null(await client.Session.GetAccessTokenAsync());
        Assert.Null(await client.Services.GetRequiredService<IRemoteSyncTokenStore>().GetRefreshTokenAsync(state.LocalUserId!, state.ServerKey));
    }

    [Fact]
    public async Task TwoClientsOfOneAccount_SeeEachOthersSyncedChanges()
    {
        // Two installs with separate app data share only the stub, so anything one sees of the
        // other passed through the server.
        using var first = await SyncTestClient.CreateAsync(_stub);
        using var second = await SyncTestClient.CreateAsync(_stub);
        foreach (var client in new[] { first, second })
        {
            client.Start();
            await client.SignInAsRemoteUserAsync("eve");
        }

        var firstRows = await StoreOf(first);
        await firstRows.SaveAsync(new BrinoRexRemoteNotificationEntity { Id = "row-1", Title = "From the first" });
        // The first SyncAsync pushes row-1 and the second install's pulls it; ErrorMessage is
        // passed as the assertion message so a failure shows the reason.
        var pushed = await first.Services.GetRequiredService<ISyncEngine>().SyncAsync();
        Assert.True(pushed.Success, pushed.ErrorMessage);

        var pulled = await second.Services.GetRequiredService<ISyncEngine>().SyncAsync();
        Assert.True(pulled.Success, pulled.ErrorMessage);
        var secondRows = await StoreOf(second);
        var row = await secondRows.GetAsync("row-1");
        Assert.Equal("From the first", row!.Title);

        // The later write wins on both sides.
        row.Title = "Edited on the second";
        await secondRows.SaveAsync(row);
        // Order matters: the second install pushes its edit before the first pulls it.
        Assert.True((await second.Services.GetRequiredService<ISyncEngine>().SyncAsync()).Success);
        Assert.True((await first.Services.GetRequiredService<ISyncEngine>().SyncAsync()).Success);
        Assert.Equal("Edited on the second", (await firstRows.GetAsync("row-1"))!.Title);

        // Edits made apart: the older one, synced last, loses to the newer one on the server and comes back replaced.
        var stale = (await firstRows.GetAsync("row-1"))!;
        stale.Title = "Older edit";
        await firstRows.SaveAsync(stale);
        // fresh is saved after stale, so it is the later write; which edit counts as newer follows
        // the save order, not the sync order.
        var fresh = (await secondRows.GetAsync("row-1"))!;
        fresh.Title = "Newer edit";
        await secondRows.SaveAsync(fresh);
        Assert.True((await second.Services.GetRequiredService<ISyncEngine>().SyncAsync()).Success);
        Assert.True((await first.Services.GetRequiredService<ISyncEngine>().SyncAsync()).Success);
        Assert.Equal("Newer edit", (await firstRows.GetAsync("row-1"))!.Title);
    }

    [Fact]
    public async Task InteractiveAuthDialog_ClosesAfterTheSuccessTheStatusPublishes()
    {
        using var client = await SyncTestClient.CreateAsync(_stub, "Hal");
        var status = client.Services.GetRequiredService<IRemoteSyncInteractiveAuthStatus>();
        // A 20 ms auto-dismiss lets the close happen well inside the wait timeout.
        var dialog = client.Context.Render<BrinoRex.App.Components.SxRemoteSyncInteractiveAuthDialog>(parameters => parameters
            .Add(component => component.SuccessAutoDismissMilliseconds, 20));

        // Status changes run through the renderer's dispatcher, so the dialog re-renders on its
        // own thread.
        await dialog.InvokeAsync(() => status.Begin(RemoteSyncInteractiveAuthKind.SignIn));
        Assert.NotEmpty(dialog.Markup.Trim());
        await dialog.InvokeAsync(() => status.CompleteSuccess());

        // First the status must return to Idle, then the markup must empty, so the dialog shows
        // nothing once idle.
        dialog.WaitForAssertion(() => Assert.Equal(RemoteSyncInteractiveAuthPhase.Idle, status.CurrentState.Phase));
        dialog.WaitForAssertion(() => Assert.Empty(dialog.Markup.Trim()));
    }

    [Fact]
    public async Task SharedProfileChange_ReachesTheServerAndTheOtherClient()
    {
        using var first = await SyncTestClient.CreateAsync(_stub);
        using var second = await SyncTestClient.CreateAsync(_stub);
        foreach (var client in new[] { first, second })
        {
            client.Start();
            await client.SignInAsRemoteUserAsync("fay");
        }

        // The first install writes the name, a custom bio field and the theme; the second then
        // pulls explicitly with SyncFromServerAsync instead of waiting for background sync.
        await first.Services.GetRequiredService<ISharedProfileService>().UpdateSharedProfileAsync(new Dictionary<string, object?>
        {
            ["displayName"] = "Fay Fairweather",
            ["bio"] = "Sails on weekends",
            ["themePreference"] = "dark"
        });

        var profiles = second.Services.GetRequiredService<ISharedProfileService>();
        await profiles.SyncFromServerAsync();
        var profile = await profiles.GetSharedProfileAsync();
        Assert.Equal("Fay Fairweather", profile!.DisplayName);
        Assert.Equal("dark", profile.ThemePreference);
        Assert.Equal("Sails on weekends", profiles.GetField<string>("bio"));
        var localUser = await second.Services.GetRequiredService<ILocalUserService>().GetCurrentUserAsync();
        // The shared display name is expected to be copied onto the second install's local user as
        // well.
        Assert.Equal("Fay Fairweather", localUser!.DisplayName);
    }

    [Fact]
    public async Task SharedProfileChange_TheServerRefuses_TheLocalEditIsKeptAndAnnouncedAndTheFailureReported()
    {
        // The StrongBox lets the test switch the handler later; it starts false, so sign-in and
        // the first push reach the stub.
        var serverFails = new StrongBox<bool>();
        // ConfigureHttpClientDefaults adds the handler to every client from IHttpClientFactory,
        // which includes the transient HttpClient SyncTestClient registers.
        using var client = await SyncTestClient.CreateAsync(_stub, configure: services =>
            services.ConfigureHttpClientDefaults(http => http.AddHttpMessageHandler(() => new FailingPatchHandler(serverFails))));
        client.Start();
        await client.SignInAsRemoteUserAsync("uma");
        var profiles = client.Services.GetRequiredService<ISharedProfileService>();
        // Waiting for the first push before failures start keeps the bind's own PATCH from being
        // the one refused.
        await Eventually.HoldsAsync(() => profiles.GetSharedProfileAsync().Result!.Version is not null, "the first bind's push");
        var announced = new List<SharedProfile>();
        // Subscribing after the wait captures only the failing update's announcement.
        profiles.ProfileChanged += announced.Add;

        serverFails.Value = true;
        // The 500 from the handler is expected to surface to the caller as HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => profiles.UpdateFieldAsync("bio", "Kept offline"));

        // Despite the failure, the edit was announced exactly once and is still in the local
        // profile.
        Assert.Equal("Kept offline", Assert.Single(announced).CustomFields["bio"]);
        Assert.Equal("Kept offline", (await profiles.GetSharedProfileAsync())!.CustomFields["bio"]);
    }

    [Fact]
    public async Task Devices_AreActivatedOnSignIn_ListedAndDisabled_AndTheLimitBlocksRemoteSync()
    {
        using var first = await SyncTestClient.CreateAsync(_stub);
        using var second = await SyncTestClient.CreateAsync(_stub);
        using var third = await SyncTestClient.CreateAsync(_stub);
        foreach (var client in new[] { first, second, third })
        {
            client.Start();
            await client.SignInAsRemoteUserAsync("gil");
        }

        var firstGate = first.Services.GetRequiredService<IAppDeviceAuthorizationGate>();
        var thirdGate = third.Services.GetRequiredService<IAppDeviceAuthorizationGate>();
        // Device activation runs in the background after sign-in, so the gate status is polled
        // through the started root.
        first.WaitFor(() => Assert.Equal(AppDeviceAuthorizationGateStatus.Authorized, firstGate.CurrentState.Status));
        second.WaitFor(() => Assert.Equal(AppDeviceAuthorizationGateStatus.Authorized, second.Services.GetRequiredService<IAppDeviceAuthorizationGate>().CurrentState.Status));

        // Over the limit of two: blocked, and sync sees no signed-in user.
        third.WaitFor(() => Assert.Equal(AppDeviceAuthorizationGateStatus.LimitReached, thirdGate.CurrentState.Status));
        Assert.True(thirdGate.BlocksRemoteSync);
        // The blocked install reports no signed-in user to ICurrentUserProvider, so its sync
        // fails.
        Assert.False(third.Services.GetRequiredService<ICurrentUserProvider>().IsAuthenticated);
        Assert.False((await third.Services.GetRequiredService<ISyncEngine>().SyncAsync()).Success);
        // Its profile edits stay local too.
        await third.Services.GetRequiredService<ISharedProfileService>().UpdateFieldAsync("bio", "Written while refused");
        // The first install pulls and finds no bio, which shows the third install's edit never
        // reached the server.
        var firstProfiles = first.Services.GetRequiredService<ISharedProfileService>();
        await firstProfiles.SyncFromServerAsync();
        Assert.Null(firstProfiles.GetField<string>("bio"));

        var summary = await first.Services.GetRequiredService<IAppDeviceAuthorizationClient>().GetCurrentSummaryAsync();
        Assert.Equal(2, summary.ActiveDeviceCount);
        // Of the listed devices, exactly one is active and not current: the second install. The
        // first is current and the third was refused.
        var other = Assert.Single(summary.Devices, device => !device.IsCurrent && device.Status == "Active");

        // Deactivating the second install frees a place; refreshing the third's gate then finds it
        // authorized.
        await firstGate.DeactivateDeviceAsync(other.Id, "test");
        var retried = await thirdGate.RefreshAsync();
        Assert.Equal(AppDeviceAuthorizationGateStatus.Authorized, retried.Status);

        // "Sign out and disable this device" frees the first install's place too.
        await firstGate.SignOutAndDeactivateCurrentDeviceAsync("test");
        Assert.False(first.Services.GetRequiredService<IIdentityService>().CurrentUser.IsAuthenticated);
        var after = await third.Services.GetRequiredService<IAppDeviceAuthorizationClient>().GetCurrentSummaryAsync();
        // Second deactivated, first signed out and deactivated, third authorized: 3 - 2 leaves 1
        // active device.
        Assert.Equal(1, after.ActiveDeviceCount);
    }

    /// <summary>Answers every PATCH with a server error while <c>serverFails</c> holds.</summary>
    private sealed class FailingPatchHandler(StrongBox<bool> serverFails) : DelegatingHandler
    {
        /// <summary>
        /// Only a PATCH while the flag holds is answered here with a 500 that never reaches the
        /// stub; every other request goes on to the inner handler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            serverFails.Value && request.Method == HttpMethod.Patch
                ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError))
                : base.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Returns the remote notification store of the install's current syncable context; the test
    /// fails if the accessor has no current context.
    /// </summary>
    private static async Task<ISyncableStore<BrinoRexRemoteNotificationEntity>> StoreOf(SyncTestClient client)
    {
        var context = await client.Services.GetRequiredService<ISyncableDbContextAccessor>().GetCurrentAsync();
        Assert.NotNull(context);
        return context!.GetStore<BrinoRexRemoteNotificationEntity>();
    }
}
