/*
 * Checks AI workflow profiles both from the page and from the resolver directly. The first test
 * chooses custom settings for the chat workflow in the page, then opens a second context on the
 * same app data directory. It expects both the resolver and the page to report the saved engine
 * and model. The second test sets global engine settings through the config service and workflow
 * settings through the store. It checks what the resolver returns in auto mode, in custom mode and
 * after switching back.
 */
using BrinoRex.App.Pages;
using BrinoRex.Core.Services;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Ai;

public sealed class AiWorkflowsPageTests : IDisposable
{
    /// <summary>
    /// Selector for the chat workflow's editor; every editor query below is scoped to it.
    /// </summary>
    private const string Editor = "[data-testid=ai-workflow-chat]";
    private readonly string _appData = Directory.CreateTempSubdirectory("brinorex-ai-").FullName;

    [Fact]
    public void ACustomWorkflowIsSavedAndTheEffectiveProfileFollows()
    {
        using (var first = new AppTestContext(appDataDirectory: _appData))
        {
            var page = first.Render<AiWorkflowsPage>();
            // Two workflows: the selector is shown and the chat workflow comes first.
            Assert.Equal(2, page.FindAll(".sx-ai-workflow-settings__selector option").Count(option => option.GetAttribute("value") != ""));
            Assert.Contains("OpenAI / gpt-4o", page.Find($"{Editor} .sx-task-ai-editor__resolved").TextContent);

            page.Find($"{Editor} .sx-task-ai-editor__overview select").Change("1"); // custom
            page.Find($"{Editor} .sx-task-ai-editor__field-grid select").Change("1"); // provider: Codex CLI
            page.Find($"{Editor} .sx-combobox__control").Change("gpt-5-codex");

            Assert.Contains("Codex CLI / gpt-5-codex", page.Find($"{Editor} .sx-task-ai-editor__resolved").TextContent);
        }

        using var second = new AppTestContext(appDataDirectory: _appData);
        var profile = second.Services.GetRequiredService<IAiWorkflowProfileResolver>().Resolve("chat");
        // The page set no execution mode, yet the saved profile is expected to carry
        // PreferAgentRun. All three values are compared as one tuple, so a mismatch shows them
        // together.
        Assert.Equal(("codex", "gpt-5-codex", AiWorkflowExecutionMode.PreferAgentRun), (profile.ProviderId, profile.ModelId, profile.ExecutionMode));
        var reopened = second.Render<AiWorkflowsPage>();
        Assert.Contains("Codex CLI / gpt-5-codex", reopened.Find($"{Editor} .sx-task-ai-editor__resolved").TextContent);

        // The footer button navigates to the AI settings page. NavigationManager's Uri is
        // absolute, so only its end is checked.
        reopened.Find($"{Editor} .sx-task-ai-editor__footer button").Click();
        Assert.EndsWith("/ai-settings", second.Services.GetRequiredService<NavigationManager>().Uri);
    }

    [Fact]
    public void TheResolverLaysWorkflowSettingsOverTheGlobalOnes()
    {
        using var context = new AppTestContext();
        var config = context.Services.GetRequiredService<IAiConfigService>();
        var store = context.Services.GetRequiredService<IAiWorkflowSettingsStore>();
        var resolver = context.Services.GetRequiredService<IAiWorkflowProfileResolver>();
        // Global settings that the auto and custom cases below fall back to: Codex as the default
        // engine, plus a model and an endpoint for OpenAI.
        config.SetDefaultProvider("codex");
        config.SetModel("openai", "gpt-4o-mini");
        config.SetEndpoint("openai", "http://127.0.0.1:5108/v1");

        // Auto: the default engine when it can do the work, else the first that can.
        Assert.Equal(("codex", AiWorkflowExecutionMode.AgentRun, (string?)null), Summary(resolver.Resolve("chat")));
        // No model saved for Codex: the one the AI settings show (its first model).
        Assert.Equal("gpt-5-codex", resolver.Resolve("chat").ModelId);
        Assert.Equal(("openai", AiWorkflowExecutionMode.ApiCall, (string?)"http://127.0.0.1:5108/v1"), Summary(resolver.Resolve("theme-background")));
        Assert.Equal("gpt-4o-mini", resolver.Resolve("theme-background").ModelId);

        // Custom: what is set wins, the rest falls back to the engine's global settings.
        store.SetSettings("chat", new AiWorkflowSettings(AiWorkflowMode.Custom, "openai", null, null, AiWorkflowExecutionMode.AgentRun));
        var custom = resolver.Resolve("chat");
        Assert.Equal(("openai", "gpt-4o-mini", AiWorkflowExecutionMode.AgentRun), (custom.ProviderId, custom.ModelId, custom.ExecutionMode));

        // Back to auto: the custom values are kept but no longer applied.
        store.SetSettings("chat", store.GetSettings("chat") with { Mode = AiWorkflowMode.Auto });
        Assert.Equal("codex", resolver.Resolve("chat").ProviderId);
        Assert.Equal("openai", store.GetSettings("chat").ProviderId);
    }

    /// <summary>
    /// Packs provider, execution mode and endpoint into one tuple, so a single Assert.Equal
    /// compares them.
    /// </summary>
    private static (string?, AiWorkflowExecutionMode, string?) Summary(AiWorkflowResolvedProfile profile)
        => (profile.ProviderId, profile.ExecutionMode, profile.Endpoint);

    public void Dispose()
    {
        try
        {
            Directory.Delete(_appData, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
