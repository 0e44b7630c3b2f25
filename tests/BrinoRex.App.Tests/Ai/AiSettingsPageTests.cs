/*
 * Drives the AI settings page through bunit and checks what it stores through the config service.
 * The first test renders the page in one context and edits several values: an API engine's model,
 * endpoint and pasted key, an agent's command path and permission mode, and a general setting. It
 * then disposes that context and renders again in a second context on the same app data directory,
 * so each value has to come back from disk. The other tests cover detecting a command on the PATH
 * and keeping a server-provided key out of the clipboard. Buttons are found by card and by label,
 * so the helper matches either the raw key or its English text.
 */
using BrinoRex.App.Pages;
using BrinoRex.Core.Services;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Ai;

public sealed class AiSettingsPageTests : IDisposable
{
    /// <summary>
    /// Card selectors, one per provider; the queries and the PressButton helper below scope their
    /// lookups inside a card.
    /// </summary>
    private const string OpenAi = "[data-testid=sx-ai-settings-page-provider-openai]";
    private const string Codex = "[data-testid=sx-ai-settings-page-provider-codex]";
    /// <summary>
    /// Shared by both contexts of the restart test. Because it is passed in, AppTestContext does
    /// not delete it, so Dispose here does.
    /// </summary>
    private readonly string _appData = Directory.CreateTempSubdirectory("brinorex-ai-").FullName;

    [Fact]
    public void EngineSettingsSurviveARestart()
    {
        using (var first = new AppTestContext(appDataDirectory: _appData))
        {
            // The pasted value has surrounding spaces. The service check further down expects them
            // trimmed, and the card shows only a masked form ending in the last four characters.
            first.JSInterop.Setup<string?>("navigator.clipboard.readText").SetResult("  sk-test-1234567890  ");
            var page = first.Render<AiSettingsPage>();
            page.Find($"{OpenAi} .sx-combobox__control").Change("gpt-4o-mini");
            page.Find($"{OpenAi} .sx-input__control").Change("http://127.0.0.1:5108/v1");
            PressButton(page, OpenAi, "AiSettings.Paste");
            page.WaitForAssertion(() => Assert.Equal("sk-...7890", page.Find($"{OpenAi} .sx-ai-key-display").TextContent.Trim()));

            page.Find($"{Codex} .sx-ai-provider-header").Click();
            page.Find($"{Codex} .sx-ai-command-row .sx-input__control").Change("/opt/tools/codex");
            // The select's option values are the enum's integer values, so the enum is cast and
            // written as a number.
            page.Find($"{Codex} select").Change(((int)AiAgentPermissionMode.WorkspaceWrite).ToString());
            page.Find(".sx-tabs__tab[data-tab-id=ai-settings-general]").Click();
            page.Find("[data-testid=sx-ai-settings-sensitive-level] select").Change("3");
        }

        // A second context on the same directory stands for a restart: nothing from the first
        // context's services carries over except the files they wrote.
        using var second = new AppTestContext(appDataDirectory: _appData);
        var reopened = second.Render<AiSettingsPage>();
        // WaitForAssertion retries until the assertion holds or the five-second default timeout
        // set by AppTestContext runs out.
        reopened.WaitForAssertion(() => Assert.Equal("sk-...7890", reopened.Find($"{OpenAi} .sx-ai-key-display").TextContent.Trim()));
        Assert.Equal("gpt-4o-mini", reopened.Find($"{OpenAi} .sx-combobox__control").GetAttribute("value"));
        Assert.Equal("http://127.0.0.1:5108/v1", reopened.Find($"{OpenAi} .sx-input__control").GetAttribute("value"));
        // The raw key is read from the service, because the page only shows the masked form.
        Assert.Equal("sk-test-1234567890", second.Services.GetRequiredService<IAiConfigService>().GetApiKey("openai"));
        // The codex card's expand state was kept with its settings.
        Assert.Equal("/opt/tools/codex", reopened.Find($"{Codex} .sx-ai-command-row .sx-input__control").GetAttribute("value"));
        Assert.Equal(AiAgentPermissionMode.WorkspaceWrite, second.Services.GetRequiredService<IAiConfigService>().GetPermissionMode("codex"));
        reopened.Find(".sx-tabs__tab[data-tab-id=ai-settings-general]").Click();
        Assert.Equal("3", reopened.Find("[data-testid=sx-ai-settings-sensitive-level] option[selected]").GetAttribute("value"));
    }

    [Fact]
    public void DetectFindsACommandOnPathAndTellsWhyAnotherIsMissing()
    {
        // A fresh context with its own temporary app data directory, which AppTestContext removes
        // on dispose.
        using var context = new AppTestContext();
        var page = context.Render<AiSettingsPage>();
        page.Find($"{Codex} .sx-ai-provider-header").Click();

        page.Find($"{Codex} .sx-ai-command-row .sx-input__control").Change("dotnet");
        PressButton(page, Codex, "AiSettings.CommandPath.Detect");
        string resolved = context.Services.GetRequiredService<IAiConfigService>().GetCommandPath("codex")!;
        // Detect has replaced the bare name with a rooted path to an existing file and saved it.
        // The path is passed as the failure message.
        Assert.True(Path.IsPathRooted(resolved) && File.Exists(resolved), resolved);
        Assert.Contains(resolved, page.Find(".sx-ai-status").TextContent);
        // The agent status shows the version `dotnet --version` printed.
        Assert.Matches(@"\d+\.\d+\.\d+", page.Find($"{Codex} .sx-ai-agent-status").TextContent);

        page.Find($"{Codex} .sx-ai-command-row .sx-input__control").Change("brinorex-no-such-command");
        PressButton(page, Codex, "AiSettings.CommandPath.Detect");
        Assert.Contains("Command not found: brinorex-no-such-command", page.Find(".sx-ai-status").TextContent);
        // A name that cannot be resolved is still saved as typed, while the status line explains
        // why it was not found.
        Assert.Equal("brinorex-no-such-command", context.Services.GetRequiredService<IAiConfigService>().GetCommandPath("codex"));
    }

    [Fact]
    public async Task AServerProvidedKeyIsUsedButNeverCopied()
    {
        using var context = new AppTestContext();
        var config = context.Services.GetRequiredService<PersistentAiConfigService>();
        // Set before rendering, so the page starts with a key whose origin is server-provided.
        await config.SetServerProvidedApiKeyAsync("openai", "sk-server-abcdefgh");
        var page = context.Render<AiSettingsPage>();

        PressButton(page, OpenAi, "AiSettings.Copy");

        // JS interop runs in loose mode, so any clipboard write would still be recorded. No
        // recorded invocation means the page never attempted the copy.
        Assert.DoesNotContain(context.JSInterop.Invocations, invocation => invocation.Identifier == "navigator.clipboard.writeText");
        Assert.Equal(AiKeyOrigin.ServerProvided, config.GetApiKeyOrigin("openai"));
        // Pasting the user's own key replaces it, and that one can be copied.
        context.JSInterop.Setup<string?>("navigator.clipboard.readText").SetResult("sk-mine-12345678");
        PressButton(page, OpenAi, "AiSettings.Paste");
        page.WaitForAssertion(() => Assert.Equal(AiKeyOrigin.User, config.GetApiKeyOrigin("openai")));
        PressButton(page, OpenAi, "AiSettings.Copy");
        // Exactly one write across the whole test, which shows that the earlier Copy on the server
        // key added none.
        page.WaitForAssertion(() => Assert.Single(context.JSInterop.Invocations, invocation => invocation.Identifier == "navigator.clipboard.writeText"));
    }

    /// <summary>
    /// Clicks the first button in the card whose text contains either the localization key or its
    /// English label.
    /// </summary>
    private static void PressButton(IRenderedComponent<AiSettingsPage> page, string card, string labelKey)
        => page.FindAll($"{card} button").First(button => button.TextContent.Contains(labelKey) || button.TextContent.Contains(Label(labelKey))).Click();

    // The English text of the key when strings.json has it, else the key itself (as the localizer does).
    private static string Label(string key)
    {
        // Read again on each call. A key missing from the resource maps to itself through
        // GetValueOrDefault.
        using var stream = typeof(AiSettingsPage).Assembly.GetManifestResourceStream("BrinoRex.App.Resources.strings.json")!;
        var strings = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        return strings.GetValueOrDefault(key, key);
    }

    public void Dispose()
    {
        try
        {
            // An IOException here is swallowed, so a directory that cannot be removed does not
            // fail the test.
            Directory.Delete(_appData, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
