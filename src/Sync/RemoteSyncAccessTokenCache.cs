/*
 * Caches remote-sync access tokens for each pair of local user and server key, in static
 * dictionaries, so every instance in the process shares the same state. Each public method builds
 * one key from both ids; when either id is blank, it reads nothing, stores nothing, returns false
 * or null, or hands back a no-op lock. Alongside tokens, the class records when a token was last
 * stored and when an interactive sign-in last failed, and checks both against caller-supplied time
 * windows. It also keeps one-slot semaphores per key: refresh callers wait, while interactive
 * sign-in callers only try. Stale entries are removed lazily when read, and lock holders release
 * by disposing the returned handle.
 */
using System.Collections.Concurrent;

namespace BrinoRex.App.Sync;

public sealed class RemoteSyncAccessTokenCache
{
    /// <summary>
    /// Keys have the form "user|server" and are compared ordinally, so they are case-sensitive.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedToken> Tokens = new(StringComparer.Ordinal);
    /// <summary>
    /// Semaphores here and in the next dictionary are created on first use and are not removed by
    /// any method in this class.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> RefreshLocks = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> InteractiveSignInLocks = new(StringComparer.Ordinal);
    /// <summary>
    /// Written by Store and read by WasRecentlyAuthenticated.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> RecentAuthenticationSuccesses = new(StringComparer.Ordinal);
    /// <summary>
    /// Written by MarkInteractiveSignInAttempt and read by IsInteractiveSignInCoolingDown.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> RecentInteractiveSignInAttempts = new(StringComparer.Ordinal);

    public bool TryGetValidToken(
        string localUserId,
        string serverKey,
        DateTimeOffset utcNow,
        TimeSpan expirySkew,
        out string? accessToken,
        out DateTimeOffset? expiresAt)
    {
        // Clearing the outputs first means the early returns leave both null.
        accessToken = null;
        expiresAt = null;

        var key = CreateCacheKey(localUserId, serverKey);
        if (key is null || !Tokens.TryGetValue(key, out var token))
            return false;

        // The skew makes a token count as expired early: expiry 12:05, now 12:00, skew 5 min gives
        // 12:05 <= 12:05, so the entry is removed. A null expiry never expires here.
        if (token.ExpiresAt is not null && token.ExpiresAt.Value <= utcNow.Add(expirySkew))
        {
            Tokens.TryRemove(key, out _);
            return false;
        }

        accessToken = token.AccessToken;
        expiresAt = token.ExpiresAt;
        // A blank cached token returns false, but the outputs are still filled and the entry
        // stays.
        return !string.IsNullOrWhiteSpace(accessToken);
    }

    public void Store(string localUserId, string serverKey, string accessToken, DateTimeOffset? expiresAt)
    {
        var key = CreateCacheKey(localUserId, serverKey);
        if (key is null)
            return;

        // Overwrites any earlier token for the key and stamps the success with the current UTC
        // clock, not a caller-supplied time.
        Tokens[key] = new CachedToken(accessToken, expiresAt);
        RecentAuthenticationSuccesses[key] = DateTimeOffset.UtcNow;
    }

    public void Remove(string localUserId, string serverKey)
    {
        var key = CreateCacheKey(localUserId, serverKey);
        if (key is null)
            return;

        Tokens.TryRemove(key, out _);
        // Clears the success stamp too, so WasRecentlyAuthenticated reports false afterwards. The
        // sign-in cooldown marker is kept.
        RecentAuthenticationSuccesses.TryRemove(key, out _);
    }

    public static void ClearSharedStateForTests()
    {
        Tokens.Clear();
        RecentAuthenticationSuccesses.Clear();
        RecentInteractiveSignInAttempts.Clear();
    }

    /// <summary>
    /// Reports whether a token was stored for the local account within the recent window,
    /// and, when <paramref name="after"/> is given, later than that moment.
    /// </summary>
    public bool WasRecentlyAuthenticated(
        string localUserId,
        string serverKey,
        DateTimeOffset utcNow,
        TimeSpan recentWindow,
        DateTimeOffset? after = null)
    {
        var key = CreateCacheKey(localUserId, serverKey);
        if (key is null || !RecentAuthenticationSuccesses.TryGetValue(key, out var authenticatedAt))
            return false;

        // With a 2 min window and now 12:00, a stamp at 11:57 is dropped, while one at exactly
        // 11:58 still counts.
        if (authenticatedAt < utcNow.Subtract(recentWindow))
        {
            RecentAuthenticationSuccesses.TryRemove(key, out _);
            return false;
        }

        // Only a stamp strictly later than after counts.
        return after is null || authenticatedAt > after.Value;
    }

    public async Task<IAsyncDisposable> AcquireRefreshLockAsync(
        string localUserId,
        string serverKey,
        CancellationToken cancellationToken)
    {
        var key = CreateCacheKey(localUserId, serverKey);
        if (key is null)
            return NoopAsyncDisposable.Instance;

        // A blank key got a no-op handle above, so that caller proceeds without any lock.
        var refreshLock = RefreshLocks.GetOrAdd(key, static _ => new SemaphoreSlim(initialCount: 1, maxCount: 1));
        // If cancelled while waiting, this throws and no slot is held.
        await refreshLock.WaitAsync(cancellationToken);
        return new SemaphoreReleaser(refreshLock);
    }

    /// <summary>
    /// Attempts to serialize one interactive sign-in round for the local user and remote server.
    /// Returns null when another caller already holds the sign-in lock.
    /// </summary>
    public async ValueTask<IAsyncDisposable?> TryAcquireInteractiveSignInLockAsync(
        string localUserId,
        string serverKey,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var key = CreateCacheKey(localUserId, serverKey);
        if (key is null)
            return null;

        var signInLock = InteractiveSignInLocks.GetOrAdd(
            key,
            static _ => new SemaphoreSlim(initialCount: 1, maxCount: 1));

        // A zero timeout never waits: if the slot is taken, WaitAsync yields false at once and the
        // caller gets null.
        return await signInLock.WaitAsync(timeout: TimeSpan.Zero, cancellationToken)
            .ConfigureAwait(false)
            ? new SemaphoreReleaser(signInLock)
            : null;
    }

    /// <summary>
    /// Reports whether a recent failed interactive sign-in attempt is still cooling down.
    /// </summary>
    public bool IsInteractiveSignInCoolingDown(
        string localUserId,
        string serverKey,
        DateTimeOffset utcNow,
        TimeSpan retryInterval)
    {
        // A zero or negative interval turns the cooldown off.
        if (retryInterval <= TimeSpan.Zero)
            return false;

        var key = CreateCacheKey(localUserId, serverKey);
        if (key is null || !RecentInteractiveSignInAttempts.TryGetValue(key, out var attemptedAt))
            return false;

        // Uses the same boundary rule as the recent-authentication check: a stamp exactly
        // retryInterval old still cools down.
        if (attemptedAt < utcNow.Subtract(retryInterval))
        {
            RecentInteractiveSignInAttempts.TryRemove(key, out _);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Marks an interactive round that did not return a usable token. The marker is shared
    /// by all callers for the same local user and remote server.
    /// </summary>
    public void MarkInteractiveSignInAttempt(string localUserId, string serverKey, DateTimeOffset utcNow)
    {
        var key = CreateCacheKey(localUserId, serverKey);
        if (key is null)
            return;

        // Overwrites the previous stamp, so the cooldown restarts from the latest failure.
        RecentInteractiveSignInAttempts[key] = utcNow;
    }

    private static string? CreateCacheKey(string localUserId, string serverKey)
    {
        if (string.IsNullOrWhiteSpace(localUserId) || string.IsNullOrWhiteSpace(serverKey))
            return null;

        return localUserId + "|" + serverKey;
    }

    private sealed record CachedToken(string AccessToken, DateTimeOffset? ExpiresAt);

    private sealed class SemaphoreReleaser : IAsyncDisposable
    {
        private SemaphoreSlim _semaphore;

        public SemaphoreReleaser(SemaphoreSlim semaphore) => _semaphore = semaphore;

        public ValueTask DisposeAsync()
        {
            // Each dispose releases one slot.
            _semaphore.Release();
            return ValueTask.CompletedTask;
        }
    }

    private sealed class NoopAsyncDisposable : IAsyncDisposable
    {
        public static NoopAsyncDisposable Instance { get; } = new();

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
