using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>One route the diagnostics endpoint serves.</summary>
public sealed record EndpointInfo(string Method, string Path, string Description);

/// <summary>
/// A local HTTP endpoint (http://localhost:{port}) that serves the diagnostic state to tools on this
/// machine.
/// </summary>
public interface IDiagnosticsEndpointService
{
    /// <summary>Gets whether the endpoint listens.</summary>
    bool IsRunning { get; }

    /// <summary>Gets the port it listens on, or null when stopped.</summary>
    int? CurrentPort { get; }

    /// <summary>Raised after it started or stopped.</summary>
    event Action? StateChanged;

    /// <summary>
    /// Starts listening on loopback at <paramref name="port"/>; null or 0 picks a free port, and a
    /// busy (or otherwise unusable) port falls back to a free one (see <see cref="CurrentPort"/>).
    /// Does nothing when running.
    /// </summary>
    Task StartAsync(int? port = null, CancellationToken cancellationToken = default);

    /// <summary>Stops listening.</summary>
    Task StopAsync();

    /// <summary>Lists the routes served.</summary>
    IReadOnlyList<EndpointInfo> GetEndpoints();
}

/// <summary>
/// <see cref="IDiagnosticsEndpointService"/> on a small Kestrel server bound to 127.0.0.1. Artifacts are
/// served only from inside <see cref="DiagnosticsOptions.DataDirectory"/>.
/// </summary>
public sealed class DiagnosticsEndpointService : IDiagnosticsEndpointService, IAsyncDisposable, IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names, and the converter writes enum values by name
    /// rather than by number.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// GetEndpoints returns this list and /api/diag serves it, but MapRoutes has to be kept in step
    /// with it by hand.
    /// </summary>
    private static readonly IReadOnlyList<EndpointInfo> Endpoints =
    [
        new("GET", "/api/diag", "The routes of this endpoint."),
        new("GET", "/api/diag/system", "System information of the running process."),
        new("GET", "/api/diag/performance", "Live performance figures."),
        new("GET", "/api/diag/logs", "Collected log lines, newest first (?severity=Error&search=text)."),
        new("GET", "/api/diag/network", "HTTP requests the app made, newest first."),
        new("GET", "/api/diag/advisories", "Agent advisory records (?minSeverity=warning&limit=100)."),
        new("GET", "/api/diag/agent-runs", "Agent run telemetry (?limit=100)."),
        new("POST", "/api/diag/capture", "Takes a diagnostics capture and returns it."),
        new("GET", "/api/diag/captures", "The captures taken, newest first."),
        new("GET", "/api/diag/artifacts", "A diagnostics artifact file (?path=...&download=1)."),
    ];

    private readonly ISystemInfoService _system;
    private readonly ILogCollectorService _logs;
    private readonly INetworkMonitorService _network;
    private readonly IDiagnosticsCaptureService _captures;
    private readonly IDiagnosticsAdvisoryLogService? _advisories;
    private readonly IDiagnosticsAgentRunTelemetryService? _runs;
    /// <summary>
    /// Made absolute once here, because the prefix test in ResolveArtifactPath compares full paths
    /// against it.
    /// </summary>
    private readonly string _artifactRoot;
    /// <summary>
    /// Serializes StartAsync and StopAsync, so two concurrent starts cannot both build a server.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly ILogger? _logger;
    private WebApplication? _app;

    public DiagnosticsEndpointService(
        ISystemInfoService system,
        ILogCollectorService logs,
        INetworkMonitorService network,
        IDiagnosticsCaptureService captures,
        DiagnosticsOptions options,
        IDiagnosticsAdvisoryLogService? advisories = null,
        IDiagnosticsAgentRunTelemetryService? runs = null,
        ILogger<DiagnosticsEndpointService>? logger = null)
    {
        _system = system;
        _logs = logs;
        _network = network;
        _captures = captures;
        _advisories = advisories;
        _runs = runs;
        _logger = logger;
        _artifactRoot = Path.GetFullPath(options.DataDirectory);
    }

    /// <inheritdoc />
    public bool IsRunning => _app is not null;

    /// <inheritdoc />
    public int? CurrentPort { get; private set; }

    /// <inheritdoc />
    public event Action? StateChanged;

    /// <inheritdoc />
    public IReadOnlyList<EndpointInfo> GetEndpoints() => Endpoints;

    /// <inheritdoc />
    public async Task StartAsync(int? port = null, CancellationToken cancellationToken = default)
    {
        // Null passes this check and means the same as 0: let the system choose a free port.
        if (port is < 0 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port), port, "A port is 0 to 65535.");
        }

        // The token only cancels the wait for the gate and the server start, not a server that is
        // already running.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An endpoint that is already running is kept even if a different port was asked for,
            // and no StateChanged is raised.
            if (_app is not null)
            {
                return;
            }

            int requested = port ?? 0;
            WebApplication app;
            try
            {
                // A failure on port 0 is not caught and propagates. If a requested port such as
                // 5000 is busy, the catch retries on a port the system chooses.
                app = await StartServerAsync(requested, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException ex) when (requested != 0)
            {
                _logger?.LogWarning("Diagnostics endpoint port {Port} cannot be used ({Reason}); using a free port instead",
                    requested, IsAddressInUse(ex) ? "busy" : ex.Message);
                app = await StartServerAsync(0, cancellationToken).ConfigureAwait(false);
            }

            _app = app;
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
            CurrentPort = new Uri(address).Port;
            _logger?.LogInformation("Diagnostics endpoint listening on http://localhost:{Port}", CurrentPort);
        }
        finally
        {
            _gate.Release();
        }

        // Raised outside the gate, because a handler that calls StartAsync or StopAsync would
        // otherwise wait on a gate that is still held.
        StateChanged?.Invoke();
    }

    /// <inheritdoc />
    public async Task StopAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_app is null)
            {
                return;
            }

            // The fields are cleared before the awaits, so IsRunning and CurrentPort report
            // stopped as soon as the stop begins.
            var app = _app;
            _app = null;
            CurrentPort = null;
            await app.StopAsync().ConfigureAwait(false);
            await app.DisposeAsync().ConfigureAwait(false);
            _logger?.LogInformation("Diagnostics endpoint stopped");
        }
        finally
        {
            _gate.Release();
        }

        StateChanged?.Invoke();
    }

    /// <inheritdoc />
    public ValueTask DisposeAsync() => new(StopAsync());

    /// <inheritdoc />
    public void Dispose() => StopAsync().GetAwaiter().GetResult();

    /// <summary>
    /// Resolves an artifact path (absolute, or relative to the diagnostics folder) and returns it only
    /// when it names an existing file inside the diagnostics folder.
    /// </summary>
    public string? ResolveArtifactPath(string? path)
    {
        // A blank path gives null, which the artifact route turns into 404.
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        string full;
        try
        {
            // A rooted path is taken as is, and a relative one is combined with the data folder.
            // GetFullPath collapses "..", so "../secret.txt" ends up outside the folder and fails
            // the prefix test below.
            full = Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(_artifactRoot, path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // A malformed path is treated the same as a missing file.
            return null;
        }

        // The trailing separator keeps a sibling folder such as "/data/diag-old" from matching the
        // root "/data/diag".
        string root = _artifactRoot.EndsWith(Path.DirectorySeparatorChar) ? _artifactRoot : _artifactRoot + Path.DirectorySeparatorChar;
        // The comparison is ordinal, so it is case-sensitive, and the file has to exist.
        return full.StartsWith(root, StringComparison.Ordinal) && File.Exists(full) ? full : null;
    }

    private async Task<WebApplication> StartServerAsync(int port, CancellationToken cancellationToken)
    {
        // The builder takes no command-line arguments and uses a fixed Production environment.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = [], EnvironmentName = "Production" });
        // With the providers cleared, the server's own ASP.NET Core logging has nowhere to write.
        builder.Logging.ClearProviders();
        // Stops hosting-startup assemblies from being loaded into this server.
        builder.WebHost.UseSetting(WebHostDefaults.PreventHostingStartupKey, "true");
        // Listens on loopback only; port 0 lets the system pick the port.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        // Routes must be mapped before StartAsync.
        MapRoutes(app);
        try
        {
            await app.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A server that failed to start is disposed before the exception leaves, so a retry on
            // port 0 begins with nothing held.
            await app.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        return app;
    }

    private void MapRoutes(WebApplication app)
    {
        app.MapGet("/api/diag", () => Json(Endpoints));
        app.MapGet("/api/diag/system", () => Json(_system.GetSnapshot()));
        app.MapGet("/api/diag/performance", () => Json(_system.GetPerformance()));
        // A valid severity name filters the lines, a blank one returns all lines, and any other
        // value gives 400. Enum.TryParse also accepts numeric text such as "2".
        app.MapGet("/api/diag/logs", (string? severity, string? search) =>
            Enum.TryParse<LogSeverity>(severity, ignoreCase: true, out var level)
                ? Json(_logs.GetLogs(level, search))
                : string.IsNullOrWhiteSpace(severity) ? Json(_logs.GetLogs(null, search)) : Results.BadRequest(new { error = "Unknown severity." }));
        app.MapGet("/api/diag/network", () => Json(_network.GetRequests()));
        // Without the service the route answers 404 with no body. The limit defaults to 100, and
        // the service itself normalizes minSeverity.
        app.MapGet("/api/diag/advisories", (string? minSeverity, int? limit) =>
            _advisories is null
                ? Results.NotFound()
                : Json(_advisories.Query(new DiagnosticsAdvisoryQueryRequest(limit ?? 100, minSeverity))));
        app.MapGet("/api/diag/agent-runs", (int? limit) =>
            _runs is null
                ? Results.NotFound()
                : Json(_runs.Query(new DiagnosticsAgentRunTelemetryQueryRequest(limit ?? 100))));
        // The request's cancellation token is passed to the capture.
        app.MapPost("/api/diag/capture", async (CancellationToken ct) => Json(await _captures.CaptureAsync(ct)));
        app.MapGet("/api/diag/captures", () => Json(_captures.GetHistory()));
        app.MapGet("/api/diag/artifacts", (string? path, string? download) =>
        {
            string? file = ResolveArtifactPath(path);
            if (file is null)
            {
                return Results.NotFound(new { error = "No such artifact." });
            }

            // Extensions the provider does not know are served as application/octet-stream.
            if (!new FileExtensionContentTypeProvider().TryGetContentType(file, out var contentType))
            {
                contentType = "application/octet-stream";
            }

            // Only the exact values "1" or "true" give a download file name; any other value
            // serves the file without one.
            bool asDownload = download is "1" or "true";
            return Results.File(file, contentType, asDownload ? Path.GetFileName(file) : null);
        });
    }

    /// <summary>
    /// Every JSON response goes through the shared options above.
    /// </summary>
    private static IResult Json<T>(T value) => Results.Json(value, JsonOptions);

    /// <summary>
    /// Recognizes a busy port either from the inner socket error code or from the message text; the
    /// result is only used to word the warning.
    /// </summary>
    private static bool IsAddressInUse(Exception ex) =>
        ex.InnerException is SocketException { SocketErrorCode: SocketError.AddressAlreadyInUse }
        || ex.Message.Contains("address already in use", StringComparison.OrdinalIgnoreCase);
}
