/*
 * Persists cloud-storage credentials keyed by a provider id and access-key pair, either as JSON in
 * a platform secure store or in a process-local dictionary. Both stores trim each part and join
 * them with '|', so whitespace variants of a pair reach the same entry; the secure store also
 * hashes that string into its key. Secure-store reads and removals swallow failures, so unreadable
 * or corrupt data reads as null.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrinoRex.Core.Services;

namespace BrinoRex.App.CloudStorage;

/// <summary>
/// ProviderId and AccessKey together select the stored entry; Email, RefreshToken and ExpiresAt are
/// optional.
/// </summary>
internal sealed record CloudStorageCredential(
    string ProviderId,
    string AccessKey,
    string AccountId,
    string? Email,
    string AccessToken,
    string? RefreshToken,
    DateTimeOffset? ExpiresAt);

internal sealed class SecureCloudStorageTokenStore : ICloudStorageTokenStore
{
    /// <summary>
    /// Prepended to every hashed key so all credential entries share one prefix in the secure
    /// store.
    /// </summary>
    private const string KeyPrefix = "brinorex.cloud-storage.credential.v1.";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; one instance serves both
    /// directions so round trips match.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ISecureStorage _secureStorage;

    /// <summary>
    /// Stores one credential per provider/access-key connection as JSON in the
    /// platform secure store, under a hashed storage key.
    /// </summary>
    public SecureCloudStorageTokenStore(ISecureStorage secureStorage)
    {
        _secureStorage = secureStorage;
    }

    public async ValueTask<CloudStorageCredential?> GetAsync(
        string providerId,
        string accessKey,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var json = await _secureStorage.GetAsync(CreateStorageKey(providerId, accessKey));
            // Blank or whitespace-only stored values count as absent instead of reaching the
            // deserializer.
            return string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize<CloudStorageCredential>(json!, JsonOptions);
        }
        catch
        {
            // Unavailable storage or corrupted credential JSON — re-authentication recovers.
            return null;
        }
    }

    public async ValueTask StoreAsync(
        CloudStorageCredential credential,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var json = JsonSerializer.Serialize(credential, JsonOptions);
        // Overwrites any entry for the same pair; errors here propagate, unlike in GetAsync and
        // RemoveAsync.
        await _secureStorage.SetAsync(CreateStorageKey(credential.ProviderId, credential.AccessKey), json);
    }

    public async ValueTask RemoveAsync(
        string providerId,
        string accessKey,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            await _secureStorage.RemoveAsync(CreateStorageKey(providerId, accessKey));
        }
        catch
        {
            // Best-effort removal.
        }
    }

    private static string CreateStorageKey(string providerId, string accessKey)
    {
        // Example: provider ' onedrive ' with key 'a1 ' becomes 'onedrive|a1'; a null access key
        // gives 'onedrive|'.
        var normalized = $"{providerId.Trim()}|{accessKey?.Trim()}";
        // Hashing keeps the raw access key out of the key name and fixes its length at 64 hex
        // characters.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return KeyPrefix + Convert.ToHexString(digest).ToLowerInvariant();
    }
}

internal sealed class InMemoryCloudStorageTokenStore : ICloudStorageTokenStore
{
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive; entries last only as long as this instance.
    /// </summary>
    private readonly ConcurrentDictionary<string, CloudStorageCredential> _credentials =
        new(StringComparer.Ordinal);

    public ValueTask<CloudStorageCredential?> GetAsync(
        string providerId,
        string accessKey,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _credentials.TryGetValue(Key(providerId, accessKey), out var credential);
        return ValueTask.FromResult(credential);
    }

    public ValueTask StoreAsync(CloudStorageCredential credential, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _credentials[Key(credential.ProviderId, credential.AccessKey)] = credential;
        return ValueTask.CompletedTask;
    }

    public ValueTask RemoveAsync(
        string providerId,
        string accessKey,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _credentials.TryRemove(Key(providerId, accessKey), out _);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Same normalization as the secure store's key, used directly without hashing.
    /// </summary>
    private static string Key(string providerId, string accessKey) => $"{providerId.Trim()}|{accessKey?.Trim()}";
}
