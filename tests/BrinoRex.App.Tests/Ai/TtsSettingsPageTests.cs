/*
 * Checks two things about the text-to-speech settings page. Previews go through the stub speech
 * service at the chosen speed, and the language and voice choices survive a restart, simulated by
 * a second context on the same app data directory. The first select on the card holds the language
 * and the third holds the voice.
 */
using BrinoRex.App.Pages;
using BrinoRex.Stubs.Platform;
using Bunit;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Tests.Ai;

public sealed class TtsSettingsPageTests : IDisposable
{
    private readonly string _appData = Directory.CreateTempSubdirectory("brinorex-tts-").FullName;

    [Fact]
    public void TheVoiceChoiceIsKeptAndThePreviewSpeaksAtTheChosenSpeed()
    {
        using (var first = new AppTestContext(appDataDirectory: _appData))
        {
            var speech = first.Services.GetRequiredService<StubTtsService>();
            var page = first.Render<TtsSettingsPage>();
            var selects = page.FindAll(".sx-tts-card select");
            // The selects are looked up again after each change, so each Change acts on the
            // current render.
            selects[0].Change(IndexOf(page.FindAll(".sx-tts-card select")[0], "English (US)"));
            page.FindAll(".sx-tts-card select")[2].Change(IndexOf(page.FindAll(".sx-tts-card select")[2], "Guy"));

            var buttons = page.FindAll(".sx-tts-actions button");
            // The first preview button speaks at speed -1 and the third at speed 1, as the
            // assertion below expects.
            buttons[0].Click();
            page.FindAll(".sx-tts-actions button")[2].Click();

            var spoken = speech.Spoken;
            Assert.Equal(new[] { -1, 1 }, spoken.Select(utterance => utterance.Speed));
            Assert.All(spoken, utterance => Assert.Equal(("en-US", "en-US-guy"), (utterance.Language, utterance.VoiceId)));
            Assert.Contains("Guy", spoken[0].Text);
            // Only the fast button is shown pressed after the fast preview.
            Assert.Equal(new[] { true, true, false }, page.FindAll(".sx-tts-actions button").Select(button => button.ClassList.Contains("sx-button--outline")));

            // Moving the rate slider replays the preview at the last speed with the new rate.
            page.Find("input.sx-tts-slider").Input("0.5");
            // The last utterance must keep speed 1 from the fast preview and take 0.5 as its rate
            // factor.
            page.WaitForAssertion(() => Assert.Equal((1, 0.5), (speech.Spoken[^1].Speed, speech.Spoken[^1].RateFactor)));
        }

        using var second = new AppTestContext(appDataDirectory: _appData);
        var reopened = second.Render<TtsSettingsPage>();
        reopened.WaitForAssertion(() => Assert.Equal("Guy", reopened.FindAll(".sx-tts-card select")[2].QuerySelector("option[selected]")!.TextContent));
        Assert.Equal("English (US)", reopened.FindAll(".sx-tts-card select")[0].QuerySelector("option[selected]")!.TextContent);
    }

    /// <summary>
    /// Returns the value attribute of the first option whose text contains the given text, which is
    /// what Change expects.
    /// </summary>
    private static string IndexOf(AngleSharp.Dom.IElement select, string text)
        => select.QuerySelectorAll("option").First(option => option.TextContent.Contains(text)).GetAttribute("value")!;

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
