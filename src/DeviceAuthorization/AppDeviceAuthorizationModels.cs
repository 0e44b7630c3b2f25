/*
 * Device authorization types: a gate status enum, a client that activates, summarizes and
 * deactivates devices, a gate that holds the current authorization state, and a source of the
 * install id.
 */
namespace BrinoRex.App.DeviceAuthorization;

/// <summary>
/// NotChecked is the first member and therefore the default value of an unset field of this type.
/// </summary>
public enum AppDeviceAuthorizationGateStatus
{
    NotChecked,
    NotRequired,
    Checking,
    Authorized,
    LimitReached,
    Error
}

public interface IAppDeviceAuthorizationClient
{
    Task<AppDeviceActivationResponse> ActivateCurrentDeviceAsync(CancellationToken cancellationToken = default);

    Task<AppDeviceAuthorizationSummary> GetCurrentSummaryAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Deactivates any device by id; DeactivateCurrentDeviceAsync targets this device without
    /// needing its id.
    /// </summary>
    Task<AppDeviceAuthorizationDevice> DeactivateDeviceAsync(string deviceId, string? reason = null, CancellationToken cancellationToken = default);

    Task<AppDeviceAuthorizationDevice> DeactivateCurrentDeviceAsync(string? reason = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// CurrentState is the latest gate state, and StateChanged announces new ones. BlocksRemoteSync
/// tells callers whether remote sync is currently held back. EnsureCurrentDeviceAuthorizedAsync
/// takes the remote sync session state as input.
/// </summary>
public interface IAppDeviceAuthorizationGate
{
    event Action<AppDeviceAuthorizationGateState>? StateChanged;

    AppDeviceAuthorizationGateState CurrentState { get; }

    bool BlocksRemoteSync { get; }

    Task<AppDeviceAuthorizationGateState> EnsureCurrentDeviceAuthorizedAsync(BrinoRex.App.Sync.RemoteSyncSessionState remoteState, CancellationToken cancellationToken = default);

    Task<AppDeviceAuthorizationGateState> RefreshAsync(CancellationToken cancellationToken = default);

    Task<AppDeviceAuthorizationGateState> DeactivateDeviceAsync(string deviceId, string? reason = null, CancellationToken cancellationToken = default);

    Task SignOutAndDeactivateCurrentDeviceAsync(string? reason = null, string returnUrl = "/", CancellationToken cancellationToken = default);
}

public interface IAppInstallIdentityProvider
{
    Task<string> GetInstallIdAsync(CancellationToken cancellationToken = default);
}
