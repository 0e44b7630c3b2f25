/*
 * Renders components that have no page of their own, as a caller would: the gateway downloads
 * panel over a manifest file in app data, the component playground, the settings page with
 * test-registered group providers, and the diagnostic view. Each test builds its own context and
 * sets up files, preferences, services or JS interop results first. It then renders and acts
 * through bUnit events. The panel loads asynchronously, so its checks wait for the markup to
 * settle.
 */
using System.Runtime.InteropServices;
using BrinoRex.App.Components;
using BrinoRex.App.Models;
using BrinoRex.App.Views;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Settings;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Extras;

/// <summary>The components that no page places yet, placed as a caller would.</summary>
public sealed class ExtrasTests : IDisposable
{
    private readonly AppTestContext _context = new();

    public void Dispose() => _context.Dispose();

    [Fact]
    public void GatewayPanelListsTheManifestPerPlatformWithPackagesFirst()
    {
        // Three artifacts: a Linux package, and for Windows a checksums file without a URL plus a
        // zip package.
        File.WriteAllText(Path.Combine(_context.AppDataDirectory, "gateway-release-manifest.json"), """
            {
              "version": "2.4.1", "channel": "stable", "createdAtUtc": "2026-03-01T08:30:00Z",
              "artifacts": [
                { "fileName": "gateway-linux-x64.tar.gz", "runtimeIdentifier": "linux-x64", "kind": "tar.gz", "primary": true,
                  "size": 1572864, "sha256": "ABCDEF0123456789ABCDEF", "url": "http://127.0.0.1/gw/linux.tar.gz" },
                { "fileName": "SHA256SUMS-win.txt", "platform": "windows", "runtimeIdentifier": "win-x64", "kind": "checksums", "size": 900 },
                { "fileName": "gateway-win-x64.zip", "runtimeIdentifier": "win-x64", "kind": "zip", "primary": true,
                  "size": 2048, "sha256": "00112233445566778899", "url": "http://127.0.0.1/gw/win.zip" }
              ]
            }
            """);

        var panel = _context.Render<SxGatewayDownloadsPanel>();

        // Artifacts are grouped by platform, giving two groups here, with Windows first.
        panel.WaitForAssertion(() => Assert.Equal(2, panel.FindAll(".sx-gateway-downloads__group").Count));
        Assert.Contains("2.4.1", panel.Find(".sx-gateway-downloads__manifest").TextContent);
        // The creation time is shown as yyyy-MM-dd HH:mm with a UTC suffix.
        Assert.Contains("2026-03-01 08:30 UTC", panel.Find(".sx-gateway-downloads__manifest").TextContent);
        var groups = panel.FindAll(".sx-gateway-downloads__group");
        Assert.Equal("Packages for Windows", groups[0].GetAttribute("aria-label"));
        Assert.Equal("Packages for Linux", groups[1].GetAttribute("aria-label"));
        var windowsFiles = groups[0].QuerySelectorAll(".sx-gateway-downloads__artifact");
        // Within a group, packages come before the checksums file, even though the checksums entry
        // comes first in the manifest.
        Assert.Contains("gateway-win-x64.zip", windowsFiles[0].TextContent);
        // 2048 bytes show as 2 KB and 1,572,864 bytes as 1.5 MB; the hash shows only its first 12
        // characters.
        Assert.Contains("2 KB", windowsFiles[0].TextContent);
        Assert.Contains("sha256 001122334455", windowsFiles[0].TextContent);
        Assert.Equal("http://127.0.0.1/gw/win.zip", windowsFiles[0].QuerySelector("a")!.GetAttribute("href"));
        Assert.Contains("SHA256SUMS-win.txt", windowsFiles[1].TextContent);
        // An artifact without a URL still gets an anchor, but with no href.
        Assert.Null(windowsFiles[1].QuerySelector("a")!.GetAttribute("href"));
        Assert.Contains("1.5 MB", groups[1].TextContent);
    }

    [Fact]
    public void GatewayPanelTellsNotPublishedAndThenAFaultyManifestApart()
    {
        var panel = _context.Render<SxGatewayDownloadsPanel>();

        // With no manifest file, the panel says no release is published.
        panel.WaitForAssertion(() => Assert.Contains("No gateway release has been published yet.", panel.Find(".sx-message-bar").TextContent));

        // A cut-off JSON file must produce the load-failure message, not the not-published one;
        // the toolbar button reloads the file.
        File.WriteAllText(Path.Combine(_context.AppDataDirectory, "gateway-release-manifest.json"), "{ \"version\": ");
        panel.Find(".sx-gateway-downloads__toolbar button").Click();

        panel.WaitForAssertion(() => Assert.Contains("The release list could not be loaded.", panel.Find(".sx-message-bar").TextContent));
        Assert.DoesNotContain("published yet", panel.Markup);

        // A valid manifest with an empty artifacts list shows the empty-release text and no
        // message bar.
        File.WriteAllText(Path.Combine(_context.AppDataDirectory, "gateway-release-manifest.json"), "{ \"version\": \"1.0\", \"artifacts\": [] }");
        panel.Find(".sx-gateway-downloads__toolbar button").Click();

        panel.WaitForAssertion(() => Assert.Contains("No packages in this release.", panel.Markup));
        Assert.Empty(panel.FindAll(".sx-message-bar"));
    }

    [Fact]
    public void PlaygroundShowsTheShowcaseTheDocumentationAndAppliesAPropertyEdit()
    {
        // Collects each property update the playground reports.
        var updates = new List<(string Id, object? Value)>();
        var groups = new List<SxPropertyInspector.PropertyResultGroup>
        {
            new() { Title = "Content", Properties = [new() { Id = "label", Label = "Label", Type = "string", Value = "Save" }] },
        };
        var playground = _context.Render<SxComponentPlayground>(p => p
            .Add(c => c.ComponentName, "Button")
            .Add(c => c.InspectorGroups, groups)
            .Add(c => c.Showcase, (RenderFragment)(b => b.AddMarkupContent(0, "<p class=\"demo\">demo button</p>")))
            .Add(c => c.OnPropertyUpdate, (SxPropertyInspector.PropertyUpdateArgs args) => updates.Add((args.Id, args.Value))));

        Assert.Equal("demo button", playground.Find(".demo").TextContent);
        // The documentation is looked up from the component name Button and titled SxButton, with
        // a table that lists Appearance.
        Assert.Equal("SxButton", playground.Find(".sx-markdown-view h1").TextContent);
        Assert.Contains("Appearance", playground.Find(".sx-markdown-view table").TextContent);

        // Editing the label on the Lab tab raises OnPropertyUpdate once with the new value, and
        // the Config tab then shows that value in the JSON.
        playground.Find("[data-tab-id=Lab]").Click();
        playground.Find("[data-property-id=label] input").Change("Go");

        Assert.Equal([("label", (object?)"Go")], updates);
        playground.Find("[data-tab-id=Config]").Click();
        Assert.Contains("\"label\": \"Go\"", playground.Find(".sx-config-viewer code").TextContent);
    }

    [Fact]
    public void PlaygroundOpensAgainAfterMalformedLayoutInLocalStorage()
    {
        // A component name unique to this test.
        string name = "Malformed" + Guid.NewGuid().ToString("N");
        // Every localStorage.getItem call returns text that is not JSON.
        _context.JSInterop.Setup<string>("localStorage.getItem", _ => true).SetResult("{ not json");

        var first = _context.Render<SxComponentPlayground>(p => p.Add(c => c.ComponentName, name));
        first.Dispose();
        // The second render, made after the first is disposed, must still build the host even
        // though the stored layout cannot be read.
        var second = _context.Render<SxComponentPlayground>(p => p.Add(c => c.ComponentName, name));

        Assert.NotEmpty(second.FindAll(".sx-playground-host"));
    }

    [Fact]
    public void SettingsPageShowsTheProvidersGroupsAndKeepsTheDraggedSidebarWidth()
    {
        // The two providers are registered in reverse order; Order 1 puts group A before group B.
        _context.Services.AddSingleton<ISettingsGroupProvider>(new Provider(2, new SettingsGroupDefinition("b", "fa-solid fa-b", "Group.B", [new("fa-solid fa-x", "Item.X")])));
        _context.Services.AddSingleton<ISettingsGroupProvider>(new Provider(1, new SettingsGroupDefinition("a", "fa-solid fa-a", "Group.A",
            [new("fa-solid fa-y", "Item.Y", "Item.Y.Description"), new("fa-solid fa-z", "Item.Z")])));
        // A saved sidebar width of 20 becomes the 20rem style value.
        _context.Services.GetRequiredService<IUserPreferences>().Set("sx_settings_sidebar_width", 20.0);

        var page = _context.Render<SxSettingsPage>(p => p
            .Add(c => c.L, _context.Services.GetRequiredService<IBrinoRexLocalizer>())
            .Add(c => c.ItemTemplate, (RenderFragment<SettingsItemContext>)(ctx => b => b.AddMarkupContent(0, $"<span class=\"tpl\">{ctx.Group.Id}/{ctx.Item.TitleKey}</span>"))));

        Assert.Equal(["Group.A", "Group.B"], page.FindAll(".sx-sidebar-cards .sx-card span").Select(s => s.TextContent));
        // With no card picked, items of every group are rendered through the template; picking
        // group B narrows them to its own item.
        Assert.Equal(["a/Item.Y", "a/Item.Z", "b/Item.X"], page.FindAll(".tpl").Select(s => s.TextContent));
        Assert.Contains("Item.Y.Description", page.Find(".sx-settings-desc").TextContent);
        Assert.Contains("--sx-sidebar-width: 20rem", page.Find(".sx-sidebar-detail-root").GetAttribute("style"));

        page.FindAll(".sx-sidebar-cards .sx-card")[1].Click();
        Assert.Equal(["b/Item.X"], page.FindAll(".tpl").Select(s => s.TextContent));

        // Dragging the splitter to x = 400 px sets the width to 25rem, that is 400 at 16 px per
        // rem, and saves 25 back to preferences.
        page.Find("div.sx-splitter").MouseDown();
        page.Find(".sx-drag-overlay").MouseMove(new MouseEventArgs { ClientX = 400 });
        page.Find(".sx-drag-overlay").MouseUp();

        Assert.Contains("--sx-sidebar-width: 25rem", page.Find(".sx-sidebar-detail-root").GetAttribute("style"));
        Assert.Equal(25.0, _context.Services.GetRequiredService<IUserPreferences>().Get("sx_settings_sidebar_width", 0.0));
    }

    [Fact]
    public void DiagnosticViewShowsRuntimeThemeLanguageAndTheLastError()
    {
        var view = _context.Render<SxDiagnosticView>();

        Assert.Contains(RuntimeInformation.FrameworkDescription, view.Markup);
        Assert.Contains(_context.Services.GetRequiredService<ILocaleState>().CultureName, view.Markup);
        Assert.Contains(_context.Services.GetRequiredService<IThemeState>().Mode.ToString(), view.Markup);
        // Before any error is reported, the view shows its no-error text.
        Assert.Contains("暂无错误记录", view.Markup);

        // After the report, the view is re-rendered and shows the exception message in the error
        // block.
        _context.Services.GetRequiredService<SxErrorService>().Report(new InvalidOperationException("render failed"));
        view.Render();

        Assert.Equal("render failed", view.Find(".sx-diag-error pre").TextContent);
    }

    /// <summary>
    /// Test provider that returns a fixed order and fixed groups.
    /// </summary>
    private sealed class Provider(int order, params SettingsGroupDefinition[] groups) : ISettingsGroupProvider
    {
        public int Order => order;

        public IReadOnlyList<SettingsGroupDefinition> GetGroups() => groups;
    }
}
