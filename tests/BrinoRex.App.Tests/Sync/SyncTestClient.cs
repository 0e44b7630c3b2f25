using System.Net;
using BrinoRex.App.Host.Components;
using BrinoRex.App.Pages;
using BrinoRex.App.Sync;
using BrinoRex.Identity;
using BrinoRex.Identity.Local;
using BrinoRex.Identity.ServerProfile;
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Sync;

/// <summary>
/// One install of the app (its own app data) whose active server is the stub server, with the helpers the
/// sync tests share: start-up, and a browser sign-in driven against the stub's authorize form.
/// </summary>
internal sealed class SyncTestClient : IDisposable
{
    private SyncTestClient(StubServerFixture stub, Action<IServiceCollection>? configure)
    {
        Stub = stub;
        Context = new AppTestContext();
        // bunit puts a placeholder HttpClient in front of the host's; these clients talk to the stub for real.
        Context.Services.AddTransient(services => services.GetRequiredService<IHttpClientFactory>().CreateClient());
        configure?.Invoke(Context.Services);
    }

    public StubServerFixture Stub { get; }

    public AppTestContext Context { get; }

    public IServiceProvider Services => Context.Services;

    public NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();

    public RemoteSyncSessionService Session => Services.GetRequiredService<RemoteSyncSessionService>();

    /// <summary>
    /// Creates an install pointed at the stub; with <paramref name="localUser"/>, that local user is signed in;
    /// <paramref name="configure"/> adds to the host's registration.
    /// </summary>
    public static async Task<SyncTestClient> CreateAsync(StubServerFixture stub, string? localUser = null, Action<IServiceCollection>? configure = null)
    {
        var client = new SyncTestClient(stub, configure);
        var profiles = client.Services.GetRequiredService<IServerProfileService>();
        var profile = await profiles.AddProfileAsync(new ServerProfile
        {
            Name = "Stub",
            AuthServer = new AuthServerConfig { Url = stub.BaseUrl, ClientId = "brinorex-app" },
            DataServer = new EndpointConfig { Url = stub.BaseUrl }
        });
        await profiles.ActivateProfileAsync(profile.Id);
        if (localUser is not null)
        {
            var user = await client.Services.GetRequiredService<ILocalUserService>().CreateUserAsync(localUser);
            await client.Services.GetRequiredService<IIdentityService>().LoginAsync(user.UserId);
        }

        return client;
    }

    /// <summary>Renders the host's start-up component and waits until it shows its content.</summary>
    public IRenderedComponent<AppRootInitializer> Start()
    {
        var root = Context.Render<AppRootInitializer>(parameters => parameters.AddChildContent("<p id=\"app-ready\">ready</p>"));
        root.WaitForElement("#app-ready", TimeSpan.FromSeconds(10));
        Root = root;
        return root;
    }

    /// <summary>Gets the started app root (after <see cref="Start"/>).</summary>
    public IRenderedComponent<AppRootInitializer>? Root { get; private set; }

    /// <summary>Waits until <paramref name="assertion"/> holds (background work of the started app).</summary>
    public void WaitFor(Action assertion) => Root!.WaitForAssertion(assertion, TimeSpan.FromSeconds(10));

    /// <summary>
    /// Starts a flow (which navigates to the stub's authorize page), answers the page's form with
    /// <paramref name="remoteName"/> (or its Cancel button) and returns the callback address it redirects to.
    /// </summary>
    public async Task<string> AuthorizeAsync(Func<Task> begin, string remoteName, bool cancel = false)
    {
        await begin();
        var authorizeUri = new Uri(Navigation.Uri);
        Assert.StartsWith(Stub.BaseUrl + "/connect/authorize", authorizeUri.ToString());

        var form = authorizeUri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => Uri.UnescapeDataString(pair[0]), pair => Uri.UnescapeDataString(pair.Length > 1 ? pair[1] : ""));
        form["username"] = remoteName;
        form["action"] = cancel ? "cancel" : "approve";

        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await http.PostAsync(Stub.BaseUrl + "/connect/authorize", new FormUrlEncodedContent(form));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return response.Headers.Location!.ToString();
    }

    /// <summary>Comes back to the callback page as the browser would, and waits until it has finished.</summary>
    public IRenderedComponent<RemoteSyncCallbackPage> ReturnToCallback(string callbackUrl, string expectedReturnPath = "/profile", bool expectSuccess = true)
    {
        Navigation.NavigateTo(callbackUrl);
        var page = Context.Render<RemoteSyncCallbackPage>();
        if (expectSuccess)
        {
            page.WaitForAssertion(() => Assert.EndsWith(expectedReturnPath, new Uri(Navigation.Uri).AbsolutePath), TimeSpan.FromSeconds(10));
        }

        return page;
    }

    /// <summary>Signs in through the login screen's flow as <paramref name="remoteName"/> (a local user of that name is made).</summary>
    public async Task SignInAsRemoteUserAsync(string remoteName)
    {
        var callback = await AuthorizeAsync(() => Services.GetRequiredService<IRemoteSyncUserSignInService>().BeginInteractiveUserSignInAsync("/"), remoteName);
        ReturnToCallback(callback, "/");
    }

    public void Dispose() => Context.Dispose();
}
