/*
 * Covers server profiles through IServerProfileService, the servers page, the profile editor and
 * the edit page, against the stub server, with UnreachableUrl as the address without a server. The
 * tests check preset and custom cards and activation, endpoint discovery and connection tests with
 * their outcomes, save-as copies and delete rules, the bootstrapper's dev preset, and that
 * profiles and the signed-in local user survive a second context on the same app data directory.
 * Text resolves localized labels, so button matching follows the English strings.
 */
using BrinoRex.App.Pages;
using BrinoRex.App.Views;
using BrinoRex.Core;
using BrinoRex.Identity.Local;
using BrinoRex.Identity.ServerProfile;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Servers;

public sealed class ServersTests : IDisposable, IClassFixture<StubServerFixture>
{
    /// <summary>
    /// Used wherever a test needs the Unreachable connection status.
    /// </summary>
    private const string UnreachableUrl = "http://127.0.0.1:1";

    private readonly StubServerFixture _stub;
    private readonly AppTestContext _context = new();

    public ServersTests(StubServerFixture stub) => _stub = stub;

    private IServerProfileService Profiles => _context.Services.GetRequiredService<IServerProfileService>();

    /// <summary>
    /// Button lookups use this to compare against the localized label text.
    /// </summary>
    private string Text(string key) => _context.Services.GetRequiredService<IBrinoRexLocalizer>()[key];

    [Fact]
    public void ServersPageListsPresetsAndProfilesActivatesOneAndSwitchesToLocalMode()
    {
        // Wait blocks on the async service because this test method is synchronous.
        Profiles.AddProfileAsync(new ServerProfile { Name = "Custom", AuthServer = new AuthServerConfig { Url = _stub.BaseUrl } }).Wait();
        var page = _context.Render<ServersPage>();

        var cards = page.FindAll(".sx-server-profile-card");
        Assert.Contains(cards, c => c.TextContent.Contains("Local development server"));
        Assert.Contains(cards, c => c.TextContent.Contains("Custom"));

        // Activating the preset card stores it as a profile, so the store then holds two: the
        // custom one and the "dev" preset.
        page.FindAll(".sx-server-profile-card").First(c => c.TextContent.Contains("Local development server"))
            .QuerySelector(".sx-server-activate-area")!.Click();
        page.WaitForAssertion(() => Assert.Equal("dev", Profiles.GetActiveProfileAsync().Result?.PresetId));
        Assert.Equal(2, Profiles.GetAllProfilesAsync().Result.Count);

        // The last card switches to local mode, which leaves no active profile.
        page.FindAll(".sx-server-profile-card").Last().Click();
        page.WaitForAssertion(() => Assert.Null(Profiles.GetActiveProfileAsync().Result));

        // Clicking the body of a custom card, rather than its activate area, opens the editor
        // dialog with the profile's name filled in.
        page.FindAll(".sx-server-profile-card").First(c => c.TextContent.Contains("Custom")).Click();
        page.WaitForAssertion(() => Assert.Equal("Custom", page.Find(".sx-dialog .sx-input input").GetAttribute("value")));
        // The backdrop has no hidden attribute while the dialog is showing.
        Assert.Null(page.Find(".sx-dialog-backdrop").GetAttribute("hidden"));
    }

    [Fact]
    public void EditorDiscoversEndpointsTestsTheConnectionAndSaves()
    {
        // The editor takes the localizer as its L parameter.
        var editor = _context.Render<SxServerProfileEditor>(p => p.Add(e => e.L, _context.Services.GetRequiredService<IBrinoRexLocalizer>()));
        // Inputs are found by position: 0 is the name, 1 the auth server URL and 5 the data server
        // URL, so reordering the editor's fields breaks these indexes.
        editor.FindAll(".sx-input input")[0].Input("Stub");
        editor.FindAll(".sx-input input")[1].Input(_stub.BaseUrl);

        // Entering the auth URL leads to discovery of the data server at the same stub address
        // within 5 s.
        editor.WaitForAssertion(() => Assert.Equal(_stub.BaseUrl, editor.FindAll(".sx-input input")[5].GetAttribute("value")), TimeSpan.FromSeconds(5));
        editor.FindAll("button").Single(b => b.TextContent.Contains(Text("Servers.Editor.TestConnection"))).Click();
        editor.WaitForAssertion(() => Assert.NotEmpty(editor.FindAll(".sx-server-status-row .sx-server-status--connected")), TimeSpan.FromSeconds(5));

        editor.FindAll("button").First(b => b.TextContent.Contains(Text("Servers.Editor.Save"))).Click();
        editor.WaitForAssertion(() => Assert.Single(Profiles.GetAllProfilesAsync().Result));
        var saved = Profiles.GetAllProfilesAsync().Result[0];
        // The tuple checks the whole saved result at once: the name, the discovered data URL and
        // its flag, and the Connected status from the test; saving does not activate the profile.
        Assert.Equal(("Stub", _stub.BaseUrl, true, ConnectionStatus.Connected), (saved.Name, saved.DataServer!.Url, saved.DataServer.IsAutoDiscovered, saved.AuthServer.Status));
        Assert.False(saved.IsActive);
    }

    [Fact]
    public void EditorReportsAnUnreachableServer()
    {
        var profile = Profiles.AddProfileAsync(new ServerProfile { Name = "Gone", AuthServer = new AuthServerConfig { Url = UnreachableUrl } }).Result;
        var page = _context.Render<ServerEditPage>(p => p.Add(e => e.ProfileId, profile.Id));

        page.FindAll("button").Single(b => b.TextContent.Contains(Text("Servers.Editor.TestConnection"))).Click();

        // Up to 15 s is allowed for the failed connection to be reported.
        page.WaitForAssertion(() => Assert.Contains("unreachable", page.Find(".sx-server-status-row .sx-server-status--error").TextContent), TimeSpan.FromSeconds(15));
        Assert.Equal(ConnectionStatus.Unreachable, Profiles.GetProfileAsync(profile.Id).Result!.AuthServer.Status);
    }

    [Fact]
    public async Task ConnectionTestTellsAnUnreachableServerFromOneThatAnswersWrongly()
    {
        // A path on the stub that answers with 404 gives Error, with the code in the message. An
        // address with nothing listening gives Unreachable. A realm plus a data server on the stub
        // is connected on both endpoints.
        var wrong = await Profiles.TestConnectionAsync(new ServerProfile { AuthServer = new AuthServerConfig { Url = _stub.BaseUrl + "/no-such-auth" } });
        var gone = await Profiles.TestConnectionAsync(new ServerProfile { AuthServer = new AuthServerConfig { Url = UnreachableUrl } });
        var realm = await Profiles.TestConnectionAsync(new ServerProfile
        {
            AuthServer = new AuthServerConfig { Url = _stub.BaseUrl, Realm = "brinorex" },
            DataServer = new EndpointConfig { Url = _stub.BaseUrl }
        });

        Assert.Equal(ConnectionStatus.Error, wrong.AuthStatus);
        Assert.Contains("404", wrong.AuthError);
        Assert.Equal(ConnectionStatus.Unreachable, gone.AuthStatus);
        Assert.True(realm.IsConnected);
        Assert.Equal(ConnectionStatus.Connected, realm.DataStatus);
    }

    [Fact]
    public void EditorSavesAnInactiveCopyAndDeletesOnlyCustomProfiles()
    {
        var preset = Profiles.AddProfileAsync(new ServerProfile { Name = "Dev", PresetId = "dev", AuthServer = new AuthServerConfig { Url = _stub.BaseUrl } }).Result;
        Profiles.ActivateProfileAsync(preset.Id).Wait();
        var page = _context.Render<ServerEditPage>(p => p.Add(e => e.ProfileId, preset.Id));
        // A preset profile offers no delete button.
        Assert.Empty(page.FindAll(".sx-server-delete-btn"));

        page.FindAll("button").Single(b => b.TextContent.Contains(Text("Servers.Editor.SaveAs"))).Click();
        page.WaitForAssertion(() => Assert.Equal(2, Profiles.GetAllProfilesAsync().Result.Count));
        var copy = Profiles.GetAllProfilesAsync().Result.Single(p => p.Id != preset.Id);
        // The copy drops the preset id, is not active and keeps the name, and the preset stays
        // active.
        Assert.Equal((null, false, "Dev"), (copy.PresetId, copy.IsActive, copy.Name));
        Assert.Equal(preset.Id, Profiles.GetActiveProfileAsync().Result!.Id);

        var copyPage = _context.Render<ServerEditPage>(p => p.Add(e => e.ProfileId, copy.Id));
        copyPage.Find(".sx-server-delete-btn").Click();
        copyPage.WaitForAssertion(() => Assert.Null(Profiles.GetProfileAsync(copy.Id).Result));
        // Deleting a profile returns to the servers list.
        Assert.EndsWith("/servers", _context.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public async Task BootstrapperCreatesTheDevPresetOnAnEmptyStoreOnly()
    {
        var bootstrapper = _context.Services.GetRequiredService<IBrinoRexServerProfileBootstrapper>();

        // On an empty store, the bootstrapper creates the dev preset with both endpoints at the
        // same address and makes it active.
        var active = await bootstrapper.GetHydratedActiveProfileAsync();

        Assert.NotNull(active);
        Assert.Equal(("dev", "http://127.0.0.1:5100", "http://127.0.0.1:5100"), (active!.PresetId, active.AuthServer.Url, active.DataServer!.Url));
        Assert.Equal(active.Id, (await Profiles.GetActiveProfileAsync())!.Id);

        await Profiles.ActivateProfileAsync(null);
        // With a profile stored but none active, it returns null and does not add a second preset.
        Assert.Null(await bootstrapper.GetHydratedActiveProfileAsync());
        Assert.Single(await Profiles.GetAllProfilesAsync());
    }

    [Fact]
    public void ProfilesAndTheSignedInUserSurviveARestart()
    {
        // Uses its own temporary directory, removed in finally, so two contexts can share it in
        // turn.
        var directory = Directory.CreateTempSubdirectory("brinorex-restart-").FullName;
        try
        {
            string profileId, userId;
            // The first context is disposed before the file is read and the second context starts.
            using (var first = new AppTestContext(appDataDirectory: directory))
            {
                var profiles = first.Services.GetRequiredService<IServerProfileService>();
                profileId = profiles.AddProfileAsync(new ServerProfile { Name = "Kept", AuthServer = new AuthServerConfig { Url = _stub.BaseUrl } }).Result.Id;
                profiles.ActivateProfileAsync(profileId).Wait();
                var users = first.Services.GetRequiredService<ILocalUserService>();
                userId = users.CreateUserAsync("Eve", "pw").Result.UserId;
                Assert.True(users.SignInAsync(userId, "pw").Result);
            }

            // The password is not stored as a quoted plain string in the users file.
            Assert.DoesNotContain("\"pw\"", File.ReadAllText(Path.Combine(directory, "local-users.json")));
            using var second = new AppTestContext(appDataDirectory: directory);
            Assert.Equal(profileId, second.Services.GetRequiredService<IServerProfileService>().GetActiveProfileAsync().Result?.Id);
            var restarted = second.Services.GetRequiredService<ILocalUserService>();
            // The signed-in user is restored; a password differing only in case is refused, and so
            // is a sign-in without a password.
            Assert.Equal(userId, restarted.CurrentUser?.UserId);
            Assert.False(restarted.SignInAsync(userId, "PW").Result);
            Assert.False(restarted.SignInAsync(userId).Result);
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    public void Dispose() => _context.Dispose();
}
