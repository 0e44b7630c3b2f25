namespace BrinoRex.Blazor.Components;

/// <summary>A status dot on an <see cref="SxAvatar"/> (sync state, presence …).</summary>
public sealed class AvatarStatusItem
{
    /// <summary>What the status is about ("sync"); tells dots apart.</summary>
    public string? Key { get; init; }

    /// <summary>The text of the status; the dot's tooltip and accessible name.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>The colour of the dot.</summary>
    public BadgeAppearance Appearance { get; init; } = BadgeAppearance.Neutral;

    /// <summary>An icon drawn in the dot, when set.</summary>
    public string? Icon { get; init; }
}
