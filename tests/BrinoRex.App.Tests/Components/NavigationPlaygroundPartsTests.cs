/*
 * The Dialog documentation from ISxDocService must list parameters as table rows with type and
 * default, and events as bullets. That text is then rendered through the markdown viewer with a
 * script block appended. The property inspector must turn switch and input edits into typed
 * updates.
 */
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Components;

/// <summary>The library parts of the component playground: documentation as markdown and the property inspector.</summary>
public sealed class NavigationPlaygroundPartsTests : IDisposable
{
    private readonly AppTestContext _context = new();

    [Fact]
    public void ComponentDocumentationRendersAsMarkdownWithRawHtmlShownAsText()
    {
        string doc = _context.Services.GetRequiredService<ISxDocService>().GetDoc("Dialog");
        Assert.Contains("| Visible | `bool` | false |", doc);
        Assert.Contains("| ShowDismiss | `bool` | true |", doc);
        Assert.Contains("- VisibleChanged (`EventCallback<bool>`)", doc);

        var viewer = _context.Render<SxMarkdownViewer>(p => p
            .Add(c => c.Value, doc + "\n<script>alert(1)</script>\n")
            .Add(c => c.Fill, true));

        Assert.Equal("SxDialog", viewer.Find("h1").TextContent);
        Assert.Contains(viewer.FindAll("td"), cell => cell.TextContent == "Visible");
        // The appended script block must not become a script element; only the absence of script
        // tags is checked, not how the text is shown.
        Assert.Empty(viewer.FindAll("script"));
        Assert.Contains("sx-markdown-view--fill", viewer.Find(".sx-markdown-view").ClassList);
    }

    [Fact]
    public void PropertyInspectorReportsTypedEditsAndIgnoresTextThatIsNoNumber()
    {
        var updates = new List<(string Id, object? Value)>();
        var groups = new List<SxPropertyInspector.PropertyResultGroup>
        {
            new()
            {
                Title = "Appearance",
                Properties =
                [
                    new() { Id = "disabled", Label = "Disabled", Type = "bool", Value = false },
                    new() { Id = "rows", Label = "Rows", Type = "int", Value = 3 },
                ],
            },
        };
        var inspector = _context.Render<SxPropertyInspector>(p => p
            .Add(c => c.Id, "sx-prop-Button")
            .Add(c => c.Groups, groups)
            .Add(c => c.OnUpdate, (SxPropertyInspector.PropertyUpdateArgs args) => updates.Add((args.Id, args.Value))));

        // Clicking the switch of a bool property whose value is false reports true.
        inspector.Find("[data-property-id=disabled] [role=switch]").Click();
        // Text that is not a number is dropped without an update, so only the later 5 is reported,
        // as an int. That edit is also written back into the group's property Value.
        inspector.Find("[data-property-id=rows] input").Change("x");
        inspector.Find("[data-property-id=rows] input").Change("5");

        Assert.Equal([("disabled", (object?)true), ("rows", 5)], updates);
        Assert.Equal(5, groups[0].Properties[1].Value);
    }

    public void Dispose() => _context.Dispose();
}
