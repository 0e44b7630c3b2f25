/*
 * Talks to the DataServer's device-authorization endpoints for this app install: it activates the
 * current install, reads the list of authorized devices, and deactivates a device. Every call
 * first gets the install id from the identity provider, then builds a request through
 * CreateRequestAsync. That method resolves the DataServer base URL from the active server profile
 * and attaches a bearer token. Responses go through EnsureSuccessAsync before their JSON body is
 * read, and an empty body raises InvalidOperationException. The one exception is the activation
 * endpoint, where a 409 Conflict carrying a limit-reached body becomes a non-authorized result
 * instead of an error.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BrinoRex.App.Sync;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;
using BrinoRex.Identity.ServerProfile;

namespace BrinoRex.App.DeviceAuthorization;

public sealed class AppDeviceAuthorizationClient : IAppDeviceAuthorizationClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads, shared by every
    /// request body and response read here.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient;
    private readonly IRemoteSyncSessionService _remoteSyncSession;
    private readonly IAppInstallIdentityProvider _installIdentityProvider;
    private readonly BrinoRexAppIdentityOptions _appIdentity;
    private readonly IServerProfileService _serverProfileService;
    /// <summary>
    /// Optional; when present it is preferred over the plain profile service for finding the
    /// DataServer URL.
    /// </summary>
    private readonly IBrinoRexServerProfileBootstrapper? _serverProfileBootstrapper;
    private readonly IDeviceFeatures? _deviceFeatures;
    /// <summary>
    /// Optional; only used to build the loopback development token, so without it every request
    /// needs a remote sync access token.
    /// </summary>
    private readonly ICurrentUser? _currentUser;

    public AppDeviceAuthorizationClient(
        HttpClient httpClient,
        IRemoteSyncSessionService remoteSyncSession,
        IAppInstallIdentityProvider installIdentityProvider,
        BrinoRexAppIdentityOptions appIdentity,
        IServerProfileService serverProfileService,
        IBrinoRexServerProfileBootstrapper? serverProfileBootstrapper = null,
        IDeviceFeatures? deviceFeatures = null,
        ICurrentUser? currentUser = null)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _remoteSyncSession = remoteSyncSession ?? throw new ArgumentNullException(nameof(remoteSyncSession));
        _installIdentityProvider = installIdentityProvider ?? throw new ArgumentNullException(nameof(installIdentityProvider));
        _appIdentity = appIdentity ?? throw new ArgumentNullException(nameof(appIdentity));
        _serverProfileService = serverProfileService ?? throw new ArgumentNullException(nameof(serverProfileService));
        _serverProfileBootstrapper = serverProfileBootstrapper;
        _deviceFeatures = deviceFeatures;
        _currentUser = currentUser;
    }

    /// <summary>
    /// Registers this install as a device for the app, or confirms it is already registered.
    /// </summary>
    public async Task<AppDeviceActivationResponse> ActivateCurrentDeviceAsync(CancellationToken cancellationToken = default)
    {
        // The install id is sent as proof of which install is being activated, so the server can
        // match it against its device list.
        var installId = await _installIdentityProvider.GetInstallIdAsync(cancellationToken).ConfigureAwait(false);
        using var request = await CreateRequestAsync(
            HttpMethod.Post,
            $"/m/device-authorizations/apps/{Uri.EscapeDataString(AppKey)}/activate",
            cancellationToken).ConfigureAwait(false);

        request.Content = JsonContent.Create(new AppDeviceActivationRequest
        {
            InstallIdProof = installId,
            EntitlementScope = "default",
            DeviceDisplayName = GetDeviceDisplayName(),
            Platform = GetPlatformName(),
            ClientKind = GetClientKind(),
            OsVersion = Environment.OSVersion.VersionString,
            AppVersion = typeof(AppDeviceAuthorizationClient).Assembly.GetName().Version?.ToString(),
            Channel = "default",
        }, options: JsonOptions);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A 409 with a readable limit-reached body returns a not-authorized result carrying the
        // server's device summary, so the caller can show which devices to remove. If the body
        // deserializes to null, control falls through to EnsureSuccessAsync, which throws for the
        // 409.
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            var limitReached = await response.Content.ReadFromJsonAsync<AppDeviceLimitReachedResponse>(JsonOptions, cancellationToken).ConfigureAwait(false);
            if (limitReached is not null)
            {
                return new AppDeviceActivationResponse(false, null, true, limitReached.Summary);
            }
        }

        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<AppDeviceActivationResponse>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("DataServer returned an empty device activation response.");
    }

    public async Task<AppDeviceAuthorizationSummary> GetCurrentSummaryAsync(CancellationToken cancellationToken = default)
    {
        // The install id goes in the query string so the server can flag which listed device is
        // the caller's own, which DeactivateCurrentDeviceAsync relies on.
        var installId = await _installIdentityProvider.GetInstallIdAsync(cancellationToken).ConfigureAwait(false);
        using var request = await CreateRequestAsync(
            HttpMethod.Get,
            $"/m/device-authorizations/apps/{Uri.EscapeDataString(AppKey)}/devices?currentInstallIdProof={Uri.EscapeDataString(installId)}",
            cancellationToken).ConfigureAwait(false);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<AppDeviceAuthorizationSummary>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("DataServer returned an empty device authorization summary.");
    }

    public async Task<AppDeviceAuthorizationDevice> DeactivateDeviceAsync(string deviceId, string? reason = null, CancellationToken cancellationToken = default)
    {
        var installId = await _installIdentityProvider.GetInstallIdAsync(cancellationToken).ConfigureAwait(false);
        using var request = await CreateRequestAsync(
            HttpMethod.Post,
            $"/m/device-authorizations/devices/{Uri.EscapeDataString(deviceId)}/deactivate",
            cancellationToken).ConfigureAwait(false);

        // ConfirmCurrentDevice is always true and the caller's install id is sent alongside,
        // whichever device id is being deactivated.
        request.Content = JsonContent.Create(new AppDeviceDeactivateRequest
        {
            CurrentInstallIdProof = installId,
            ConfirmCurrentDevice = true,
            Reason = reason,
        }, options: JsonOptions);

        using var response = await _httpClient.SendAsync(request, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadFromJsonAsync<AppDeviceAuthorizationDevice>(JsonOptions, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("DataServer returned an empty device deactivation response.");
    }

    /// <summary>
    /// Resolves the current install's device id from the summary and then deactivates it, costing
    /// two round trips. Only a device flagged current with Status exactly "Active" (ordinal,
    /// case-sensitive) qualifies; if none matches, it throws without sending the deactivate
    /// request.
    /// </summary>
    public async Task<AppDeviceAuthorizationDevice> DeactivateCurrentDeviceAsync(string? reason = null, CancellationToken cancellationToken = default)
    {
        var summary = await GetCurrentSummaryAsync(cancellationToken).ConfigureAwait(false);
        var current = summary.Devices.FirstOrDefault(device => device.IsCurrent && device.Status == "Active");
        if (current is null)
        {
            throw new InvalidOperationException("This install is not registered as an active device.");
        }

        return await DeactivateDeviceAsync(current.Id, reason, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Falls back to "app" for a null or blank key and trims otherwise, so " notes " becomes
    /// "notes"; callers still escape it into the URL path.
    /// </summary>
    private string AppKey => string.IsNullOrWhiteSpace(_appIdentity.AppKey) ? "app" : _appIdentity.AppKey.Trim();

    /// <summary>
    /// Returns a request the caller must dispose. It throws if no DataServer URL or no token is
    /// available, so nothing is sent unauthenticated.
    /// </summary>
    private async Task<HttpRequestMessage> CreateRequestAsync(HttpMethod method, string path, CancellationToken cancellationToken)
    {
        var baseUrl = await GetDataServerBaseUrlAsync(cancellationToken).ConfigureAwait(false);
        var request = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path);
        // A loopback development token takes precedence; the remote sync session's access token is
        // only requested when that returns null.
        var token = TryCreateDevelopmentDemoTokenForLoopback(baseUrl) ?? await _remoteSyncSession.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("A remote account sign-in is required before managing authorized devices.");
        }

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    private string? TryCreateDevelopmentDemoTokenForLoopback(string baseUrl)
    {
        if (_currentUser?.IsAuthenticated != true ||
            string.IsNullOrWhiteSpace(_currentUser.UserId) ||
            !Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ||
            !uri.IsLoopback)
        {
            return null;
        }

        // Colons in the display name are replaced with spaces because the colon separates the
        // subject's fields: user "u1" with display name "Team:One" yields "u1:Team One:<unix
        // seconds>" before Base64 encoding.
        var displayName = string.IsNullOrWhiteSpace(_currentUser.DisplayName)
            ? _currentUser.UserId
            : _currentUser.DisplayName.Replace(":", " ").Trim();
        var subject = $"{_currentUser.UserId.Trim()}:{displayName}:{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
        var encodedSubject = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(subject));
        return $"brinorex.dev.{encodedSubject}.signature";
    }

    private async Task<string> GetDataServerBaseUrlAsync(CancellationToken cancellationToken)
    {
        // The hydrated profile from the bootstrapper is used when one was injected; otherwise the
        // active profile comes straight from the profile service.
        var profile = _serverProfileBootstrapper is null
            ? await _serverProfileService.GetActiveProfileAsync().ConfigureAwait(false)
            : await _serverProfileBootstrapper.GetHydratedActiveProfileAsync().ConfigureAwait(false);
        var baseUrl = profile?.DataServer?.Url;
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new InvalidOperationException("No DataServer is configured for the active server profile.");
        }

        return baseUrl.Trim();
    }

    /// <summary>
    /// Tries the machine name first, then the last folder of the app data directory, then a fixed
    /// label. For example, "/data/app/" is trimmed to "/data/app", which yields "app".
    /// </summary>
    private string GetDeviceDisplayName()
    {
        var machineName = Environment.MachineName;
        if (!string.IsNullOrWhiteSpace(machineName))
        {
            return machineName;
        }

        var dataDirectory = _deviceFeatures?.AppDataDirectory;
        if (!string.IsNullOrWhiteSpace(dataDirectory))
        {
            // Trailing separators are removed first because Path.GetFileName returns an empty
            // string for a path ending in a separator.
            return Path.GetFileName(dataDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }

        return "This device";
    }

    private static string GetPlatformName()
    {
        // Mac Catalyst is reported as "macos" as well, so both map to one platform value.
        if (OperatingSystem.IsMacOS() || OperatingSystem.IsMacCatalyst())
        {
            return "macos";
        }

        if (OperatingSystem.IsWindows())
        {
            return "windows";
        }

        if (OperatingSystem.IsLinux())
        {
            return "linux";
        }

        if (OperatingSystem.IsBrowser())
        {
            return "browser";
        }

        // For any other OS the PlatformID enum name is lowercased, for example PlatformID.Unix
        // becomes "unix".
        return Environment.OSVersion.Platform.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Reports "native" only when the injected device-features implementation's type name contains
    /// "Maui" (case-insensitive). A browser, a missing implementation or any other type name gives
    /// "web".
    /// </summary>
    private string GetClientKind()
    {
        if (OperatingSystem.IsBrowser())
        {
            return "web";
        }

        var deviceFeaturesTypeName = _deviceFeatures?.GetType().Name;
        if (string.IsNullOrWhiteSpace(deviceFeaturesTypeName))
        {
            return "web";
        }

        return deviceFeaturesTypeName.Contains("Maui", StringComparison.OrdinalIgnoreCase)
            ? "native"
            : "web";
    }

    /// <summary>
    /// On failure, reads the response body into the exception message and passes the status code to
    /// HttpRequestException, so callers can branch on StatusCode. An example message is "... failed
    /// with 403 Forbidden: {body}".
    /// </summary>
    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        throw new HttpRequestException($"DataServer device authorization request failed with {(int)response.StatusCode} {response.ReasonPhrase}: {body}", null, response.StatusCode);
    }
}
