/*
 * Shows agent failure diagnostics as a Blazor component whose markup is built by hand with
 * RenderTreeBuilder. On initialization it looks up two optional diagnostics services, and Refresh
 * pulls up to 200 advisories and 200 run telemetry records from them, then hands both lists to
 * SxDiagAgentFailuresModel.BuildSnapshot. The resulting snapshot feeds five summary metric cards
 * and five sections. The search box writes _searchText, and the Filtered* properties re-apply it
 * on every render to four of those sections. The recent failures section always shows the snapshot
 * unfiltered.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.App.Views.Diagnostics;

public class SxDiagAgentFailures : ComponentBase
{
    /// <summary>
    /// Name of a valueless attribute added to the plain HTML elements this component opens, so
    /// stylesheets can select on it. Child components such as SxStack are not given it by this
    /// code.
    /// </summary>
    private const string ScopeAttribute = "brinorex-app";

    /// <summary>
    /// Indexed by key for every localized label, with no null check, so it must be supplied before
    /// the first render.
    /// </summary>
    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    /// <summary>
    /// Services are pulled from the provider with GetService rather than injected directly, so an
    /// unregistered service yields null instead of failing at injection time.
    /// </summary>
    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// Both stay null when the matching service is not registered, and Refresh then uses empty
    /// arrays in their place.
    /// </summary>
    private IDiagnosticsAdvisoryLogService? _advisoryLog;
    private IDiagnosticsAgentRunTelemetryService? _runTelemetry;

    /// <summary>
    /// Empty or whitespace-only text means no filtering.
    /// </summary>
    private string _searchText = "";
    /// <summary>
    /// Built from empty inputs so _snapshot is never null, even before Refresh has run.
    /// </summary>
    private SxDiagAgentFailuresSnapshot _snapshot = SxDiagAgentFailuresModel.BuildSnapshot(
        Array.Empty<DiagnosticsAdvisoryRecord>(),
        Array.Empty<DiagnosticsAgentRunTelemetryRecord>());

    /// <summary>
    /// Fields are joined with spaces into one haystack, so a term can match across a field
    /// boundary. For example, a Title ending in "retry" followed by Category "loop" matches the
    /// search "retry loop". The property is read twice per render, once for the metric card and
    /// once in the task section.
    /// </summary>
    private IReadOnlyList<SxDiagAgentRecommendedTask> FilteredTasks =>
        Filter(_snapshot.RecommendedTasks, task =>
            $"{task.Title} {task.Category} {task.Route} {task.CapabilityId} {task.Model} {task.Evidence} {task.Recommendation}");

    /// <summary>
    /// Codes pass through FormatList, so only the first four non-blank codes are searchable.
    /// </summary>
    private IReadOnlyList<SxDiagAgentRouteCluster> FilteredRoutes =>
        Filter(_snapshot.RouteClusters, route =>
            $"{route.Route} {FormatList(route.Codes)} {route.Recommendation}");

    /// <summary>
    /// Severity and Codes are searchable even though the capability table has no Codes column, so a
    /// row can match on text the user cannot see.
    /// </summary>
    private IReadOnlyList<SxDiagAgentCapabilityGap> FilteredCapabilities =>
        Filter(_snapshot.CapabilityGaps, gap =>
            $"{gap.CapabilityId} {gap.Severity} {FormatList(gap.Routes)} {FormatList(gap.Codes)} {gap.Recommendation}");

    /// <summary>
    /// Latency figures are not part of the searchable text.
    /// </summary>
    private IReadOnlyList<SxDiagAgentModelSlowPoint> FilteredModels =>
        Filter(_snapshot.ModelSlowPoints, model =>
            $"{model.ProviderId} {model.ModelId} {FormatList(model.DegradeReasons)} {model.Recommendation}");

    /// <summary>
    /// Sequence numbers are fixed literals for each call site so the renderer can diff successive
    /// renders. They must stay constant and increasing within each builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-diag-agent-failures");
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenComponent<SxStack>(3);
        builder.AddComponentParameter(4, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(5, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(6, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(7, "Wrap", true);
        builder.AddComponentParameter(8, "Class", "sx-diag-agent-failures__toolbar");
        // ChildContent is passed as a RenderFragment through AddAttribute, so the toolbar is
        // rebuilt from current state whenever this component renders.
        builder.AddAttribute(9, "ChildContent", RenderToolbar());
        builder.CloseComponent();

        builder.AddContent(10, RenderTypography(TypographyVariant.Caption, "sx-diag-agent-failures__desc", Text(L["Diagnostics.AgentFailures.Desc"])));

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "sx-diag-agent-failures__summary");
        builder.AddAttribute(13, "aria-label", L["Diagnostics.AgentFailures.Summary"]);
        builder.AddAttribute(14, ScopeAttribute);
        // The first four metrics are snapshot totals formatted with the invariant culture.
        builder.AddContent(15, RenderMetricCard(L["Diagnostics.AgentFailures.Advisories"], _snapshot.FailureAdvisoryCount.ToString(CultureInfo.InvariantCulture)));
        builder.AddContent(16, RenderMetricCard(L["Diagnostics.AgentFailures.Runs"], _snapshot.RunCount.ToString(CultureInfo.InvariantCulture)));
        builder.AddContent(17, RenderMetricCard(L["Diagnostics.AgentFailures.FailedRuns"], _snapshot.FailedRunCount.ToString(CultureInfo.InvariantCulture)));
        builder.AddContent(18, RenderMetricCard(L["Diagnostics.AgentFailures.SlowRuns"], _snapshot.SlowRunCount.ToString(CultureInfo.InvariantCulture)));
        // Unlike the other cards, this count follows the search filter, so it changes as the user
        // types.
        builder.AddContent(19, RenderMetricCard(L["Diagnostics.AgentFailures.Tasks"], FilteredTasks.Count.ToString(CultureInfo.InvariantCulture)));
        builder.CloseElement();

        // Sections render in this fixed order, and each fragment reads the current snapshot and
        // filter at render time.
        builder.AddContent(20, RenderSection(L["Diagnostics.AgentFailures.RecommendedTasks"], RenderRecommendedTasks()));
        builder.AddContent(21, RenderSection(L["Diagnostics.AgentFailures.RouteClusters"], RenderRouteClusters()));
        builder.AddContent(22, RenderSection(L["Diagnostics.AgentFailures.CapabilityGaps"], RenderCapabilityGaps()));
        builder.AddContent(23, RenderSection(L["Diagnostics.AgentFailures.ModelSlowPoints"], RenderModelSlowPoints()));
        builder.AddContent(24, RenderSection(L["Diagnostics.AgentFailures.RecentFailures"], RenderRecentFailures()));

        builder.CloseElement();
    }

    /// <summary>
    /// Services are resolved once here. Refresh runs synchronously before the first render, so the
    /// initial markup already shows data.
    /// </summary>
    protected override void OnInitialized()
    {
        _advisoryLog = Services.GetService<IDiagnosticsAdvisoryLogService>();
        _runTelemetry = Services.GetService<IDiagnosticsAgentRunTelemetryService>();
        Refresh();
    }

    /// <summary>
    /// When there is no search text, the same list instance is returned unchanged. Otherwise a new
    /// array is returned. Only the outer whitespace of the term is trimmed, so "  timeout "
    /// searches for "timeout" while inner spaces are kept, and matching uses OrdinalIgnoreCase.
    /// </summary>
    private IReadOnlyList<T> Filter<T>(IReadOnlyList<T> items, Func<T, string> textSelector)
    {
        if (string.IsNullOrWhiteSpace(_searchText))
        {
            return items;
        }

        var search = _searchText.Trim();
        return items.Where(item => textSelector(item).Contains(search, StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    /// <summary>
    /// A small caption label sits above a Heading3 value. The value is already formatted as a
    /// string by the caller.
    /// </summary>
    private RenderFragment RenderMetricCard(string label, string value) => builder =>
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "sx-diag-agent-failures__metric");
        builder.OpenComponent<SxTypography>(2);
        builder.AddAttribute(3, "Variant", TypographyVariant.Caption);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
        builder.CloseComponent();
        builder.OpenComponent<SxTypography>(5);
        builder.AddAttribute(6, "Variant", TypographyVariant.Heading3);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, value)));
        builder.CloseComponent();
        builder.CloseElement();
    };

    /// <summary>
    /// The ValueChanged callback is created with this component as receiver, so after _searchText
    /// is set the component re-renders and the Filtered* properties are re-evaluated.
    /// </summary>
    private RenderFragment RenderToolbar() => builder =>
    {
        builder.OpenComponent<SxInput>(0);
        builder.AddComponentParameter(1, "Placeholder", L["Diagnostics.AgentFailures.Search"]);
        builder.AddComponentParameter(2, "Immediate", true);
        builder.AddComponentParameter(3, "Class", "sx-diag-agent-failures__search");
        builder.AddComponentParameter(4, "Value", _searchText);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _searchText = value));
        builder.CloseComponent();

        builder.OpenComponent<SxButton>(6);
        builder.AddComponentParameter(7, "Appearance", ButtonAppearance.Secondary);
        builder.AddComponentParameter(8, "Size", ControlSize.Medium);
        builder.AddComponentParameter(9, "IconStart", "rotate");
        // Refresh replaces the snapshot, and because the callback's receiver is this component, a
        // re-render follows.
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["Diagnostics.Refresh"])));
        builder.CloseComponent();

        builder.AddContent(12, RenderTypography(TypographyVariant.Caption, "sx-diag-muted", content =>
        {
            content.AddContent(0, L["Diagnostics.AgentFailures.Generated"]);
            content.AddContent(1, " ");
            // Only the time of day is shown, converted to the process's local zone, with no date.
            content.AddContent(2, FormatTime(_snapshot.GeneratedAtUtc));
        }));
    };

    private RenderFragment RenderRecommendedTasks() => builder =>
    {
        // The filter result is captured once so the loop does not recompute it.
        var tasks = FilteredTasks;
        // The same empty message appears both when the snapshot has no tasks and when the search
        // hides all of them.
        if (tasks.Count == 0)
        {
            builder.AddContent(0, RenderEmpty(L["Diagnostics.AgentFailures.Empty"]));
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "sx-diag-agent-failures__task-list");
        builder.AddAttribute(3, ScopeAttribute);
        foreach (var task in tasks)
        {
            builder.OpenElement(4, "article");
            builder.AddAttribute(5, "class", "sx-diag-agent-failures__task");
            builder.AddAttribute(6, ScopeAttribute);
            // The key lets the diff match task articles by Id across refreshes and filtering
            // rather than by position. Blazor rejects duplicate keys among siblings, so Ids must
            // be unique within the list.
            builder.SetKey(task.Id);
            builder.OpenComponent<SxStack>(7);
            builder.AddComponentParameter(8, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(9, "HorizontalAlignment", HorizontalAlignment.SpaceBetween);
            builder.AddComponentParameter(10, "VerticalAlignment", VerticalAlignment.Start);
            builder.AddComponentParameter(11, "Gap", ControlSize.Medium);
            builder.AddComponentParameter(12, "Wrap", true);
            builder.AddAttribute(13, "ChildContent", RenderTaskHeader(task));
            builder.CloseComponent();
            builder.AddContent(14, RenderTypography(TypographyVariant.Body, "sx-diag-agent-failures__recommendation", Text(task.Recommendation)));
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// Title, category and evidence stack on the left, and the SpaceBetween alignment set by the
    /// caller pushes the priority badge to the right.
    /// </summary>
    private static RenderFragment RenderTaskHeader(SxDiagAgentRecommendedTask task) => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.ExtraSmall);
        // Setting min-width 0 lets this flex child shrink below its content width, so long text
        // wraps instead of pushing the badge out.
        builder.AddComponentParameter(3, "Style", "min-width: 0;");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(stack =>
        {
            stack.AddContent(0, RenderTypography(TypographyVariant.BodyStrong, "sx-diag-agent-failures__name", Text(task.Title)));
            stack.AddContent(1, RenderTypography(TypographyVariant.Caption, "sx-diag-muted", content =>
            {
                content.AddContent(0, task.Category);
                content.AddContent(1, " · ");
                content.AddContent(2, task.Evidence);
            }));
        }));
        builder.CloseComponent();
        // Priority serves both as the badge level and as its visible text, so "high" shows a
        // Warning badge reading "high".
        builder.AddContent(5, RenderBadge(task.Priority, task.Priority));
    };

    private RenderFragment RenderRouteClusters() => builder =>
    {
        // The filter is captured once and used for both the empty check and the loop.
        var routes = FilteredRoutes;
        if (routes.Count == 0)
        {
            builder.AddContent(0, RenderEmpty(L["Diagnostics.AgentFailures.NoRoutes"]));
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "sx-diag-agent-failures__table-wrap");
        builder.AddAttribute(3, ScopeAttribute);
        builder.OpenElement(4, "table");
        builder.AddAttribute(5, "class", "sx-diag-agent-failures__table");
        builder.AddAttribute(6, ScopeAttribute);
        // These five headers must stay in the same order as the five cells added to each row
        // below.
        builder.AddContent(7, RenderTableHead(
            L["Diagnostics.AgentFailures.Route"],
            L["Diagnostics.AgentFailures.Advisories"],
            L["Diagnostics.AgentFailures.Runs"],
            L["Diagnostics.AgentFailures.Codes"],
            L["Diagnostics.AgentFailures.Recommendation"]));
        builder.OpenElement(8, "tbody");
        builder.AddAttribute(9, ScopeAttribute);
        foreach (var route in routes)
        {
            builder.OpenElement(10, "tr");
            builder.AddAttribute(11, ScopeAttribute);
            builder.AddContent(12, RenderCell("sx-diag-agent-failures__mono", Text(route.Route)));
            // The words "critical", "warning", "failed" and "slow" in these cells are literal text
            // and are not looked up through L.
            builder.AddContent(13, RenderCell(null, Text($"{route.AdvisoryCount} ({route.CriticalCount} critical / {route.WarningCount} warning)")));
            builder.AddContent(14, RenderCell(null, Text($"{route.FailedRunCount} failed / {route.SlowRunCount} slow")));
            builder.AddContent(15, RenderCell(null, Text(FormatList(route.Codes))));
            builder.AddContent(16, RenderCell(null, Text(route.Recommendation)));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    private RenderFragment RenderCapabilityGaps() => builder =>
    {
        var capabilities = FilteredCapabilities;
        if (capabilities.Count == 0)
        {
            builder.AddContent(0, RenderEmpty(L["Diagnostics.AgentFailures.NoCapabilities"]));
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "sx-diag-agent-failures__table-wrap");
        builder.AddAttribute(3, ScopeAttribute);
        builder.OpenElement(4, "table");
        // The compact modifier is added on top of the base table class.
        builder.AddAttribute(5, "class", "sx-diag-agent-failures__table sx-diag-agent-failures__table--compact");
        builder.AddAttribute(6, ScopeAttribute);
        // Four headers match the four cells per row. Codes are searchable but have no column here.
        builder.AddContent(7, RenderTableHead(
            L["Diagnostics.AgentFailures.Capability"],
            L["Diagnostics.AgentFailures.Severity"],
            L["Diagnostics.AgentFailures.Routes"],
            L["Diagnostics.AgentFailures.Recommendation"]));
        builder.OpenElement(8, "tbody");
        builder.AddAttribute(9, ScopeAttribute);
        foreach (var gap in capabilities)
        {
            builder.OpenElement(10, "tr");
            builder.AddAttribute(11, ScopeAttribute);
            builder.AddContent(12, RenderCell("sx-diag-agent-failures__mono", Text(gap.CapabilityId)));
            // Severity serves both as the badge level and as its text.
            builder.AddContent(13, RenderCell(null, RenderBadge(gap.Severity, gap.Severity)));
            builder.AddContent(14, RenderCell(null, Text(FormatList(gap.Routes))));
            builder.AddContent(15, RenderCell(null, Text(gap.Recommendation)));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    private RenderFragment RenderModelSlowPoints() => builder =>
    {
        var models = FilteredModels;
        if (models.Count == 0)
        {
            builder.AddContent(0, RenderEmpty(L["Diagnostics.AgentFailures.NoModels"]));
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "sx-diag-agent-failures__table-wrap");
        builder.AddAttribute(3, ScopeAttribute);
        builder.OpenElement(4, "table");
        builder.AddAttribute(5, "class", "sx-diag-agent-failures__table");
        builder.AddAttribute(6, ScopeAttribute);
        builder.AddContent(7, RenderTableHead(
            L["Diagnostics.AgentFailures.Model"],
            L["Diagnostics.AgentFailures.Runs"],
            L["Diagnostics.AgentFailures.Latency"],
            L["Diagnostics.AgentFailures.DegradeReason"],
            L["Diagnostics.AgentFailures.Recommendation"]));
        builder.OpenElement(8, "tbody");
        builder.AddAttribute(9, ScopeAttribute);
        foreach (var model in models)
        {
            builder.OpenElement(10, "tr");
            builder.AddAttribute(11, ScopeAttribute);
            // Provider and model are joined with a slash, for example "p/m".
            builder.AddContent(12, RenderCell("sx-diag-agent-failures__mono", Text($"{model.ProviderId}/{model.ModelId}")));
            builder.AddContent(13, RenderCell(null, Text($"{model.RunCount} ({model.FailedRunCount} failed / {model.SlowRunCount} slow)")));
            // FormatMs turns zero or negative averages into "-", so a model without timings reads
            // "total - · planning - · max -".
            builder.AddContent(14, RenderCell("sx-diag-agent-failures__mono", Text(
                $"total {FormatMs(model.AvgTotalLatencyMs)} · planning {FormatMs(model.AvgModelPlanningMs)} · max {FormatMs(model.MaxTotalLatencyMs)}")));
            builder.AddContent(15, RenderCell(null, Text(FormatList(model.DegradeReasons))));
            builder.AddContent(16, RenderCell(null, Text(model.Recommendation)));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Recent failures ignore the search text, and their articles carry no key, so they are diffed
    /// by position.
    /// </summary>
    private RenderFragment RenderRecentFailures() => builder =>
    {
        if (_snapshot.RecentFailures.Count == 0)
        {
            builder.AddContent(0, RenderEmpty(L["Diagnostics.AgentFailures.NoRecentFailures"]));
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "sx-diag-agent-failures__recent");
        builder.AddAttribute(3, ScopeAttribute);
        foreach (var failure in _snapshot.RecentFailures)
        {
            builder.OpenElement(4, "article");
            builder.AddAttribute(5, "class", "sx-diag-agent-failures__recent-item");
            builder.AddAttribute(6, ScopeAttribute);
            builder.OpenComponent<SxStack>(7);
            builder.AddComponentParameter(8, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(9, "Gap", ControlSize.Medium);
            builder.AddComponentParameter(10, "VerticalAlignment", VerticalAlignment.Start);
            builder.AddComponentParameter(11, "Wrap", true);
            builder.AddAttribute(12, "ChildContent", RenderRecentFailure(failure));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    private static RenderFragment RenderRecentFailure(SxDiagAgentRecentFailure failure) => builder =>
    {
        // The badge colour comes from Status but its text is Kind. For example, status "failed"
        // with kind "slow-run" gives an Error badge labelled "slow-run".
        builder.AddContent(0, RenderBadge(failure.Status, failure.Kind));
        builder.OpenComponent<SxStack>(1);
        builder.AddComponentParameter(2, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(3, "Gap", ControlSize.ExtraSmall);
        builder.AddComponentParameter(4, "Style", "min-width: 0;");
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(stack =>
        {
            stack.AddContent(0, RenderTypography(TypographyVariant.BodyStrong, "sx-diag-agent-failures__name", Text(failure.Summary)));
            stack.AddContent(1, RenderTypography(TypographyVariant.Caption, "sx-diag-muted", content =>
            {
                content.AddContent(0, FormatTime(failure.TimestampUtc));
                content.AddContent(1, " · ");
                // A missing route or model is shown as "-" so the separators still line up.
                content.AddContent(2, failure.Route ?? "-");
                content.AddContent(3, " · ");
                content.AddContent(4, failure.Model ?? "-");
                content.AddContent(5, " · ");
                content.AddContent(6, failure.Status);
            }));
            // The error line appears only when the error text is non-blank. Its sequence number 2
            // is simply skipped otherwise.
            if (!string.IsNullOrWhiteSpace(failure.Error))
            {
                stack.AddContent(2, RenderTypography(TypographyVariant.Caption, "sx-diag-muted", Text(failure.Error)));
            }
        }));
        builder.CloseComponent();
    };

    private static RenderFragment RenderSection(string title, RenderFragment content) => builder =>
    {
        // Wraps a section body under a titled SxSection with a medium gutter.
        builder.OpenComponent<SxSection>(0);
        builder.AddComponentParameter(1, "TitleText", title);
        builder.AddComponentParameter(2, "GutterSize", ControlSize.Medium);
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
    };

    private static RenderFragment RenderEmpty(string message) => builder =>
    {
        // A centred caption used by every section when it has nothing to show.
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "HorizontalAlignment", HorizontalAlignment.Center);
        builder.AddComponentParameter(2, "Class", "sx-diag-empty");
        builder.AddAttribute(3, "ChildContent", RenderTypography(TypographyVariant.Caption, null, Text(message)));
        builder.CloseComponent();
    };

    /// <summary>
    /// Each header cell gets scope="col" so assistive technology links data cells to their column.
    /// </summary>
    private static RenderFragment RenderTableHead(params string[] headers) => builder =>
    {
        builder.OpenElement(0, "thead");
        builder.AddAttribute(1, ScopeAttribute);
        builder.OpenElement(2, "tr");
        builder.AddAttribute(3, ScopeAttribute);
        foreach (var header in headers)
        {
            builder.OpenElement(4, "th");
            builder.AddAttribute(5, "scope", "col");
            builder.AddAttribute(6, ScopeAttribute);
            builder.AddContent(7, header);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// The class attribute is added only when cssClass is non-null, and skipping sequence 1 is
    /// allowed because sequence numbers need only increase.
    /// </summary>
    private static RenderFragment RenderCell(string? cssClass, RenderFragment content) => builder =>
    {
        builder.OpenElement(0, "td");
        if (cssClass is not null)
        {
            builder.AddAttribute(1, "class", cssClass);
        }
        builder.AddAttribute(2, ScopeAttribute);
        builder.AddContent(3, content);
        builder.CloseElement();
    };

    /// <summary>
    /// The appearance is chosen from the level, and the visible text is passed in separately.
    /// </summary>
    private static RenderFragment RenderBadge(string? level, string? content) => builder =>
    {
        // Passes the level through GetBadgeAppearance and the text as Content.
        builder.OpenComponent<SxBadge>(0);
        builder.AddComponentParameter(1, "Appearance", GetBadgeAppearance(level));
        builder.AddComponentParameter(2, "Content", content);
        builder.CloseComponent();
    };

    /// <summary>
    /// Class is set on the SxTypography component only when given, so a null class leaves the
    /// component's default in place.
    /// </summary>
    private static RenderFragment RenderTypography(TypographyVariant variant, string? cssClass, RenderFragment content) => builder =>
    {
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(2, "Class", cssClass);
        }
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
    };

    /// <summary>
    /// Wraps a plain string as a fragment so it can fill ChildContent slots. A null string adds no
    /// text.
    /// </summary>
    private static RenderFragment Text(string? text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// Matching is case-insensitive through invariant lowering, so "Critical" and "CRITICAL" both
    /// map to Error. Any value not listed, and null (a record without priority or status), falls back to Neutral.
    /// </summary>
    private static BadgeAppearance GetBadgeAppearance(string? value)
    {
        // Priority, severity, status and kind values all share this one table, so "high" priority
        // and "warning" severity get the same Warning look.
        return value?.ToLowerInvariant() switch
        {
            "critical" or "failed" or "failure" or "error" => BadgeAppearance.Error,
            "warning" or "high" or "cancelled" => BadgeAppearance.Warning,
            "slow-run" or "medium" or "slow" => BadgeAppearance.Info,
            _ => BadgeAppearance.Neutral
        };
    }

    /// <summary>
    /// Blank entries are dropped and at most four values are kept, with no marker for the rest. For
    /// example, ["a","","b","c","d","e"] becomes "a, b, c, d", and an empty or all-blank list
    /// becomes "-".
    /// </summary>
    private static string FormatList(IEnumerable<string> values)
    {
        var filtered = values.Where(value => !string.IsNullOrWhiteSpace(value)).Take(4).ToArray();
        return filtered.Length == 0 ? "-" : string.Join(", ", filtered);
    }

    /// <summary>
    /// Uses the invariant culture's group separator, so 12345 becomes "12,345ms".
    /// </summary>
    private static string FormatMs(long value) => value <= 0 ? "-" : value.ToString("N0", CultureInfo.InvariantCulture) + "ms";

    /// <summary>
    /// Because the date is dropped, failures from different days can show the same time.
    /// </summary>
    private static string FormatTime(DateTimeOffset timestamp) => timestamp.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// If a service is null, the whole null-conditional chain is null and the ?? yields an empty
    /// array. A query whose Records is null falls back the same way. Each source is capped at 200
    /// records.
    /// </summary>
    private void Refresh()
    {
        var advisories = _advisoryLog
            ?.Query(new DiagnosticsAdvisoryQueryRequest(Limit: 200))
            .Records
            ?? Array.Empty<DiagnosticsAdvisoryRecord>();
        var runs = _runTelemetry
            ?.Query(new DiagnosticsAgentRunTelemetryQueryRequest(Limit: 200))
            .Records
            ?? Array.Empty<DiagnosticsAgentRunTelemetryRecord>();

        // The whole snapshot is replaced in one assignment, while _searchText is left as it was,
        // so the current filter applies to the new data.
        _snapshot = SxDiagAgentFailuresModel.BuildSnapshot(advisories, runs);
    }
}
