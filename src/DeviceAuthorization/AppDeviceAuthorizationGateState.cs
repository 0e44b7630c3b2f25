/*
 * Holds the outcome of one device-authorization check as an immutable record, built through static
 * factories that each stamp the current UTC time. Two derived flags read only Status: IsAuthorized
 * is true for NotRequired and Authorized, and BlocksRemoteSync is true only for LimitReached. So
 * NotChecked and Error are neither authorized nor blocking.
 */
namespace BrinoRex.App.DeviceAuthorization;

public sealed record AppDeviceAuthorizationGateState(
    AppDeviceAuthorizationGateStatus Status,
    string? Message,
    AppDeviceAuthorizationSummary? Summary,
    string? DeviceId,
    bool CountsTowardLimit,
    DateTimeOffset CheckedAtUtc)
{
    /// <summary>
    /// Error and NotChecked states do not block sync, though IsAuthorized is false for them.
    /// </summary>
    public bool BlocksRemoteSync =>
        Status == AppDeviceAuthorizationGateStatus.LimitReached;

    public bool IsAuthorized =>
        Status is AppDeviceAuthorizationGateStatus.NotRequired or
            AppDeviceAuthorizationGateStatus.Authorized;

    public static AppDeviceAuthorizationGateState NotChecked()
    {
        return new AppDeviceAuthorizationGateState(
            AppDeviceAuthorizationGateStatus.NotChecked,
            null,
            null,
            null,
            false,
            DateTimeOffset.UtcNow);
    }

    public static AppDeviceAuthorizationGateState NotRequired()
    {
        return new AppDeviceAuthorizationGateState(
            AppDeviceAuthorizationGateStatus.NotRequired,
            null,
            null,
            null,
            false,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Takes Summary, DeviceId and CountsTowardLimit from the activation; a null activation throws
    /// NullReferenceException on the first member access.
    /// </summary>
    public static AppDeviceAuthorizationGateState Authorized(
        AppDeviceActivationResponse activation)
    {
        return new AppDeviceAuthorizationGateState(
            AppDeviceAuthorizationGateStatus.Authorized,
            null,
            activation.Summary,
            activation.DeviceId,
            activation.CountsTowardLimit,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Uses a fixed user-facing message, leaves DeviceId null and sets CountsTowardLimit to true.
    /// </summary>
    public static AppDeviceAuthorizationGateState LimitReached(
        AppDeviceAuthorizationSummary? summary)
    {
        return new AppDeviceAuthorizationGateState(
            AppDeviceAuthorizationGateStatus.LimitReached,
            "This app has reached the authorized device limit. Disable another device before using this install.",
            summary,
            null,
            true,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The message is shown as given; summary defaults to null when omitted.
    /// </summary>
    public static AppDeviceAuthorizationGateState Error(
        string message,
        AppDeviceAuthorizationSummary? summary = null)
    {
        return new AppDeviceAuthorizationGateState(
            AppDeviceAuthorizationGateStatus.Error,
            message,
            summary,
            null,
            false,
            DateTimeOffset.UtcNow);
    }
}
