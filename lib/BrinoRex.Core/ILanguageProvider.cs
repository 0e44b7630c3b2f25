namespace BrinoRex.Core;

/// <summary>A language the program can be shown in.</summary>
/// <param name="CultureName">The culture name, such as "en-US".</param>
/// <param name="NativeName">The language's name in itself, such as "English".</param>
/// <param name="Code">The short language code, such as "en".</param>
public sealed record LanguageOption(string CultureName, string NativeName, string Code);

/// <summary>
/// Lists the languages the user can switch the program to.
/// </summary>
public interface ILanguageProvider
{
    /// <summary>Gets the supported languages.</summary>
    IReadOnlyList<LanguageOption> GetSupportedLanguages();

    /// <summary>Raised when the list changed.</summary>
    event Action? LanguagesChanged;
}

/// <summary>
/// A language list given up front; English and Simplified Chinese unless told otherwise.
/// </summary>
public sealed class LanguageProvider : ILanguageProvider
{
    private IReadOnlyList<LanguageOption> _languages;

    public LanguageProvider(IEnumerable<LanguageOption>? languages = null)
    {
        _languages = languages?.ToList() ??
        [
            new LanguageOption("en-US", "English", "en"),
            new LanguageOption("zh-CN", "简体中文", "zh"),
        ];
    }

    public IReadOnlyList<LanguageOption> GetSupportedLanguages() => _languages;

    public event Action? LanguagesChanged;

    /// <summary>Replaces the list.</summary>
    public void SetLanguages(IEnumerable<LanguageOption> languages)
    {
        _languages = languages.ToList();
        LanguagesChanged?.Invoke();
    }
}
