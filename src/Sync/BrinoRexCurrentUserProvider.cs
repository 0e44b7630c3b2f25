/*
 * Holds the current user's local identity, sync identity, server mode and remote
 * email-verification requirement, and raises UserStateChanged when they change. The three Notify
 * methods update the fields under one lock, bump version counters and then raise the event.
 * DeferNotifications can hold the event back so that a batch of updates raises it once. When no
 * remote server is configured, or the app is in local mode, the sync user id follows the local
 * user id and sync authentication and email verification are reset. Properties read the volatile
 * fields without taking the lock.
 */
namespace BrinoRex.App.Sync;

using BrinoRex.Core.Identity;
using BrinoRex.Core.Sync;
using BrinoRex.Identity.ServerProfile;

public class BrinoRexCurrentUserProvider : ICurrentUserProvider, ISyncUserIdProvider, ICurrentUserStateNotifier, ISyncEmailVerificationStateProvider
{
    /// <summary>
    /// Guards the multi-field updates in the Notify methods and the deferral bookkeeping. Property
    /// getters do not take it, so a reader between two updates can see fields from both.
    /// </summary>
    private readonly object _notificationLock = new();

    private volatile bool _isLocalAuthenticated;
    private volatile bool _isSyncAuthenticated;
    private volatile bool _isGuest;
    private volatile string _userId;
    private volatile string _syncUserId;
    private volatile bool _hasRemoteServerConfigured;
    private volatile bool _isLocalMode;
    private volatile EmailVerificationSnapshot _emailVerification = EmailVerificationSnapshot.None;
    /// <summary>
    /// Counts changes of local user or server mode. Each increment here comes with an increment of
    /// _stateVersion, so StateVersion is never below UserContextVersion.
    /// </summary>
    private long _userContextVersion;
    private long _stateVersion;
    /// <summary>
    /// Number of open deferral handles. With nested deferrals, for example depth 2, the event waits
    /// until both handles are disposed.
    /// </summary>
    private int _notificationDeferralDepth;
    /// <summary>
    /// Set when a change happens while deferred, and cleared when the last deferral releases and
    /// raises the event.
    /// </summary>
    private bool _hasDeferredUserStateChange;

    public event Action? UserStateChanged;

    /// <summary>
    /// Each call must be matched by disposing the returned handle. Until every handle is disposed,
    /// changes only set a pending flag, and the event then fires once no matter how many changes
    /// happened.
    /// </summary>
    public IDisposable DeferNotifications()
    {
        lock (_notificationLock)
        {
            _notificationDeferralDepth++;
        }

        return new NotificationDeferral(this);
    }

    public void NotifyUserChanged(ICurrentUser user, bool isGuest)
    {
        bool changed;
        lock (_notificationLock)
        {
            // A null user counts as unauthenticated with a null id.
            var isAuthenticated = user?.IsAuthenticated ?? false;
            var localChanged = _isLocalAuthenticated != isAuthenticated;
            var guestChanged = _isGuest != isGuest;
            var userChanged = _userId != user?.UserId;

            _isLocalAuthenticated = isAuthenticated;
            _isGuest = isGuest;
            _userId = user?.UserId;

            // Remote email verification is dropped once the local user is signed out or a guest.
            // The clearing alone does not count as a change here.
            if (!isAuthenticated || isGuest)
            {
                ClearRemoteEmailVerificationState();
            }

            // Without a usable remote server, the sync identity is the local identity.
            if (!_hasRemoteServerConfigured || _isLocalMode)
            {
                _syncUserId = _userId;
            }

            // Only the authentication flag, the guest flag and the user id decide whether to
            // notify.
            changed = localChanged || guestChanged || userChanged;
            if (changed)
            {
                Interlocked.Increment(ref _userContextVersion);
                Interlocked.Increment(ref _stateVersion);
            }
        }

        // Handlers run after the lock is released, so other threads calling Notify methods are not
        // blocked while handlers execute.
        if (changed)
        {
            RaiseOrDeferUserStateChanged();
        }
    }

    public void NotifySyncSessionChanged(
        bool isAuthenticated,
        string? syncUserId,
        bool requiresRemoteEmailVerification = false,
        string? remoteEmailVerificationUrl = null,
        string? remoteEmailChangeUrl = null)
    {
        bool changed;
        lock (_notificationLock)
        {
            var authChanged = _isSyncAuthenticated != isAuthenticated;
            var syncUserChanged = _syncUserId != syncUserId;
            // A verification requirement is kept only in remote mode. Otherwise it becomes None,
            // even if the caller asks for it.
            var emailVerification = _hasRemoteServerConfigured && !_isLocalMode && requiresRemoteEmailVerification
                ? new EmailVerificationSnapshot(true, remoteEmailVerificationUrl, remoteEmailChangeUrl)
                : EmailVerificationSnapshot.None;
            // Record equality compares all three values, so a repeat call with the same URLs is
            // not a change.
            var emailVerificationChanged = !_emailVerification.Equals(emailVerification);

            _isSyncAuthenticated = isAuthenticated;
            // In local or no-remote mode the syncUserId argument is ignored and the local id is
            // used.
            _syncUserId = _hasRemoteServerConfigured && !_isLocalMode ? syncUserId : _userId;
            _emailVerification = emailVerification;

            changed = authChanged || syncUserChanged || emailVerificationChanged;
            if (changed)
            {
                Interlocked.Increment(ref _stateVersion);
            }
        }

        if (changed)
        {
            RaiseOrDeferUserStateChanged();
        }
    }

    public void NotifyServerProfileChanged(ServerProfile? profile)
    {
        bool changed;
        lock (_notificationLock)
        {
            // A profile counts as remote only with a non-blank data server URL. A null profile
            // means local mode. A profile with a blank URL is neither, so HasServerConfigured is
            // false.
            var hasRemoteServer = !string.IsNullOrWhiteSpace(profile?.DataServer?.Url);
            var localMode = profile is null;
            var modeChanged = _hasRemoteServerConfigured != hasRemoteServer || _isLocalMode != localMode;

            _hasRemoteServerConfigured = hasRemoteServer;
            _isLocalMode = localMode;

            // Leaving remote mode drops sync authentication and email verification so stale remote
            // state is not reported.
            if (!_hasRemoteServerConfigured || _isLocalMode)
            {
                _isSyncAuthenticated = false;
                _syncUserId = _userId;
                ClearRemoteEmailVerificationState();
            }

            // Only the mode flags decide whether to notify. The resets above do not notify on
            // their own.
            changed = modeChanged;
            if (changed)
            {
                Interlocked.Increment(ref _userContextVersion);
                Interlocked.Increment(ref _stateVersion);
            }
        }

        if (changed)
        {
            RaiseOrDeferUserStateChanged();
        }
    }

    /// <summary>
    /// An unauthenticated local user is a guest even if the guest flag was passed as false.
    /// </summary>
    public bool IsGuest => _isGuest || !_isLocalAuthenticated;

    /// <summary>
    /// In remote mode authentication comes from the sync session, otherwise from the local
    /// identity.
    /// </summary>
    public bool IsAuthenticated =>
        !_isLocalMode && _hasRemoteServerConfigured
            ? _isSyncAuthenticated
            : _isLocalAuthenticated;

    public long UserContextVersion =>
        Interlocked.Read(ref _userContextVersion);

    public long StateVersion =>
        Interlocked.Read(ref _stateVersion);

    public string UserId => _userId;

    public string SyncUserId =>
        !_hasRemoteServerConfigured || _isLocalMode
            ? _userId
            : _syncUserId;

    /// <summary>
    /// Local mode counts as configured even without a remote URL.
    /// </summary>
    public bool HasServerConfigured => _isLocalMode || _hasRemoteServerConfigured;

    public bool IsLocalMode => _isLocalMode;

    public bool IsNetworkAvailable => true;

    public bool RequiresRemoteEmailVerification => _emailVerification.Required;

    public string RemoteEmailVerificationUrl => _emailVerification.VerificationUrl;

    public string RemoteEmailChangeUrl => _emailVerification.ChangeUrl;

    private void ClearRemoteEmailVerificationState()
    {
        _emailVerification = EmailVerificationSnapshot.None;
    }

    /// <summary>
    /// While deferred, this only records that a change is pending. The handler list is read under
    /// the lock and invoked outside it.
    /// </summary>
    private void RaiseOrDeferUserStateChanged()
    {
        Action? handlers = null;

        lock (_notificationLock)
        {
            if (_notificationDeferralDepth > 0)
            {
                _hasDeferredUserStateChange = true;
                return;
            }

            handlers = UserStateChanged;
        }

        handlers?.Invoke();
    }

    /// <summary>
    /// Called once per deferral handle. At depth 0 it does nothing, so a stray extra release cannot
    /// push the depth below zero.
    /// </summary>
    private void ReleaseNotificationDeferral()
    {
        Action? handlers = null;

        lock (_notificationLock)
        {
            if (_notificationDeferralDepth == 0)
            {
                return;
            }

            _notificationDeferralDepth--;
            // The event fires only when the outermost deferral ends and at least one change was
            // recorded meanwhile.
            if (_notificationDeferralDepth == 0 && _hasDeferredUserStateChange)
            {
                _hasDeferredUserStateChange = false;
                handlers = UserStateChanged;
            }
        }

        handlers?.Invoke();
    }

    /// <summary>
    /// Immutable value used for change detection through record equality. It is replaced as a
    /// whole, so readers of the three properties never see half an update.
    /// </summary>
    private sealed record EmailVerificationSnapshot(
        bool Required,
        string? VerificationUrl,
        string? ChangeUrl)
    {
        public static readonly EmailVerificationSnapshot None = new(false, null, null);
    }

    private sealed class NotificationDeferral : IDisposable
    {
        private BrinoRexCurrentUserProvider? _owner;

        public NotificationDeferral(BrinoRexCurrentUserProvider owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Exchange clears the owner atomically, so a second Dispose of the same handle finds
            // null and does not decrement the depth again.
            Interlocked.Exchange(ref _owner, null)?.ReleaseNotificationDeferral();
        }
    }
}
