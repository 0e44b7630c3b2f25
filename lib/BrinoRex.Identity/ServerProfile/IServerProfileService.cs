namespace BrinoRex.Identity.ServerProfile;

/// <summary>
/// Keeps the server profiles (persisted), with one active profile or none, and talks to the servers
/// to discover endpoints and test connections.
/// </summary>
public interface IServerProfileService
{
    /// <summary>Raised after a profile was added, changed, deleted, or the active profile changed.</summary>
    event Action? ProfilesChanged;

    /// <summary>Gets every profile.</summary>
    Task<IReadOnlyList<ServerProfile>> GetAllProfilesAsync();

    /// <summary>Gets the active profile, or null in local mode.</summary>
    Task<ServerProfile?> GetActiveProfileAsync();

    /// <summary>Gets one profile by id.</summary>
    Task<ServerProfile?> GetProfileAsync(string id);

    /// <summary>Adds a profile (an empty id gets a new one) and returns the stored copy.</summary>
    Task<ServerProfile> AddProfileAsync(ServerProfile profile);

    /// <summary>Replaces the stored profile that has the same id.</summary>
    Task UpdateProfileAsync(ServerProfile profile);

    /// <summary>Deletes a profile; returns false when there was none with that id.</summary>
    Task<bool> DeleteProfileAsync(string id);

    /// <summary>Makes the profile with <paramref name="id"/> the only active one; null leaves none active (local mode).</summary>
    Task ActivateProfileAsync(string? id);

    /// <summary>Reads the auth server's discovery document and the data server's discovery to find the profile and data URLs.</summary>
    Task<EndpointDiscoveryResult> AutoDiscoverEndpointsAsync(string authUrl, CancellationToken cancellationToken = default);

    /// <summary>Tests the profile's servers (the profile need not be stored).</summary>
    Task<ConnectionTestResult> TestConnectionAsync(ServerProfile profile, CancellationToken cancellationToken = default);
}

/// <summary>
/// What auto-discovery found.
/// </summary>
public sealed class EndpointDiscoveryResult
{
    /// <summary>Gets or sets whether the auth server answered with a discovery document.</summary>
    public bool Success { get; set; }

    /// <summary>Gets or sets the discovered profile server URL.</summary>
    public string? ProfileServerUrl { get; set; }

    /// <summary>Gets or sets the discovered data server URL.</summary>
    public string? DataServerUrl { get; set; }

    /// <summary>Gets or sets the issuer named by the discovery document.</summary>
    public string? Issuer { get; set; }

    /// <summary>Gets or sets the error text when discovery failed.</summary>
    public string? Error { get; set; }
}

/// <summary>
/// The outcome of a connection test.
/// </summary>
public sealed class ConnectionTestResult
{
    /// <summary>Gets or sets the auth server's status.</summary>
    public ConnectionStatus AuthStatus { get; set; } = ConnectionStatus.Unknown;

    /// <summary>Gets or sets the auth server's error text.</summary>
    public string? AuthError { get; set; }

    /// <summary>Gets or sets the data server's status (NotConnected when the profile has no data URL).</summary>
    public ConnectionStatus DataStatus { get; set; } = ConnectionStatus.NotConnected;

    /// <summary>Gets or sets the data server's error text.</summary>
    public string? DataError { get; set; }

    /// <summary>Gets whether the auth server, and the data server when one is set, are connected.</summary>
    public bool IsConnected => AuthStatus == ConnectionStatus.Connected
        && DataStatus is ConnectionStatus.Connected or ConnectionStatus.NotConnected;
}
