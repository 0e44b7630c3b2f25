/*
 * Tests navigation parts of the shell with bUnit: tab selection with hidden panels, and
 * navigation-bar slots that move their content into the outlet of their zone. It also covers the
 * app-shell navigation context, which asks the page being left and goes back along the nav stack,
 * and the discovery board merging slot tiles into groups. NavigationManager, INavStackService and
 * IGlobalPageService come from the shared AppTestContext, so state left by one step is seen by the
 * next within a test.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Core.Discovery;
using BrinoRex.Blazor.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Components;

public sealed class NavigationTests : IDisposable
{
    private readonly AppTestContext _context = new();

    [Fact]
    public void TabsSwitchOnClickReportTheIdAndLeaveHiddenPanelsOut()
    {
        var reported = new List<string>();
        var tabs = _context.Render<SxTabs>(p => p
            .Add(c => c.ActiveTabId, "code")
            .Add(c => c.ActiveTabIdChanged, (string id) => reported.Add(id))
            .Add(c => c.ChildContent, (RenderFragment)(b =>
            {
                AddPanel(b, 0, "doc", hidden: false);
                AddPanel(b, 10, "api", hidden: false);
                // The active id names a hidden panel, which exercises the fallback to the first
                // visible panel.
                AddPanel(b, 20, "code", hidden: true);
            })));

        // The named panel is hidden: its tab is left out and the first panel shows instead.
        Assert.Equal(["doc", "api"], tabs.FindAll("[role=tab]").Select(t => t.GetAttribute("data-tab-id")));
        Assert.Equal("doc-content", tabs.Find("[role=tabpanel]").TextContent.Trim());

        tabs.Find("[data-tab-id=api]").Click();

        // The click reports the id once through ActiveTabIdChanged. It also switches the shown
        // panel without the parameter being re-rendered, so the component keeps its own active
        // state.
        Assert.Equal(["api"], reported);
        Assert.Equal("api-content", tabs.Find("[role=tabpanel]").TextContent.Trim());
        Assert.Equal("true", tabs.Find("[data-tab-id=api]").GetAttribute("aria-selected"));
    }

    [Fact]
    public void NavBarSlotContentShowsInTheOutletOfItsZone()
    {
        // The outlet is rendered before the slot, so the slot's content must reach an outlet that
        // already exists, and none of it may stay inside main.
        var host = _context.Render(b =>
        {
            b.OpenComponent<SxNavBarOutlet>(0);
            b.AddComponentParameter(1, "Zone", NavBarSlotZone.End);
            b.CloseComponent();
            b.OpenElement(2, "main");
            b.OpenComponent<SxNavBarSlot>(3);
            b.AddComponentParameter(4, "Zone", (NavBarSlotZone?)NavBarSlotZone.End);
            b.AddComponentParameter(5, "ContentKey", (object)"save");
            b.AddComponentParameter(6, "ChildContent", (RenderFragment)(slot =>
            {
                slot.OpenComponent<SxNavActionGroup>(0);
                // MinVisibleItems 0 lets every action collapse, which the collapsible class on the
                // rendered button shows.
                slot.AddComponentParameter(1, "MinVisibleItems", 0);
                slot.AddComponentParameter(2, "ChildContent", (RenderFragment)(group =>
                {
                    group.OpenComponent<SxNavAction>(0);
                    group.AddComponentParameter(1, "Icon", "save");
                    group.AddComponentParameter(2, "Label", "Save");
                    group.AddComponentParameter(3, "aria-label", "page-save");
                    group.CloseComponent();
                }));
                slot.CloseComponent();
            }));
            b.CloseComponent();
            b.CloseElement();
        });

        var action = host.Find(".sx-nav-bar-outlet button[aria-label=page-save]");
        Assert.Contains("Save", action.TextContent);
        Assert.Contains("sx-nav-action--collapsible", action.ClassList);
        Assert.Empty(host.FindAll("main button"));
    }

    [Fact]
    public async Task NavigationAsksThePageBeingLeftAndGoingBackFollowsTheStack()
    {
        var navigation = _context.Services.GetRequiredService<NavigationManager>();
        var stack = _context.Services.GetRequiredService<INavStackService>();
        var pages = _context.Services.GetRequiredService<IGlobalPageService>();
        var shell = ActivatorUtilities.CreateInstance<SxAppShellNavigationContext>(_context.Services);

        // The first navigation puts the settings page, with its query, on the stack so the handler
        // registered next applies to it.
        await shell.NavigateAsync(new SxAppShellNavigateRequest { Href = "/settings?section=ai" });
        bool keep = true;
        var asked = new List<GlobalPageTransitionKind>();
        // Returning false keeps the settings page. While keep is true, both the forward navigation
        // (BeforeReplace) and going back (BeforeClose) are refused, and the URI stays on settings.
        using (pages.RegisterTransitionHandler("settings", (ctx, _) =>
        {
            asked.Add(ctx.Kind);
            return ValueTask.FromResult(!keep);
        }))
        {
            await shell.NavigateAsync(new SxAppShellNavigateRequest { Href = "/about" });
            await shell.GoBackAsync();
            Assert.EndsWith("/settings?section=ai", navigation.Uri);
            Assert.Equal([GlobalPageTransitionKind.BeforeReplace, GlobalPageTransitionKind.BeforeClose], asked);

            keep = false;
            await shell.NavigateAsync(new SxAppShellNavigateRequest { Href = "/about" });
        }

        Assert.EndsWith("/about", navigation.Uri);
        // After the two successful navigations the stack holds three entries, so it includes one
        // from before the first. Going back pops one, leaving two.
        Assert.Equal(3, stack.StackUris.Count);

        await shell.GoBackAsync();
        Assert.EndsWith("/settings?section=ai", navigation.Uri);
        Assert.Equal(2, stack.StackUris.Count);
    }

    [Fact]
    public void DiscoveryBoardShowsGroupsWithSlotTilesAndHandsTileRoutesToOnNavigate()
    {
        var routes = new List<string>();
        var group = new DiscoveryGroup("System", "screwdriver-wrench", [new DiscoveryTile("/about", "circle-info", "About", "about")], "system");
        var board = _context.Render<SxDiscoveryBoard>(p => p
            .Add(c => c.Groups, [group])
            .Add(c => c.TileSlots, [new SxDiscoveryTileSlot("system", new DiscoveryTile("/diagnostics", "stethoscope", "Inspector", "diagnostics")) { Position = 0 }])
            .Add(c => c.CardHeaderActions, context => b => b.AddContent(0, "#" + context.Index))
            .Add(c => c.OnNavigate, (string route) => routes.Add(route)));

        // Position 0 places the slot tile, joined by its system key, before the group's own About
        // tile.
        Assert.Equal(["diagnostics", "about"], board.FindAll(".sx-discovery-tile").Select(t => t.GetAttribute("data-tile-id")));
        // CardHeaderActions receives each card's context, so the first card shows its index as #0.
        Assert.Equal("#0", board.Find(".sx-discovery-card__header-actions").TextContent);

        board.Find("[data-tile-id=about]").Click();

        Assert.Equal(["/about"], routes);
    }

    /// <summary>
    /// Each panel takes five sequence numbers from its base, so callers space the bases by ten to
    /// keep them unique. The label is the upper-cased id.
    /// </summary>
    private static void AddPanel(RenderTreeBuilder builder, int sequence, string id, bool hidden)
    {
        builder.OpenComponent<SxTabPanel>(sequence);
        builder.AddComponentParameter(sequence + 1, "Id", id);
        builder.AddComponentParameter(sequence + 2, "Label", id.ToUpperInvariant());
        builder.AddComponentParameter(sequence + 3, "IsHidden", hidden);
        builder.AddComponentParameter(sequence + 4, "ChildContent", (RenderFragment)(b => b.AddContent(0, id + "-content")));
        builder.CloseComponent();
    }

    public void Dispose() => _context.Dispose();
}
