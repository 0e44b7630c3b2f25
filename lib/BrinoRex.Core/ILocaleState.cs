namespace BrinoRex.Core;

/// <summary>
/// Holds the culture the program shows its text in.
/// </summary>
public interface ILocaleState
{
    /// <summary>Gets the current culture name, such as "en-US".</summary>
    string CultureName { get; }

    /// <summary>Switches the culture.</summary>
    void SetCulture(string cultureName);

    /// <summary>Raised after the culture has changed.</summary>
    event Action<LocaleChangedEventArgs>? CultureChanged;

    /// <summary>Raised after the culture has changed.</summary>
    event Action? Changed;
}

/// <summary>Describes a culture change.</summary>
public sealed class LocaleChangedEventArgs : EventArgs
{
    public LocaleChangedEventArgs(string oldCulture, string newCulture)
    {
        OldCulture = oldCulture;
        NewCulture = newCulture;
    }

    public string OldCulture { get; }

    public string NewCulture { get; }
}
