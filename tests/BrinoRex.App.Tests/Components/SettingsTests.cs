/*
 * Tests the settings container with two groups, general and servers, built by RenderSettings. The
 * container starts on the overview, listing every group. Selecting a group narrows the rendered
 * sections to that group and shows its detail page. It can return to the overview through the
 * ISxSettingsSurfaceController interface, the to-overview button, or the section query string in
 * the URI.
 */
using BrinoRex.Blazor.Components.App;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Components;

public sealed class SettingsTests : IDisposable
{
    private readonly AppTestContext _context = new();

    [Fact]
    public async Task ControllerSelectsAGroupAndReturnsToTheOverview()
    {
        var settings = RenderSettings();
        ISxSettingsSurfaceController controller = settings.Instance;

        Assert.True(controller.IsOverviewSelected);
        Assert.Equal(["general", "servers"], GroupIds(settings));
        // The adaptive item's page is not rendered on the overview, only once its group is
        // selected.
        Assert.Empty(settings.FindAll(".servers-page"));
        Assert.Equal(["general", "servers"], settings.FindAll(".sx-settings__nav-item[data-group-id]").Select(e => e.GetAttribute("data-group-id")));

        await settings.InvokeAsync(() => controller.SelectGroup(groupId: "servers"));

        Assert.False(controller.IsOverviewSelected);
        Assert.Equal(["servers"], GroupIds(settings));
        Assert.Single(settings.FindAll(".servers-page"));
        Assert.Contains("sx-settings__nav-item--selected", settings.Find(".sx-settings__nav-item[data-group-id=servers]").ClassList);

        // TryResetToOverviewAsync returns true when it moves back to the overview and false when
        // it is already there.
        Assert.True(await settings.InvokeAsync(controller.TryResetToOverviewAsync));
        Assert.True(controller.IsOverviewSelected);
        Assert.Equal(["general", "servers"], GroupIds(settings));
        Assert.False(await settings.InvokeAsync(controller.TryResetToOverviewAsync));
    }

    [Fact]
    public void AdaptiveItemOpensItsGroupAndALinkToASectionOpensIt()
    {
        var settings = RenderSettings();

        // Clicking the adaptive item selects the group it names. HideHeaderWhenDetail then leaves
        // the group header out of that detail view.
        settings.Find(".sx-settings-adaptive-item").Click();
        Assert.Equal("servers", settings.Instance.SelectedGroupId);
        Assert.Single(settings.FindAll(".servers-page"));
        Assert.Empty(settings.FindAll(".sx-settings-group__header"));

        settings.Find(".sx-settings__to-overview").Click();
        Assert.True(settings.Instance.IsOverviewSelected);

        var navigation = _context.Services.GetRequiredService<NavigationManager>();
        // The container follows the section query parameter: a known id selects that group, and an
        // unknown one falls back to the overview. WaitForAssertion covers the re-render after
        // navigation.
        navigation.NavigateTo("/settings?section=general");
        settings.WaitForAssertion(() => Assert.Equal(["general"], GroupIds(settings)));
        navigation.NavigateTo("/settings?section=unknown");
        settings.WaitForAssertion(() => Assert.True(settings.Instance.IsOverviewSelected));
    }

    private IRenderedComponent<SxSettingsContainer> RenderSettings() => _context.Render<SxSettingsContainer>(p => p
        .Add(c => c.Heading, "Settings")
        .Add(c => c.AllLabel, "All")
        .Add(c => c.ChildContent, (RenderFragment)(b =>
        {
            b.OpenComponent<SxSettingsGroup>(0);
            b.AddComponentParameter(1, "Id", "general");
            b.AddComponentParameter(2, "Title", "General");
            b.AddComponentParameter(3, "Order", 10);
            b.AddComponentParameter(4, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<SxSettingsItem>(0);
                items.AddComponentParameter(1, "Icon", "moon");
                items.AddComponentParameter(2, "Title", "Dark mode");
                items.CloseComponent();
            }));
            b.CloseComponent();

            b.OpenComponent<SxSettingsGroup>(10);
            b.AddComponentParameter(11, "Id", "servers");
            b.AddComponentParameter(12, "Title", "Servers");
            b.AddComponentParameter(13, "Order", 70);
            b.AddComponentParameter(14, "HideHeaderWhenDetail", true);
            b.AddComponentParameter(15, "ChildContent", (RenderFragment)(items =>
            {
                items.OpenComponent<SxSettingsAdaptiveItem>(0);
                items.AddComponentParameter(1, "GroupId", "servers");
                items.AddComponentParameter(2, "Title", "Servers");
                items.AddComponentParameter(3, "Href", "/settings?section=servers");
                items.AddComponentParameter(4, "ChildContent", (RenderFragment)(page => page.AddMarkupContent(0, "<div class=\"servers-page\">servers</div>")));
                items.CloseComponent();
            }));
            b.CloseComponent();
        })));

    /// <summary>
    /// Reads the group ids of the rendered sections in document order, showing which groups are on
    /// screen.
    /// </summary>
    private static IEnumerable<string?> GroupIds(IRenderedComponent<SxSettingsContainer> settings)
        => settings.FindAll("section.sx-settings-group").Select(e => e.GetAttribute("data-group-id"));

    public void Dispose() => _context.Dispose();
}
