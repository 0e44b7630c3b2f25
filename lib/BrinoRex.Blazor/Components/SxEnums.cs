namespace BrinoRex.Blazor.Components;

// The value sets the components take. Where the screens spell one value two ways, the second
// spelling is an alias of the first (same underlying value), so a value set under one name is
// read under the other.

/// <summary>The size step of a control, a gap or a padding.</summary>
public enum ControlSize
{
    None,
    Tiny,
    ExtraSmall,
    Small,
    Medium,
    Large,
    ExtraLarge,
    XSmall = ExtraSmall,
    SM = Small,
    Md = Medium,
    MD = Medium,
    Lg = Large,
    LG = Large,
}

/// <summary>The look of a button (and of the buttons of menus and nav actions).</summary>
public enum ButtonAppearance
{
    Neutral,
    Primary,
    Secondary,
    Tertiary,
    Outline,
    Subtle,
    Text,
    Transparent,
    Default = Neutral,
    Filled = Primary,
    Accent = Primary,
    Ghost = Transparent,
    Stealth = Transparent,
}

/// <summary>The corner shape of a button.</summary>
public enum ButtonShape
{
    Rounded,
    Square,
    Circular,
}

/// <summary>The colour of a badge.</summary>
public enum BadgeAppearance
{
    Neutral,
    Primary,
    Informative,
    Success,
    Warning,
    Severe,
    Danger,
    Important,
    Default = Neutral,
    Info = Informative,
    Error = Danger,
}

/// <summary>The size of an icon.</summary>
public enum IconSize
{
    Small,
    Medium,
    Large,
    XL,
    Sm = Small,
    Xl = XL,
}

/// <summary>The weight of an icon of the icon provider.</summary>
public enum IconStyle
{
    Solid,
    Regular,
    Light,
    Thin,
    Duotone,
}

/// <summary>The direction in which a stack lays out its children.</summary>
public enum StackOrientation
{
    Vertical,
    Horizontal,
}

/// <summary>Where a stack puts its children across the horizontal axis.</summary>
public enum HorizontalAlignment
{
    Start,
    Center,
    End,
    Stretch,
    SpaceBetween,
    Left = Start,
    Right = End,
}

/// <summary>Where a stack puts its children across the vertical axis.</summary>
public enum VerticalAlignment
{
    Top,
    Center,
    Bottom,
    Stretch,
    Start = Top,
    End = Bottom,
}

/// <summary>The CSS justify-content values a stack understands (read from "JustifyContent.X").</summary>
public enum JustifyContent
{
    Start,
    Center,
    End,
    SpaceBetween,
    SpaceAround,
    SpaceEvenly,
}

/// <summary>The CSS align-items values a stack understands (read from "AlignItems.X").</summary>
public enum AlignItems
{
    Start,
    Center,
    End,
    Stretch,
    Baseline,
}

/// <summary>The kind of text an input takes.</summary>
public enum TextFieldType
{
    Text,
    Password,
    Search,
    Number,
    Email,
}

/// <summary>How the user may resize a text area.</summary>
public enum TextAreaResize
{
    None,
    Both,
    Horizontal,
    Vertical,
}

/// <summary>The kind of a message bar.</summary>
public enum MessageIntent
{
    Information,
    Success,
    Warning,
    Error,
    Neutral,
    Info = Information,
}

/// <summary>When a select bar shows the labels of its items beside their icons.</summary>
public enum SelectBarLabelDisplay
{
    Auto,
    Always,
    Hidden,
}

/// <summary>The side of its trigger on which a menu opens.</summary>
public enum MenuPlacement
{
    Bottom,
    Top,
    Start,
    End,
}

/// <summary>How a menu lines up with its trigger.</summary>
public enum MenuAlignment
{
    Start,
    Center,
    End,
}

/// <summary>The side of a menu item on which its check mark shows.</summary>
public enum SxMenuItemCheckPlacement
{
    Start,
    End,
}

/// <summary>The look of a tab strip.</summary>
public enum TabsAppearance
{
    Default,
    Underline,
}

/// <summary>How a tab strip lines up its tabs.</summary>
public enum TabsAlignment
{
    Start,
    Center,
    End,
}

/// <summary>The part of the shell's nav bar a slot fills.</summary>
public enum NavBarSlotZone
{
    Start,
    Center,
    End,
}

/// <summary>The side of its trigger on which a popover or tooltip opens.</summary>
public enum TooltipPosition
{
    Top,
    Bottom,
    Start,
    End,
}

/// <summary>The state of a tri-state switch.</summary>
public enum SxSwitchState
{
    Off,
    On,
    Indeterminate,
}
