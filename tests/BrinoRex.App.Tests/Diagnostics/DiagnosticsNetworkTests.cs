/*
 * Drives the diagnostics network tab, the local diagnostics endpoint control and the
 * validation-evidence tab through bUnit renders, and checks each against real HTTP traffic.
 * Successful requests go to the shared stub server. Failing requests go to loopback port 1, where
 * nothing listens, so the failure is certain. Every test builds its own AppTestContext, resolves
 * services from it and renders tabs with that context's localizer; the context is disposed after
 * each test. The evidence tests first add and activate a server profile whose data server is
 * either the stub or the dead port, and the upload goes to that data server.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using BrinoRex.App.Views.Diagnostics;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Core.Services.Diagnostics;
using BrinoRex.Core.ValidationEvidence;
using BrinoRex.Identity.ServerProfile;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Diagnostics;

/// <summary>
/// The network tab, the local diagnostics endpoint and the validation-evidence upload, against the
/// stub server and real loopback ports.
/// </summary>
public sealed class DiagnosticsNetworkTests : IClassFixture<StubServerFixture>, IDisposable
{
    /// <summary>
    /// One stub server shared by every test in this class through the xUnit class fixture; its
    /// BaseUrl is the target of the requests that succeed.
    /// </summary>
    private readonly StubServerFixture _stub;
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets a fresh context with its
    /// own services and app data directory, released in Dispose.
    /// </summary>
    private readonly AppTestContext _context = new();

    public DiagnosticsNetworkTests(StubServerFixture stub) => _stub = stub;

    /// <summary>
    /// Upper bound for each WaitForAssertion, which retries until asynchronous render or service
    /// work catches up.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private IBrinoRexLocalizer L => _context.Services.GetRequiredService<IBrinoRexLocalizer>();

    /// <summary>
    /// Tabs take the localizer as their L parameter; TryAdd supplies this context's one, so text
    /// checks compare against the same strings.
    /// </summary>
    private IRenderedComponent<T> RenderTab<T>() where T : IComponent =>
        _context.Render<T>(parameters => parameters.TryAdd("L", L));

    [Fact]
    public async Task NetworkTabShowsTheProgramsOwnRequests()
    {
        var tab = RenderTab<SxDiagNetwork>();
        var client = _context.Services.GetRequiredService<HttpClient>();

        using var response = await client.GetAsync(_stub.BaseUrl + "/health");
        // Port 1 on loopback refuses the connection, so this request throws and should be logged
        // as an error entry.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("http://127.0.0.1:1/unreachable"));

        // Entries are listed newest first: the failed request, made second, is entries[0] and the
        // health check is entries[1].
        tab.WaitForAssertion(() => Assert.Equal(2, tab.FindAll(".sx-diag-network-entry").Count), Wait);
        var entries = tab.FindAll(".sx-diag-network-entry");
        Assert.Contains("ERR", entries[0].TextContent);
        Assert.Contains(_stub.BaseUrl + "/health", entries[1].TextContent);
        Assert.Contains("GET", entries[1].TextContent);
        Assert.Contains("200", entries[1].TextContent);
        Assert.Matches(@"\d+ms", entries[1].QuerySelector(".sx-diag-duration")!.TextContent);
        // The stub's JSON reply is chunked (no Content-Length); its size shows all the same.
        Assert.Equal($"{response.Content.Headers.ContentLength} B", entries[1].QuerySelector(".sx-diag-size")?.TextContent.Trim());

        // Clearing empties the list at once, without a wait.
        tab.FindAll("button").First(button => button.TextContent.Contains(L["Diagnostics.Logs.Clear"])).Click();
        Assert.Empty(tab.FindAll(".sx-diag-network-entry"));
    }

    [Fact]
    public async Task EndpointStartsOnTheSetPortFallsBackWhenBusyAndStops()
    {
        var tab = RenderTab<SxDiagEndpointControl>();
        var endpoint = _context.Services.GetRequiredService<IDiagnosticsEndpointService>();
        var settings = _context.Services.GetRequiredService<IAppSettingsService>();
        // Port 0 lets the OS pick a free port; keeping this listener open holds that port busy for
        // the endpoint.
        using var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        int busyPort = ((IPEndPoint)busy.LocalEndpoint).Port;

        // 70000 is above the TCP maximum of 65535, so the input shows the invalid-port message.
        tab.Find("input").Change("70000");
        Assert.Contains(L["Diagnostics.Endpoint.PortInvalid"], tab.Markup);

        tab.Find("input").Change(busyPort.ToString());
        Assert.DoesNotContain(L["Diagnostics.Endpoint.PortInvalid"], tab.Markup);
        // A valid port is saved straight into settings even though it is busy.
        Assert.Equal(busyPort, settings.DiagnosticsEndpointPort);
        tab.Find(".sx-diag-endpoint-action-panel button").Click();

        // The busy port cannot be bound, so the service falls back to another port; CurrentPort
        // holds the port actually used, and the markup names both ports.
        tab.WaitForAssertion(() => Assert.True(endpoint.IsRunning), Wait);
        int port = endpoint.CurrentPort!.Value;
        Assert.NotEqual(busyPort, port);
        tab.WaitForAssertion(() => Assert.Contains(string.Format(L["Diagnostics.Endpoint.PortFallback"], busyPort, port), tab.Markup), Wait);
        Assert.Contains($"http://localhost:{port}/api/diag/system", tab.Find(".sx-diag-endpoint-list").TextContent);

        using var http = new HttpClient();
        var system = await http.GetFromJsonAsync<JsonElement>($"http://127.0.0.1:{port}/api/diag/system");
        Assert.Equal(Environment.ProcessId, system.GetProperty("os").GetProperty("processId").GetInt32());
        // A path with .. segments aimed outside the artifacts area gets 404 instead of file
        // content.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{port}/api/diag/artifacts?path=../../etc/passwd")).StatusCode);

        // The same button now stops the endpoint, after which CurrentPort is null.
        tab.Find(".sx-diag-endpoint-action-panel button").Click();
        tab.WaitForAssertion(() => Assert.False(endpoint.IsRunning), Wait);
        Assert.Null(endpoint.CurrentPort);
        using var fresh = new HttpClient();
        // A new client has no pooled connection to the old port, so the request must connect
        // afresh and fails because nothing listens there any more.
        await Assert.ThrowsAsync<HttpRequestException>(() => fresh.GetAsync($"http://127.0.0.1:{port}/api/diag"));
    }

    [Fact]
    public async Task ValidationEvidenceIsQueuedAndUploadedToTheDataServer()
    {
        var profiles = _context.Services.GetRequiredService<IServerProfileService>();
        var profile = await profiles.AddProfileAsync(new ServerProfile { Name = "stub", DataServer = new EndpointConfig { Url = _stub.BaseUrl } });
        await profiles.ActivateProfileAsync(profile.Id);
        var reporter = _context.Services.GetRequiredService<IValidationEvidenceReporter>();
        // With opt-in still off, RecordAsync returns false and queues nothing.
        Assert.False(await reporter.RecordAsync("sync", "push", "https", ValidationEvidenceOutcome.Succeeded));

        var tab = RenderTab<SxDiagValidationEvidence>();
        // Ticking the setting box turns opt-in on; the wait covers the case where the box is not
        // rendered yet.
        tab.WaitForAssertion(() => tab.Find(".sx-diag-evidence-setting input").Change(true), Wait);
        Assert.True(await reporter.RecordAsync("sync", "pull-changes", "https", ValidationEvidenceOutcome.RecoveryRequired, detail: "retried once"));
        tab.FindAll("button").First(button => button.TextContent.Contains(L["Diagnostics.Refresh"])).Click();
        tab.WaitForAssertion(() => Assert.Contains("sync / pull-changes", tab.Find(".sx-diag-evidence-list").TextContent), Wait);

        // Retry uploads the queue; the sent message counts 1 because only the record made after
        // opt-in was queued.
        tab.FindAll("button").First(button => button.TextContent.Contains(L["Diagnostics.Evidence.Retry"])).Click();

        tab.WaitForAssertion(() => Assert.Contains(L["Diagnostics.Evidence.Sent", 1], tab.Markup), Wait);
        Assert.Equal(0, (await reporter.GetStatusAsync()).QueueCount);
        using var http = new HttpClient();
        // The stub keeps each batch it receives, so the uploaded item's capability and detail can
        // be read back from it.
        var kept = await http.GetFromJsonAsync<JsonElement>(_stub.BaseUrl + "/api/validation-evidence/batches");
        Assert.Contains(kept.EnumerateArray(), row =>
            row.GetProperty("item").GetProperty("capability").GetString() == "pull-changes"
            && row.GetProperty("item").GetProperty("detail").GetString() == "retried once");
    }

    [Fact]
    public async Task FailedUploadKeepsTheQueueCountsTheAttemptAndShowsTheReason()
    {
        var profiles = _context.Services.GetRequiredService<IServerProfileService>();
        // Data server on loopback port 1, so the upload cannot connect.
        var profile = await profiles.AddProfileAsync(new ServerProfile { Name = "down", DataServer = new EndpointConfig { Url = "http://127.0.0.1:1" } });
        await profiles.ActivateProfileAsync(profile.Id);
        var reporter = _context.Services.GetRequiredService<IValidationEvidenceReporter>();
        await reporter.SetOptInAsync(true);
        await reporter.RecordAsync("sync", "push", "https", ValidationEvidenceOutcome.Failed);

        // FlushAsync reports the failed upload instead of throwing; the item stays queued with one
        // attempt counted, and the failure is kept as the recent upload.
        var result = await reporter.FlushAsync();

        Assert.False(result!.Succeeded);
        var status = await reporter.GetStatusAsync();
        Assert.Equal(1, Assert.Single(status.Queue).AttemptCount);
        Assert.False(status.RecentUpload!.Succeeded);
        var tab = RenderTab<SxDiagValidationEvidence>();
        tab.WaitForAssertion(() => Assert.NotEmpty(tab.FindAll(".sx-diag-evidence-failure")), Wait);

        // Delete drops the queued item, leaving the queue empty.
        tab.FindAll("button").First(button => button.TextContent.Contains(L["Diagnostics.Evidence.Delete"])).Click();
        tab.WaitForAssertion(() => Assert.Equal(0, (reporter.GetStatusAsync().Result).QueueCount), Wait);
    }

    public void Dispose() => _context.Dispose();
}
