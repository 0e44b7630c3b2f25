// Stand-in for the data server: shared profiles, device authorizations, sync API, notification inbox, validation evidence.
// This file holds the shared profiles (/api/shared-profiles), device authorizations with a device limit
// (/m/device-authorizations; the limit is StubServer:MaxActiveDevices, default 2) and the sync API
// (/api/sync/push, /api/sync/pull; last writer wins by updatedAt, then version). Everything clients send is
// kept in memory and answered from; callers are named by the auth stand-in's bearer tokens.
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrinoRex.StubServer;

internal static class DataServerEndpoints
{
    private static readonly string[] ProfileKeys =
        { "avatar", "avatarUrl", "displayName", "bio", "preferredLanguage", "language", "timezone", "themePreference", "theme" };

    internal static void Map(WebApplication app)
    {
        var auth = StubAuthState.For(app);
        var data = StubDataState.For(app);
        var maxActiveDevices = app.Configuration.GetValue("StubServer:MaxActiveDevices", 2);

        // ── Shared profiles ──────────────────────────────────────────────
        app.MapGet("/api/shared-profiles/{userId}", (string userId, HttpRequest request) =>
            WithOwner(auth, request, userId, _ =>
                data.Profiles.TryGetValue(userId, out var profile)
                    ? Results.Json(profile.ToJson())
                    : Results.NotFound(new { code = "NotFound", message = "No shared profile yet." })));

        app.MapMethods("/api/shared-profiles/{userId}", new[] { "PATCH" }, (string userId, HttpRequest request, JsonObject? body) =>
            WithOwner(auth, request, userId, account =>
            {
                var profile = data.GetOrCreateProfile(userId, account.Name);
                lock (profile)
                {
                    foreach (var (key, value) in body ?? new JsonObject())
                    {
                        if (!ProfileKeys.Contains(key, StringComparer.Ordinal))
                        {
                            continue;
                        }

                        var text = value is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var s) ? s : value?.ToJsonString();
                        switch (key)
                        {
                            case "avatar" or "avatarUrl": profile.AvatarUrl = text; break;
                            case "displayName": profile.DisplayName = text; break;
                            case "bio": profile.CustomFields["bio"] = text; break;
                            case "preferredLanguage" or "language": profile.PreferredLanguage = text; break;
                            case "timezone": profile.Timezone = text; break;
                            case "themePreference" or "theme": profile.ThemePreference = text; break;
                        }
                    }

                    profile.Touch();
                    return Results.Json(profile.ToJson());
                }
            }));

        app.MapPost("/api/shared-profiles/{userId}/avatar", (string userId, HttpRequest request, JsonObject? body) =>
            WithOwner(auth, request, userId, account =>
            {
                var dataUrl = body?["dataUrl"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(dataUrl) || !dataUrl.StartsWith("data:image/", StringComparison.Ordinal))
                {
                    return Results.BadRequest(new { code = "InvalidAvatar", message = "dataUrl must be a data:image/... URL." });
                }

                var profile = data.GetOrCreateProfile(userId, account.Name);
                lock (profile)
                {
                    profile.AvatarUrl = dataUrl;
                    profile.Touch();
                    return Results.Json(profile.ToJson());
                }
            }));

        app.MapDelete("/api/shared-profiles/{userId}/avatar", (string userId, HttpRequest request) =>
            WithOwner(auth, request, userId, account =>
            {
                var profile = data.GetOrCreateProfile(userId, account.Name);
                lock (profile)
                {
                    profile.AvatarUrl = null;
                    profile.Touch();
                    return Results.Json(profile.ToJson());
                }
            }));

        // ── Device authorizations ────────────────────────────────────────
        app.MapPost("/m/device-authorizations/apps/{appKey}/activate", (string appKey, HttpRequest request, JsonObject? body) =>
        {
            var account = auth.Authenticate(request);
            if (account is null)
            {
                return Unauthorized();
            }

            var installId = body?["installIdProof"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(installId))
            {
                return Results.BadRequest(new { code = "InstallIdRequired", message = "installIdProof is required." });
            }

            lock (data.Devices)
            {
                var devices = data.DevicesOf(account.Subject, appKey);
                var device = devices.FirstOrDefault(candidate => candidate.InstallId == installId);
                var now = DateTimeOffset.UtcNow;
                if (device is not { Status: "Active" })
                {
                    if (devices.Count(candidate => candidate.Status == "Active") >= maxActiveDevices)
                    {
                        return Results.Json(new
                        {
                            code = "LimitReached",
                            message = $"This account already uses {maxActiveDevices} devices. Disable one to use remote sync here.",
                            summary = Summary(account, appKey, installId, devices, maxActiveDevices)
                        }, statusCode: StatusCodes.Status409Conflict);
                    }

                    if (device is null)
                    {
                        device = new StubDevice { Id = Guid.NewGuid().ToString("N"), UserId = account.Subject, AppKey = appKey, InstallId = installId, FirstActivatedUtc = now };
                        devices.Add(device);
                        data.Devices.Add(device);
                    }

                    device.Status = "Active";
                    device.DisabledUtc = null;
                    device.DisabledReason = "";
                }

                device.DisplayName = body?["deviceDisplayName"]?.GetValue<string>() ?? device.DisplayName;
                device.Platform = body?["platform"]?.GetValue<string>() ?? device.Platform;
                device.ClientKind = body?["clientKind"]?.GetValue<string>() ?? device.ClientKind;
                device.OsVersion = body?["osVersion"]?.GetValue<string>() ?? device.OsVersion;
                device.AppVersion = body?["appVersion"]?.GetValue<string>() ?? device.AppVersion;
                device.Channel = body?["channel"]?.GetValue<string>() ?? device.Channel;
                device.LastSeenUtc = now;
                return Results.Json(new
                {
                    authorized = true,
                    deviceId = device.Id,
                    countsTowardLimit = true,
                    summary = Summary(account, appKey, installId, devices, maxActiveDevices)
                });
            }
        });

        app.MapGet("/m/device-authorizations/apps/{appKey}/devices", (string appKey, string? currentInstallIdProof, HttpRequest request) =>
        {
            var account = auth.Authenticate(request);
            if (account is null)
            {
                return Unauthorized();
            }

            lock (data.Devices)
            {
                return Results.Json(Summary(account, appKey, currentInstallIdProof, data.DevicesOf(account.Subject, appKey), maxActiveDevices));
            }
        });

        app.MapPost("/m/device-authorizations/devices/{deviceId}/deactivate", (string deviceId, HttpRequest request, JsonObject? body) =>
        {
            var account = auth.Authenticate(request);
            if (account is null)
            {
                return Unauthorized();
            }

            lock (data.Devices)
            {
                var device = data.Devices.FirstOrDefault(candidate => candidate.Id == deviceId && candidate.UserId == account.Subject);
                if (device is null)
                {
                    return Results.NotFound(new { code = "DeviceNotFound", message = "No such device on this account." });
                }

                var currentInstallId = body?["currentInstallIdProof"]?.GetValue<string>();
                if (device.InstallId == currentInstallId && body?["confirmCurrentDevice"]?.GetValue<bool>() != true)
                {
                    return Results.BadRequest(new { code = "ConfirmCurrentDevice", message = "Disabling the current device must be confirmed." });
                }

                device.Status = "Disabled";
                device.DisabledUtc = DateTimeOffset.UtcNow;
                device.DisabledReason = body?["reason"]?.GetValue<string>() ?? "Disabled by the user";
                return Results.Json(device.ToJson(currentInstallId));
            }
        });

        // ── Sync API ─────────────────────────────────────────────────────
        app.MapPost("/api/sync/push", (HttpRequest request, JsonObject? body) =>
        {
            var account = auth.Authenticate(request);
            if (account is null)
            {
                return Unauthorized();
            }

            var accepted = 0;
            var conflicts = new List<JsonObject>();
            foreach (var change in (body?["changes"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var row = StubSyncRow.FromJson(change);
                if (row is null)
                {
                    continue;
                }

                if (data.ApplySyncChange(account.Subject, row, out var current))
                {
                    accepted++;
                }
                else
                {
                    conflicts.Add(current.ToJson());
                }
            }

            return Results.Json(new { accepted, conflicts, cursor = data.SyncCursor(account.Subject) });
        });

        app.MapGet("/api/sync/pull", (long? since, HttpRequest request) =>
        {
            var account = auth.Authenticate(request);
            if (account is null)
            {
                return Unauthorized();
            }

            var (changes, cursor) = data.SyncChangesSince(account.Subject, since ?? 0);
            return Results.Json(new { changes = changes.Select(change => change.ToJson()), cursor });
        });
    }

    private static IResult Unauthorized() =>
        Results.Json(new { code = "Unauthorized", message = "A valid bearer token is required." }, statusCode: StatusCodes.Status401Unauthorized);

    private static IResult WithOwner(StubAuthState auth, HttpRequest request, string userId, Func<StubAccount, IResult> handle)
    {
        var account = auth.Authenticate(request);
        if (account is null)
        {
            return Unauthorized();
        }

        return account.Subject == userId
            ? handle(account)
            : Results.Json(new { code = "Forbidden", message = "A shared profile can only be read by its owner." }, statusCode: StatusCodes.Status403Forbidden);
    }

    private static object Summary(StubAccount account, string appKey, string? currentInstallId, List<StubDevice> devices, int maxActiveDevices)
    {
        var active = devices.Count(device => device.Status == "Active");
        var created = devices.Count == 0 ? DateTimeOffset.UtcNow : devices.Min(device => device.FirstActivatedUtc);
        return new
        {
            policy = new
            {
                appKey,
                entitlementScope = "default",
                displayName = appKey,
                enabled = true,
                policyMode = "Enforce",
                maxActiveDevices,
                countWebDevices = true,
                allowUserDeactivate = true,
                allowCurrentDeviceDeactivate = true,
                leaseDurationDays = 30,
                heartbeatIntervalHours = 24,
                createdAt = created,
                updatedAt = created
            },
            devices = devices.Select(device => device.ToJson(currentInstallId)),
            activeDeviceCount = active,
            maxActiveDevices,
            limitReached = active >= maxActiveDevices
        };
    }
}

/// <summary>
/// A shared profile as the data server keeps it.
/// </summary>
internal sealed class StubSharedProfile
{
    public required string UserId { get; init; }

    public string? AvatarUrl { get; set; }

    public string? DisplayName { get; set; }

    public string? PreferredLanguage { get; set; }

    public string? ThemePreference { get; set; }

    public string? Timezone { get; set; }

    public Dictionary<string, string?> CustomFields { get; } = new(StringComparer.Ordinal);

    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;

    public long Version { get; set; } = 1;

    public void Touch()
    {
        UpdatedAt = DateTimeOffset.UtcNow;
        Version++;
    }

    public object ToJson() => new
    {
        userId = UserId,
        avatarUrl = AvatarUrl,
        displayName = DisplayName,
        preferredLanguage = PreferredLanguage,
        themePreference = ThemePreference,
        timezone = Timezone,
        customFields = CustomFields,
        updatedAt = UpdatedAt,
        version = Version
    };
}

/// <summary>
/// One authorized (or disabled) install of an account.
/// </summary>
internal sealed class StubDevice
{
    public required string Id { get; init; }

    public required string UserId { get; init; }

    public required string AppKey { get; init; }

    public required string InstallId { get; init; }

    public string DisplayName { get; set; } = "Device";

    public string Platform { get; set; } = "";

    public string ClientKind { get; set; } = "web";

    public string OsVersion { get; set; } = "";

    public string AppVersion { get; set; } = "";

    public string Channel { get; set; } = "default";

    public string Status { get; set; } = "Active";

    public DateTimeOffset FirstActivatedUtc { get; init; }

    public DateTimeOffset LastSeenUtc { get; set; }

    public DateTimeOffset? DisabledUtc { get; set; }

    public string DisabledReason { get; set; } = "";

    public object ToJson(string? currentInstallId) => new
    {
        id = Id,
        userId = UserId,
        appKey = AppKey,
        entitlementScope = "default",
        displayName = DisplayName,
        platform = Platform,
        clientKind = ClientKind,
        osVersion = OsVersion,
        appVersion = AppVersion,
        channel = Channel,
        status = Status,
        countsTowardLimit = true,
        isCurrent = InstallId == currentInstallId,
        canDeactivate = Status == "Active",
        firstActivatedUtc = FirstActivatedUtc,
        lastSeenUtc = LastSeenUtc,
        disabledUtc = DisabledUtc,
        disabledReason = DisabledReason,
        leaseExpiresUtc = LastSeenUtc.AddDays(30)
    };
}

/// <summary>
/// One replicated row of the sync API, with the per-account sequence number it was last written at.
/// </summary>
internal sealed class StubSyncRow
{
    public required string Namespace { get; init; }

    public required string EntitySet { get; init; }

    public required string Id { get; init; }

    public bool IsDeleted { get; init; }

    public DateTimeOffset UpdatedAt { get; init; }

    public long Version { get; init; }

    public JsonObject Data { get; init; } = new();

    public long Sequence { get; set; }

    public string Key => Namespace + "/" + EntitySet + "/" + Id;

    public static StubSyncRow? FromJson(JsonObject change)
    {
        var ns = change["namespace"]?.GetValue<string>();
        var set = change["entitySet"]?.GetValue<string>();
        var id = change["id"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(ns) || string.IsNullOrWhiteSpace(set) || string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return new StubSyncRow
        {
            Namespace = ns,
            EntitySet = set,
            Id = id,
            IsDeleted = change["isDeleted"]?.GetValue<bool>() ?? false,
            UpdatedAt = change["updatedAt"] is { } updatedAt ? updatedAt.Deserialize<DateTimeOffset>() : DateTimeOffset.UtcNow,
            Version = change["version"]?.GetValue<long>() ?? 0,
            Data = change["data"] as JsonObject is { } data ? (JsonObject)data.DeepClone() : new JsonObject()
        };
    }

    public JsonObject ToJson() => new()
    {
        ["namespace"] = Namespace,
        ["entitySet"] = EntitySet,
        ["id"] = Id,
        ["isDeleted"] = IsDeleted,
        ["updatedAt"] = UpdatedAt,
        ["version"] = Version,
        ["data"] = Data.DeepClone()
    };
}

/// <summary>
/// The data stand-in's memory, one per stub application. Other stub files (the notification inbox)
/// put rows into an account's sync data through <see cref="UpsertSyncRow"/>.
/// </summary>
internal sealed class StubDataState
{
    private static readonly ConditionalWeakTable<WebApplication, StubDataState> States = new();

    private readonly Dictionary<string, Dictionary<string, StubSyncRow>> _syncRows = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _syncSequences = new(StringComparer.Ordinal);

    public static StubDataState For(WebApplication app) => States.GetValue(app, _ => new StubDataState());

    public System.Collections.Concurrent.ConcurrentDictionary<string, StubSharedProfile> Profiles { get; } = new(StringComparer.Ordinal);

    public List<StubDevice> Devices { get; } = new();

    public StubSharedProfile GetOrCreateProfile(string userId, string displayName) =>
        Profiles.GetOrAdd(userId, id => new StubSharedProfile { UserId = id, DisplayName = displayName });

    /// <summary>Gets the devices of one account and app (a copy; the caller holds the lock on <see cref="Devices"/>).</summary>
    public List<StubDevice> DevicesOf(string userId, string appKey) =>
        Devices.Where(device => device.UserId == userId && device.AppKey == appKey).ToList();

    /// <summary>
    /// Stores a change when it is newer than the kept row (last writer wins); otherwise hands back the kept row.
    /// </summary>
    public bool ApplySyncChange(string userId, StubSyncRow change, out StubSyncRow current)
    {
        lock (_syncRows)
        {
            if (!_syncRows.TryGetValue(userId, out var rows))
            {
                rows = new Dictionary<string, StubSyncRow>(StringComparer.Ordinal);
                _syncRows[userId] = rows;
            }

            if (rows.TryGetValue(change.Key, out var kept) &&
                !(change.UpdatedAt > kept.UpdatedAt || (change.UpdatedAt == kept.UpdatedAt && change.Version > kept.Version)))
            {
                current = kept;
                return false;
            }

            change.Sequence = _syncSequences[userId] = _syncSequences.GetValueOrDefault(userId) + 1;
            rows[change.Key] = change;
            current = change;
            return true;
        }
    }

    /// <summary>Puts a row into an account's sync data as a server-side write (now, one version up).</summary>
    public void UpsertSyncRow(string userId, string syncNamespace, string entitySet, string id, JsonObject data, bool isDeleted = false)
    {
        lock (_syncRows)
        {
            var key = syncNamespace + "/" + entitySet + "/" + id;
            var version = _syncRows.TryGetValue(userId, out var rows) && rows.TryGetValue(key, out var kept) ? kept.Version + 1 : 1;
            ApplySyncChange(userId, new StubSyncRow
            {
                Namespace = syncNamespace,
                EntitySet = entitySet,
                Id = id,
                IsDeleted = isDeleted,
                UpdatedAt = DateTimeOffset.UtcNow,
                Version = version,
                Data = data
            }, out _);
        }
    }

    public long SyncCursor(string userId)
    {
        lock (_syncRows)
        {
            return _syncSequences.GetValueOrDefault(userId);
        }
    }

    public (IReadOnlyList<StubSyncRow> Changes, long Cursor) SyncChangesSince(string userId, long since)
    {
        lock (_syncRows)
        {
            var changes = _syncRows.TryGetValue(userId, out var rows)
                ? rows.Values.Where(row => row.Sequence > since).OrderBy(row => row.Sequence).ToList()
                : new List<StubSyncRow>();
            return (changes, _syncSequences.GetValueOrDefault(userId));
        }
    }
}
