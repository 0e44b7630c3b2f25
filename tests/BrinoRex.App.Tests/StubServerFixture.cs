using BrinoRex.StubServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests;

/// <summary>
/// Runs the stub server in-process on a free loopback port; <see cref="BaseUrl"/> is where it answers.
/// </summary>
public sealed class StubServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    /// <summary>Gets the folder the Drive and OneDrive stand-ins serve.</summary>
    public string DriveFolder { get; } = Directory.CreateTempSubdirectory("brinorex-drive-").FullName;

    /// <summary>Gets the stub server's base URL, such as http://127.0.0.1:5123.</summary>
    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = StubServerApp.Build(new[] { "--urls", "http://127.0.0.1:0" }, options => options.DriveFolder = DriveFolder);
        await _app.StartAsync();
        var addresses = _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!;
        BaseUrl = addresses.Addresses.First().TrimEnd('/');
    }

    public async Task DisposeAsync()
    {
        if (_app is not null)
        {
            await _app.DisposeAsync();
        }

        Directory.Delete(DriveFolder, recursive: true);
    }
}
