/*
 * Brings framework identity, server profile, remote sync session, device authorization and
 * per-user preference scope into one consistent state. It does this at startup and again after
 * each login, logout, profile change, remote session change or successful sync. InitializeAsync
 * runs once: it prepares local identity and the preference bridge, subscribes to events, runs a
 * first refresh and then starts the lifecycle and background work. Refreshes run one at a time
 * behind a semaphore and carry a request number. A newer request makes an older one stop at its
 * next checkpoint. Provider updates inside a refresh are batched so consumers see a single
 * UserStateChanged.
 */
using Microsoft.Extensions.Logging;
using BrinoRex.App.DeviceAuthorization;
using BrinoRex.App.Notifications;
using BrinoRex.Blazor.Services;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Core.Sync;
using BrinoRex.Identity;
using BrinoRex.Identity.Local;
using BrinoRex.Identity.ServerProfile;

namespace BrinoRex.App.Sync;

/// <summary>
/// 按组件链路初始化框架身份、服务器配置和同步运行时。
/// <para>
/// 页面导航和认证接口请求属于不同的运行时契约；身份状态变化由宿主链路主动
/// 刷新，避免网络请求链路反向依赖首个 Blazor 渲染开始时间。
/// </para>
/// </summary>
public sealed class BrinoRexFoundationSyncInitializer : ISxAppRootInitializer, IDisposable
{
    private readonly IIdentityService _identityService;
    private readonly IUserPreferences _userPreferences;
    private readonly IServerProfileService _serverProfileService;
    private readonly IBrinoRexServerProfileBootstrapper? _serverProfileBootstrapper;
    private readonly BrinoRexCurrentUserProvider _currentUserProvider;
    private readonly IRemoteSyncSessionService _remoteSyncSession;
    private readonly IUserPreferenceSyncStore? _syncStore;
    private readonly ISharedProfileService _sharedProfileService;
    private readonly SharedProfilePreferenceBridge _sharedProfilePreferenceBridge;
    private readonly ISyncLifecycleService _syncLifecycle;
    private readonly ISyncEngine _syncEngine;
    private readonly IAppDeviceAuthorizationGate? _deviceAuthorizationGate;
    private readonly IBrinoRexRemoteNotificationBridge? _remoteNotificationBridge;
    private readonly ILogger<BrinoRexFoundationSyncInitializer> _logger;
    /// <summary>
    /// Allows one refresh at a time. Later requests wait their turn.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private bool _initialized;
    private bool _subscribed;
    /// <summary>
    /// Incremented by every refresh request before it waits for the lock. For example, if request 1
    /// is running and request 2 arrives, request 1 sees 2 at its next checkpoint and stops.
    /// </summary>
    private long _refreshRequestVersion;
    // 登录、续签和本端 token 写入都会产生 RemoteSyncSessionState.StateChanged。
    // 这些变化只需要更新认证快照，不能再触发一次“登录后刷新”，否则浏览器刷新
    // 可重新进入同一个续签响应链。
    private int _suppressRemoteStateChangedRefreshCount;

    /// <summary>
    /// Required services throw ArgumentNullException when null. The sync store, bootstrapper,
    /// device gate and notification bridge are optional, and their steps are skipped when absent.
    /// </summary>
    public BrinoRexFoundationSyncInitializer(
        IIdentityService identityService,
        IUserPreferences userPreferences,
        IServerProfileService serverProfileService,
        BrinoRexCurrentUserProvider currentUserProvider,
        IRemoteSyncSessionService remoteSyncSession,
        IUserPreferenceSyncStore? syncStore,
        ISharedProfileService sharedProfileService,
        SharedProfilePreferenceBridge sharedProfilePreferenceBridge,
        ISyncLifecycleService syncLifecycle,
        ISyncEngine syncEngine,
        ILogger<BrinoRexFoundationSyncInitializer> logger,
        IBrinoRexServerProfileBootstrapper? serverProfileBootstrapper = null,
        IAppDeviceAuthorizationGate? deviceAuthorizationGate = null,
        IBrinoRexRemoteNotificationBridge? remoteNotificationBridge = null)
    {
        _identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
        _userPreferences = userPreferences ?? throw new ArgumentNullException(nameof(userPreferences));
        _serverProfileService = serverProfileService ?? throw new ArgumentNullException(nameof(serverProfileService));
        _currentUserProvider = currentUserProvider ?? throw new ArgumentNullException(nameof(currentUserProvider));
        _remoteSyncSession = remoteSyncSession ?? throw new ArgumentNullException(nameof(remoteSyncSession));
        _syncStore = syncStore;
        _sharedProfileService = sharedProfileService ?? throw new ArgumentNullException(nameof(sharedProfileService));
        _sharedProfilePreferenceBridge = sharedProfilePreferenceBridge ?? throw new ArgumentNullException(nameof(sharedProfilePreferenceBridge));
        _syncLifecycle = syncLifecycle ?? throw new ArgumentNullException(nameof(syncLifecycle));
        _syncEngine = syncEngine ?? throw new ArgumentNullException(nameof(syncEngine));
        _serverProfileBootstrapper = serverProfileBootstrapper;
        _deviceAuthorizationGate = deviceAuthorizationGate;
        _remoteNotificationBridge = remoteNotificationBridge;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        if (_initialized)
        {
            return;
        }

        // Set before the first await, so a second call returns at once even though the first is
        // still running.
        _initialized = true;

        // Blazor WebAssembly 会在页面开始渲染后立即启动；本地访客身份依赖存储服务，
        // 必须先完成自身初始化，避免本地恢复被调度为后台任务后与页面首页竞争。
        if (_identityService is LocalIdentityService localIdentityService)
        {
            await localIdentityService.InitializeAsync().ConfigureAwait(false);
        }

        _sharedProfilePreferenceBridge.Initialize();
        Subscribe();
        // Shared profile sync is left out here because RefreshSharedProfileAfterStartupAsync runs
        // it in the background.
        await RefreshStateAsync(syncSharedProfile: false).ConfigureAwait(false);
        // 初始化器运行在 App 运行时根布局之前。SyncLifecycleService 对同一布局实例只注册
        // 一次，因此这里不能同步等待它；否则所有页面容器都会被布局实例的生命周期阻塞。
        _syncLifecycle.Initialize();
        // Both tasks are discarded. They catch and log their own exceptions, so startup does not
        // wait on the network.
        _ = RefreshSharedProfileAfterStartupAsync();
        _ = RefreshRemoteNotificationsAfterStartupAsync();
    }

    /// <summary>
    /// The flag prevents attaching the handlers twice. Dispose uses it to know whether to detach
    /// them.
    /// </summary>
    private void Subscribe()
    {
        if (_subscribed)
        {
            return;
        }

        _subscribed = true;
        _identityService.UserLoggedIn += HandleUserLoggedIn;
        _identityService.UserLoggedOut += HandleUserLoggedOut;
        _serverProfileService.ProfilesChanged += HandleServerProfilesChanged;
        _remoteSyncSession.StateChanged += HandleRemoteSyncStateChanged;
        _syncEngine.SyncCompleted += HandleSyncCompleted;
    }

    /// <summary>
    /// Event handlers start a refresh without awaiting it. RefreshStateAsync catches and logs
    /// failures inside its lock.
    /// </summary>
    private void HandleUserLoggedIn(ICurrentUser currentUser)
    {
        _ = RefreshStateAsync(syncSharedProfile: true);
    }

    private void HandleUserLoggedOut()
    {
        _ = RefreshStateAsync(syncSharedProfile: true);
    }

    private void HandleServerProfilesChanged()
    {
        _ = RefreshStateAsync(syncSharedProfile: true);
    }

    /// <summary>
    /// The counter is above zero while RefreshRemoteSyncSessionAsync runs. Any StateChanged raised
    /// in that window, from any source, is ignored instead of starting another refresh.
    /// </summary>
    private void HandleRemoteSyncStateChanged(RemoteSyncSessionState state)
    {
        if (Volatile.Read(ref _suppressRemoteStateChangedRefreshCount) > 0)
        {
            return;
        }

        // 登录或续签完成后，需要再刷新一次身份与共享配置，确保
        // 当前目录/会话数据按允许访问的作用域同步。
        _ = RefreshStateAsync(syncSharedProfile: true);
    }

    /// <summary>
    /// Failed syncs trigger nothing. After a success, the state refresh and the reload of locally
    /// stored notifications run concurrently.
    /// </summary>
    private void HandleSyncCompleted(SyncResult result)
    {
        if (!result.Success)
        {
            return;
        }

        _ = RefreshStateAsync(syncSharedProfile: true);
        _ = LoadRemoteNotificationsAfterSyncAsync();
    }

    /// <summary>
    /// Startup asks the bridge for a full refresh. After a sync,
    /// LoadRemoteNotificationsAfterSyncAsync only reloads local data.
    /// </summary>
    private async Task RefreshRemoteNotificationsAfterStartupAsync()
    {
        if (_remoteNotificationBridge is null)
        {
            return;
        }

        try
        {
            // 启动时先展示离线缓存，再请求最新远端通知；远端失败不阻断应用启动。
            await _remoteNotificationBridge.RefreshAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to refresh remote notifications after startup.");
        }
    }

    private async Task LoadRemoteNotificationsAfterSyncAsync()
    {
        if (_remoteNotificationBridge is null)
        {
            return;
        }

        try
        {
            await _remoteNotificationBridge.LoadLocalAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to load remote notifications after sync.");
        }
    }

    /// <summary>
    /// Returns without throwing, except when the wait for the lock is cancelled. That wait sits
    /// before the try, so a cancelled wait never releases a semaphore it did not acquire. Every
    /// failure inside, including cancellation, is logged.
    /// </summary>
    private async Task RefreshStateAsync(bool syncSharedProfile, CancellationToken cancellationToken = default)
    {
        // The number is taken before waiting, so a request that arrives during a running refresh
        // already supersedes it.
        var refreshRequestVersion = Interlocked.Increment(ref _refreshRequestVersion);
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Profile and user are read after the lock is held, so each refresh works from the
            // latest state.
            var activeProfile = await GetHydratedActiveProfileAsync().ConfigureAwait(false);
            var user = _identityService.CurrentUser;
            var isGuest = IsGuest(user);
            RemoteSyncSessionState remoteState;
            // The using block makes the three provider updates raise at most one UserStateChanged
            // when it ends. An early return still disposes it and releases a pending event.
            using (_currentUserProvider.DeferNotifications())
            {
                // The profile goes first so that NotifyUserChanged already knows the mode when it
                // decides whether the sync id mirrors the local id.
                _currentUserProvider.NotifyServerProfileChanged(activeProfile);
                _currentUserProvider.NotifyUserChanged(user, isGuest);

                remoteState = await RefreshRemoteSyncSessionAsync(user.UserId, isGuest, activeProfile, cancellationToken).ConfigureAwait(false);
                // A newer request has started, so the rest of this refresh is left to it.
                if (!IsLatestRefreshRequest(refreshRequestVersion))
                {
                    return;
                }

                // The device gate can turn an authenticated session into an unauthenticated one
                // before the provider sees it.
                remoteState = await EnforceDeviceAuthorizationAsync(remoteState, cancellationToken).ConfigureAwait(false);
                if (!IsLatestRefreshRequest(refreshRequestVersion))
                {
                    return;
                }

                _currentUserProvider.NotifySyncSessionChanged(
                    remoteState.IsAuthenticated,
                    remoteState.SyncUserId,
                    remoteState.RequiresEmailVerification,
                    remoteState.RemoteEmailVerificationUrl,
                    remoteState.RemoteEmailChangeUrl);
            }

            // Preferences follow the remote account when one is signed in. For example, remote
            // auth with SyncUserId "u2" scopes to "u2". Unauthenticated, or a blank id, falls back
            // to the local user id.
            var scopedUserId = remoteState.IsAuthenticated && !string.IsNullOrWhiteSpace(remoteState.SyncUserId)
                ? remoteState.SyncUserId!
                : user.UserId;

            // Preloading happens before SetUserId, so the store already holds that user's data
            // when the scope switches.
            await PreloadScopedPreferencesAsync(scopedUserId, cancellationToken).ConfigureAwait(false);
            if (!IsLatestRefreshRequest(refreshRequestVersion))
            {
                return;
            }

            ScopePreferencesToUser(scopedUserId);

            // Only event-driven refreshes sync the shared profile. Version and cancellation are
            // checked before each network step.
            if (syncSharedProfile)
            {
                if (!IsLatestRefreshRequest(refreshRequestVersion))
                {
                    return;
                }

                cancellationToken.ThrowIfCancellationRequested();
                await _sharedProfileService.SyncFromServerAsync().ConfigureAwait(false);
                if (!IsLatestRefreshRequest(refreshRequestVersion))
                {
                    return;
                }

                cancellationToken.ThrowIfCancellationRequested();
                await _sharedProfilePreferenceBridge.ApplyCurrentProfileAsync(cancellationToken).ConfigureAwait(false);
            }

            _logger.LogDebug(
                "Foundation sync state refreshed. LocalUser={LocalUserId}, SyncUser={SyncUserId}, RemoteAuth={IsAuthenticated}",
                user.UserId,
                remoteState.SyncUserId,
                remoteState.IsAuthenticated);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh foundation sync state.");
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Runs outside the refresh lock and without version checks, so it can overlap a refresh.
    /// </summary>
    private async Task RefreshSharedProfileAfterStartupAsync()
    {
        try
        {
            await _sharedProfileService.SyncFromServerAsync().ConfigureAwait(false);
            await _sharedProfilePreferenceBridge.ApplyCurrentProfileAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to refresh shared profile after startup.");
        }
    }

    private async Task<RemoteSyncSessionState> RefreshRemoteSyncSessionAsync(
        string userId,
        bool isGuest,
        ServerProfile? activeProfile,
        CancellationToken cancellationToken)
    {
        // Keeps self-caused StateChanged events from starting another refresh. The decrement in
        // finally runs even when the refresh throws.
        Interlocked.Increment(ref _suppressRemoteStateChangedRefreshCount);
        try
        {
            // The concrete session type is refreshed through its browser-context token store
            // method. Any other implementation goes through the interface. Both calls pass
            // allowRefreshRequest false.
            if (_remoteSyncSession is RemoteSyncSessionService browserAwareSession)
            {
                return await browserAwareSession.RefreshWithBrowserContextTokenStoreAsync(
                    userId,
                    isGuest,
                    activeProfile,
                    cancellationToken,
                    allowRefreshRequest: false).ConfigureAwait(false);
            }

            return await _remoteSyncSession.RefreshAsync(
                userId,
                isGuest,
                activeProfile,
                cancellationToken,
                allowRefreshRequest: false).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref _suppressRemoteStateChangedRefreshCount);
        }
    }

    private async Task<RemoteSyncSessionState> EnforceDeviceAuthorizationAsync(
        RemoteSyncSessionState remoteState,
        CancellationToken cancellationToken)
    {
        // Without a gate, or without remote authentication, there is nothing to check.
        if (_deviceAuthorizationGate is null || !remoteState.IsAuthenticated)
        {
            return remoteState;
        }

        var result = await _deviceAuthorizationGate
            .EnsureCurrentDeviceAuthorizedAsync(remoteState, cancellationToken)
            .ConfigureAwait(false);

        if (!result.BlocksRemoteSync)
        {
            return remoteState;
        }

        _logger.LogWarning(
            "Remote sync authentication blocked because the current app install is not device-authorized. SyncUser={SyncUserId}",
            remoteState.SyncUserId);

        // Copies the state with authentication and sync id cleared and the gate's message as the
        // error. All other fields are kept.
        return remoteState with
        {
            IsAuthenticated = false,
            SyncUserId = null,
            ErrorMessage = result.Message
        };
    }

    private bool IsLatestRefreshRequest(long refreshRequestVersion)
    {
        return Volatile.Read(ref _refreshRequestVersion) == refreshRequestVersion;
    }

    /// <summary>
    /// A registered bootstrapper takes precedence over the plain active profile lookup.
    /// </summary>
    private async Task<ServerProfile?> GetHydratedActiveProfileAsync()
    {
        if (_serverProfileBootstrapper is not null)
        {
            return await _serverProfileBootstrapper.GetHydratedActiveProfileAsync().ConfigureAwait(false);
        }

        return await _serverProfileService.GetActiveProfileAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Skips blank ids and stores that do not support warmup.
    /// </summary>
    private async Task PreloadScopedPreferencesAsync(string userId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        if (_syncStore is not IUserPreferenceSyncWarmup warmup)
        {
            return;
        }

        await warmup.PreloadUserAsync(userId, cancellationToken).ConfigureAwait(false);
    }

    private void ScopePreferencesToUser(string userId)
    {
        _userPreferences.SetUserId(userId);
    }

    /// <summary>
    /// Null or unauthenticated users are guests. So is anyone in the "guest" role, or whose id
    /// contains "guest" in any case. For example "Guest-42" counts, and so does a user in role
    /// guest with id "alice".
    /// </summary>
    private static bool IsGuest(ICurrentUser? user)
    {
        if (user is null || !user.IsAuthenticated)
        {
            return true;
        }

        return user.IsInRole("guest")
            || string.Equals(user.UserId, "guest", StringComparison.OrdinalIgnoreCase)
            || user.UserId?.Contains("guest", StringComparison.OrdinalIgnoreCase) == true;
    }

    /// <summary>
    /// Handlers are detached only if they were attached. The semaphore is disposed in every case.
    /// </summary>
    public void Dispose()
    {
        if (_subscribed)
        {
            _identityService.UserLoggedIn -= HandleUserLoggedIn;
            _identityService.UserLoggedOut -= HandleUserLoggedOut;
            _serverProfileService.ProfilesChanged -= HandleServerProfilesChanged;
            _remoteSyncSession.StateChanged -= HandleRemoteSyncStateChanged;
            _syncEngine.SyncCompleted -= HandleSyncCompleted;
            _subscribed = false;
        }

        _refreshLock.Dispose();
    }
}
