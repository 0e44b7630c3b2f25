/*
 * Carries one app's device-authorization settings as an immutable positional record, with no
 * validation, so limits and durations are not range-checked here.
 */
namespace BrinoRex.App.DeviceAuthorization;

public sealed record AppDeviceAuthorizationPolicy(
    string AppKey,
    string EntitlementScope,
    string DisplayName,
    bool Enabled,
    string PolicyMode,
    int MaxActiveDevices,
    bool CountWebDevices,
    bool AllowUserDeactivate,
    bool AllowCurrentDeviceDeactivate,
    int LeaseDurationDays,
    int HeartbeatIntervalHours,
    DateTimeOffset CreatedAt,
    DateTimeOffset UpdatedAt);
