using System.Globalization;

namespace BrinoRex.Core.Locale;

/// <summary>
/// A language code with the names to show for it.
/// </summary>
public sealed class LanguageInfo
{
    private LanguageInfo(string code, CultureInfo? culture)
    {
        Code = code;
        Culture = culture;
    }

    /// <summary>Gets the language code as given (for example "en-US").</summary>
    public string Code { get; }

    /// <summary>Gets the culture of the code, or null when the code names none.</summary>
    public CultureInfo? Culture { get; }

    /// <summary>Creates the info of <paramref name="code"/>; an unknown code keeps only the code.</summary>
    public static LanguageInfo Create(string code)
    {
        ArgumentNullException.ThrowIfNull(code);
        CultureInfo? culture = null;
        try
        {
            culture = CultureInfo.GetCultureInfo(code.Replace('_', '-'));
            if (culture.Equals(CultureInfo.InvariantCulture) || (culture.CultureTypes & CultureTypes.UserCustomCulture) != 0 && culture.EnglishName.StartsWith("Unknown", StringComparison.Ordinal))
            {
                culture = null;
            }
        }
        catch (CultureNotFoundException)
        {
        }

        return new LanguageInfo(code, culture);
    }

    /// <summary>
    /// Gets a short display: the language's own name, capitalized, with the region code when the
    /// code has one ("English (US)", "中文 (CN)"); the code itself when it names no language.
    /// </summary>
    public string GetCompactDisplay()
    {
        if (Culture is null)
        {
            return Code;
        }

        // The two-letter language ("zh"), not the parent ("zh-Hans"), so the name carries no
        // script or region of its own.
        string name = Culture.NativeName;
        try
        {
            var language = CultureInfo.GetCultureInfo(Culture.TwoLetterISOLanguageName);
            if (!language.Equals(CultureInfo.InvariantCulture) && !string.IsNullOrWhiteSpace(language.NativeName))
            {
                name = language.NativeName;
            }
        }
        catch (CultureNotFoundException)
        {
        }

        if (name.Length > 0)
        {
            name = char.ToUpper(name[0], Culture) + name[1..];
        }

        string[] parts = Code.Split('-', '_');
        return parts.Length > 1 ? $"{name} ({parts[^1].ToUpperInvariant()})" : name;
    }
}
