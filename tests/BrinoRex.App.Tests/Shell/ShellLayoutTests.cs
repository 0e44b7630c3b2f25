using BrinoRex.App.Host.Components.Layout;
using BrinoRex.App.Host.Components.Pages;
using BrinoRex.App.Pages;
using BrinoRex.Core;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Shell;

public sealed class ShellLayoutTests : IDisposable
{
    private readonly AppTestContext _context = new();

    [Fact]
    public void ThemeChoicesShowAtOnceAndSurviveARestart()
    {
        var layout = RenderLayout(_context);

        // Menu positions matter here: mode pill 1 is dark, submenu 2 is font scale, and one click
        // of its second button leaves the scale at 1.1.
        layout.Find(".sx-topmenu-btn").Click();
        layout.FindAll(".sx-mode-pill")[1].Click();
        layout.Find(".sx-topmenu-btn").Click();
        layout.FindAll(".sx-topmenu-item.has-submenu")[2].Click();
        layout.FindAll(".font-scale-row .btn-icon")[1].Click();

        // No wait before these checks: the choices must show in the same render.
        var root = layout.Find(".sx-shell");
        Assert.Contains("sx-theme-dark", root.ClassList);
        Assert.Contains("--sx-font-scale: 1.1;", root.GetAttribute("style"));

        using var restarted = new AppTestContext(appDataDirectory: _context.AppDataDirectory);
        var again = RenderLayout(restarted);
        // The wait allows the stored theme to be applied after the restarted shell's first render.
        again.WaitForAssertion(() => Assert.Contains("sx-theme-dark", again.Find(".sx-shell").ClassList));
        Assert.Contains("--sx-font-scale: 1.1;", again.Find(".sx-shell").GetAttribute("style"));
    }

    [Fact]
    public void AutoThemeLeavesTheBackgroundToTheSystemScheme()
    {
        var layout = RenderLayout(_context);
        // Waiting for the default "body" content lets the layout finish rendering before the menu
        // is used.
        layout.WaitForAssertion(() => Assert.Equal("body", layout.Find(".sx-shell__body").TextContent));

        layout.Find(".sx-topmenu-btn").Click();
        // Pill 2 is auto. In auto mode no --sx-bg variable is written inline, so the system colour
        // scheme decides.
        layout.FindAll(".sx-mode-pill")[2].Click();

        Assert.Contains("sx-theme-auto", layout.Find(".sx-shell").ClassList);
        Assert.DoesNotContain("--sx-bg", layout.Find(".sx-shell").GetAttribute("style"));
    }

    [Fact]
    public void AccentColourGoesToTheRootVariablesAndTheRecentList()
    {
        var layout = RenderLayout(_context);
        var theme = _context.Services.GetRequiredService<IThemeState>();

        // The seed is given in upper case and expected back in lower case, both in the CSS
        // variable and in the recent list.
        theme.SetPrimarySeedHex("#ABCDEF", addToRecent: true);

        layout.WaitForAssertion(() => Assert.Contains("--sx-accent: #abcdef;", layout.Find(".sx-shell").GetAttribute("style")));
        layout.Find(".sx-topmenu-btn").Click();
        // Submenu 0 lists recent accent colours.
        layout.FindAll(".sx-topmenu-item.has-submenu")[0].Click();
        Assert.Contains(layout.FindAll(".sx-submenu .sx-topmenu-item span"), span => span.TextContent == "#abcdef");
    }

    [Fact]
    public void LanguageChoiceSwitchesThePageTextAndIsKept()
    {
        var layout = RenderLayout(_context, body => { body.OpenComponent<DeviceInfoPage>(0); body.CloseComponent(); });
        Assert.Equal("Device Info", layout.Find(".sx-shell__title").TextContent);

        layout.Find(".sx-topmenu-btn").Click();
        // Submenu 1 is language. Its item 1 is expected to be zh-CN.
        layout.FindAll(".sx-topmenu-item.has-submenu")[1].Click();
        layout.FindAll(".sx-submenu .sx-topmenu-item")[1].Click();

        layout.WaitForAssertion(() => Assert.Equal("设备信息", layout.Find(".sx-shell__title").TextContent));
        Assert.Equal("zh-CN", _context.Services.GetRequiredService<IBrinoRexLocalizer>().CultureName);
        using var restarted = new AppTestContext(appDataDirectory: _context.AppDataDirectory);
        // The culture is read back from the shared app data directory by a fresh context.
        Assert.Equal("zh-CN", restarted.Services.GetRequiredService<ILocaleState>().CultureName);
    }

    [Fact]
    public void DiscoveryTileOpensItsRoute()
    {
        var layout = RenderLayout(_context, body => { body.OpenComponent<Home>(0); body.CloseComponent(); });

        layout.WaitForElement("[data-tile-id='background-tasks']").Click();

        Assert.EndsWith("/background-tasks", _context.Services.GetRequiredService<NavigationManager>().Uri);
    }

    /// <summary>
    /// Without a body the layout shows the plain text "body", which the auto-theme test waits for.
    /// </summary>
    internal static IRenderedComponent<MainLayout> RenderLayout(BunitContext context, RenderFragment? body = null) =>
        context.Render<MainLayout>(parameters => parameters.Add(layout => layout.Body, body ?? (b => b.AddContent(0, "body"))));

    public void Dispose() => _context.Dispose();
}
