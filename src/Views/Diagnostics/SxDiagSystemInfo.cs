/*
 * Blazor component that fetches a system-information snapshot from the injected diagnostics
 * service when it initialises, then renders it as titled sections of label/value rows with Refresh
 * and Force GC buttons. The snapshot lives in one field that Refresh and OnForceGc replace. Both
 * handlers are wired through EventCallback with this component as receiver, so Blazor re-renders
 * after each click and shows the new data. The static Section and InfoRow helpers return render
 * fragments that BuildRenderTree nests to build the layout. Theme, language and navigation depth
 * come from live services at each render rather than from the snapshot.
 */
namespace BrinoRex.App.Views.Diagnostics;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Services;

using BrinoRex.Core;
using BrinoRex.Core.Services.Diagnostics;

using System;

/// <summary>
/// Renders the system information dashboard for the diagnostics view.
/// </summary>
public class SxDiagSystemInfo : ComponentBase
{
    /// <summary>
    /// This is the only cached state. It is null until OnInitialized calls Refresh, and it is
    /// replaced as a whole rather than changed in place.
    /// </summary>
    private SystemInfoSnapshot? _snapshot;

    /// <summary>
    /// Gets or sets the localisation accessor.
    /// </summary>
    [Parameter] public required IBrinoRexLocalizer L { get; set; }

    /// <summary>
    /// Injected diagnostics service.
    /// </summary>
    [Inject] private ISystemInfoService SystemInfo { get; set; } = null!;

    /// <summary>
    /// Injected theme state.
    /// </summary>
    [Inject] private IThemeState ThemeState { get; set; } = null!;

    /// <summary>
    /// Injected locale state.
    /// </summary>
    [Inject] private ILocaleState LocaleState { get; set; } = null!;

    /// <summary>
    /// Injected navigation service.
    /// </summary>
    [Inject] private INavStackService Navigator { get; set; } = null!;

    /// <inheritdoc/>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-diag-system-info");
        // The single-argument overload adds the attribute with the value true, so it is rendered
        // as a bare marker attribute.
        builder.AddAttribute(2, "brinorex-app");

        // The lambdas below capture this local rather than the field, so every section built in
        // one pass reads the same snapshot even though the fragments run later.
        var snapshot = _snapshot;
        if (snapshot is not null)
        {
            // When the snapshot is null, none of the sections below are emitted and only the
            // action bar renders.
            builder.AddContent(3, Section(L["Diagnostics.System.Os"], rows =>
            {
                rows.AddContent(0, InfoRow(L["Diagnostics.System.OsDesc"], snapshot.Os.Description));
                rows.AddContent(1, InfoRow(L["Diagnostics.System.Architecture"], snapshot.Os.Architecture));
                rows.AddContent(2, InfoRow(L["Diagnostics.System.Processors"], snapshot.Os.ProcessorCount.ToString()));
                // A negative process id is shown as N/A. For example, -1 gives "N/A" and 4242
                // gives "4242".
                rows.AddContent(3, InfoRow(L["Diagnostics.System.ProcessId"], snapshot.Os.ProcessId >= 0 ? snapshot.Os.ProcessId.ToString() : "N/A"));
                rows.AddContent(4, InfoRow(L["Diagnostics.System.MachineName"], snapshot.Os.MachineName));
            }));

            builder.AddContent(4, Section(L["Diagnostics.System.Runtime"], rows =>
            {
                rows.AddContent(0, InfoRow(L["Diagnostics.System.Framework"], snapshot.Runtime.FrameworkDescription));
                rows.AddContent(1, InfoRow(L["Diagnostics.System.ClrVersion"], snapshot.Runtime.ClrVersion));
                rows.AddContent(2, InfoRow(L["Diagnostics.System.Is64Bit"], snapshot.Runtime.Is64BitProcess.ToString()));
                // Uptime and, below, byte totals are turned into text by static helpers on the
                // service class, not by this component.
                rows.AddContent(3, InfoRow(L["Diagnostics.System.Uptime"], SystemInfoService.FormatUptime(snapshot.Runtime.Uptime)));
            }));

            builder.AddContent(5, Section(L["Diagnostics.System.Memory"], rows =>
            {
                rows.AddContent(0, InfoRow(L["Diagnostics.System.GcTotal"], SystemInfoService.FormatBytes(snapshot.Memory.TotalBytes)));
                rows.AddContent(1, InfoRow(L["Diagnostics.System.Gen0"], snapshot.Memory.Gen0Collections.ToString()));
                rows.AddContent(2, InfoRow(L["Diagnostics.System.Gen1"], snapshot.Memory.Gen1Collections.ToString()));
                rows.AddContent(3, InfoRow(L["Diagnostics.System.Gen2"], snapshot.Memory.Gen2Collections.ToString()));
                rows.AddContent(4, InfoRow(L["Diagnostics.System.LatencyMode"], snapshot.Memory.LatencyMode));

                // The Force GC button sits inside the Memory section, so it appears only while a
                // snapshot exists.
                rows.OpenElement(5, "div");
                rows.AddAttribute(6, "brinorex-app");
                rows.OpenComponent<SxButton>(7);
                rows.AddComponentParameter(8, nameof(SxButton.Appearance), ButtonAppearance.Outline);
                rows.AddComponentParameter(9, nameof(SxButton.Size), ControlSize.Medium);
                rows.AddComponentParameter(10, nameof(SxButton.IconStart), "broom");
                rows.AddComponentParameter(11, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, OnForceGc));
                // The button label is passed as a ChildContent fragment, so it is looked up in the
                // localiser each time the button renders.
                rows.AddAttribute(12, nameof(SxButton.ChildContent), (RenderFragment)(t => t.AddContent(0, L["Diagnostics.System.ForceGC"])));
                rows.CloseComponent();
                rows.CloseElement();
            }));

            builder.AddContent(6, Section(L["Diagnostics.System.Assemblies"], rows =>
            {
                // Every assembly row reuses sequence 0, which Blazor accepts inside a loop. An
                // empty list yields a Memory-style section with a title and no rows.
                foreach (AssemblyInfo assembly in snapshot.Assemblies)
                {
                    rows.AddContent(0, InfoRow(assembly.Name, assembly.Version));
                }
            }));

            builder.AddContent(7, Section(L["Diagnostics.System.Environment"], rows =>
            {
                rows.AddContent(0, InfoRow(L["Diagnostics.System.CurrentDir"], snapshot.Environment.CurrentDirectory));
                rows.AddContent(1, InfoRow(L["Diagnostics.System.Culture"], snapshot.Environment.Culture));
                // Both thread-pool minimums share one row. For example, 8 worker and 4 IO threads
                // give "W:8 IO:4".
                rows.AddContent(2, InfoRow(L["Diagnostics.System.ThreadPool"], $"W:{snapshot.Environment.MinWorkerThreads} IO:{snapshot.Environment.MinIoThreads}"));
            }));

            builder.AddContent(8, Section(L["Diagnostics.System.DesignSystem"], rows =>
            {
                // These three values are read from the services at render time, so they can be
                // newer than the snapshot shown above them.
                rows.AddContent(0, InfoRow(L["Diagnostics.System.Theme"], ThemeState.Mode.ToString()));
                rows.AddContent(1, InfoRow(L["Diagnostics.System.Language"], LocaleState.CultureName));
                rows.AddContent(2, InfoRow(L["Diagnostics.System.NavDepth"], Navigator.StackUris.Count.ToString()));
            }));
        }

        // The action bar is outside the null check, so Refresh stays reachable even if no snapshot
        // is present. Its sequence numbers continue after the sections' 3–8.
        builder.OpenComponent<SxStack>(9);
        builder.AddComponentParameter(10, nameof(SxStack.Orientation), StackOrientation.Horizontal);
        builder.AddComponentParameter(11, nameof(SxStack.Gap), ControlSize.Medium);
        builder.AddComponentParameter(12, nameof(SxStack.Class), "sx-diag-actions");
        builder.AddAttribute(13, nameof(SxStack.ChildContent), (RenderFragment)(actions =>
        {
            actions.OpenComponent<SxButton>(0);
            actions.AddComponentParameter(1, nameof(SxButton.Appearance), ButtonAppearance.Outline);
            actions.AddComponentParameter(2, nameof(SxButton.Size), ControlSize.Medium);
            actions.AddComponentParameter(3, nameof(SxButton.IconStart), "arrows-rotate");
            actions.AddComponentParameter(4, nameof(SxButton.OnClick), EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
            actions.AddAttribute(5, nameof(SxButton.ChildContent), (RenderFragment)(t => t.AddContent(0, L["Diagnostics.Refresh"])));
            actions.CloseComponent();
        }));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <inheritdoc/>
    protected override void OnInitialized()
    {
        // Calling Refresh here fills the snapshot before the first render, so the first pass
        // already shows the sections.
        Refresh();
    }

    private void Refresh()
    {
        // The service call is synchronous. When this runs from a click, the EventCallback
        // re-render is what displays the new snapshot.
        _snapshot = SystemInfo.GetSnapshot();
    }

    private void OnForceGc()
    {
        // The service call comes before Refresh, so the new snapshot, including the memory
        // figures, is taken after ForceGc returns.
        SystemInfo.ForceGc();
        Refresh();
    }

    /// <summary>
    /// The returned fragment is lazy. The caller's content runs only when the inner vertical,
    /// stretch-aligned stack renders inside an SxSection titled with the given text.
    /// </summary>
    internal static RenderFragment Section(string title, RenderFragment content)
    {
        return builder =>
        {
            builder.OpenComponent<SxSection>(0);
            builder.AddComponentParameter(1, nameof(SxSection.TitleText), title);
            builder.AddComponentParameter(2, nameof(SxSection.GutterSize), ControlSize.Medium);
            builder.AddAttribute(3, nameof(SxSection.ChildContent), (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxStack>(0);
                stack.AddComponentParameter(1, nameof(SxStack.Orientation), StackOrientation.Vertical);
                stack.AddComponentParameter(2, nameof(SxStack.Gap), ControlSize.Medium);
                stack.AddComponentParameter(3, nameof(SxStack.HorizontalAlignment), HorizontalAlignment.Stretch);
                stack.AddAttribute(4, nameof(SxStack.ChildContent), content);
                stack.CloseComponent();
            }));
            builder.CloseComponent();
        };
    }

    /// <summary>
    /// Each row is a horizontal, vertically centred stack with the label in label typography and
    /// the value in monospace body text. Parameters are set with AddAttribute, which also reaches
    /// component parameters.
    /// </summary>
    internal static RenderFragment InfoRow(string label, string value)
    {
        return builder =>
        {
            builder.OpenComponent<SxStack>(0);
            builder.AddAttribute(1, nameof(SxStack.Orientation), StackOrientation.Horizontal);
            builder.AddAttribute(2, nameof(SxStack.VerticalAlignment), VerticalAlignment.Center);
            builder.AddAttribute(3, nameof(SxStack.Class), "sx-diag-info-row");
            builder.AddAttribute(4, nameof(SxStack.ChildContent), (RenderFragment)(inner =>
            {
                inner.OpenComponent<SxTypography>(0);
                inner.AddAttribute(1, nameof(SxTypography.Variant), TypographyVariant.LabelMd);
                inner.AddAttribute(2, nameof(SxTypography.Class), "sx-diag-label");
                inner.AddAttribute(3, nameof(SxTypography.ChildContent), (RenderFragment)(t => t.AddContent(0, label)));
                inner.CloseComponent();

                // Sequence numbering continues from 4 inside the same builder, so the label and
                // value blocks keep distinct frames.
                inner.OpenComponent<SxTypography>(4);
                inner.AddAttribute(5, nameof(SxTypography.Variant), TypographyVariant.BodyMonospace);
                inner.AddAttribute(6, nameof(SxTypography.Class), "sx-diag-value");
                inner.AddAttribute(7, nameof(SxTypography.ChildContent), (RenderFragment)(t => t.AddContent(0, value)));
                inner.CloseComponent();
            }));
            builder.CloseComponent();
        };
    }
}
