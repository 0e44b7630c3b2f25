/*
 * Supplies the app shell's System group of Discovery tiles: About, Background Tasks and Inspector.
 * Each label is fetched from the localizer every time GetGroups runs, and Order 1000 places this
 * provider relative to others.
 */
using BrinoRex.Core;
using BrinoRex.Core.Discovery;

namespace BrinoRex.App.Discovery;

/// <summary>
/// Built-in Discovery groups owned by the app shell. This is a small curated surface (System).
/// </summary>
public class BuiltInDiscoveryProvider : IDiscoveryGroupProvider
{
    private readonly IBrinoRexLocalizer _localizer;

    public BuiltInDiscoveryProvider(IBrinoRexLocalizer localizer)
    {
        _localizer = localizer;
    }

    public int Order => 1000;

    public IReadOnlyList<DiscoveryGroup> GetGroups() =>
    [
        new DiscoveryGroup(
            _localizer["Discovery.System"],
            "screwdriver-wrench",
            [
                new DiscoveryTile("/about", "circle-info", _localizer["Discovery.About"], "about"),
                new DiscoveryTile("/background-tasks", "list-check", _localizer["Discovery.BackgroundTasks"], "background-tasks"),
                new DiscoveryTile("/diagnostics", "stethoscope", _localizer["Discovery.Inspector"], "diagnostics"),
            ],
            "system")
    ];
}
