using BrinoRex.Core.Discovery;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components.App;

/// <summary>One group of the discovery board, as handed to the board's templates.</summary>
/// <param name="Group">The group.</param>
/// <param name="Index">Its position on the board, from 0.</param>
public sealed record SxDiscoveryGroupContext(DiscoveryGroup Group, int Index);

/// <summary>A card of its own on the discovery board, after the group cards.</summary>
/// <param name="Id">A stable id (render key).</param>
/// <param name="Content">The card's content.</param>
public sealed record SxDiscoveryCardSlot(string Id, RenderFragment Content)
{
    /// <summary>Gets the position among the extra cards; lower comes first.</summary>
    public int Order { get; init; }
}

/// <summary>Content placed in a group's card, below its tiles.</summary>
/// <param name="GroupId">The group (<see cref="DiscoveryGroup.Id"/>).</param>
/// <param name="Content">The content, rendered with the group.</param>
public sealed record SxDiscoveryGroupSlot(string GroupId, RenderFragment<SxDiscoveryGroupContext> Content);

/// <summary>A button at the foot of a group's card.</summary>
/// <param name="GroupId">The group; null puts the action on every card.</param>
/// <param name="Label">The button text.</param>
/// <param name="Icon">The button icon, or null.</param>
/// <param name="Route">Where the button leads (through the board's navigation), or null.</param>
public sealed record SxDiscoveryActionSlot(string? GroupId, string Label, string? Icon = null, string? Route = null)
{
    /// <summary>Gets what the button runs instead of navigating to <see cref="Route"/>.</summary>
    public Func<SxDiscoveryGroupContext, Task>? OnClick { get; init; }
}

/// <summary>A tile added to a group beside the group's own tiles.</summary>
/// <param name="GroupId">The group.</param>
/// <param name="Tile">The tile.</param>
public sealed record SxDiscoveryTileSlot(string GroupId, DiscoveryTile Tile)
{
    /// <summary>Gets where the tile goes among the group's tiles (0 = first); null puts it last.</summary>
    public int? Position { get; init; }
}
