namespace BrinoRex.Identity.Local;

/// <summary>
/// Local users over an <see cref="ILocalUserStore"/>. On first use it restores the session as
/// <see cref="LocalIdentityOptions"/> say: the last signed-in user when
/// <see cref="LocalIdentityOptions.AutoSignInLastUser"/> is on, else the guest when
/// <see cref="LocalIdentityOptions.AllowGuest"/> is on, else nobody.
/// </summary>
public sealed class LocalUserService : ILocalUserService
{
    private readonly ILocalUserStore _store;
    private readonly LocalIdentityOptions _options;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly object _restoreGate = new();
    private volatile bool _restored;
    private LocalUser? _current;

    public LocalUserService(ILocalUserStore store, LocalIdentityOptions options)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public event Action<LocalUser?>? UserChanged;

    public LocalUser? CurrentUser
    {
        get
        {
            EnsureRestored();
            return _current;
        }
    }

    public Task<LocalUser?> GetCurrentUserAsync() => Task.FromResult(CurrentUser);

    public Task<LocalUser?> GetUserAsync(string userId)
    {
        EnsureRestored();
        return string.IsNullOrWhiteSpace(userId) ? Task.FromResult<LocalUser?>(null) : _store.FindByIdAsync(userId);
    }

    public Task<IReadOnlyList<LocalUser>> GetAllUsersAsync()
    {
        EnsureRestored();
        return _store.GetAllAsync();
    }

    public async Task<bool> SignInAsync(string userId, string? password = null)
    {
        var user = await GetUserAsync(userId).ConfigureAwait(false);
        if (user is null)
            return false;

        // A user with a password needs it; a missing password is refused like a wrong one.
        if (user.PasswordHash is not null &&
            (string.IsNullOrEmpty(password) || !LocalPasswordHasher.Verify(password, user.PasswordHash)))
            return false;

        await CompleteSignInAsync(user).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Signs in a user whose identity the caller has already established (just created, or
    /// restored), without asking for the password. Used by <see cref="LocalIdentityService.LoginAsync"/>.
    /// </summary>
    internal async Task<bool> SignInTrustedAsync(string userId)
    {
        var user = await GetUserAsync(userId).ConfigureAwait(false);
        if (user is null)
            return false;

        await CompleteSignInAsync(user).ConfigureAwait(false);
        return true;
    }

    public async Task SignOutAsync()
    {
        EnsureRestored();
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            _current = null;
            // Forgetting the last user means the next start does not sign them in again.
            await _store.SetLastSignedInUserIdAsync(null).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }

        UserChanged?.Invoke(null);
    }

    public async Task<LocalUser> GetOrCreateGuestAsync()
    {
        EnsureRestored();
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            return await GetOrCreateGuestCoreAsync().ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    public async Task<LocalUser> CreateUserAsync(string displayName, string? password = null)
    {
        if (string.IsNullOrWhiteSpace(displayName))
            throw new ArgumentException("A local user needs a display name.", nameof(displayName));
        EnsureRestored();

        var user = new LocalUser
        {
            UserId = Guid.NewGuid().ToString("N"),
            DisplayName = displayName.Trim(),
            PasswordHash = string.IsNullOrEmpty(password) ? null : LocalPasswordHasher.Hash(password, _options.PasswordHashIterations),
            CreatedAt = DateTimeOffset.UtcNow
        };

        await _store.SaveAsync(user).ConfigureAwait(false);
        return user;
    }

    public async Task<LocalUser> UpdateUserAsync(string userId, Action<LocalUser> update)
    {
        ArgumentNullException.ThrowIfNull(update);
        EnsureRestored();

        LocalUser user;
        bool isCurrent;
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            user = await _store.FindByIdAsync(userId).ConfigureAwait(false)
                ?? throw new InvalidOperationException($"No local user with id '{userId}'.");
            update(user);
            // The id is the store key; an update cannot move the user to another one.
            user.UserId = userId;
            await _store.SaveAsync(user).ConfigureAwait(false);

            isCurrent = string.Equals(_current?.UserId, userId, StringComparison.Ordinal);
            if (isCurrent)
                _current = user;
        }
        finally
        {
            _writeLock.Release();
        }

        if (isCurrent)
            UserChanged?.Invoke(user);
        return user;
    }

    public Task SetPasswordAsync(string userId, string? password)
        => UpdateUserAsync(userId, user => user.PasswordHash = string.IsNullOrEmpty(password)
            ? null
            : LocalPasswordHasher.Hash(password, _options.PasswordHashIterations));

    public async Task<bool> DeleteUserAsync(string userId)
    {
        if (string.Equals(CurrentUser?.UserId, userId, StringComparison.Ordinal))
            await SignOutAsync().ConfigureAwait(false);
        return await _store.DeleteAsync(userId).ConfigureAwait(false);
    }

    private async Task CompleteSignInAsync(LocalUser user)
    {
        EnsureRestored();
        await _writeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            user.LastLoginAt = DateTimeOffset.UtcNow;
            await _store.SaveAsync(user).ConfigureAwait(false);
            await _store.SetLastSignedInUserIdAsync(user.UserId).ConfigureAwait(false);
            _current = user;
        }
        finally
        {
            _writeLock.Release();
        }

        UserChanged?.Invoke(user);
    }

    private async Task<LocalUser> GetOrCreateGuestCoreAsync()
    {
        var guest = await _store.FindByIdAsync(_options.GuestUserId).ConfigureAwait(false);
        if (guest is not null)
            return guest;

        guest = new LocalUser
        {
            UserId = _options.GuestUserId,
            DisplayName = "Guest",
            IsGuest = true,
            CreatedAt = DateTimeOffset.UtcNow
        };
        await _store.SaveAsync(guest).ConfigureAwait(false);
        return guest;
    }

    /// <summary>
    /// Restores the session once, on first use. The store answers synchronously from its file, so
    /// waiting here does not block on I/O beyond reading that file.
    /// </summary>
    private void EnsureRestored()
    {
        if (_restored)
            return;

        lock (_restoreGate)
        {
            if (_restored)
                return;

            LocalUser? user = null;
            if (_options.AutoSignInLastUser)
            {
                var lastId = _store.GetLastSignedInUserIdAsync().GetAwaiter().GetResult();
                if (!string.IsNullOrWhiteSpace(lastId))
                    user = _store.FindByIdAsync(lastId).GetAwaiter().GetResult();
            }

            if (user is null && _options.AllowGuest)
            {
                user = GetOrCreateGuestCoreAsync().GetAwaiter().GetResult();
                _store.SetLastSignedInUserIdAsync(user.UserId).GetAwaiter().GetResult();
            }

            _current = user;
            _restored = true;
        }
    }
}
