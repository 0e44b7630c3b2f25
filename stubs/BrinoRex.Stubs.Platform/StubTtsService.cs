// Stand-in for speech output (ITtsService, the platform text-to-speech engine): there is no speaker here, so
// it offers a small fixed voice list (en-US, en-GB, zh-CN, ja-JP, de-DE; female, male, neutral) and records each
// request to speak (text, language, speed -1/0/1, and the voice/rate/pitch then set for the language).
using BrinoRex.Core;

namespace BrinoRex.Stubs.Platform;

/// <summary>
/// STAND-IN for the device's speech output (the platform text-to-speech engine). It offers a small
/// fixed voice list over a few languages and genders, and instead of making sound it records each
/// request (text, language, speed and the options then set for the language) in <see cref="Spoken"/>.
/// </summary>
public sealed class StubTtsService : ITtsService
{
    private static readonly IReadOnlyList<TtsVoice> Voices =
    [
        new TtsVoice { Id = "en-US-aria", Name = "Aria", Language = "en-US", Gender = TtsVoiceGender.Female },
        new TtsVoice { Id = "en-US-guy", Name = "Guy", Language = "en-US", Gender = TtsVoiceGender.Male },
        new TtsVoice { Id = "en-GB-sonia", Name = "Sonia", Language = "en-GB", Gender = TtsVoiceGender.Female },
        new TtsVoice { Id = "zh-CN-xiaoxiao", Name = "Xiaoxiao", Language = "zh-CN", Gender = TtsVoiceGender.Female },
        new TtsVoice { Id = "zh-CN-yunxi", Name = "Yunxi", Language = "zh-CN", Gender = TtsVoiceGender.Male },
        new TtsVoice { Id = "ja-JP-nanami", Name = "Nanami", Language = "ja-JP", Gender = TtsVoiceGender.Female },
        new TtsVoice { Id = "de-DE-robo", Name = "Robo", Language = "de-DE", Gender = TtsVoiceGender.Neutral },
    ];

    private readonly object _gate = new();
    private readonly List<StubTtsUtterance> _spoken = [];
    private Dictionary<string, TtsLangOptions> _options = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Gets what was asked to be spoken, oldest first.</summary>
    public IReadOnlyList<StubTtsUtterance> Spoken
    {
        get
        {
            lock (_gate)
            {
                return _spoken.ToList();
            }
        }
    }

    /// <summary>Gets how many times speaking was stopped.</summary>
    public int StopCount { get; private set; }

    /// <inheritdoc />
    public Task<IReadOnlyList<TtsVoice>> GetVoicesAsync() => Task.FromResult(Voices);

    /// <inheritdoc />
    public void SetOptions(Dictionary<string, TtsLangOptions> options)
    {
        lock (_gate)
        {
            _options = new Dictionary<string, TtsLangOptions>(options, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <inheritdoc />
    public Task SpeakAsync(string text, string lang, int speed = 0)
    {
        lock (_gate)
        {
            var options = _options.GetValueOrDefault(lang);
            _spoken.Add(new StubTtsUtterance(text, lang, speed, options?.VoiceId, options?.RateFactor ?? 0, options?.PitchFactor ?? 0));
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void StopSpeak()
    {
        lock (_gate)
        {
            StopCount++;
        }
    }
}

/// <summary>One request to speak, as <see cref="StubTtsService"/> recorded it.</summary>
public sealed record StubTtsUtterance(string Text, string Language, int Speed, string? VoiceId, double RateFactor, double PitchFactor);
