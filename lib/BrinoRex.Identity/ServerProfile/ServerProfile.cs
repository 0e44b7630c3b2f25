namespace BrinoRex.Identity.ServerProfile;

/// <summary>
/// One server the app can connect to: the auth (OIDC) server, the profile server and the data server.
/// At most one profile is active; with none active the app runs in local mode.
/// </summary>
public sealed class ServerProfile
{
    /// <summary>Gets or sets the profile's id (a 32-character "N" GUID unless given).</summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Gets or sets the name shown for the profile.</summary>
    public string Name { get; set; } = "";

    /// <summary>Gets or sets the id of the preset the profile was made from; null for a custom profile.</summary>
    public string? PresetId { get; set; }

    /// <summary>Gets or sets whether this is the active profile.</summary>
    public bool IsActive { get; set; }

    /// <summary>Gets or sets the auth server.</summary>
    public AuthServerConfig AuthServer { get; set; } = new();

    /// <summary>Gets or sets the profile server, when known.</summary>
    public EndpointConfig? ProfileServer { get; set; }

    /// <summary>Gets or sets the data (sync) server, when known.</summary>
    public EndpointConfig? DataServer { get; set; }

    /// <summary>Gets or sets when the profile was created (UTC).</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>Gets or sets when a connection test last succeeded (UTC).</summary>
    public DateTime? LastConnectedAt { get; set; }

    /// <summary>Returns a deep copy, so callers never share an instance with the store.</summary>
    public ServerProfile Clone() => new()
    {
        Id = Id,
        Name = Name,
        PresetId = PresetId,
        IsActive = IsActive,
        AuthServer = new AuthServerConfig
        {
            Url = AuthServer.Url,
            ClientId = AuthServer.ClientId,
            Realm = AuthServer.Realm,
            Status = AuthServer.Status
        },
        ProfileServer = ProfileServer is null ? null : new EndpointConfig { Url = ProfileServer.Url, IsAutoDiscovered = ProfileServer.IsAutoDiscovered },
        DataServer = DataServer is null ? null : new EndpointConfig { Url = DataServer.Url, IsAutoDiscovered = DataServer.IsAutoDiscovered },
        CreatedAt = CreatedAt,
        LastConnectedAt = LastConnectedAt
    };
}

/// <summary>
/// The auth (OIDC) server of a profile.
/// </summary>
public sealed class AuthServerConfig
{
    /// <summary>Gets or sets the server's base URL (its discovery document is under it).</summary>
    public string Url { get; set; } = "";

    /// <summary>Gets or sets the OIDC client id.</summary>
    public string ClientId { get; set; } = "";

    /// <summary>Gets or sets the realm, for servers that host several (then the issuer is <c>{Url}/realms/{Realm}</c>).</summary>
    public string? Realm { get; set; }

    /// <summary>Gets or sets the result of the last connection test.</summary>
    public ConnectionStatus Status { get; set; } = ConnectionStatus.Unknown;
}

/// <summary>
/// A profile or data server endpoint.
/// </summary>
public sealed class EndpointConfig
{
    /// <summary>Gets or sets the base URL.</summary>
    public string? Url { get; set; }

    /// <summary>Gets or sets whether the URL comes from auto-discovery rather than being typed.</summary>
    public bool IsAutoDiscovered { get; set; }
}

/// <summary>
/// The state of a connection to a server.
/// </summary>
public enum ConnectionStatus
{
    /// <summary>Not tested yet.</summary>
    Unknown = 0,
    /// <summary>The server answered as expected.</summary>
    Connected,
    /// <summary>Was connected, now is not.</summary>
    Disconnected,
    /// <summary>The server answered, but not as expected (an HTTP error or a bad document).</summary>
    Error,
    /// <summary>The server could not be reached at all (no connection, DNS failure, time-out).</summary>
    Unreachable,
    /// <summary>No connection was attempted for this profile.</summary>
    NotConnected
}
