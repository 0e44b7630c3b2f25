using BrinoRex.Core.Identity;

namespace BrinoRex.Identity.Local;

/// <summary>
/// <see cref="IIdentityService"/> over the local users: the current user follows
/// <see cref="ILocalUserService"/>, signing in and out goes through it, and the session of the last
/// user (or the guest) is restored at start (<see cref="InitializeAsync"/>). Local users have no
/// access token.
/// </summary>
public sealed class LocalIdentityService : IIdentityService, IDisposable
{
    private readonly ILocalUserService _localUserService;
    private readonly LocalCurrentUser _currentUser;
    private string? _signedInUserId;
    private bool _hasSignedInUser;

    public LocalIdentityService(ILocalUserService localUserService, LocalIdentityOptions options)
    {
        _localUserService = localUserService ?? throw new ArgumentNullException(nameof(localUserService));
        _currentUser = new LocalCurrentUser(options ?? throw new ArgumentNullException(nameof(options)));
        _localUserService.UserChanged += OnLocalUserChanged;
        Apply(_localUserService.CurrentUser, raiseEvents: false);
    }

    public ICurrentUser CurrentUser => _currentUser;

    /// <summary>Gets the same object as <see cref="CurrentUser"/>, with the local user behind it.</summary>
    public LocalCurrentUser LocalCurrentUser => _currentUser;

    public event Action<ICurrentUser>? UserLoggedIn;

    public event Action? UserLoggedOut;

    /// <summary>
    /// Raised by <see cref="LogoutAsync"/> with the URL the caller wants to go to afterwards; the
    /// app's shell, which can navigate, goes there.
    /// </summary>
    public event Action<string>? NavigationRequested;

    /// <summary>Restores the session (the last user or the guest) and brings <see cref="CurrentUser"/> up to date.</summary>
    public async Task InitializeAsync()
    {
        var user = await _localUserService.GetCurrentUserAsync().ConfigureAwait(false);
        Apply(user, raiseEvents: false);
    }

    /// <summary>
    /// Signs in the user with the given id without asking for a password: the caller has already
    /// established who it is (e.g. the user was just created). Password checks go through
    /// <see cref="ILocalUserService.SignInAsync"/>.
    /// </summary>
    public Task<bool> LoginAsync(string userId) => _localUserService is LocalUserService local
        ? local.SignInTrustedAsync(userId)
        : _localUserService.SignInAsync(userId);

    public async Task LogoutAsync(string? returnUrl = null)
    {
        await _localUserService.SignOutAsync().ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(returnUrl))
            NavigationRequested?.Invoke(returnUrl);
    }

    public Task<string?> GetAccessTokenAsync() => Task.FromResult<string?>(null);

    public void Dispose() => _localUserService.UserChanged -= OnLocalUserChanged;

    private void OnLocalUserChanged(LocalUser? user) => Apply(user, raiseEvents: true);

    /// <summary>
    /// A different user id (or the first user) counts as a sign-in, null as a sign-out; the same id
    /// again only refreshes the details and raises <see cref="ICurrentUser.Changed"/>.
    /// </summary>
    private void Apply(LocalUser? user, bool raiseEvents)
    {
        var previousId = _signedInUserId;
        var hadUser = _hasSignedInUser;
        _signedInUserId = user?.UserId;
        _hasSignedInUser = user is not null;
        _currentUser.Set(user);

        if (!raiseEvents)
            return;

        if (user is null)
        {
            if (hadUser)
                UserLoggedOut?.Invoke();
        }
        else if (!hadUser || !string.Equals(previousId, user.UserId, StringComparison.Ordinal))
        {
            UserLoggedIn?.Invoke(_currentUser);
        }
    }
}
