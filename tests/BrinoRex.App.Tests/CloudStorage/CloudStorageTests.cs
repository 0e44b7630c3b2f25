/*
 * Exercises the cloud storage providers through the app's own service registration, against a stub
 * server that stands in for both services. The constructor seeds a Docs folder holding a.txt and
 * Deep/b.txt in the fixture's drive folder. Each test builds a context with CreateContext, which
 * points cloud storage at the stub and swaps in UserAgent as the sign-in browser. Tests authorize
 * first to obtain an access key and then pass that key in a CloudStorageLocation. Some tests edit
 * the stored credential through the token store to force a refresh or a refusal.
 */
using System.Text;
using BrinoRex.App.CloudStorage;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.CloudStorage;

/// <summary>
/// Cloud storage through the host's registration against the stub server's Drive and Graph
/// stand-ins, serving a folder with nested folders and two files.
/// </summary>
public sealed class CloudStorageTests : IClassFixture<StubServerFixture>
{
    private readonly StubServerFixture _stub;

    public CloudStorageTests(StubServerFixture stub)
    {
        _stub = stub;
        // xUnit builds a new instance for every test, so this seeding runs each time; creating an
        // existing directory or rewriting a file leaves the same tree.
        Directory.CreateDirectory(Path.Combine(_stub.DriveFolder, "Docs", "Deep"));
        File.WriteAllText(Path.Combine(_stub.DriveFolder, "Docs", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(_stub.DriveFolder, "Docs", "Deep", "b.txt"), "bravo!");
    }

    [Fact]
    public void RegistryHandsOutBothProvidersAndRefusesAnUnknownId()
    {
        using var context = CreateContext(approve: true);
        using var scope = context.Services.CreateScope();
        var registry = scope.ServiceProvider.GetRequiredService<ICloudStorageProviderRegistry>();

        Assert.Equal("Google Drive", registry.GetProvider(CloudStorageProviderIds.GoogleDrive)!.DisplayName);
        // The id is padded with spaces and still expected to resolve to OneDrive.
        Assert.Equal("OneDrive", registry.GetProvider(" onedrive ")!.DisplayName);
        Assert.Null(registry.GetProvider("dropbox"));
    }

    /// <summary>
    /// The Google Drive root is written under "My Drive", while the OneDrive root starts directly
    /// at Docs.
    /// </summary>
    [Theory]
    [InlineData(CloudStorageProviderIds.GoogleDrive, "My Drive/Docs")]
    [InlineData(CloudStorageProviderIds.OneDrive, "Docs")]
    public async Task ConnectsResolvesReadsAndListsTheTree(string providerId, string root)
    {
        using var context = CreateContext(approve: true);
        using var scope = context.Services.CreateScope();
        var provider = scope.ServiceProvider.GetRequiredService<ICloudStorageProviderRegistry>().GetProvider(providerId)!;

        var connected = await provider.AuthorizeAsync(new CloudStorageLocation(providerId));
        Assert.True(connected.Success, connected.Message);
        // The access key returned by authorization selects the stored credential, and the root
        // scopes every relative path that follows.
        var location = new CloudStorageLocation(providerId, connected.AccessKey, root);

        var byPath = await provider.ResolveFileAsync(location, "Deep/b.txt");
        Assert.Equal("b.txt", byPath!.Name);
        // With an id supplied, lookup is expected to go by id. The path argument only shapes
        // RelativePath, which comes back as "Docs/ignored.txt" for both roots.
        var byId = await provider.ResolveFileAsync(location, "ignored.txt", byPath.Id);
        Assert.Equal(byPath.Id, byId!.Id);
        Assert.Equal("Docs/ignored.txt", byId.RelativePath);
        await using (var stream = await provider.OpenReadAsync(location, byId))
        {
            Assert.Equal("bravo!", await new StreamReader(stream, Encoding.UTF8).ReadToEndAsync());
        }

        var all = new List<string>();
        await foreach (var file in provider.EnumerateFilesAsync(location))
        {
            all.Add(file.RelativePath);
        }

        var shallow = new List<string>();
        // MaxDepth 0 stays in the root folder, so only a.txt is listed; the unbounded walk also
        // reaches Deep/b.txt, giving the count of 2 checked below.
        await foreach (var file in provider.EnumerateFilesAsync(location, new CloudStorageEnumerationOptions(MaxDepth: 0)))
        {
            shallow.Add(file.RelativePath);
        }

        Assert.Equal(2, all.Count);
        Assert.Contains(all, path => path.EndsWith("Deep/b.txt", StringComparison.Ordinal));
        Assert.Single(shallow);
    }

    [Fact]
    public async Task ASignInThatIsNotCompletedConnectsNoAccount()
    {
        // With approve false, UserAgent reports the browser as closed without a sign-in.
        using var context = CreateContext(approve: false);
        using var scope = context.Services.CreateScope();
        var provider = scope.ServiceProvider.GetRequiredService<ICloudStorageProviderRegistry>().GetProvider(CloudStorageProviderIds.OneDrive)!;

        var result = await provider.AuthorizeAsync(new CloudStorageLocation(CloudStorageProviderIds.OneDrive));

        Assert.True(result.IsCanceled);
        Assert.Null(result.Account);
    }

    [Fact]
    public async Task AnExpiredTokenIsRefreshedAndKept()
    {
        using var context = CreateContext(approve: true);
        using var scope = context.Services.CreateScope();
        var provider = scope.ServiceProvider.GetRequiredService<ICloudStorageProviderRegistry>().GetProvider(CloudStorageProviderIds.GoogleDrive)!;
        var store = scope.ServiceProvider.GetRequiredService<ICloudStorageTokenStore>();
        var connected = await provider.AuthorizeAsync(new CloudStorageLocation(CloudStorageProviderIds.GoogleDrive));
        var stale = (await store.GetAsync(CloudStorageProviderIds.GoogleDrive, connected.AccessKey))!;
        // Backdating the expiry by one minute makes the next call refresh. The test then checks
        // that the store holds a new token with a future expiry.
        await store.StoreAsync(stale with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-1) });

        // No root is given, so the path is taken from the top of the drive.
        var file = await provider.ResolveFileAsync(new CloudStorageLocation(CloudStorageProviderIds.GoogleDrive, connected.AccessKey), "Docs/a.txt");

        var fresh = (await store.GetAsync(CloudStorageProviderIds.GoogleDrive, connected.AccessKey))!;
        Assert.Equal("a.txt", file!.Name);
        Assert.NotEqual(stale.AccessToken, fresh.AccessToken);
        Assert.True(fresh.ExpiresAt > DateTimeOffset.UtcNow);
    }

    [Theory]
    [InlineData(CloudStorageProviderIds.GoogleDrive)]
    [InlineData(CloudStorageProviderIds.OneDrive)]
    public async Task ATokenTheServerRefusesFailsLookupAndListingInsteadOfFindingNothing(string providerId)
    {
        using var context = CreateContext(approve: true);
        using var scope = context.Services.CreateScope();
        var provider = scope.ServiceProvider.GetRequiredService<ICloudStorageProviderRegistry>().GetProvider(providerId)!;
        var store = scope.ServiceProvider.GetRequiredService<ICloudStorageTokenStore>();
        var connected = await provider.AuthorizeAsync(new CloudStorageLocation(providerId));
        var credential = (await store.GetAsync(providerId, connected.AccessKey))!;
        // Only the access token is replaced; the expiry stays valid, so no refresh happens and the
        // stub rejects the request.
        await store.StoreAsync(credential with { AccessToken = "revoked" });
        var location = new CloudStorageLocation(providerId, connected.AccessKey, "Docs");

        await Assert.ThrowsAsync<HttpRequestException>(() => provider.ResolveFileAsync(location, "a.txt").AsTask());
        // Enumeration is lazy, so the failure only surfaces once the sequence is iterated.
        await Assert.ThrowsAsync<HttpRequestException>(async () =>
        {
            await foreach (var _ in provider.EnumerateFilesAsync(location))
            {
            }
        });
    }

    private AppTestContext CreateContext(bool approve)
    {
        var context = new AppTestContext(options =>
        {
            options.CloudStorageServerUrl = _stub.BaseUrl;
            options.ConfigureCloudStorage = cloud =>
            {
                cloud.GoogleDriveClientId = "google-test-client";
                cloud.OneDriveClientId = "onedrive-test-client";
            };
        });
        // Registered after the context's own services, so this IOAuthBrowser is the one
        // GetRequiredService returns.
        context.Services.AddScoped<IOAuthBrowser>(services => new UserAgent(approve, services.GetRequiredService<HttpClient>(), _stub.BaseUrl));
        return context;
    }

    /// <summary>
    /// Plays the user at the browser: follows the sign-in page (which the stub approves at once)
    /// back to the loopback redirect, or closes it without signing in.
    /// </summary>
    private sealed class UserAgent(bool approve, HttpClient http, string stubUrl) : IOAuthBrowser
    {
        /// <summary>
        /// Returning false stands for a closed browser. For approval, the URI is rewritten onto the
        /// stub: host h and path p become {stubUrl}/h/p with the query kept. The GET is not awaited
        /// and uses CancellationToken.None, so OpenAsync returns true at once while the provider
        /// waits for the stub's redirect to its loopback address.
        /// </summary>
        public Task<bool> OpenAsync(Uri authorizationUri, CancellationToken cancellationToken)
        {
            if (!approve)
            {
                return Task.FromResult(false);
            }

            var page = new Uri($"{stubUrl}/{authorizationUri.Host}{authorizationUri.PathAndQuery}");
            _ = http.GetAsync(page, CancellationToken.None);
            return Task.FromResult(true);
        }
    }
}
