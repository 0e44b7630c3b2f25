namespace BrinoRex.Core;

/// <summary>
/// Where a theme background image comes from. The names of each pair name one source.
/// </summary>
public enum ThemeBackgroundSourceKind
{
    None,

    /// <summary>An image the user uploaded or linked.</summary>
    Image,

    /// <summary>An image a curated provider supplies.</summary>
    Curated,

    /// <summary>An image a generating provider made from a prompt.</summary>
    AiGenerated,

    LocalImage = Image,
    UserDefined = Image,
    CuratedPreset = Curated,
    ProviderDriven = Curated,
    Ai = AiGenerated,
}

/// <summary>
/// The theme background: whether it shows, and its image and where that came from.
/// </summary>
public sealed class ThemeBackgroundSettings
{
    public ThemeBackgroundSettings(
        bool enabled,
        ThemeBackgroundSourceKind kind,
        string? imageUrl = null,
        string? nativeImageUrl = null,
        string? providerId = null,
        string? prompt = null,
        string? generatedImageUrl = null,
        string? attribution = null)
    {
        Enabled = enabled;
        SourceKind = kind;
        ImageUrl = imageUrl;
        NativeImageUrl = nativeImageUrl;
        ProviderId = providerId;
        Prompt = prompt;
        GeneratedImageUrl = generatedImageUrl;
        Attribution = attribution;
    }

    /// <summary>The empty, disabled background.</summary>
    public static ThemeBackgroundSettings Empty { get; } = new(false, ThemeBackgroundSourceKind.None);

    public bool Enabled { get; }

    public ThemeBackgroundSourceKind SourceKind { get; }

    /// <summary>Gets the image URL the user gave (or an uploaded data URL).</summary>
    public string? ImageUrl { get; }

    /// <summary>Gets the image URL for native hosts, which may differ from the web one.</summary>
    public string? NativeImageUrl { get; }

    public string? ProviderId { get; }

    public string? Prompt { get; }

    /// <summary>Gets the image URL a provider returned.</summary>
    public string? GeneratedImageUrl { get; }

    public string? Attribution { get; }

    /// <summary>Gets the URL that is shown: the provider's image, else the user's, else the native one.</summary>
    public string? EffectiveImageUrl =>
        FirstNonBlank(GeneratedImageUrl, ImageUrl, NativeImageUrl);

    /// <summary>Gets whether there is an image to show.</summary>
    public bool HasImage => EffectiveImageUrl is not null;

    /// <summary>Returns a copy with <see cref="Enabled"/> set.</summary>
    public ThemeBackgroundSettings WithEnabled(bool enabled) =>
        new(enabled, SourceKind, ImageUrl, NativeImageUrl, ProviderId, Prompt, GeneratedImageUrl, Attribution);

    private static string? FirstNonBlank(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
}

/// <summary>
/// Holds the theme background and keeps it across restarts.
/// </summary>
public interface IThemeBackgroundState
{
    ThemeBackgroundSettings Current { get; }

    /// <summary>Shows or hides the background, keeping its image.</summary>
    void SetEnabled(bool enabled);

    /// <summary>Replaces the background.</summary>
    void Set(ThemeBackgroundSettings settings);

    /// <summary>Removes the background.</summary>
    void Clear();

    /// <summary>Raised after the background changed.</summary>
    event Action? Changed;
}

/// <summary>What a theme background provider is asked for.</summary>
public sealed record ThemeBackgroundRequest(ThemeBackgroundSourceKind Kind, string? ProviderId, string? Prompt);

/// <summary>The image a theme background provider returned.</summary>
public sealed record ThemeBackgroundResult(string ImageUrl, string? NativeImageUrl = null, string? Attribution = null);

/// <summary>
/// Supplies background images of one source kind (curated sets, generated images).
/// </summary>
public interface IThemeBackgroundProvider
{
    string Id { get; }

    string DisplayName { get; }

    string Description { get; }

    /// <summary>Gets the kind of images this provider gives (Curated or AiGenerated).</summary>
    ThemeBackgroundSourceKind SourceKind { get; }

    /// <summary>Gets an image for the request; null when there is none.</summary>
    Task<ThemeBackgroundResult?> ResolveAsync(ThemeBackgroundRequest request, CancellationToken cancellationToken = default);
}
