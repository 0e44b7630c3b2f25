/*
 * Renders each diagnostics tab and the diagnostics page over the app's real service registration,
 * feeding them input made in the test: log calls, records files written into the context's
 * diagnostics folder, and settings changes. Tabs that read records files get those files before
 * rendering, so the first render already sees them. Live tabs are checked with WaitForAssertion,
 * which retries within the ten-second bound until asynchronous updates reach the markup.
 */
using System.Runtime.InteropServices;
using BrinoRex.App.Views.Diagnostics;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Core.Services.Diagnostics;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BrinoRex.App.Tests.Diagnostics;

/// <summary>
/// The diagnostics tabs over the program's own registration, each on input made here.
/// </summary>
public sealed class DiagnosticsTabsTests : IDisposable
{
    private readonly AppTestContext _context = new();

    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private IBrinoRexLocalizer L => _context.Services.GetRequiredService<IBrinoRexLocalizer>();

    /// <summary>
    /// Passes this context's localizer as the tab's L parameter.
    /// </summary>
    private IRenderedComponent<T> RenderTab<T>() where T : IComponent =>
        _context.Render<T>(parameters => parameters.TryAdd("L", L));

    /// <summary>
    /// Returns a path in the diagnostics folder under the context's app data directory, creating
    /// the folder first so the file can be written.
    /// </summary>
    private string DiagnosticsFile(string name)
    {
        string folder = Path.Combine(_context.AppDataDirectory, "diagnostics");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, name);
    }

    [Fact]
    public void DiagnosticsPageShowsEveryTabAndAdvancedOnlyWhenExperimental()
    {
        var page = _context.Render<BrinoRex.App.Pages.DiagnosticsPage>();
        string[] tabs = ["system", "performance", "model-routing", "agent-failures", "logs", "advisories", "network", "validation-evidence", "capture"];
        // Tabs appear in this fixed order, each identified by data-tab-id.
        Assert.Equal(tabs, page.FindAll("[role=tab]").Select(tab => tab.GetAttribute("data-tab-id")));

        foreach (string id in tabs.Reverse())
        {
            page.Find($"[data-tab-id='{id}']").Click();
            // Each tab's content carries an sx-diag- class named after its id, except system,
            // whose class is system-info, and validation-evidence, whose class is evidence.
            page.WaitForAssertion(() => Assert.Contains("sx-diag-" + (id == "system" ? "system-info" : id == "validation-evidence" ? "evidence" : id), page.Markup), Wait);
        }

        // The advanced tab exists only once experimental features are on; Find throws until the
        // page re-renders, so the click sits inside the wait.
        _context.Services.GetRequiredService<IAppSettingsService>().ExperimentalEnabled = true;
        page.WaitForAssertion(() => page.Find("[data-tab-id='advanced']").Click(), Wait);
        page.WaitForAssertion(() => Assert.Contains("sx-diag-advanced", page.Markup), Wait);
    }

    [Fact]
    public void SystemTabShowsTheRunningProcessAndForcesACollection()
    {
        var tab = RenderTab<SxDiagSystemInfo>();

        Assert.Contains(RuntimeInformation.FrameworkDescription, tab.Markup);
        Assert.Contains(Environment.ProcessId.ToString(), tab.Markup);
        // Reads the value cell of the generation-2 collection row.
        string Gen2() => tab.FindAll(".sx-diag-info-row").First(row => row.TextContent.Contains(L["Diagnostics.System.Gen2"])).QuerySelector(".sx-diag-value")!.TextContent;
        int before = int.Parse(Gen2());

        // A forced collection raises the gen-2 count, and the row shows the new value without a
        // wait.
        tab.FindAll("button").First(button => button.TextContent.Contains(L["Diagnostics.System.ForceGC"])).Click();

        Assert.True(int.Parse(Gen2()) > before);
    }

    [Fact]
    public void PerformanceTabShowsLiveFiguresOfTheProcess()
    {
        var tab = RenderTab<SxDiagPerformance>();

        string WorkingSet() => tab.FindAll(".sx-diag-info-row").First(row => row.TextContent.Contains("Working set")).QuerySelector(".sx-diag-value")!.TextContent;
        // Working set is shown as a whole number or one with a single decimal, followed by a unit,
        // for example 12.5 MB.
        Assert.Matches(@"^\d+(\.\d)? (KB|MB|GB)$", WorkingSet());
        Assert.Contains(" %", tab.Markup);
        // The action button refreshes the figures, and the format still holds afterwards.
        tab.Find(".sx-diag-performance-actions button").Click();
        Assert.Matches(@"^\d+(\.\d)? (KB|MB|GB)$", WorkingSet());
    }

    [Fact]
    public void LogsTabShowsTheProgramsLogLinesLiveAndFiltersBySeverity()
    {
        var logger = _context.Services.GetRequiredService<ILogger<DiagnosticsTabsTests>>();
        // This line is logged before the tab renders and must still appear, so the tab shows
        // earlier entries as well as live ones.
        logger.LogWarning("disk almost full on {Drive}", "D:");
        var tab = RenderTab<SxDiagLogs>();

        logger.LogInformation("sync finished in {Ms} ms", 42);

        tab.WaitForAssertion(() => Assert.Contains("sync finished in 42 ms", tab.Markup), Wait);
        Assert.Contains("disk almost full on D:", tab.Markup);
        // Each line shows its logger category, here the full name of this test class.
        Assert.Contains(typeof(DiagnosticsTabsTests).FullName!, tab.Markup);

        tab.Find("select").Change("3"); // "", Debug, Info, Warning
        // Choosing Warning hides the Info line but keeps the warning.
        Assert.Contains("disk almost full on D:", tab.Markup);
        Assert.DoesNotContain("sync finished in 42 ms", tab.Markup);

        tab.FindAll("button").First(button => button.TextContent.Contains(L["Diagnostics.Logs.Clear"])).Click();
        Assert.DoesNotContain("disk almost full", tab.Markup);
    }

    [Fact]
    public void CaptureTabTakesACaptureWithIdTimeAndJson()
    {
        var tab = RenderTab<SxDiagCapture>();

        // Taking a capture adds exactly one entry to the service's history, shown both in the list
        // and as JSON in the text area.
        tab.Find(".sx-diag-capture button").Click();

        var capture = Assert.Single(_context.Services.GetRequiredService<IDiagnosticsCaptureService>().GetHistory());
        Assert.StartsWith("cap-", capture.Id);
        Assert.Contains(capture.Id, tab.Find(".sx-diag-capture-row").TextContent);
        Assert.Contains(capture.Timestamp.ToString("yyyy-MM-dd HH:mm:ss"), tab.Markup);
        // The text area's content may sit in its value attribute or in its text, so both are read.
        string json = tab.Find("textarea").GetAttribute("value") ?? tab.Find("textarea").TextContent;
        // The JSON has a space after each colon, as indented output does.
        Assert.Contains($"\"id\": \"{capture.Id}\"", json);
        Assert.Contains(RuntimeInformation.FrameworkDescription, json);
    }

    [Fact]
    public void AdvisoriesTabReadsTheAgentsRecordsNewestFirstFiltersAndClears()
    {
        // Four lines: three advisories and one line that is not JSON, which the tab skips.
        File.WriteAllLines(DiagnosticsFile(DiagnosticsOptions.AdvisoryLogFileName),
        [
            """{"sequence":1,"severity":"info","code":"route.visited","route":"/notes","source":"agent","timestampUtc":"2026-01-01T10:00:00Z"}""",
            """{"sequence":2,"severity":"WARN","code":"tool.missing","title":"No export tool","source":"agent","path":"tools/export","timestampUtc":"2026-01-01T11:00:00Z","metrics":{"totalTokens":1200,"toolFailedCount":2}}""",
            "not json",
            """{"sequence":3,"severity":"critical","code":"route.crash","source":"shell","timestampUtc":"2026-01-01T12:00:00Z"}""",
        ]);
        var tab = RenderTab<SxDiagAdvisories>();

        var entries = tab.FindAll(".sx-diag-advisory-entry");
        // Entries are sorted by sequence, highest first.
        Assert.Equal(["#3", "#2", "#1"], entries.Select(entry => entry.QuerySelector(".sx-diag-advisory-seq")!.TextContent.Trim()));
        // The uppercase WARN severity gets the warning style, and the metrics object is rendered
        // as token and tool-failure counts.
        Assert.Contains("sx-diag-advisory-warning", entries[1].ClassName);
        Assert.Contains("tokens: 1200 · tool failures: 2", entries[1].TextContent);
        // Three shown out of three read; the malformed line is not counted.
        Assert.Contains(L["Diagnostics.Advisories.Count", 3, 3], tab.Markup);

        // The filter works as a minimum severity: choosing warning keeps both the warning and the
        // critical entry.
        tab.Find("select").Change("2"); // "", info, warning, critical
        Assert.Equal(2, tab.FindAll(".sx-diag-advisory-entry").Count);

        tab.FindAll("button").First(button => button.TextContent.Contains(L["Diagnostics.Logs.Clear"])).Click();
        Assert.Empty(tab.FindAll(".sx-diag-advisory-entry"));
        // Clear also truncates the records file to zero bytes.
        Assert.Equal(0, new FileInfo(DiagnosticsFile(DiagnosticsOptions.AdvisoryLogFileName)).Length);
    }

    [Fact]
    public void AgentFailuresTabGroupsTheAgentsRecords()
    {
        var now = DateTimeOffset.UtcNow;
        // One critical advisory with a capability and one info note, both on /notes.
        File.WriteAllLines(DiagnosticsFile(DiagnosticsOptions.AdvisoryLogFileName),
        [
            $$"""{"severity":"critical","code":"export.failed","route":"/notes","capabilityId":"files.export","recommendation":"Add an export tool.","timestampUtc":"{{now.AddMinutes(-5):O}}"}""",
            $$"""{"severity":"info","code":"note","route":"/notes","timestampUtc":"{{now.AddMinutes(-4):O}}"}""",
        ]);
        // Three runs: one failed with an error, one completed slowly at 45,000 ms, and one fast
        // completed run on another model.
        File.WriteAllLines(DiagnosticsFile(DiagnosticsOptions.AgentRunTelemetryFileName),
        [
            $$"""{"providerId":"openai","modelId":"gpt-4o","route":"/notes","terminalStatus":"Failed","error":"tool timeout","userGoal":"export my notes","timestampUtc":"{{now.AddMinutes(-3):O}}"}""",
            $$"""{"providerId":"openai","modelId":"gpt-4o","terminalStatus":"Completed","fullUserVisibleLatencyMs":45000,"timestampUtc":"{{now.AddMinutes(-2):O}}"}""",
            $$"""{"providerId":"local","modelId":"tiny","terminalStatus":"Completed","fullUserVisibleLatencyMs":900,"timestampUtc":"{{now.AddMinutes(-1):O}}"}""",
        ]);

        var tab = RenderTab<SxDiagAgentFailures>();

        // The first four metric cards read 1, 3, 1, 1, which match the failure advisories, runs,
        // failed runs and slow runs in these records.
        Assert.Equal(["1", "3", "1", "1"], tab.FindAll(".sx-diag-agent-failures__metric").Take(4).Select(card => card.Children[1].TextContent.Trim()));
        var tasks = tab.FindAll(".sx-diag-agent-failures__task");
        // The first task belongs to /notes, and one task names the capability files.export.
        Assert.Contains("/notes", tasks[0].TextContent);
        Assert.Contains(tasks, task => task.TextContent.Contains("files.export"));
        Assert.Contains("openai/gpt-4o", tab.Markup);
        // The fast, successful model yields no slow point and no failure, so it is absent from the
        // markup.
        Assert.DoesNotContain("local/tiny", tab.Markup);
        // Two recent failures come from these records, and the failed run's error text is among
        // them.
        Assert.Equal(2, tab.FindAll(".sx-diag-agent-failures__recent-item").Count);
        Assert.Contains("tool timeout", tab.Find(".sx-diag-agent-failures__recent").TextContent);
    }

    [Fact]
    public void ModelRoutingTabMergesConfiguredModelsWithRunTelemetry()
    {
        // Picks the first configured provider that has a model, and takes its first listed model
        // or else its default, so the telemetry matches a model from the catalog.
        var provider = _context.Services.GetRequiredService<IAiConfigService>().AvailableProviders.First(p => p.HasModel);
        string catalogModel = provider.Models.FirstOrDefault() ?? provider.DefaultModel!;
        var now = DateTimeOffset.UtcNow;
        // One run for that catalog model with 1500 ms planning latency, and one failed run for a
        // model that no provider lists.
        File.WriteAllLines(DiagnosticsFile(DiagnosticsOptions.AgentRunTelemetryFileName),
        [
            $$"""{"providerId":"{{provider.Id}}","modelId":"{{catalogModel}}","terminalStatus":"Completed","modelPlanningLatencyMs":1500,"timestampUtc":"{{now.AddMinutes(-2):O}}"}""",
            $$"""{"providerId":"lab","modelId":"experimental-1","terminalStatus":"Failed","userGoal":"summarize inbox","routePolicy":"fastest","timestampUtc":"{{now.AddMinutes(-1):O}}"}""",
        ]);

        var tab = RenderTab<SxDiagModelRouting>();

        // The unlisted model from telemetry appears with its user goal, and the health-only label
        // is shown; the catalog model shows its planning latency as 1500ms.
        tab.WaitForAssertion(() => Assert.Contains("experimental-1", tab.Markup), Wait);
        Assert.Contains("summarize inbox", tab.Markup);
        Assert.Contains("health-only", tab.Markup);
        Assert.Contains(catalogModel, tab.Markup);
        Assert.Contains("1500ms", tab.Markup);
    }

    public void Dispose() => _context.Dispose();
}
