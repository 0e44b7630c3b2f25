// Stand-in for the remote servers: builds the stub server's web application, so that it can run
// on its own (Program.cs) or inside a test on a free loopback port.
namespace BrinoRex.StubServer;

/// <summary>
/// Builds the stub server: every stand-in endpoint group over one in-memory state.
/// </summary>
public static class StubServerApp
{
    public static WebApplication Build(string[] args, Action<StubServerOptions>? configure = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        var options = new StubServerOptions();
        builder.Configuration.GetSection("StubServer").Bind(options);
        configure?.Invoke(options);
        builder.Services.AddSingleton(options);

        var app = builder.Build();
        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));
        DiscoveryEndpoints.Map(app);
        AuthServerEndpoints.Map(app);
        DataServerEndpoints.Map(app);
        DriveEndpoints.Map(app);
        ValidationEvidenceEndpoints.Map(app);
        NotificationInboxEndpoints.Map(app);
        return app;
    }
}

/// <summary>
/// Settings of the stub server (section "StubServer" of its configuration, or set by a test).
/// </summary>
public sealed class StubServerOptions
{
    /// <summary>Gets or sets the folder whose files the Drive and OneDrive stand-ins serve.</summary>
    public string? DriveFolder { get; set; }
}
