/*
 * Renders a diagnostics log viewer by building the Blazor render tree by hand. It shows a toolbar
 * with a severity filter, a search box and a clear button, then a count caption and the list of
 * entries. Every render pulls a fresh filtered list from the injected log collector through
 * FilteredLogs, so the count and the list each query it separately. The two filter fields are
 * updated by toolbar callbacks. The component subscribes to the collector's log-added event in
 * OnInitialized, unsubscribes in Dispose, and re-renders through the dispatcher when entries
 * arrive.
 */
using BrinoRex.Core.Services.Diagnostics;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.App.Views.Diagnostics;

public class SxDiagLogs : ComponentBase, IDisposable
{
    [Parameter] public required IBrinoRexLocalizer L { get; set; }

    [Inject] private ILogCollectorService LogCollector { get; set; } = null!;

    /// <summary>
    /// Empty means no severity filter; any other value must be a LogSeverity member name spelled
    /// exactly, because FilteredLogs parses it with Enum.Parse, which throws on unknown names.
    /// </summary>
    private string _severity = "";
    /// <summary>
    /// Empty or whitespace-only text counts as no search filter.
    /// </summary>
    private string _searchText = "";

    /// <summary>
    /// Recomputed on every access with no caching; passes null for each criterion that is unset,
    /// e.g. severity "" and search "  " query with (null, null).
    /// </summary>
    private IReadOnlyList<LogEntry> FilteredLogs =>
        LogCollector.GetLogs(
            string.IsNullOrEmpty(_severity)
                ? null
                : Enum.Parse<LogSeverity>(_severity),
            string.IsNullOrWhiteSpace(_searchText) ? null : _searchText);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed constants that Blazor's diffing relies on, so they must stay
        // unique and unchanged within each builder.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-diag-logs");
        // The name-only overload adds a valueless attribute that the stylesheet can target.
        builder.AddAttribute(2, "brinorex-app");

        builder.OpenComponent<SxStack>(3);
        builder.AddComponentParameter(4, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(5, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(6, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(7, "Class", "sx-diag-toolbar");
        // Passing the method as a RenderFragment gives the toolbar its own builder, so its
        // sequence numbers start again at 0.
        builder.AddAttribute(8, "ChildContent", (RenderFragment)BuildToolbar);
        builder.CloseComponent();

        builder.OpenComponent<SxTypography>(9);
        builder.AddComponentParameter(10, "Variant", TypographyVariant.Caption);
        builder.AddComponentParameter(11, "Class", "sx-diag-log-count");
        // The localized count template receives the number of matching entries, e.g. 3 when three
        // entries pass the filters.
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(b =>
            b.AddContent(0, L["Diagnostics.Logs.Count", FilteredLogs.Count])));
        builder.CloseComponent();

        builder.OpenComponent<SxStack>(13);
        builder.AddComponentParameter(14, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(15, "Gap", ControlSize.None);
        builder.AddComponentParameter(16, "Class", "sx-diag-log-list");
        builder.AddAttribute(17, "ChildContent", (RenderFragment)BuildLogList);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void BuildToolbar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxSelect<string>>(0);
        builder.AddComponentParameter(1, "Value", _severity);
        // The selected string goes through OnSeverityChanged, which stores it and re-renders so
        // FilteredLogs is queried with the new severity.
        builder.AddComponentParameter(2, "ValueChanged",
            EventCallback.Factory.Create<string>(this, OnSeverityChanged));
        builder.AddComponentParameter(3, "Items", _severityOptions);
        builder.AddComponentParameter(4, "LabelSelector",
            new Func<string, string>(s => string.IsNullOrEmpty(s) ? L["Diagnostics.Logs.All"] : s));
        builder.AddComponentParameter(5, "AllowClear", false);
        builder.AddComponentParameter(6, "Style", "min-width: 8rem;");
        builder.CloseComponent();

        builder.OpenComponent<SxInput>(7);
        builder.AddComponentParameter(8, "Placeholder", L["Diagnostics.Logs.Search"]);
        builder.AddComponentParameter(9, "Immediate", true);
        builder.AddComponentParameter(10, "Style", "flex: 1;");
        builder.AddComponentParameter(11, "Value", _searchText);
        builder.AddComponentParameter(12, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _searchText = value));
        builder.CloseComponent();

        builder.OpenComponent<SxButton>(13);
        builder.AddComponentParameter(14, "Appearance", ButtonAppearance.Subtle);
        builder.AddComponentParameter(15, "Size", ControlSize.Medium);
        builder.AddComponentParameter(16, "IconStart", "trash-can");
        builder.AddComponentParameter(17, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, OnClear));
        builder.AddAttribute(18, "ChildContent", (RenderFragment)(b =>
            b.AddContent(0, L["Diagnostics.Logs.Clear"])));
        builder.CloseComponent();
    }

    private void BuildLogList(RenderTreeBuilder builder)
    {
        var logs = FilteredLogs;

        // When nothing matches, a centered placeholder caption is rendered and the entry loop is
        // skipped.
        if (logs.Count == 0)
        {
            builder.OpenComponent<SxStack>(0);
            builder.AddComponentParameter(1, "HorizontalAlignment", HorizontalAlignment.Center);
            builder.AddComponentParameter(2, "Class", "sx-diag-empty");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(b =>
            {
                b.OpenComponent<SxTypography>(0);
                b.AddComponentParameter(1, "Variant", TypographyVariant.Caption);
                b.AddAttribute(2, "ChildContent", (RenderFragment)(t =>
                    t.AddContent(0, L["Diagnostics.Logs.Empty"])));
                b.CloseComponent();
            }));
            builder.CloseComponent();
            return;
        }

        // Every entry reuses sequence numbers 4 to 11 with no key, so the diff matches entries by
        // position.
        foreach (var entry in logs)
        {
            builder.OpenElement(4, "div");
            // The CSS class suffix is the lowercased severity name, e.g. Warning gives
            // sx-diag-log-warning.
            builder.AddAttribute(5, "class",
                "sx-diag-log-entry sx-diag-log-" + entry.Severity.ToString().ToLower());
            builder.AddAttribute(6, "brinorex-app");

            builder.OpenComponent<SxStack>(7);
            builder.AddComponentParameter(8, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(9, "Gap", ControlSize.Medium);
            builder.AddComponentParameter(10, "VerticalAlignment", VerticalAlignment.Top);
            // Each lambda captures its own iteration's entry, so each fragment renders the right
            // row.
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(b => BuildLogEntry(b, entry)));
            builder.CloseComponent();

            builder.CloseElement();
        }
    }

    private void BuildLogEntry(RenderTreeBuilder builder, LogEntry entry)
    {
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", TypographyVariant.Caption);
        builder.AddComponentParameter(2, "Class", "sx-diag-log-time");
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(b =>
            b.AddContent(0, entry.Timestamp.ToString("HH:mm:ss.fff"))));
        builder.CloseComponent();

        builder.OpenComponent<SxBadge>(4);
        builder.AddComponentParameter(5, "Appearance", GetBadgeAppearance(entry.Severity));
        builder.AddComponentParameter(6, "Content", entry.Severity.ToString());
        builder.CloseComponent();

        builder.OpenComponent<SxStack>(7);
        builder.AddComponentParameter(8, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(9, "Gap", ControlSize.None);
        builder.AddComponentParameter(10, "Style", "flex: 1; min-width: 0;");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(b =>
        {
            b.OpenComponent<SxTypography>(0);
            b.AddComponentParameter(1, "Variant", TypographyVariant.Body);
            b.AddComponentParameter(2, "Class", "sx-diag-log-msg");
            b.AddAttribute(3, "ChildContent", (RenderFragment)(t => t.AddContent(0, entry.Message)));
            b.CloseComponent();

            // The source line is rendered only when the entry has a non-empty source.
            if (!string.IsNullOrEmpty(entry.Source))
            {
                b.OpenComponent<SxTypography>(4);
                b.AddComponentParameter(5, "Variant", TypographyVariant.Caption);
                b.AddComponentParameter(6, "Class", "sx-diag-log-source");
                b.AddAttribute(7, "ChildContent", (RenderFragment)(t => t.AddContent(0, entry.Source)));
                b.CloseComponent();
            }

            // A non-empty stack trace goes in a pre element so its line breaks and indentation are
            // kept.
            if (!string.IsNullOrEmpty(entry.StackTrace))
            {
                b.OpenElement(8, "pre");
                b.AddAttribute(9, "class", "sx-diag-log-stack");
                b.AddAttribute(10, "brinorex-app");
                b.AddContent(11, entry.StackTrace);
                b.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Paired with the unsubscription in Dispose so the collector stops calling this component
        // once it is gone.
        LogCollector.OnLogAdded += OnLogAdded;
    }

    private void OnSeverityChanged(string value)
    {
        _severity = value;
        StateHasChanged();
    }

    private void OnClear()
    {
        // Empties the collector itself; the following render queries it again and shows the empty
        // placeholder.
        LogCollector.Clear();
        StateHasChanged();
    }

    private void OnLogAdded(LogEntry entry)
    {
        // InvokeAsync runs the re-render on the component's dispatcher, which is needed when the
        // event is raised off the rendering thread.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The leading empty string is the "all severities" choice; the rest must match LogSeverity
    /// names for Enum.Parse in FilteredLogs.
    /// </summary>
    private static readonly string[] _severityOptions =
        ["", "Debug", "Info", "Warning", "Error", "Critical"];

    /// <summary>
    /// Any severity not listed falls back to the neutral badge.
    /// </summary>
    private static BrinoRex.Blazor.Components.BadgeAppearance GetBadgeAppearance(LogSeverity severity) => severity switch
    {
        LogSeverity.Debug => BrinoRex.Blazor.Components.BadgeAppearance.Neutral,
        LogSeverity.Info => BrinoRex.Blazor.Components.BadgeAppearance.Informative,
        LogSeverity.Warning => BrinoRex.Blazor.Components.BadgeAppearance.Warning,
        LogSeverity.Error => BrinoRex.Blazor.Components.BadgeAppearance.Danger,
        LogSeverity.Critical => BrinoRex.Blazor.Components.BadgeAppearance.Important,
        _ => BrinoRex.Blazor.Components.BadgeAppearance.Neutral
    };

    public void Dispose()
    {
        // Removing the handler stops the collector from holding a reference to this component and
        // re-rendering it after disposal.
        LogCollector.OnLogAdded -= OnLogAdded;
    }
}
