namespace BrinoRex.Core;

/// <summary>
/// The program's artwork, as the host registers it.
/// </summary>
public sealed class BrinoRexAppBrandingOptions
{
    /// <summary>Gets or sets the icon shown on the startup splash.</summary>
    public string? StartupIconUrl { get; set; }

    /// <summary>Gets or sets the program's icon.</summary>
    public string? IconUrl { get; set; }
}
