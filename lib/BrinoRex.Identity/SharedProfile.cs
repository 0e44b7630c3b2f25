namespace BrinoRex.Identity;

/// <summary>
/// The profile a user shares between devices: avatar, display name, preferences and custom fields.
/// The data server sends it as camelCase JSON.
/// </summary>
public sealed class SharedProfile
{
    /// <summary>Gets or sets the id of the user the profile belongs to.</summary>
    public string UserId { get; set; } = "";

    /// <summary>Gets or sets the avatar (a URL or a data URL).</summary>
    public string? AvatarUrl { get; set; }

    /// <summary>Gets or sets the name shown for the user.</summary>
    public string? DisplayName { get; set; }

    /// <summary>Gets or sets the preferred UI culture, such as <c>en-US</c>.</summary>
    public string? PreferredLanguage { get; set; }

    /// <summary>Gets or sets the preferred theme (<c>light</c>, <c>dark</c> or <c>system</c>).</summary>
    public string? ThemePreference { get; set; }

    /// <summary>Gets or sets the IANA time zone id.</summary>
    public string? Timezone { get; set; }

    /// <summary>Gets or sets further fields, such as <c>bio</c>.</summary>
    public Dictionary<string, object?> CustomFields { get; set; } = new(StringComparer.Ordinal);

    /// <summary>Gets or sets when the profile last changed.</summary>
    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>Gets or sets the server's version counter of the profile.</summary>
    public long? Version { get; set; }
}
