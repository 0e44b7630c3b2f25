/*
 * Renders the AI capabilities page against the SxAgentRegistry taken from the test context's
 * services, and checks that it draws one section per registered agent object with as many state
 * and action entries as that object declares, that the about object lists its /about route, and
 * that no value column or refresh button appears.
 */
using BrinoRex.App.Pages;
using BrinoRex.Blazor.Presentation.Agent;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Ai;

public sealed class AiCapabilitiesPageTests : IDisposable
{
    private readonly AppTestContext _context = new();

    [Fact]
    public void ListsTheRegisteredAgentObjectsWithRoutesStatesAndActions()
    {
        var registry = _context.Services.GetRequiredService<SxAgentRegistry>();
        var explorer = _context.Render<AiCapabilitiesPage>();

        Assert.Equal(registry.Objects.Count, explorer.FindAll("[data-agent-object]").Count);
        foreach (var obj in registry.Objects)
        {
            // Each section is looked up by its data-agent-object attribute, so a section missing
            // for any registered name makes Find throw and fails the test.
            var section = explorer.Find($"[data-agent-object='{obj.Name}']");
            Assert.Equal(obj.States.Count, section.QuerySelectorAll("[data-agent-state]").Length);
            Assert.Equal(obj.Actions.Count, section.QuerySelectorAll("[data-agent-action]").Length);
        }

        var about = explorer.Find("[data-agent-object=about]");
        Assert.Contains("/about", about.QuerySelector(".sx-agent-explorer__routes")!.TextContent);
        // No page model lives on this page: no value column of dashes, no button to refresh it.
        Assert.Empty(explorer.FindAll(".sx-agent-explorer__value, .sx-agent-explorer__refresh"));
    }

    public void Dispose() => _context.Dispose();
}
