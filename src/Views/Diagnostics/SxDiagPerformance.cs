/*
 * Renders a diagnostics panel of process performance figures from ISystemInfoService, grouped into
 * CPU, memory and GC sections, followed by a Refresh button and the time of the sample. One
 * snapshot is kept in a field. It is taken during initialization, replaced by a
 * System.Threading.Timer every RefreshInterval, and replaced again when Refresh is clicked. Timer
 * ticks re-render through InvokeAsync, clicks re-render through the EventCallback, and Dispose
 * stops the timer.
 */
namespace BrinoRex.App.Views.Diagnostics;

using System.Globalization;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using BrinoRex.Blazor.Components;

using BrinoRex.Core;
using BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Live performance figures of the running process (CPU, memory, allocation, GC, threads), sampled
/// when shown, every <see cref="RefreshInterval"/> after that, and on Refresh.
/// </summary>
public class SxDiagPerformance : ComponentBase, IDisposable
{
    /// <summary>How often the figures are sampled again while the tab is shown.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Null only before the first Sample call; while it is null the render emits the outer div
    /// alone.
    /// </summary>
    private PerformanceSnapshot? _sample;
    /// <summary>
    /// Created once in OnInitialized and disposed in Dispose; it holds the callback that resamples
    /// and re-renders.
    /// </summary>
    private Timer? _timer;

    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    [Inject] private ISystemInfoService SystemInfo { get; set; } = null!;

    protected override void OnInitialized()
    {
        // Sampled before the timer starts so the first render already has figures; the timer's due
        // time of RefreshInterval puts its first tick two seconds later.
        Sample();
        // The timer fires on a thread-pool thread, so sampling and StateHasChanged are queued
        // through InvokeAsync onto the component's dispatcher, where Blazor requires
        // StateHasChanged to run.
        _timer = new Timer(_ => InvokeAsync(() =>
        {
            Sample();
            StateHasChanged();
        }), null, RefreshInterval, RefreshInterval);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Copied to a local so every row lambda, which may run after this method returns, reads
        // one snapshot even if a later sample replaces the field.
        var sample = _sample;
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-diag-performance");
        builder.AddAttribute(2, "brinorex-app");
        if (sample is not null)
        {
            builder.AddContent(3, SxDiagSystemInfo.Section(L["Diagnostics.Performance.Cpu"], rows =>
            {
                // Sequence numbers restart at 0 here because each section's fragment writes to its
                // own builder.
                rows.AddContent(0, SxDiagSystemInfo.InfoRow(L["Diagnostics.Performance.CpuUsage"], sample.CpuUsagePercent.ToString("0.0", CultureInfo.InvariantCulture) + " %"));
                rows.AddContent(1, SxDiagSystemInfo.InfoRow(L["Diagnostics.Performance.Threads"], sample.ThreadCount.ToString(CultureInfo.InvariantCulture)));
                rows.AddContent(2, SxDiagSystemInfo.InfoRow(L["Diagnostics.Performance.PoolThreads"], sample.ThreadPoolThreadCount.ToString(CultureInfo.InvariantCulture)));
                rows.AddContent(3, SxDiagSystemInfo.InfoRow(L["Diagnostics.Performance.PendingWork"], sample.PendingWorkItemCount.ToString(CultureInfo.InvariantCulture)));
                rows.AddContent(4, SxDiagSystemInfo.InfoRow(L["Diagnostics.Performance.LockContention"], sample.LockContentionCount.ToString(CultureInfo.InvariantCulture)));
            }));

            builder.AddContent(4, SxDiagSystemInfo.Section(L["Diagnostics.System.Memory"], rows =>
            {
                rows.AddContent(0, SxDiagSystemInfo.InfoRow(L["Diagnostics.Performance.WorkingSet"], SystemInfoService.FormatBytes(sample.WorkingSetBytes)));
                rows.AddContent(1, SxDiagSystemInfo.InfoRow(L["Diagnostics.Performance.PrivateMemory"], SystemInfoService.FormatBytes(sample.PrivateMemoryBytes)));
                rows.AddContent(2, SxDiagSystemInfo.InfoRow(L["Diagnostics.Performance.GcHeap"], SystemInfoService.FormatBytes(sample.GcHeapBytes)));
                rows.AddContent(3, SxDiagSystemInfo.InfoRow(L["Diagnostics.Performance.Allocated"], SystemInfoService.FormatBytes(sample.TotalAllocatedBytes)));
                // The rate is cut to a whole number before formatting, e.g. 1536.9 bytes per
                // second becomes 1536.
                rows.AddContent(4, SxDiagSystemInfo.InfoRow(L["Diagnostics.Performance.AllocationRate"], SystemInfoService.FormatBytes((long)sample.AllocationRateBytesPerSecond) + "/s"));
            }));

            builder.AddContent(5, SxDiagSystemInfo.Section(L["Diagnostics.Performance.Gc"], rows =>
            {
                rows.AddContent(0, SxDiagSystemInfo.InfoRow(L["Diagnostics.System.Gen0"], sample.Gen0Collections.ToString(CultureInfo.InvariantCulture)));
                rows.AddContent(1, SxDiagSystemInfo.InfoRow(L["Diagnostics.System.Gen1"], sample.Gen1Collections.ToString(CultureInfo.InvariantCulture)));
                rows.AddContent(2, SxDiagSystemInfo.InfoRow(L["Diagnostics.System.Gen2"], sample.Gen2Collections.ToString(CultureInfo.InvariantCulture)));
                // N0 rounds to whole milliseconds and adds invariant thousands separators, e.g.
                // 12345.6 becomes "12,346 ms".
                rows.AddContent(3, SxDiagSystemInfo.InfoRow(L["Diagnostics.Performance.GcPause"], sample.TotalGcPause.TotalMilliseconds.ToString("N0", CultureInfo.InvariantCulture) + " ms"));
            }));

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "sx-diag-performance-actions");
            builder.AddAttribute(8, "brinorex-app");
            builder.OpenComponent<SxButton>(9);
            builder.AddComponentParameter(10, nameof(SxButton.Appearance), ButtonAppearance.Secondary);
            builder.AddComponentParameter(11, nameof(SxButton.IconStart), "rotate");
            // Created with this component as receiver, so after Sample replaces the snapshot
            // Blazor re-renders the component without an explicit StateHasChanged.
            builder.AddComponentParameter(12, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, Sample));
            builder.AddAttribute(13, nameof(SxButton.ChildContent), (RenderFragment)(t => t.AddContent(0, L["Diagnostics.Refresh"])));
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(14);
            builder.AddComponentParameter(15, nameof(SxTypography.Variant), TypographyVariant.Caption);
            builder.AddComponentParameter(16, nameof(SxTypography.Class), "sx-diag-muted");
            builder.AddAttribute(17, nameof(SxTypography.ChildContent), (RenderFragment)(t => t.AddContent(0, sample.Timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture))));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    public void Dispose() => _timer?.Dispose();

    /// <summary>
    /// Only swaps the field; re-rendering is left to the caller (the timer callback or the
    /// EventCallback).
    /// </summary>
    private void Sample() => _sample = SystemInfo.GetPerformance();
}
