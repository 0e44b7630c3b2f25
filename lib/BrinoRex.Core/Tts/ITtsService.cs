namespace BrinoRex.Core;

/// <summary>
/// Speech output: the voices the device has and speaking text with them.
/// </summary>
public interface ITtsService
{
    /// <summary>Gets every voice the device offers.</summary>
    Task<IReadOnlyList<TtsVoice>> GetVoicesAsync();

    /// <summary>
    /// Sets the per-language options (voice, gender, rate, pitch) used by later calls to
    /// <see cref="SpeakAsync"/>; the key is the language code.
    /// </summary>
    void SetOptions(Dictionary<string, TtsLangOptions> options);

    /// <summary>
    /// Speaks <paramref name="text"/> in <paramref name="lang"/> and completes when speaking ends
    /// or is stopped. <paramref name="speed"/> is -1 for slower, 0 for normal and 1 for faster,
    /// applied on top of the language's rate factor.
    /// </summary>
    Task SpeakAsync(string text, string lang, int speed = 0);

    /// <summary>Stops what is being spoken.</summary>
    void StopSpeak();
}

/// <summary>
/// A voice of the speech output.
/// </summary>
public sealed class TtsVoice
{
    /// <summary>Gets the voice id the service knows it by.</summary>
    public required string Id { get; init; }

    /// <summary>Gets the display name.</summary>
    public required string Name { get; init; }

    /// <summary>Gets the language code (for example "en-US").</summary>
    public required string Language { get; init; }

    /// <summary>Gets the voice's gender (<see cref="TtsVoiceGender.Neutral"/> when unknown).</summary>
    public TtsVoiceGender Gender { get; init; } = TtsVoiceGender.Neutral;
}

/// <summary>
/// A voice gender; <see cref="All"/> is the "no filter" choice. The numbers are those the app
/// settings keep (0-3).
/// </summary>
public enum TtsVoiceGender
{
    All = 0,
    Male = 1,
    Female = 2,
    Neutral = 3,
}

/// <summary>
/// The user's speech options for one language (kept as JSON).
/// </summary>
public sealed class TtsLangOptions
{
    /// <summary>Gets or sets the language code.</summary>
    public string Language { get; set; } = string.Empty;

    /// <summary>Gets or sets the preferred gender; null for any.</summary>
    public TtsVoiceGender? Gender { get; set; }

    /// <summary>Gets or sets the chosen voice id; null to choose automatically.</summary>
    public string? VoiceId { get; set; }

    /// <summary>Gets or sets the rate, -1 (slowest) to 1 (fastest); 0 is normal.</summary>
    public double RateFactor { get; set; }

    /// <summary>Gets or sets the pitch, -1 (lowest) to 1 (highest); 0 is normal.</summary>
    public double PitchFactor { get; set; }
}
