/*
 * Renders the About page in a bUnit test context and checks two things: the heading and version
 * text it shows, and the hidden splash, which four logo clicks leave hidden, the fifth reveals and
 * a click on the splash removes again.
 */
using BrinoRex.App.Pages;
using Bunit;

namespace BrinoRex.App.Tests;

public sealed class AboutPageTests : IDisposable
{
    private readonly AppTestContext _context = new();

    [Fact]
    public void ShowsNameAndVersionOfTheEntryAssembly()
    {
        var page = _context.Render<AboutPage>();

        Assert.Equal("BrinoRex", page.Find(".sx-about-identity h2").TextContent);
        Assert.Equal("Version 1.0.0.0", page.Find(".sx-about-version").TextContent);
    }

    [Fact]
    public void FiveLogoClicksRevealTheStartupSplash()
    {
        var page = _context.Render<AboutPage>();

        for (int i = 0; i < 4; i++)
        {
            page.Find(".sx-about-logo-trigger").Click();
        }

        // After four clicks the splash must still be absent, so the fifth click alone is what
        // reveals it.
        Assert.Empty(page.FindAll(".sx-startup-splash"));
        page.Find(".sx-about-logo-trigger").Click();
        page.Find(".sx-startup-splash").Click();
        Assert.Empty(page.FindAll(".sx-startup-splash"));
    }

    public void Dispose() => _context.Dispose();
}
