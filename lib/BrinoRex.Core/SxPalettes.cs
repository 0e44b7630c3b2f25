namespace BrinoRex.Core;

/// <summary>A named colour of a palette; <see cref="NameKey"/> is the localizer key of its name.</summary>
public sealed record SxPaletteColor(string Hex, string NameKey);

/// <summary>
/// The colour palettes the accent colour is picked from.
/// </summary>
public static class SxPalettes
{
    /// <summary>The default accent colour.</summary>
    public const string DefaultPrimaryHex = "#0f6cbd";

    /// <summary>The short list shown in the menu.</summary>
    public static IReadOnlyList<SxPaletteColor> Basic { get; } =
    [
        new(DefaultPrimaryHex, "Color_Name_Blue"),
        new("#107c10", "Color_Name_Green"),
        new("#c50f1f", "Color_Name_Red"),
        new("#ca5010", "Color_Name_Orange"),
        new("#8764b8", "Color_Name_Purple"),
        new("#e3008c", "Color_Name_Pink"),
        new("#038387", "Color_Name_Teal"),
        new("#616161", "Color_Name_Gray"),
    ];

    /// <summary>Material design primaries.</summary>
    public static IReadOnlyList<SxPaletteColor> Material { get; } =
    [
        new("#f44336", "Color_Name_MaterialRed"),
        new("#e91e63", "Color_Name_MaterialPink"),
        new("#9c27b0", "Color_Name_MaterialPurple"),
        new("#3f51b5", "Color_Name_MaterialIndigo"),
        new("#2196f3", "Color_Name_MaterialBlue"),
        new("#009688", "Color_Name_MaterialTeal"),
        new("#4caf50", "Color_Name_MaterialGreen"),
        new("#ffc107", "Color_Name_MaterialAmber"),
        new("#ff5722", "Color_Name_MaterialDeepOrange"),
        new("#795548", "Color_Name_MaterialBrown"),
    ];

    /// <summary>Colours of well-known brands.</summary>
    public static IReadOnlyList<SxPaletteColor> Brand { get; } =
    [
        new("#5865f2", "Color_Name_Blurple"),
        new("#1db954", "Color_Name_SpotifyGreen"),
        new("#ff0000", "Color_Name_YouTubeRed"),
        new("#0a66c2", "Color_Name_LinkedInBlue"),
    ];

    /// <summary>A selection of the X11/CSS named colours.</summary>
    public static IReadOnlyList<SxPaletteColor> X11 { get; } =
    [
        new("#000080", "Color_Name_Navy"),
        new("#4682b4", "Color_Name_SteelBlue"),
        new("#2e8b57", "Color_Name_SeaGreen"),
        new("#808000", "Color_Name_Olive"),
        new("#800000", "Color_Name_Maroon"),
        new("#ff7f50", "Color_Name_Coral"),
        new("#da70d6", "Color_Name_Orchid"),
        new("#708090", "Color_Name_SlateGray"),
    ];
}
