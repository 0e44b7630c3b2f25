/*
 * Stores, reads and removes refresh tokens keyed by local user id and an optional server key.
 * Storing reports its outcome as a bool.
 */
namespace BrinoRex.App.Sync;

public interface IRemoteSyncTokenStore
{
    ValueTask<string?> GetRefreshTokenAsync(string localUserId, string? serverKey, CancellationToken cancellationToken = default);

    ValueTask<bool> StoreRefreshTokenAsync(string localUserId, string? serverKey, string refreshToken, CancellationToken cancellationToken = default);

    ValueTask RemoveRefreshTokenAsync(string localUserId, string? serverKey, CancellationToken cancellationToken = default);
}
