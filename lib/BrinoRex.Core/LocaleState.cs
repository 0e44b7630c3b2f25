using System.Globalization;

namespace BrinoRex.Core;

/// <summary>
/// Keeps the current culture and applies it to the thread cultures the pages format with.
/// </summary>
public class LocaleState : ILocaleState
{
    private string _cultureName;

    public LocaleState(string? initialCulture = null)
    {
        _cultureName = string.IsNullOrWhiteSpace(initialCulture) ? "en-US" : initialCulture;
    }

    public string CultureName => _cultureName;

    public event Action<LocaleChangedEventArgs>? CultureChanged;

    public event Action? Changed;

    public virtual void SetCulture(string cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName) || string.Equals(cultureName, _cultureName, StringComparison.Ordinal))
        {
            return;
        }

        string old = _cultureName;
        _cultureName = cultureName;
        ApplyToCurrentThread();
        CultureChanged?.Invoke(new LocaleChangedEventArgs(old, cultureName));
        Changed?.Invoke();
    }

    /// <summary>Sets the current thread's cultures to this state's culture.</summary>
    public void ApplyToCurrentThread()
    {
        try
        {
            var culture = CultureInfo.GetCultureInfo(_cultureName);
            CultureInfo.CurrentCulture = culture;
            CultureInfo.CurrentUICulture = culture;
        }
        catch (CultureNotFoundException)
        {
        }
    }
}
