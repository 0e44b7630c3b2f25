using BrinoRex.App.Pages;
using BrinoRex.App.Views;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Icons;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Shell;

public sealed class DeviceAndIconTests : IDisposable
{
    private readonly AppTestContext _context = new();

    [Fact]
    public void DeviceInfoCopyPutsTheAppDataPathOnTheBrowserClipboard()
    {
        var page = _context.Render<DeviceInfoPage>();

        // The first action button copies the path.
        page.FindAll(".sx-devinfo-actions button")[0].Click();

        // bUnit records the JS interop call, so the clipboard text can be checked.
        var write = _context.JSInterop.VerifyInvoke("navigator.clipboard.writeText");
        Assert.Equal(_context.AppDataDirectory, write.Arguments[0]);
    }

    [Fact]
    public void TheHostLinksTheFontAwesomeIconFont()
    {
        var app = _context.Render<Host.Components.App>();

        Assert.Contains(app.FindAll("link"), link => link.GetAttribute("href") == "_content/BootstrapBlazor.FontAwesome/css/font-awesome.min.css");
    }

    [Fact]
    public void IconProviderChoiceChangesSxIconOutput()
    {
        var icon = _context.Render<SxIcon>(parameters => parameters.Add(i => i.Name, "action.save"));
        Assert.Contains("fa-floppy-disk", icon.Find("i").ClassName);
        var settings = _context.Render<SxIconSettingsPage>(parameters => parameters.Add(p => p.L, _context.Services.GetRequiredService<IBrinoRexLocalizer>()));

        settings.Find(".sx-icon-settings-provider-select select").Change("2");

        // The icon already rendered picks up the provider change without being rendered again.
        icon.WaitForAssertion(() => Assert.Contains("lucide-save", icon.Find("i").ClassName));
        settings.Find(".sx-icon-settings-provider-select select").Change("1");
        icon.WaitForAssertion(() => Assert.Equal("save", icon.Find("i").TextContent));
    }

    [Fact]
    public void ProStylesNeedTheProToggleAndUnknownSemanticNamesUseTheFallbackSet()
    {
        var theme = _context.Services.GetRequiredService<IIconThemeState>();
        // The test provider is placed ahead of the registered providers and maps only
        // navigation.home.
        var registry = new IconProviderRegistry(
        [
            new SxIconProviderManifest("only-home", "Only home", SxIconRenderer.CssFont, SxIconLicenseTier.Free,
                [new SxIconStyleManifest("s", "S", SxIconLicenseTier.Free, "oh")], "s",
                new Dictionary<string, string> { ["navigation.home"] = "home" }) { NamePrefix = "oh-" },
            .. _context.Services.GetRequiredService<IIconProviderRegistry>().Providers,
        ]);

        theme.SetStyle("light");
        // The light style needs pro assets, so the icon stays solid until they are allowed.
        Assert.Contains("fa-solid", SxIconResolver.Resolve(theme, registry, "house").CssClass);
        theme.SetAllowProAssets(true);
        Assert.Contains("fa-light", SxIconResolver.Resolve(theme, registry, "house").CssClass);

        theme.SetProvider("only-home");
        Assert.Equal("only-home", SxIconResolver.Resolve(theme, registry, "navigation.home").ProviderId);
        // A name the chosen provider does not map falls back to the Font Awesome set.
        var fallback = SxIconResolver.Resolve(theme, registry, "action.copy");
        Assert.Equal("fontawesome", fallback.ProviderId);
        Assert.Contains("fa-copy", fallback.CssClass);
    }

    public void Dispose() => _context.Dispose();
}
