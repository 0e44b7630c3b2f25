/*
 * A single shared token store that keeps nothing: a read returns null, a store reports false and a
 * remove does nothing. Each call first throws if its token is already cancelled.
 */
using BrinoRex.Core.Sync;

namespace BrinoRex.App.Sync;

public sealed class NullRemoteSyncTokenStore : IRemoteSyncTokenStore
{
    public static NullRemoteSyncTokenStore Instance { get; } = new();

    /// <summary>
    /// The private constructor leaves Instance as the only object of this type.
    /// </summary>
    private NullRemoteSyncTokenStore()
    {
    }

    public ValueTask<string?> GetRefreshTokenAsync(
        string localUserId,
        string serverKey,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.FromResult<string?>(null);
    }

    public ValueTask<bool> StoreRefreshTokenAsync(
        string localUserId,
        string serverKey,
        string refreshToken,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Returning false tells the caller the token was not kept.
        return ValueTask.FromResult(false);
    }

    public ValueTask RemoveRefreshTokenAsync(
        string localUserId,
        string serverKey,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return ValueTask.CompletedTask;
    }
}
