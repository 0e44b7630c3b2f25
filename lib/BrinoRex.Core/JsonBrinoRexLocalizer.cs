/*
 * Resolves text keys against per-culture tables loaded once from embedded JSON resources when the
 * localizer is built. A lookup tries the exact culture, then the part before its first dash, then
 * "en". It returns the key itself when no table holds it. The culture is read from ILocaleState on
 * each lookup, and a culture change only re-raises Changed so views can redraw.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace BrinoRex.Core;

/// <summary>
/// Reads the program's text from JSON resources, one per culture; a culture
/// without text falls back to its neutral culture, then to English, then to the key itself.
/// </summary>
public sealed class JsonBrinoRexLocalizer : IBrinoRexLocalizer, IDisposable
{
    private const string FallbackCulture = "en";

    private readonly ILocaleState _locale;
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _tables;

    public JsonBrinoRexLocalizer(ILocaleState locale, BrinoRexLocalizationOptions options)
    {
        _locale = locale;
        _tables = options.LoadTables();
        _locale.CultureChanged += OnCultureChanged;
    }

    public string this[string key] => GetIn(key, CultureName);

    /// <summary>
    /// The looked-up text is formatted with the current culture's rules. If a placeholder cannot be
    /// filled, such as "{1}" with one argument, string.Format throws and the unformatted text is
    /// returned.
    /// </summary>
    public string this[string key, params object[] arguments]
    {
        get
        {
            string format = this[key];
            try
            {
                return string.Format(CultureInfo.GetCultureInfo(CultureName), format, arguments);
            }
            catch (FormatException)
            {
                return format;
            }
        }
    }

    public string CultureName => _locale.CultureName;

    public event Action? Changed;

    /// <summary>
    /// For "de-AT" the tables tried are "de-AT", "de", then "en". Table names compare ignoring
    /// case, while keys inside a deserialized table compare ordinally.
    /// </summary>
    public string GetIn(string key, string cultureName)
    {
        foreach (string culture in CandidateCultures(cultureName))
        {
            if (_tables.TryGetValue(culture, out var table) && table.TryGetValue(key, out var text))
            {
                return text;
            }
        }

        return key;
    }

    public void Dispose() => _locale.CultureChanged -= OnCultureChanged;

    private static IEnumerable<string> CandidateCultures(string cultureName)
    {
        // A blank culture name skips straight to the English fallback.
        if (!string.IsNullOrWhiteSpace(cultureName))
        {
            yield return cultureName;
            int dash = cultureName.IndexOf('-');
            if (dash > 0)
            {
                yield return cultureName[..dash];
            }
        }

        yield return FallbackCulture;
    }

    private void OnCultureChanged(LocaleChangedEventArgs args) => Changed?.Invoke();
}

/// <summary>
/// Names the embedded JSON resources (a flat object of key to text) that hold the program's text.
/// </summary>
public sealed class BrinoRexLocalizationOptions
{
    private readonly List<(Assembly Assembly, string ResourceName, string Culture)> _sources = new();

    /// <summary>Adds the embedded resource <paramref name="resourceName"/> as the text of <paramref name="culture"/>.</summary>
    public BrinoRexLocalizationOptions AddResource(Assembly assembly, string resourceName, string culture = "en")
    {
        _sources.Add((assembly, resourceName, culture));
        return this;
    }

    /// <summary>
    /// For one culture, later-added resources win. Each new table keeps its own entries and only
    /// takes keys it lacks from the earlier merged table, so an override resource added after the
    /// base one replaces matching texts.
    /// </summary>
    internal Dictionary<string, IReadOnlyDictionary<string, string>> LoadTables()
    {
        var tables = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var (assembly, resourceName, culture) in _sources)
        {
            using Stream stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException($"Resource '{resourceName}' is not in {assembly.GetName().Name}.");
            // A JSON null document becomes an empty table instead of failing.
            var entries = JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
            if (tables.TryGetValue(culture, out var existing))
            {
                foreach (var pair in existing)
                {
                    entries.TryAdd(pair.Key, pair.Value);
                }
            }

            tables[culture] = entries;
        }

        return tables;
    }
}
