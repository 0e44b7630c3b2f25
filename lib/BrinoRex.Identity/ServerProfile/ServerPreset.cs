namespace BrinoRex.Identity.ServerProfile;

/// <summary>
/// A server the app ships with (embedded <c>server-presets.json</c>), offered on the servers page.
/// </summary>
public sealed class ServerPreset
{
    /// <summary>Gets or sets the preset id, such as <c>dev</c>.</summary>
    public string Id { get; set; } = "";

    /// <summary>Gets or sets the name shown for the preset.</summary>
    public string Name { get; set; } = "";

    /// <summary>Gets or sets a description shown instead of the URL.</summary>
    public string? Description { get; set; }

    /// <summary>Gets or sets the auth server URL.</summary>
    public string AuthUrl { get; set; } = "";

    /// <summary>Gets or sets the OIDC client id.</summary>
    public string ClientId { get; set; } = "";

    /// <summary>Gets or sets the auth server realm.</summary>
    public string? Realm { get; set; }

    /// <summary>Gets or sets the profile server URL (null: discover it).</summary>
    public string? ProfileUrl { get; set; }

    /// <summary>Gets or sets the data server URL (null: discover it).</summary>
    public string? DataUrl { get; set; }
}

/// <summary>
/// The shape of the presets resource: <c>{"Presets":[...]}</c>.
/// </summary>
public sealed class ServerPresetsConfig
{
    /// <summary>Gets or sets the presets.</summary>
    public List<ServerPreset> Presets { get; set; } = new();
}
