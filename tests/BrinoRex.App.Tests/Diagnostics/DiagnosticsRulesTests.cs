/*
 * Checks the rules behind the diagnostics tabs directly on their models and services, without
 * rendering. It covers how agent failures are counted and grouped, when a model cools down, and
 * how the log and network buffers drop old entries. The cool-down test writes telemetry lines into
 * the context's diagnostics folder and reads them back through the routing service.
 */
using BrinoRex.App.Views.Diagnostics;
using BrinoRex.Core.Services.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Diagnostics;

/// <summary>
/// The rules the diagnostics tabs rest on: grouping of agent failures, model cool-down, bounded
/// buffers and the records files.
/// </summary>
public sealed class DiagnosticsRulesTests : IDisposable
{
    private readonly AppTestContext _context = new();

    /// <summary>
    /// Builds a run for provider p, by default on model m1 with 1000 ms latency and a timestamp one
    /// minute old.
    /// </summary>
    private static DiagnosticsAgentRunTelemetryRecord Run(string status, string model = "m1", long? latency = 1000, int minutesAgo = 1) => new()
    {
        ProviderId = "p",
        ModelId = model,
        TerminalStatus = status,
        FullUserVisibleLatencyMs = latency,
        TimestampUtc = DateTimeOffset.UtcNow.AddMinutes(-minutesAgo)
    };

    [Fact]
    public void AgentFailuresCountOnlyRealFailuresAndGiveUniqueTasksWithKnownPriorities()
    {
        DiagnosticsAdvisoryRecord[] advisories =
        [
            new() { Severity = "error", Code = "a", Route = "/x", CapabilityId = "cap" },
            new() { Severity = "warning", Code = "b", Route = "/x", CapabilityId = "cap" },
            new() { Severity = "info", Code = "c", Route = "/y" },
        ];
        DiagnosticsAgentRunTelemetryRecord[] runs =
        [
            Run("Cancelled"), Run("Completed", latency: 31_000), Run("TimedOut", model: "m2"), Run(null!, model: "m3"),
        ];

        var snapshot = SxDiagAgentFailuresModel.BuildSnapshot(advisories, runs);

        // Among the runs only TimedOut counts as failed, while Cancelled and a null status do not.
        // Only the Completed run at 31,000 ms counts as slow, since the others keep 1000 ms. Error
        // and warning advisories count as failures; info does not.
        Assert.Equal((3, 2, 4, 1, 1), (snapshot.AdvisoryCount, snapshot.FailureAdvisoryCount, snapshot.RunCount, snapshot.FailedRunCount, snapshot.SlowRunCount));
        Assert.Equal(snapshot.RecommendedTasks.Count, snapshot.RecommendedTasks.Select(task => task.Id).Distinct().Count());
        Assert.All(snapshot.RecommendedTasks, task => Assert.Contains(task.Priority, new[] { "critical", "high", "medium", "slow" }));
        // Both failure advisories name capability cap, so they form one gap rated critical; route
        // /y carries only an info advisory and gets no cluster.
        Assert.Equal("critical", Assert.Single(snapshot.CapabilityGaps).Severity);
        Assert.DoesNotContain(snapshot.RouteClusters, cluster => cluster.Route == "/y");
        Assert.Equal(["p/m2", "p/m1"], snapshot.ModelSlowPoints.Select(point => $"{point.ProviderId}/{point.ModelId}"));
        Assert.Equal(3, snapshot.RecentFailures.Count);
    }

    [Fact]
    public async Task ModelCoolsDownAfterThreeRecentFailuresInARowUntilItCompletesAgain()
    {
        string folder = Path.Combine(_context.AppDataDirectory, "diagnostics");
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, DiagnosticsOptions.AgentRunTelemetryFileName);
        // Writes one telemetry JSON line for provider p with the given model, status and age in
        // minutes.
        string Line(string model, string status, int minutesAgo) =>
            $$"""{"providerId":"p","modelId":"{{model}}","terminalStatus":"{{status}}","timestampUtc":"{{DateTimeOffset.UtcNow.AddMinutes(-minutesAgo):O}}"}""";
        File.WriteAllLines(file,
        [
            Line("hot", "Failed", 3), Line("hot", "Failed", 2), Line("hot", "Failed", 1),
            Line("old", "Failed", 30), Line("old", "Failed", 29), Line("old", "Failed", 28),
            Line("back", "Failed", 4), Line("back", "Failed", 3), Line("back", "Failed", 2), Line("back", "Completed", 1),
        ]);
        var routing = _context.Services.GetRequiredService<IDiagnosticsModelRoutingService>();

        // Only provider p is kept, since the snapshot can list other models as well.
        var models = (await routing.GetSnapshotAsync()).Models.Where(model => model.ProviderId == "p").ToDictionary(model => model.ModelId);

        // hot failed three times within the last three minutes and is cooling down. old failed
        // three times 28 to 30 minutes ago, so its count stays 3 but the cool-down has lapsed.
        // back completed after its failures, which resets its count to 0.
        Assert.True(models["hot"].IsCoolingDown);
        Assert.Equal(3, models["old"].ConsecutiveFailures);
        Assert.False(models["old"].IsCoolingDown);
        Assert.Equal((0, 1), (models["back"].ConsecutiveFailures, models["back"].SuccessCount));
    }

    [Fact]
    public void BuffersKeepTheNewestEntriesOnly()
    {
        // The log buffer holds two entries and the network buffer one, so later adds push out the
        // oldest.
        var options = new DiagnosticsOptions { MaxLogEntries = 2, MaxNetworkEntries = 1 };
        var logs = new LogCollectorService(options);
        var network = new NetworkMonitorService(options);

        foreach (var text in new[] { "one", "two", "three" })
        {
            logs.Add(new LogEntry(DateTimeOffset.Now, LogSeverity.Info, text));
            network.Record(new NetworkRequestEntry(DateTimeOffset.Now, "GET", "http://127.0.0.1/" + text, 200, null, 1, null));
        }

        Assert.Equal(["three", "two"], logs.GetLogs().Select(entry => entry.Message));
        Assert.Equal("http://127.0.0.1/three", Assert.Single(network.GetRequests()).Url);
        // The text filter TW matches two regardless of case; three does not contain it, and one
        // was already dropped.
        Assert.Equal(["two"], logs.GetLogs(LogSeverity.Info, "TW").Select(entry => entry.Message));
    }

    public void Dispose() => _context.Dispose();
}
