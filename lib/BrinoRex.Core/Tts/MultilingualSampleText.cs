namespace BrinoRex.Core;

/// <summary>
/// A short sentence per language for previewing a voice.
/// </summary>
public static class MultilingualSampleText
{
    private static readonly Dictionary<string, string> Samples = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = "Hello, I am {0}. This is how I sound.",
        ["zh"] = "你好，我是{0}。这是我的声音。",
        ["ja"] = "こんにちは、{0}です。これが私の声です。",
        ["ar"] = "مرحبًا، أنا {0}. هكذا يبدو صوتي.",
        ["de"] = "Hallo, ich bin {0}. So klinge ich.",
        ["fr"] = "Bonjour, je suis {0}. Voici ma voix.",
        ["es"] = "Hola, soy {0}. Así suena mi voz.",
    };

    /// <summary>
    /// Gets the sample sentence for <paramref name="language"/> (matched by primary language;
    /// English when there is none), naming <paramref name="voiceName"/>.
    /// </summary>
    public static string GetSampleText(string? language, string? voiceName)
    {
        string primary = (language ?? string.Empty).Split('-', '_')[0];
        string template = Samples.TryGetValue(primary, out var text) ? text : Samples["en"];
        return string.Format(template, string.IsNullOrWhiteSpace(voiceName) ? "BrinoRex" : voiceName.Trim());
    }
}
