using BrinoRex.App.Pages;
using BrinoRex.App.Tests.Users;
using BrinoRex.Core;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Shell;

public sealed class SettingsPageTests : IDisposable
{
    private readonly AppTestContext _context = new();

    [Fact]
    public void GeneralGroupOpensAndItsDarkModeSwitchSaves()
    {
        var layout = RenderSettings(_context);

        // Opening a group renders only that group's section, so the sound section must be absent.
        layout.WaitForElement(".sx-settings__nav button[data-group-id='general']").Click();
        Assert.Empty(layout.FindAll("section.sx-settings-group[data-group-id='sound']"));
        layout.Find("section.sx-settings-group[data-group-id='general'] .sx-switch__track").Click();

        layout.WaitForAssertion(() => Assert.Contains("sx-theme-dark", layout.Find(".sx-shell").ClassList));
        // The new context reads the dark mode the switch wrote under the shared app data
        // directory.
        using var restarted = new AppTestContext(appDataDirectory: _context.AppDataDirectory);
        var again = ShellLayoutTests.RenderLayout(restarted);
        again.WaitForAssertion(() => Assert.Contains("sx-theme-dark", again.Find(".sx-shell").ClassList));
    }

    [Fact]
    public void GeneralSignOutSignsOutToTheLoginPage()
    {
        // A signed-in user is needed so the sign-out has someone to clear.
        _context.SignInNewUser("Ann");
        var layout = RenderSettings(_context);

        layout.WaitForElement(".sx-settings__nav button[data-group-id='general']").Click();
        // The test relies on sign-out being the first role=button element in the general section.
        layout.WaitForElement("section.sx-settings-group[data-group-id='general'] [role='button']").Click();

        layout.WaitForAssertion(() => Assert.Null(_context.Users().CurrentUser));
        Assert.EndsWith("/login", _context.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public void AutomaticFontSizeHandsTheShellToTheBrowsersTextSize()
    {
        var layout = RenderSettings(_context);
        layout.WaitForElement(".sx-settings__nav button[data-group-id='appearance']").Click();

        // The first switch in the appearance group is automatic font size. The second click must
        // turn it off again.
        layout.Find("section.sx-settings-group[data-group-id='appearance'] .sx-switch__track").Click();
        layout.WaitForAssertion(() => Assert.Contains("sx-shell--auto-font", layout.Find(".sx-shell").ClassList));
        layout.Find("section.sx-settings-group[data-group-id='appearance'] .sx-switch__track").Click();
        layout.WaitForAssertion(() => Assert.DoesNotContain("sx-shell--auto-font", layout.Find(".sx-shell").ClassList));
    }

    [Fact]
    public void ACuratedBackgroundChosenInThePanelShowsInTheShellAndTheSummary()
    {
        var layout = RenderSettings(_context);
        var l = _context.Services.GetRequiredService<IBrinoRexLocalizer>();

        layout.Find(".sx-settings__nav button[data-group-id='appearance']").Click();
        layout.Find("a.sx-settings-item[href*='section=theme-background']").Click();
        // Tab index 1 is the curated source; the assertion below on Curated depends on that order.
        layout.FindAll(".sx-theme-background-source-tabs button")[1].Click();
        layout.Find(".sx-theme-background-actions button").Click();

        // Curated backgrounds reach the shell as inline base64 SVG data URLs.
        layout.WaitForAssertion(() => Assert.Contains("--sx-theme-background-image: url('data:image/svg+xml;base64,", layout.Find(".sx-shell").GetAttribute("style")));
        Assert.Equal(ThemeBackgroundSourceKind.Curated, _context.Services.GetRequiredService<IThemeBackgroundState>().Current.SourceKind);
        // Clicking the nav entry again returns to the group list, where the summary item shows the
        // localized Curated label.
        layout.Find(".sx-settings__nav button[data-group-id='appearance']").Click();
        Assert.Contains(l["Settings.Appearance.ThemeBackground.Curated"], layout.Find("a.sx-settings-item[href*='section=theme-background']").TextContent);
    }

    /// <summary>
    /// The settings page is hosted inside MainLayout so the shell's classes and style can be
    /// checked.
    /// </summary>
    private static IRenderedComponent<Host.Components.Layout.MainLayout> RenderSettings(AppTestContext context) =>
        ShellLayoutTests.RenderLayout(context, body => { body.OpenComponent<SettingsPage>(0); body.CloseComponent(); });

    public void Dispose() => _context.Dispose();
}
