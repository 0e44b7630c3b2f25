/*
 * Persists one refresh token per local user and server key in an injected secure storage. The
 * entry's key is a fixed prefix plus a hash of both ids. Every storage exception is swallowed:
 * reads then return null, stores return false and removal is ignored. A store counts as done only
 * after the value reads back unchanged. The cancellation token is checked before work starts and
 * is not passed to the storage.
 */
using System.Security.Cryptography;
using System.Text;
using BrinoRex.Core.Services;

namespace BrinoRex.App.Sync;

/// <summary>
/// Secure-storage-backed remote sync token store.
/// Stores a dedicated refresh token per local user + remote server.
/// </summary>
public sealed class SecureRemoteSyncTokenStore : IRemoteSyncTokenStore, IRemoteSyncTokenStoreCapabilities
{
    private const string KeyPrefix = "brinorex.remote-sync.refresh-token.v1.";
    private readonly ISecureStorage _secureStorage;

    public SecureRemoteSyncTokenStore(ISecureStorage secureStorage)
    {
        _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
    }

    /// <summary>
    /// True when the storage lacks the capability interface; otherwise the storage decides.
    /// </summary>
    public bool CanReadWithoutBrowserContext =>
        _secureStorage is not ISecureStorageContextCapabilities capabilities ||
        capabilities.CanReadWithoutBrowserContext;

    public async ValueTask<string?> GetRefreshTokenAsync(
        string localUserId,
        string serverKey,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            var storageKey = CreateStorageKey(localUserId, serverKey);
            return await _secureStorage.GetAsync(storageKey);
        }
        catch
        {
            return null;
        }
    }

    public async ValueTask<bool> StoreRefreshTokenAsync(
        string localUserId,
        string serverKey,
        string refreshToken,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Null, empty or whitespace tokens are rejected before the storage is touched.
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return false;
        }

        try
        {
            var storageKey = CreateStorageKey(localUserId, serverKey);
            await _secureStorage.SetAsync(storageKey, refreshToken);
            // Reads the value back so that a write the storage did not actually keep returns false
            // rather than true.
            var storedValue = await _secureStorage.GetAsync(storageKey);
            return string.Equals(storedValue, refreshToken, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    public async ValueTask RemoveRefreshTokenAsync(
        string localUserId,
        string serverKey,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            await _secureStorage.RemoveAsync(CreateStorageKey(localUserId, serverKey));
        }
        catch
        {
            // Best effort cleanup only.
        }
    }

    private static string CreateStorageKey(string localUserId, string serverKey)
    {
        var composite = $"{localUserId}|{serverKey}";
        var bytes = Encoding.UTF8.GetBytes(composite);
        // SHA-256 gives 32 bytes whatever the length of the ids, so the key has a fixed length.
        // Base64 of 32 bytes is 44 characters ending in one "=". After trimming, 43 URL-safe
        // characters remain.
        var hash = SHA256.HashData(bytes);
        var suffix = Convert.ToBase64String(hash)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

        return KeyPrefix + suffix;
    }
}
