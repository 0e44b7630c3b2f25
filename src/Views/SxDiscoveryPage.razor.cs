/*
 * Blazor component that takes discovery groups, four slot lists, a header-actions fragment and a
 * navigation callback as parameters for the board it renders.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Core.Discovery;

namespace BrinoRex.App.Views;

/// <summary>
/// 浏览页本体：按分组渲染发现页（<see cref="SxDiscoveryBoard"/>），
/// 并把各类插槽与 <see cref="OnNavigate"/> 透传给它。
/// </summary>
public partial class SxDiscoveryPage : ComponentBase
{
    /// <summary>
    /// These lists are marked default! only to silence null warnings, so they stay null until the
    /// parent supplies them.
    /// </summary>
    [Parameter] public IReadOnlyList<DiscoveryGroup> Groups { get; set; } = default!;
    [Parameter] public IReadOnlyList<SxDiscoveryCardSlot> CardSlots { get; set; } = default!;
    [Parameter] public IReadOnlyList<SxDiscoveryGroupSlot> GroupSlots { get; set; } = default!;
    [Parameter] public IReadOnlyList<SxDiscoveryActionSlot> ActionSlots { get; set; } = default!;
    [Parameter] public IReadOnlyList<SxDiscoveryTileSlot> TileSlots { get; set; } = default!;
    /// <summary>
    /// Nullable and optional, so a parent may leave the header actions out.
    /// </summary>
    [Parameter] public RenderFragment<SxDiscoveryGroupContext>? CardHeaderActions { get; set; }
    [Parameter] public EventCallback<string> OnNavigate { get; set; }

    // 消费方未传 OnNavigate 时传默认值，交由 SxDiscoveryBoard 自行处理；
    // 传了就用传入的。
    private EventCallback<string> EffectiveOnNavigate =>
        OnNavigate.HasDelegate ? OnNavigate : default;
}
