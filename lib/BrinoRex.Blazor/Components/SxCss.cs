namespace BrinoRex.Blazor.Components;

/// <summary>
/// The class and style tokens the components write for their enum values. Enum names are not used
/// directly because aliased members (<c>Md</c>/<c>Medium</c>) share one value and one token.
/// </summary>
internal static class SxCss
{
    /// <summary>The short token of a size: none, tiny, xs, sm, md, lg, xl.</summary>
    public static string Token(ControlSize size) => size switch
    {
        ControlSize.None => "none",
        ControlSize.Tiny => "tiny",
        ControlSize.ExtraSmall => "xs",
        ControlSize.Small => "sm",
        ControlSize.Large => "lg",
        ControlSize.ExtraLarge => "xl",
        _ => "md",
    };

    /// <summary>The CSS length of a size used as a gap or a padding.</summary>
    public static string Space(ControlSize size) => size switch
    {
        ControlSize.None => "0",
        ControlSize.Tiny => "2px",
        ControlSize.ExtraSmall => "4px",
        ControlSize.Small => "8px",
        ControlSize.Large => "16px",
        ControlSize.ExtraLarge => "24px",
        _ => "12px",
    };

    public static string Token(ButtonAppearance appearance) => appearance switch
    {
        ButtonAppearance.Primary => "primary",
        ButtonAppearance.Secondary => "secondary",
        ButtonAppearance.Tertiary => "tertiary",
        ButtonAppearance.Outline => "outline",
        ButtonAppearance.Subtle => "subtle",
        ButtonAppearance.Text => "text",
        ButtonAppearance.Transparent => "transparent",
        _ => "neutral",
    };

    public static string Token(BadgeAppearance appearance) => appearance switch
    {
        BadgeAppearance.Primary => "primary",
        BadgeAppearance.Informative => "informative",
        BadgeAppearance.Success => "success",
        BadgeAppearance.Warning => "warning",
        BadgeAppearance.Severe => "severe",
        BadgeAppearance.Danger => "danger",
        BadgeAppearance.Important => "important",
        _ => "neutral",
    };

    /// <summary>Reads "JustifyContent.SpaceBetween", "SpaceBetween" or "space-between" as a CSS keyword.</summary>
    public static string? Flex(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        string name = value.Trim();
        int dot = name.LastIndexOf('.');
        if (dot >= 0)
        {
            name = name[(dot + 1)..];
        }

        return name.Replace("-", string.Empty, StringComparison.Ordinal).ToLowerInvariant() switch
        {
            "start" or "left" or "top" or "flexstart" => "flex-start",
            "end" or "right" or "bottom" or "flexend" => "flex-end",
            "center" => "center",
            "stretch" => "stretch",
            "baseline" => "baseline",
            "spacebetween" => "space-between",
            "spacearound" => "space-around",
            "spaceevenly" => "space-evenly",
            _ => null,
        };
    }

    /// <summary>
    /// The localized text of a library key; the English fallback while the key has no entry (the
    /// localizer then returns the key itself).
    /// </summary>
    public static string Text(BrinoRex.Core.IBrinoRexLocalizer localizer, string key, string fallback)
    {
        string text = localizer[key];
        return string.IsNullOrEmpty(text) || text == key ? fallback : text;
    }

    /// <summary>Reads a boolean written as text ("true"); anything else is false.</summary>
    public static bool IsTrue(object? value) => value switch
    {
        bool flag => flag,
        string text => bool.TryParse(text, out bool parsed) && parsed,
        _ => false,
    };
}
