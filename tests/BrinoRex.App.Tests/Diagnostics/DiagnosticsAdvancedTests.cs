/*
 * Drives the diagnostics page's advanced tab with bUnit against the services of AppTestContext.
 * RenderAdvancedBesideThePage enables experimental features and renders the full diagnostics page
 * first, so its model is live in SxModelCache and its registered actions exist. The tab is then
 * rendered separately and driven by button text and inputs. The tests cover automation invoke and
 * recording, scenario runs across window presets, PNG screenshots served over the diagnostics HTTP
 * endpoint, and a recorded virtual-input sequence.
 */
using System.Buffers.Binary;
using BrinoRex.App.Views;
using BrinoRex.App.Views.Diagnostics;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Core.Services.Diagnostics;
using BrinoRex.Stubs.Platform;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Diagnostics;

/// <summary>
/// The advanced tab: automation over the registered agent actions, the scenario runner, and the
/// visual-capture and virtual-input stand-ins.
/// </summary>
public sealed class DiagnosticsAdvancedTests : IDisposable
{
    private readonly AppTestContext _context = new();

    /// <summary>
    /// Upper bound for each WaitForAssertion, since the actions complete asynchronously.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private IBrinoRexLocalizer L => _context.Services.GetRequiredService<IBrinoRexLocalizer>();

    private IRenderedComponent<SxDiagAdvanced> RenderAdvancedBesideThePage()
    {
        _context.Services.GetRequiredService<IAppSettingsService>().ExperimentalEnabled = true;
        _context.Render<SxDiagnosticsPage>(parameters => parameters.Add(p => p.L, L));
        return _context.Render<SxDiagAdvanced>(parameters => parameters.Add(p => p.L, L));
    }

    /// <summary>
    /// Throws unless exactly one live diagnostics page model exists, the one created by rendering
    /// the page.
    /// </summary>
    private SxDiagnosticsPageModel PageModel =>
        _context.Services.GetRequiredService<SxModelCache>().LiveModels.OfType<SxDiagnosticsPageModel>().Single();

    /// <summary>
    /// Clicks the first button whose trimmed text equals the localized label, and throws if none
    /// matches.
    /// </summary>
    private static void ClickText(IRenderedComponent<SxDiagAdvanced> tab, string text) =>
        tab.FindAll("button").First(button => button.TextContent.Trim() == text).Click();

    [Fact]
    public void AutomationListsRecordsAndInvokesTheRegisteredActionsOnTheLivePage()
    {
        var tab = RenderAdvancedBesideThePage();
        var automation = _context.Services.GetRequiredService<IAutomationService>();
        Assert.Contains("select-diagnostics-tab", tab.Markup);

        ClickText(tab, L["Diagnostics.Automation.StartRecord"]);
        // The first invoke input takes the full action id, page prefix included; the second input
        // holds scenario JSON.
        tab.FindAll(".sx-diag-invoke-input input")[0].Input("diagnostics.select-diagnostics-tab");
        tab.FindAll("textarea")[0].Input("""{"tabId":"logs"}""");
        ClickText(tab, L["Diagnostics.Automation.Invoke"]);

        tab.WaitForAssertion(() => Assert.Equal("logs", PageModel.ActiveTab), Wait);
        Assert.Contains(L["Diagnostics.Automation.Invoked", "diagnostics.select-diagnostics-tab"], tab.Markup);
        var step = Assert.Single(automation.GetRecording());
        Assert.Equal("diagnostics.select-diagnostics-tab", step.ActionId);
        Assert.Contains("logs", step.ArgumentsJson);

        // A wrong argument name makes the invoke fail with an ArgumentException shown in the error
        // text. The failed call is still recorded, as a second, unsuccessful step.
        tab.FindAll("textarea")[0].Input("""{"tab":"logs"}""");
        ClickText(tab, L["Diagnostics.Automation.Invoke"]);
        tab.WaitForAssertion(() => Assert.Contains("ArgumentException", tab.Find(".sx-diag-error-text").TextContent), Wait);
        Assert.False(automation.GetRecording()[1].Succeeded);
    }

    [Fact]
    public void ScenarioRunsAtTheChosenWindowAndReportsPassOrFailPerStep()
    {
        var tab = RenderAdvancedBesideThePage();
        var runner = _context.Services.GetRequiredService<IScenarioRunnerService>();
        var phone = runner.GetWindowPresets().First(p => p.Name == "Phone");

        tab.FindAll("button").First(button => button.TextContent.StartsWith("Phone (")).Click();
        tab.FindAll(".sx-diag-invoke-input input")[1].Input("""
            {"name":"tabs","steps":[
              {"type":"invoke","action":"select-diagnostics-tab","args":{"tabId":"network"}},
              {"type":"assert","state":"diagnostics.active-tab","equals":"network"},
              {"type":"assert","state":"active-tab","equals":"system"},
              {"type":"wait","ms":1}]}
            """);
        // The second assert expects system while the tab is network, so the run reports FAIL with
        // the actual and expected values. The invoke step has already switched the page by then.
        ClickText(tab, L["Diagnostics.Scenario.Run"]);

        tab.WaitForAssertion(() => Assert.Contains("FAIL", tab.Markup), Wait);
        Assert.Contains("tabs", tab.Markup);
        Assert.Contains("is \"network\", expected \"system\"", tab.Markup);
        Assert.Equal("network", PageModel.ActiveTab);

        // A window step switches the preset mid-run: starting at Phone, the result reports
        // Desktop. active-tab still reads network from the earlier run.
        var passing = runner.ParseJson("""{"name":"ok","steps":[{"type":"window","preset":"Desktop"},{"type":"assert","state":"active-tab","equals":"network"}]}""");
        var result = runner.RunAsync(passing, phone).GetAwaiter().GetResult();
        Assert.True(result.Success);
        Assert.Equal("Desktop", result.Window!.Name);
        // JSON with no name and empty steps is rejected by ParseJson with FormatException.
        Assert.Throws<FormatException>(() => runner.ParseJson("""{"steps":[]}"""));
    }

    [Fact]
    public async Task ScreenshotIsABlankPngOfTheAskedSizeServedByTheEndpointAndInputIsRecorded()
    {
        var endpoint = _context.Services.GetRequiredService<IDiagnosticsEndpointService>();
        // The endpoint is started before capture so the preview src points at its current port.
        await endpoint.StartAsync();
        var tab = RenderAdvancedBesideThePage();

        ClickText(tab, L["Diagnostics.Visual.CaptureScreenshot"]);

        string src = "";
        tab.WaitForAssertion(() => src = tab.Find(".sx-diag-artifact-preview").GetAttribute("src")!, Wait);
        Assert.StartsWith($"http://localhost:{endpoint.CurrentPort}/api/diag/artifacts?path=", src);
        using var http = new HttpClient();
        byte[] png = await http.GetByteArrayAsync(src.Replace("localhost", "127.0.0.1"));
        // 0x89 is the first PNG signature byte. The IHDR width and height are big-endian 32-bit
        // values at byte offsets 16 and 20, so the default capture is 1280 by 720.
        Assert.Equal(0x89, png[0]);
        Assert.Equal(1280, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)));
        Assert.Equal(720, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
        // Adding download=1 makes the endpoint send the file as an attachment, with the PNG media
        // type.
        using var download = await http.GetAsync(src.Replace("localhost", "127.0.0.1") + "&download=1");
        Assert.Equal("attachment", download.Content.Headers.ContentDisposition?.DispositionType);
        Assert.Equal("image/png", download.Content.Headers.ContentType?.MediaType);

        var visual = _context.Services.GetRequiredService<IVisualDiagnosticsService>();
        // Asking the service directly for 64 by 32 yields a file of exactly that size, read from
        // the same header offsets.
        var small = await visual.CaptureScreenshotAsync(new VisualScreenshotRequest("webView", 64, 32));
        Assert.Equal((64, 32), (BinaryPrimitives.ReadInt32BigEndian(File.ReadAllBytes(small.FilePath!).AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(File.ReadAllBytes(small.FilePath!).AsSpan(20))));

        ClickText(tab, L["Diagnostics.VirtualInput.LoadPointerDemo"]);
        ClickText(tab, L["Diagnostics.VirtualInput.RunSequence"]);
        tab.WaitForAssertion(() => Assert.Contains("\"recorded\"", tab.FindAll("textarea").Last().GetAttribute("value")), Wait);
        // The pointer demo performs five actions on the virtual input service, and the output
        // textarea reports them as recorded.
        Assert.Equal(5, _context.Services.GetRequiredService<StubVirtualInputService>().PerformedActions.Count);
    }

    public void Dispose() => _context.Dispose();
}
