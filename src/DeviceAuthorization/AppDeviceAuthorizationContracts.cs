/*
 * Defines the data shapes for authorizing an app on devices under a maximum active device count.
 * Requests are mutable classes whose string fields are all nullable, so missing values arrive as
 * null. Responses are immutable records, and both the success and limit-reached replies embed the
 * same summary of policy and devices.
 */
using System;
using System.Collections.Generic;

namespace BrinoRex.App.DeviceAuthorization;

public sealed class AppDeviceActivationRequest
{
    public string? EntitlementScope { get; set; }
    public string? InstallIdProof { get; set; }
    public string? DeviceDisplayName { get; set; }
    public string? Platform { get; set; }
    public string? ClientKind { get; set; }
    public string? OsVersion { get; set; }
    public string? AppVersion { get; set; }
    public string? Channel { get; set; }
}

public sealed class AppDeviceDeactivateRequest
{
    public string? CurrentInstallIdProof { get; set; }
    /// <summary>
    /// If this is omitted, it defaults to false like any bool.
    /// </summary>
    public bool ConfirmCurrentDevice { get; set; }
    public string? Reason { get; set; }
}

public sealed record AppDeviceActivationResponse(
    bool Authorized,
    string DeviceId,
    bool CountsTowardLimit,
    AppDeviceAuthorizationSummary Summary);

/// <summary>
/// Shares the summary type with the success response, so a refusal can still list the existing
/// devices.
/// </summary>
public sealed record AppDeviceLimitReachedResponse(
    string Code,
    string Message,
    AppDeviceAuthorizationSummary Summary);

public sealed record AppDeviceAuthorizationSummary(
    AppDeviceAuthorizationPolicy Policy,
    IReadOnlyList<AppDeviceAuthorizationDevice> Devices,
    int ActiveDeviceCount,
    int MaxActiveDevices,
    bool LimitReached);

/// <summary>
/// DisabledUtc is the only nullable timestamp here.
/// </summary>
public sealed record AppDeviceAuthorizationDevice(
    string Id,
    string UserId,
    string AppKey,
    string EntitlementScope,
    string DisplayName,
    string Platform,
    string ClientKind,
    string OsVersion,
    string AppVersion,
    string Channel,
    string Status,
    bool CountsTowardLimit,
    bool IsCurrent,
    bool CanDeactivate,
    DateTimeOffset FirstActivatedUtc,
    DateTimeOffset LastSeenUtc,
    DateTimeOffset? DisabledUtc,
    string DisabledReason,
    DateTimeOffset LeaseExpiresUtc);
