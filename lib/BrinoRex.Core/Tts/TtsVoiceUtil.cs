namespace BrinoRex.Core;

/// <summary>
/// Picks languages and voices out of a voice list.
/// </summary>
public static class TtsVoiceUtil
{
    /// <summary>Gets the distinct language codes of <paramref name="voices"/>, sorted.</summary>
    public static IReadOnlyList<string> GetDistinctLanguages(IEnumerable<TtsVoice> voices)
        => voices
            .Select(voice => voice.Language)
            .Where(language => !string.IsNullOrWhiteSpace(language))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(language => language, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Gets the voices of <paramref name="language"/> (exact code; when none has it, those of the
    /// same primary language, so "en" finds "en-US") of <paramref name="gender"/>, sorted by name.
    /// With <paramref name="fallbackToAnyGender"/>, a gender no voice has gives every voice of the
    /// language instead of none.
    /// </summary>
    public static IReadOnlyList<TtsVoice> FindBestVoices(
        IEnumerable<TtsVoice> voices,
        string? language,
        TtsVoiceGender gender,
        bool fallbackToAnyGender)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return Array.Empty<TtsVoice>();
        }

        var all = voices.ToList();
        var ofLanguage = all.Where(voice => string.Equals(voice.Language, language, StringComparison.OrdinalIgnoreCase)).ToList();
        if (ofLanguage.Count == 0)
        {
            string primary = PrimaryLanguage(language);
            ofLanguage = all.Where(voice => string.Equals(PrimaryLanguage(voice.Language), primary, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        var matched = gender == TtsVoiceGender.All
            ? ofLanguage
            : ofLanguage.Where(voice => voice.Gender == gender).ToList();
        if (matched.Count == 0 && fallbackToAnyGender)
        {
            matched = ofLanguage;
        }

        return matched.OrderBy(voice => voice.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static string PrimaryLanguage(string language)
    {
        int separator = language.IndexOfAny(['-', '_']);
        return separator < 0 ? language : language[..separator];
    }
}
