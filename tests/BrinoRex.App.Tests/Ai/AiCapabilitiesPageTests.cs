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
            var section = explorer.Find($"[data-agent-object='{obj.Name}']");
            Assert.Equal(obj.States.Count, section.QuerySelectorAll("[data-agent-state]").Length);
            Assert.Equal(obj.Actions.Count, section.QuerySelectorAll("[data-agent-action]").Length);
        }

        var about = explorer.Find("[data-agent-object=about]");
        Assert.Contains("/about", about.QuerySelector(".sx-agent-explorer__routes")!.TextContent);
        // No about page is shown, so its states have no current value.
        Assert.Equal("—", about.QuerySelector("[data-agent-state=app-name] .sx-agent-explorer__value")!.TextContent);

        // With the about page open its model is live, and a refresh reads its values.
        _context.Render<AboutPage>();
        explorer.Find(".sx-agent-explorer__refresh").Click();
        Assert.Equal("BrinoRex", explorer.Find("[data-agent-object=about] [data-agent-state=app-name] .sx-agent-explorer__value").TextContent);
    }

    public void Dispose() => _context.Dispose();
}
