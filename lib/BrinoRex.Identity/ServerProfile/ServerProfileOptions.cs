namespace BrinoRex.Identity.ServerProfile;

/// <summary>
/// Where server profiles are kept and how long server checks may take.
/// </summary>
public sealed class ServerProfileOptions
{
    /// <summary>Gets or sets the folder the profile file is kept in (the app data directory).</summary>
    public string DataDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "BrinoRex");

    /// <summary>Gets or sets the profile file's name.</summary>
    public string FileName { get; set; } = "server-profiles.json";

    /// <summary>Gets or sets how long one request of discovery or a connection test may take.</summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(10);
}
