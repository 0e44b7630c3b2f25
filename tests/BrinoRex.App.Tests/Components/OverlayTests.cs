/*
 * Tests overlay components with bUnit: the dialog's close paths and its hidden-but-kept mode, the
 * menu button's lazy items and close-on-click rule, and the popover's open and dismiss. Each test
 * records the visibility callbacks alongside the markup, because closing must both report the new
 * state and change what is rendered.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.App.Tests.Components;

public sealed class OverlayTests : IDisposable
{
    private readonly AppTestContext _context = new();

    [Fact]
    public void DialogClosesByItsCloseButtonAndEscapeAndReportsVisibleChanged()
    {
        var reported = new List<bool>();
        var dialog = _context.Render<SxDialog>(p => p
            .Add(c => c.Visible, true)
            .Add(c => c.Title, "Edit")
            .Add(c => c.Width, "24rem")
            .Add(c => c.VisibleChanged, (bool visible) => reported.Add(visible))
            .AddUnmatched("aria-label", "edit-dialog")
            .AddChildContent("<p class=\"body\">content</p>"));

        Assert.Equal("edit-dialog", dialog.Find("[role=dialog]").GetAttribute("aria-label"));
        Assert.Contains("width: 24rem", dialog.Find("[role=dialog]").GetAttribute("style"));
        // The close button reports false and removes the child content from the markup.
        dialog.Find(".sx-dialog__close").Click();

        Assert.Equal([false], reported);
        Assert.Empty(dialog.FindAll(".body"));

        // The test sets Visible back to true, as a bound parent would, before checking the Escape
        // path.
        dialog.Render(p => p.Add(c => c.Visible, true));
        dialog.Find("[role=dialog]").KeyDown("Escape");
        Assert.Equal([false, false], reported);
        Assert.Empty(dialog.FindAll("[role=dialog]"));
    }

    [Fact]
    public void DialogWithoutDismissStaysOpenAndHiddenKeepsItsContentWhileClosed()
    {
        var reported = new List<bool>();
        var dialog = _context.Render<SxDialog>(p => p
            .Add(c => c.Visible, true)
            .Add(c => c.ShowDismiss, false)
            .Add(c => c.Hidden, true)
            .Add(c => c.VisibleChanged, (bool visible) => reported.Add(visible))
            .AddChildContent("<p class=\"body\">content</p>"));

        Assert.Empty(dialog.FindAll(".sx-dialog__close"));
        // With ShowDismiss false there is no close button and Escape reports nothing, so only the
        // parent can close the dialog.
        dialog.Find("[role=dialog]").KeyDown("Escape");
        Assert.Empty(reported);

        // Hidden keeps a closed dialog in the markup: the backdrop gets a hidden attribute and the
        // content stays.
        dialog.Render(p => p.Add(c => c.Visible, false));
        Assert.True(dialog.Find(".sx-dialog-backdrop").HasAttribute("hidden"));
        Assert.Single(dialog.FindAll(".body"));
    }

    [Fact]
    public void MenuOpensOnClickRunsThePickedItemAndClosesUnlessTheItemKeepsItOpen()
    {
        var picked = new List<string>();
        var menu = _context.Render<SxMenuButton>(p => p
            .Add(c => c.TriggerIcon, "ellipsis-vertical")
            .Add(c => c.TriggerIconOnly, true)
            .Add(c => c.TriggerAriaLabel, "More")
            .Add(c => c.LazyMenu, true)
            .Add(c => c.ChildContent, (RenderFragment)(b =>
            {
                AddItem(b, 0, "Archive", () => picked.Add("archive"));
                AddItem(b, 10, "Select", () => picked.Add("select"), closeOnClick: false);
                AddItem(b, 20, "Delete", () => picked.Add("delete"), disabled: true);
            })));

        // LazyMenu renders no items until the trigger opens the menu.
        Assert.Empty(menu.FindAll(".sx-menu-item"));
        menu.Find("button[aria-label=More]").Click();
        Assert.Equal(3, menu.FindAll(".sx-menu-item").Count);

        // CloseOnClick false on Select keeps the menu open after its callback runs, so all three
        // items remain.
        menu.FindAll(".sx-menu-item")[1].Click();
        Assert.Equal(["select"], picked);
        Assert.Equal(3, menu.FindAll(".sx-menu-item").Count);

        // The disabled Delete item carries the disabled attribute. Archive, passed null for
        // CloseOnClick, closes the menu after running.
        Assert.True(menu.FindAll(".sx-menu-item")[2].HasAttribute("disabled"));
        menu.FindAll(".sx-menu-item")[0].Click();
        Assert.Equal(["select", "archive"], picked);
        Assert.Empty(menu.FindAll(".sx-menu-item"));
    }

    [Fact]
    public void PopoverOpensFromItsTriggerAndClosesOnAClickOutside()
    {
        var reported = new List<bool>();
        var popover = _context.Render<SxPopover>(p => p
            .Add(c => c.OpenChanged, (bool open) => reported.Add(open))
            .Add(c => c.WithArrow, true)
            .Add(c => c.TriggerContent, "<button class=\"trigger\">i</button>")
            .Add(c => c.ChildContent, "<p class=\"body\">tip</p>"));

        popover.Find(".sx-popover__trigger").Click();
        Assert.Single(popover.FindAll(".body"));
        // Clicking the dismiss layer closes the popover; OpenChanged has reported true on open and
        // now false.
        popover.Find(".sx-popover__dismiss").Click();

        Assert.Equal([true, false], reported);
        Assert.Empty(popover.FindAll(".body"));
    }

    private static void AddItem(RenderTreeBuilder builder, int sequence, string text, Action onClick, bool? closeOnClick = null, bool disabled = false)
    {
        builder.OpenComponent<SxMenuItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "Text", text);
        builder.AddComponentParameter(sequence + 2, "Icon", "fa-solid fa-check");
        // A null closeOnClick is passed through as the parameter value; the Archive case shows it
        // closing the menu.
        builder.AddComponentParameter(sequence + 3, "CloseOnClick", closeOnClick);
        builder.AddComponentParameter(sequence + 4, "Disabled", disabled);
        builder.AddComponentParameter(sequence + 5, "OnClick", EventCallback.Factory.Create(new object(), onClick));
        builder.CloseComponent();
    }

    public void Dispose() => _context.Dispose();
}
