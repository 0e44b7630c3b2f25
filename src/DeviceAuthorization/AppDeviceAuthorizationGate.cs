/*
 * Tracks whether this install is allowed to use remote sync and publishes each change of that
 * state through StateChanged. One semaphore serializes refreshes, deactivations and sign-out so
 * that only one of them talks to the device-authorization client at a time. A refresh sets a
 * Checking state, calls the client's activation, and then stores Authorized, LimitReached or
 * Error. Deactivating a device releases the semaphore before refreshing, because the semaphore is
 * not re-entrant.
 */
using Microsoft.Extensions.Logging;
using BrinoRex.App.Sync;
using BrinoRex.Identity;

namespace BrinoRex.App.DeviceAuthorization;

public sealed class AppDeviceAuthorizationGate : IAppDeviceAuthorizationGate
{
    private readonly IAppDeviceAuthorizationClient _client;
    private readonly IRemoteSyncSessionService _remoteSyncSession;
    private readonly IIdentityService _identityService;
    private readonly ILogger<AppDeviceAuthorizationGate> _logger;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Starts as NotChecked until the first EnsureCurrentDeviceAuthorizedAsync or RefreshAsync
    /// call.
    /// </summary>
    private AppDeviceAuthorizationGateState _currentState = AppDeviceAuthorizationGateState.NotChecked();

    public AppDeviceAuthorizationGate(
        IAppDeviceAuthorizationClient client,
        IRemoteSyncSessionService remoteSyncSession,
        IIdentityService identityService,
        ILogger<AppDeviceAuthorizationGate> logger)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _remoteSyncSession = remoteSyncSession ?? throw new ArgumentNullException(nameof(remoteSyncSession));
        _identityService = identityService ?? throw new ArgumentNullException(nameof(identityService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public event Action<AppDeviceAuthorizationGateState>? StateChanged;

    public AppDeviceAuthorizationGateState CurrentState => _currentState;

    public bool BlocksRemoteSync => _currentState.BlocksRemoteSync;

    public async Task<AppDeviceAuthorizationGateState> EnsureCurrentDeviceAuthorizedAsync(
        RemoteSyncSessionState remoteState,
        CancellationToken cancellationToken = default)
    {
        // Without an authenticated remote session and a sync user id, no server call is made and
        // the state becomes NotRequired.
        if (!remoteState.IsAuthenticated || string.IsNullOrWhiteSpace(remoteState.SyncUserId))
        {
            return SetState(AppDeviceAuthorizationGateState.NotRequired());
        }

        return await RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<AppDeviceAuthorizationGateState> RefreshAsync(CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Publishing Checking first lets listeners show progress; the previous summary is kept
            // through the with-expression.
            SetState(_currentState with
            {
                Status = AppDeviceAuthorizationGateStatus.Checking,
                Message = null,
            });

            var activation = await _client.ActivateCurrentDeviceAsync(cancellationToken).ConfigureAwait(false);
            var nextState = activation.Authorized
                ? AppDeviceAuthorizationGateState.Authorized(activation)
                : AppDeviceAuthorizationGateState.LimitReached(activation.Summary);

            return SetState(nextState);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Failed to verify app device authorization.");
            return SetState(AppDeviceAuthorizationGateState.Error(ex.Message, _currentState.Summary));
        }
        catch (OperationCanceledException ex)
        {
            // When the caller cancels, the state is still moved to Error so it does not stay at
            // Checking, and then the cancellation propagates.
            SetState(AppDeviceAuthorizationGateState.Error(ex.Message, _currentState.Summary));
            throw;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<AppDeviceAuthorizationGateState> DeactivateDeviceAsync(
        string deviceId,
        string? reason = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            // A blank device id is ignored and the current state is returned unchanged, without
            // locking or calling the server.
            return _currentState;
        }

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _client.DeactivateDeviceAsync(deviceId, reason, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lock.Release();
        }

        // Refresh runs only after the finally block has released the semaphore; calling it inside
        // the locked region would wait forever. If the deactivate call throws, no refresh happens.
        return await RefreshAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SignOutAndDeactivateCurrentDeviceAsync(string? reason = null, string returnUrl = "/", CancellationToken cancellationToken = default)
    {
        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Deactivation runs first, while the remote session still supplies an access token. If
            // it throws, the session stays signed in and the state is left unchanged.
            await _client.DeactivateCurrentDeviceAsync(reason, cancellationToken).ConfigureAwait(false);
            await _remoteSyncSession.SignOutAsync(cancellationToken).ConfigureAwait(false);
            await _identityService.LogoutAsync(returnUrl).ConfigureAwait(false);
            SetState(AppDeviceAuthorizationGateState.NotRequired());
        }
        finally
        {
            _lock.Release();
        }
    }

    private AppDeviceAuthorizationGateState SetState(AppDeviceAuthorizationGateState nextState)
    {
        // States are compared by value, so setting an equal state fires no StateChanged event.
        if (_currentState == nextState)
        {
            return _currentState;
        }

        _currentState = nextState;
        // Handlers run synchronously on the calling thread, often while the semaphore is still
        // held.
        StateChanged?.Invoke(nextState);
        return nextState;
    }
}
