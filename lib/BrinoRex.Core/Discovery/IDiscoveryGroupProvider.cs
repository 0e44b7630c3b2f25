namespace BrinoRex.Core.Discovery;

/// <summary>A tile of the discovery board: a place the user can go.</summary>
/// <param name="Route">Where a click goes.</param>
/// <param name="Icon">The icon name.</param>
/// <param name="Title">The shown (localized) title.</param>
/// <param name="Id">A stable id.</param>
public sealed record DiscoveryTile(string Route, string Icon, string Title, string Id);

/// <summary>A group (card) of tiles on the discovery board.</summary>
public sealed record DiscoveryGroup(string Title, string Icon, IReadOnlyList<DiscoveryTile> Tiles, string Id);

/// <summary>
/// Adds groups to the discovery board of the home page.
/// </summary>
public interface IDiscoveryGroupProvider
{
    /// <summary>Gets the sort key; lower comes first.</summary>
    int Order { get; }

    /// <summary>Gets the groups, localized for the current culture.</summary>
    IReadOnlyList<DiscoveryGroup> GetGroups();
}
