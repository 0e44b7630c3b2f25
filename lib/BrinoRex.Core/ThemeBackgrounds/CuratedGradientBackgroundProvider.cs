using System.Text;

namespace BrinoRex.Core;

/// <summary>
/// A curated set of gradient backgrounds drawn as SVG data URLs (nothing is downloaded). Each
/// request gives the next image of the set, so "refresh" walks through it.
/// </summary>
public sealed class CuratedGradientBackgroundProvider : IThemeBackgroundProvider
{
    private static readonly (string Name, string From, string To)[] Presets =
    [
        ("Dawn", "#fbc2eb", "#a6c1ee"),
        ("Lagoon", "#43cea2", "#185a9d"),
        ("Dusk", "#2b5876", "#4e4376"),
        ("Citrus", "#f7971e", "#ffd200"),
        ("Moss", "#134e5e", "#71b280"),
        ("Ember", "#cb2d3e", "#ef473a"),
    ];

    private int _next;

    public string Id => "curated-gradients";

    public string DisplayName => "Curated gradients";

    public string Description => "A set of calm gradient backgrounds that ship with the program.";

    public ThemeBackgroundSourceKind SourceKind => ThemeBackgroundSourceKind.Curated;

    public Task<ThemeBackgroundResult?> ResolveAsync(ThemeBackgroundRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        int index = (int)((uint)Interlocked.Increment(ref _next) - 1) % Presets.Length;
        var (name, from, to) = Presets[index];
        string url = SvgDataUrl(
            "<svg xmlns='http://www.w3.org/2000/svg' width='1600' height='900' viewBox='0 0 1600 900'>" +
            $"<defs><linearGradient id='g' x1='0' y1='0' x2='1' y2='1'><stop offset='0' stop-color='{from}'/><stop offset='1' stop-color='{to}'/></linearGradient></defs>" +
            "<rect width='1600' height='900' fill='url(#g)'/></svg>");
        return Task.FromResult<ThemeBackgroundResult?>(new ThemeBackgroundResult(url, url, DisplayName + " · " + name));
    }

    internal static string SvgDataUrl(string svg) =>
        "data:image/svg+xml;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(svg));
}

/// <summary>
/// Makes a background from the words of a prompt: each word picks a colour and a shape, drawn
/// as an SVG data URL on this machine (no image model is called).
/// </summary>
public sealed class PromptPatternBackgroundProvider : IThemeBackgroundProvider
{
    public string Id => "prompt-pattern";

    public string DisplayName => "Prompt pattern";

    public string Description => "Draws an abstract pattern from the words of the prompt, on this device.";

    public ThemeBackgroundSourceKind SourceKind => ThemeBackgroundSourceKind.AiGenerated;

    public Task<ThemeBackgroundResult?> ResolveAsync(ThemeBackgroundRequest request, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        string prompt = string.IsNullOrWhiteSpace(request.Prompt) ? "calm" : request.Prompt.Trim();
        string[] words = prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var svg = new StringBuilder("<svg xmlns='http://www.w3.org/2000/svg' width='1600' height='900' viewBox='0 0 1600 900'>");
        svg.Append($"<rect width='1600' height='900' fill='hsl({Hash(prompt) % 360},35%,18%)'/>");
        for (int i = 0; i < Math.Min(words.Length * 4, 48); i++)
        {
            uint h = Hash(words[i % words.Length] + i);
            svg.Append($"<circle cx='{h % 1600}' cy='{h / 1600 % 900}' r='{40 + h % 160}' fill='hsl({h % 360},65%,60%)' fill-opacity='0.35'/>");
        }

        svg.Append("</svg>");
        string url = CuratedGradientBackgroundProvider.SvgDataUrl(svg.ToString());
        return Task.FromResult<ThemeBackgroundResult?>(new ThemeBackgroundResult(url, url, DisplayName + " · " + prompt));
    }

    /// <summary>FNV-1a: the same prompt always gives the same picture.</summary>
    private static uint Hash(string text)
    {
        uint hash = 2166136261;
        foreach (char c in text)
        {
            hash = (hash ^ c) * 16777619;
        }

        return hash;
    }
}
