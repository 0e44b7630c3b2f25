namespace BrinoRex.Core.Services;

/// <summary>
/// Keeps secrets (tokens) by key.
/// </summary>
public interface ISecureStorage
{
    /// <summary>Gets the value under <paramref name="key"/>, or null.</summary>
    Task<string?> GetAsync(string key);

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>.</summary>
    Task SetAsync(string key, string value);

    /// <summary>Removes the value under <paramref name="key"/>; false when there was none.</summary>
    Task<bool> RemoveAsync(string key);
}

/// <summary>
/// Implemented by secure storages that can only be read in some contexts (such as with a browser attached).
/// </summary>
public interface ISecureStorageContextCapabilities
{
    /// <summary>Gets whether values can be read when no browser is attached (background work).</summary>
    bool CanReadWithoutBrowserContext { get; }
}
