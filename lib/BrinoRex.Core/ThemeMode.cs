namespace BrinoRex.Core;

/// <summary>
/// The light/dark choice of the program; <see cref="Auto"/> follows the operating system.
/// </summary>
public enum ThemeMode
{
    Light,
    Dark,
    Auto,

    /// <summary>Same as <see cref="Auto"/>: the mode follows the system preference.</summary>
    System = Auto,
}

/// <summary>
/// The visual language the components are drawn in (corner radii, depth, density).
/// </summary>
public enum UIDesignStyle
{
    Fluent,
    Material,
    Cupertino,
    Minimal,
}
