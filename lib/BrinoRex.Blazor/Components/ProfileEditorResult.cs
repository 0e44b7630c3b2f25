namespace BrinoRex.Blazor.Components;

/// <summary>
/// What a profile editor hands back on save: the trimmed values, with blank optional fields as null.
/// </summary>
public sealed class ProfileEditorResult
{
    /// <summary>Gets or sets the display name (never blank).</summary>
    public string? DisplayName { get; set; }

    /// <summary>Gets or sets the e-mail address, or null.</summary>
    public string? Email { get; set; }

    /// <summary>Gets or sets the avatar URL, or null.</summary>
    public string? AvatarUrl { get; set; }

    /// <summary>Gets or sets the bio, or null.</summary>
    public string? Bio { get; set; }
}
