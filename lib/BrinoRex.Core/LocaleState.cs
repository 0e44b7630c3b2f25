using System.Globalization;
using System.Text.Json;

namespace BrinoRex.Core;

/// <summary>
/// Keeps the current culture and applies it to the thread cultures the pages format with. Given a
/// store path, the chosen culture is saved there and read again at the next start.
/// </summary>
public class LocaleState : ILocaleState
{
    private readonly string? _storePath;
    private string _cultureName;

    public LocaleState(string? initialCulture = null, string? storePath = null)
    {
        _storePath = storePath;
        _cultureName = ReadSaved(storePath)
            ?? (string.IsNullOrWhiteSpace(initialCulture) ? "en-US" : initialCulture);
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
        Save();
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

    private void Save()
    {
        if (_storePath is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_storePath))!);
            File.WriteAllText(_storePath, JsonSerializer.Serialize(new SavedLocale(_cultureName)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The culture still applies for this run.
        }
    }

    private static string? ReadSaved(string? storePath)
    {
        try
        {
            if (storePath is null || !File.Exists(storePath))
            {
                return null;
            }

            string? culture = JsonSerializer.Deserialize<SavedLocale>(File.ReadAllText(storePath))?.Culture;
            return string.IsNullOrWhiteSpace(culture) ? null : culture;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private sealed record SavedLocale(string Culture);
}
