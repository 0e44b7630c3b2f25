namespace BrinoRex.Core;

/// <summary>
/// Looks up the program's text by key in the current culture.
/// </summary>
public interface IBrinoRexLocalizer
{
    /// <summary>Gets the text for a key, or the key itself when there is none.</summary>
    string this[string key] { get; }

    /// <summary>Gets the text for a key formatted with the given arguments.</summary>
    string this[string key, params object[] arguments] { get; }

    /// <summary>Gets the culture the text is read in.</summary>
    string CultureName { get; }

    /// <summary>Gets the text for a key in the named culture.</summary>
    string GetIn(string key, string cultureName);

    /// <summary>Raised when the culture, and so every text, changes.</summary>
    event Action? Changed;
}
