using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Services.Diagnostics;
using System.Globalization;

namespace BrinoRex.App.Views.Diagnostics;

/// <summary>
/// Builds its markup in code through RenderTreeBuilder rather than from a Razor template. Every
/// RenderFragment lambda has its own sequence-number space starting at 0. Sequence numbers must
/// stay compile-time constants so Blazor can diff renders; rows emitted in a loop reuse the same
/// numbers on purpose.
/// </summary>
public class SxDiagModelRouting : ComponentBase
{
    /// <summary>
    /// Name of a value-less attribute that this class stamps on most raw HTML elements it opens.
    /// Styles keyed on that attribute can then match them. Child components such as SxStack do not
    /// receive it from these calls.
    /// </summary>
    private const string CssScope = "brinorex-app";

    /// <summary>
    /// Stays null when the container has no IDiagnosticsModelRoutingService registered, and
    /// BuildRenderTree then shows the unavailable notice instead of failing.
    /// </summary>
    private IDiagnosticsModelRoutingService? _service;
    /// <summary>
    /// Null before the first load and whenever no service exists. After a failed fetch it holds a
    /// synthetic snapshot with Succeeded false.
    /// </summary>
    private DiagnosticsModelRoutingSnapshot? _snapshot;
    /// <summary>
    /// Raw text from the search box. FilteredModels trims it and treats a whitespace-only value as
    /// no filter.
    /// </summary>
    private string _searchText = "";
    /// <summary>
    /// Starts true so that the first render, which can happen before OnInitializedAsync finishes
    /// awaiting, shows the loading state rather than an empty panel.
    /// </summary>
    private bool _isLoading = true;

    /// <summary>
    /// Localizer indexed by resource key. Every visible label on the panel comes from it, and the
    /// class never checks it for null.
    /// </summary>
    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    /// <summary>
    /// The service is looked up from this provider by hand instead of being injected directly. That
    /// way a missing registration yields null rather than an injection error.
    /// </summary>
    [Inject]
    private IServiceProvider Services { get; set; } = default!;

    /// <summary>
    /// A model counts as observed once it has at least one success. All four counters return 0 when
    /// no snapshot is loaded.
    /// </summary>
    private int ObservedModelCount => _snapshot?.Models.Count(model => model.SuccessCount > 0) ?? 0;
    private int CoolingDownCount => _snapshot?.Models.Count(model => model.IsCoolingDown) ?? 0;
    private int LocalModelCount => _snapshot?.Models.Count(model => model.IsLocal) ?? 0;
    private int ToolCallingModelCount => _snapshot?.Models.Count(model => model.SupportsToolCalling) ?? 0;
    /// <summary>
    /// Falls back to an empty list so callers can use Count and Take without null checks.
    /// </summary>
    private IReadOnlyList<DiagnosticsAgentRunTelemetryRecord> RecentRuns => _snapshot?.RecentRuns ?? [];

    /// <summary>
    /// Prefers the snapshot's own LastRun. Otherwise it uses the first entry of RecentRuns, which
    /// treats that list as newest-first.
    /// </summary>
    private DiagnosticsAgentRunTelemetryRecord? LastRun =>
        _snapshot?.LastRun ?? RecentRuns.FirstOrDefault();

    /// <summary>
    /// Recomputed on every access: it sorts all models and, when there is search text, filters
    /// them. The result is a fresh array each time.
    /// </summary>
    private IReadOnlyList<DiagnosticsModelRoutingModelSnapshot> FilteredModels
    {
        get
        {
            if (_snapshot == null)
            {
                return [];
            }

            // Sort order: models cooling down first (true sorts before false when descending),
            // then by more consecutive failures, then fastest observed latency. Models with no
            // latency get double.MaxValue so they land after every measured one. Provider and
            // model ids break the remaining ties ordinally, keeping row order stable between
            // refreshes.
            IOrderedEnumerable<DiagnosticsModelRoutingModelSnapshot> models = _snapshot.Models
                .OrderByDescending(model => model.IsCoolingDown)
                .ThenByDescending(model => model.ConsecutiveFailures)
                .ThenBy(model => model.ObservedLatencyMs ?? double.MaxValue)
                .ThenBy(model => model.ProviderId, StringComparer.Ordinal)
                .ThenBy(model => model.ModelId, StringComparer.Ordinal);

            // An empty or whitespace search skips filtering but still returns the sorted list.
            if (string.IsNullOrWhiteSpace(_searchText))
            {
                return models.ToArray();
            }

            // Matching is a case-insensitive substring test over provider id, model id, display
            // name and speed class. For example "GPT" matches a model id containing "gpt-4"; null
            // fields never match.
            string search = _searchText.Trim();
            return models
                .Where(model =>
                    Contains(model.ProviderId, search) ||
                    Contains(model.ModelId, search) ||
                    Contains(model.DisplayName, search) ||
                    Contains(model.SpeedClass, search))
                .ToArray();
        }
    }

    /// <summary>
    /// The toolbar is emitted in every state, so search and refresh stay available while loading or
    /// after an error.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-diag-model-routing");
        builder.AddAttribute(2, CssScope);
        builder.AddContent(3, RenderToolbar());

        // Order matters here: loading is checked before the service, and a failed snapshot before
        // a successful one. A failed snapshot is a non-null value, so it would otherwise fall into
        // the content branch.
        if (_isLoading)
        {
            builder.AddContent(4, RenderEmptyState(L["Diagnostics.ModelRouting.Loading"]));
        }
        else if (_service is null)
        {
            // Reached once loading ends with no service registered; _snapshot is then null.
            builder.AddContent(5, RenderNotice(
                "sx-diag-model-routing__notice",
                L["Diagnostics.ModelRouting.Unavailable"],
                L["Diagnostics.ModelRouting.UnavailableDesc"]));
        }
        else if (_snapshot is { Succeeded: false } failed)
        {
            // Shows the exception message captured in RefreshAsync, or the generic unavailable
            // text when the failure carries no message.
            builder.AddContent(6, RenderNotice(
                "sx-diag-model-routing__notice sx-diag-model-routing__notice--warning",
                L["Diagnostics.ModelRouting.Error"],
                failed.Error ?? L["Diagnostics.ModelRouting.Unavailable"]));
        }
        else if (_snapshot is { } snapshot)
        {
            builder.AddContent(7, RenderText(TypographyVariant.Caption2, "sx-diag-model-routing__desc", L["Diagnostics.ModelRouting.Desc"]));
            builder.AddContent(8, RenderSummary(snapshot));
            builder.AddContent(9, RenderSection(L["Diagnostics.ModelRouting.LastRun"], RenderLastRun()));

            // The availability notice appears only if the catalog or the health data is missing.
            // RenderAvailabilityNotice then lists just the missing part or parts.
            if (!snapshot.CatalogAvailable || !snapshot.HealthAvailable)
            {
                builder.AddContent(10, RenderAvailabilityNotice(snapshot));
            }

            builder.AddContent(11, RenderSection(L["Diagnostics.ModelRouting.ProviderHealth"], RenderProviders(snapshot)));
            builder.AddContent(12, RenderSection(L["Diagnostics.ModelRouting.ModelHealth"], RenderModels()));
        }

        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // GetService, unlike GetRequiredService, returns null for an unregistered service instead
        // of throwing.
        _service = Services.GetService<IDiagnosticsModelRoutingService>();
        await RefreshAsync();
    }

    /// <summary>
    /// Shared by first load and the refresh button. It never lets an exception escape, so the panel
    /// always reaches a renderable state.
    /// </summary>
    private async Task RefreshAsync()
    {
        // Set before the await so that a refresh started by a click renders with the button
        // disabled and the loading view shown while the fetch runs.
        _isLoading = true;
        try
        {
            // With no service, the snapshot is cleared to null rather than kept from an earlier
            // load.
            _snapshot = _service is null
                ? null
                : await _service.GetSnapshotAsync();
        }
        catch (Exception ex)
        {
            // Any fetch exception becomes a failed snapshot with empty provider and model lists
            // and both sources marked unavailable. The message is carried in Error so
            // BuildRenderTree shows the warning notice.
            _snapshot = new DiagnosticsModelRoutingSnapshot(
                Succeeded: false,
                GeneratedAtUtc: DateTimeOffset.UtcNow,
                CatalogAvailable: false,
                HealthAvailable: false,
                Providers: [],
                Models: [],
                Error: ex.Message);
        }
        finally
        {
            // Runs on success, on failure and on the null-service path alike, so the loading view
            // and the disabled button cannot stick.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Horizontal, wrapping stack holding the search input, the refresh button and, once any
    /// snapshot exists, the time it was generated.
    /// </summary>
    private RenderFragment RenderToolbar() => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(2, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddComponentParameter(4, "Wrap", true);
        builder.AddComponentParameter(5, "Class", "sx-diag-model-routing__toolbar");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(toolbar =>
        {
            toolbar.OpenComponent<SxInput>(0);
            toolbar.AddComponentParameter(1, "Placeholder", L["Diagnostics.ModelRouting.Search"]);
            toolbar.AddComponentParameter(2, "Immediate", true);
            toolbar.AddComponentParameter(3, "Class", "sx-diag-model-routing__search");
            toolbar.AddComponentParameter(4, "Value", _searchText);
            // Immediate makes the input report each keystroke. Because the callback is bound to
            // this component, Blazor re-renders it after the assignment, and FilteredModels
            // re-filters on that render.
            toolbar.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<string>(this, value =>
            {
                _searchText = value;
            }));
            toolbar.CloseComponent();

            toolbar.OpenComponent<SxButton>(6);
            toolbar.AddComponentParameter(7, "Appearance", ButtonAppearance.Secondary);
            toolbar.AddComponentParameter(8, "Size", ControlSize.Medium);
            toolbar.AddComponentParameter(9, "IconStart", "rotate");
            // Bound to this component, so Blazor re-renders after RefreshAsync completes, and also
            // while it is still awaiting, which shows the loading state.
            toolbar.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshAsync));
            // Stops overlapping refreshes from clicks while one is in flight.
            toolbar.AddComponentParameter(11, "Disabled", _isLoading);
            toolbar.AddAttribute(12, "ChildContent", (RenderFragment)(label => label.AddContent(0, L["Diagnostics.Refresh"])));
            toolbar.CloseComponent();

            // Also shown for a failed snapshot, which then displays the moment the failure was
            // recorded.
            if (_snapshot is not null)
            {
                toolbar.AddContent(13, RenderText(
                    TypographyVariant.Caption2,
                    "sx-diag-muted",
                    L["Diagnostics.ModelRouting.Generated"] + " " + FormatTime(_snapshot.GeneratedAtUtc)));
            }
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Six metric cards. Provider and model totals come straight from the snapshot; the other four
    /// are counts over Models. For example, three models of which one is local and two have
    /// successes show Local 1 and Observed 2.
    /// </summary>
    private RenderFragment RenderSummary(DiagnosticsModelRoutingSnapshot snapshot) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-diag-model-routing__summary");
        builder.AddAttribute(2, "aria-label", L["Diagnostics.ModelRouting.Summary"]);
        builder.AddAttribute(3, CssScope);
        builder.AddContent(4, RenderMetricCard(L["Diagnostics.ModelRouting.Providers"], snapshot.Providers.Count.ToString(CultureInfo.InvariantCulture)));
        builder.AddContent(5, RenderMetricCard(L["Diagnostics.ModelRouting.Models"], snapshot.Models.Count.ToString(CultureInfo.InvariantCulture)));
        builder.AddContent(6, RenderMetricCard(L["Diagnostics.ModelRouting.Observed"], ObservedModelCount.ToString(CultureInfo.InvariantCulture)));
        builder.AddContent(7, RenderMetricCard(L["Diagnostics.ModelRouting.CoolingDown"], CoolingDownCount.ToString(CultureInfo.InvariantCulture)));
        builder.AddContent(8, RenderMetricCard(L["Diagnostics.ModelRouting.Local"], LocalModelCount.ToString(CultureInfo.InvariantCulture)));
        builder.AddContent(9, RenderMetricCard(L["Diagnostics.ModelRouting.ToolCalling"], ToolCallingModelCount.ToString(CultureInfo.InvariantCulture)));
        builder.CloseElement();
    };

    /// <summary>
    /// Renders the newest run as a card with a status badge, run facts and an optional fallback
    /// reason. Below it comes a compact table of recent runs, but only when there is more than one.
    /// </summary>
    private RenderFragment RenderLastRun() => builder =>
    {
        DiagnosticsAgentRunTelemetryRecord? lastRun = LastRun;
        // With no snapshot LastRun and no recent runs, only the empty-state text is emitted and
        // the method returns before opening the article.
        if (lastRun is null)
        {
            builder.AddContent(0, RenderEmptyState(L["Diagnostics.ModelRouting.NoRuns"]));
            return;
        }

        builder.OpenElement(1, "article");
        builder.AddAttribute(2, "class", "sx-diag-model-routing__last-run");
        builder.AddAttribute(3, CssScope);
        builder.AddContent(4, RenderHeaderRow(
            RenderNameBlock(
                FormatSelectedRoute(lastRun),
                L["Diagnostics.ModelRouting.UserGoal"] + ": " + (lastRun.UserGoal ?? "-"),
                "sx-diag-muted"),
            GetRunStatusBadgeAppearance(lastRun),
            lastRun.TerminalStatus ?? "-"));

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sx-diag-model-routing__run-facts");
        builder.AddAttribute(7, CssScope);
        builder.AddContent(8, RenderMetricCard(L["Diagnostics.ModelRouting.FullLatency"], FormatDuration(lastRun.FullUserVisibleLatencyMs)));
        builder.AddContent(9, RenderMetricCard(L["Diagnostics.ModelRouting.ModelLatency"], FormatDuration(lastRun.ModelPlanningLatencyMs)));
        builder.AddContent(10, RenderMetricCard(L["Diagnostics.ModelRouting.Tokens"], FormatTokens(lastRun)));
        builder.AddContent(11, RenderMetricCard(L["Diagnostics.ModelRouting.Tools"], FormatToolCounts(lastRun)));
        builder.AddContent(12, RenderMetricCard(L["Diagnostics.ModelRouting.Permissions"], lastRun.PermissionRequestCount.ToString(CultureInfo.InvariantCulture)));
        builder.AddContent(13, RenderMetricCard(L["Diagnostics.ModelRouting.RoutePolicy"], lastRun.RoutePolicy));
        builder.CloseElement();

        // The fallback block is added only when a non-blank degrade reason exists. A null or
        // whitespace reason leaves the card without it.
        if (!string.IsNullOrWhiteSpace(lastRun.RouteDegradeReason))
        {
            builder.OpenComponent<SxStack>(14);
            builder.AddComponentParameter(15, "Orientation", StackOrientation.Vertical);
            builder.AddComponentParameter(16, "Gap", ControlSize.ExtraSmall);
            builder.AddComponentParameter(17, "Class", "sx-diag-model-routing__fallback");
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(fallback =>
            {
                fallback.AddContent(0, RenderText(TypographyVariant.Caption2Strong, null, L["Diagnostics.ModelRouting.FallbackReason"]));
                fallback.AddContent(1, RenderText(TypographyVariant.Caption2, "sx-diag-muted", lastRun.RouteDegradeReason));
            }));
            builder.CloseComponent();
        }

        builder.CloseElement();

        // A single run would only repeat the card above, so the table needs at least two runs.
        if (RecentRuns.Count > 1)
        {
            builder.AddContent(19, RenderTable(
                "sx-diag-model-routing__table-wrap sx-diag-model-routing__table-wrap--compact",
                "sx-diag-model-routing__table sx-diag-model-routing__table--compact",
                [
                    L["Diagnostics.ModelRouting.SelectedRoute"],
                    L["Diagnostics.ModelRouting.TerminalStatus"],
                    L["Diagnostics.ModelRouting.FullLatency"],
                    L["Diagnostics.ModelRouting.ModelLatency"],
                    L["Diagnostics.ModelRouting.Tokens"],
                    L["Diagnostics.ModelRouting.FallbackReason"],
                ],
                RenderRecentRunRows()));
        }
    };

    /// <summary>
    /// Caps the table at the first six runs in list order.
    /// </summary>
    private RenderFragment RenderRecentRunRows() => builder =>
    {
        foreach (DiagnosticsAgentRunTelemetryRecord run in RecentRuns.Take(6))
        {
            builder.OpenElement(0, "tr");
            builder.AddAttribute(1, CssScope);
            builder.AddContent(2, RenderTextCell("sx-diag-model-routing__mono", FormatSelectedRoute(run)));
            builder.AddContent(3, RenderTextCell(null, run.TerminalStatus ?? "-"));
            builder.AddContent(4, RenderTextCell("sx-diag-model-routing__mono", FormatDuration(run.FullUserVisibleLatencyMs)));
            builder.AddContent(5, RenderTextCell("sx-diag-model-routing__mono", FormatDuration(run.ModelPlanningLatencyMs)));
            builder.AddContent(6, RenderTextCell("sx-diag-model-routing__mono", FormatTokens(run)));
            builder.AddContent(7, RenderTextCell(null, run.RouteDegradeReason ?? "-"));
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Each missing source gets its own line, so both lines appear when the catalog and the health
    /// data are both unavailable.
    /// </summary>
    private RenderFragment RenderAvailabilityNotice(DiagnosticsModelRoutingSnapshot snapshot) => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Small);
        builder.AddComponentParameter(3, "Class", "sx-diag-model-routing__notice");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(notice =>
        {
            if (!snapshot.CatalogAvailable)
            {
                notice.AddContent(0, RenderText(TypographyVariant.Caption2, null, L["Diagnostics.ModelRouting.CatalogUnavailable"]));
            }

            if (!snapshot.HealthAvailable)
            {
                notice.AddContent(1, RenderText(TypographyVariant.Caption2, null, L["Diagnostics.ModelRouting.HealthUnavailable"]));
            }
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// One card per provider in snapshot order. The subtitle reads as model count and
    /// observed-latency count, and the footer names the fastest observed model with its latency.
    /// </summary>
    private RenderFragment RenderProviders(DiagnosticsModelRoutingSnapshot snapshot) => builder =>
    {
        // An empty provider list shows the shared empty message instead of an empty container.
        if (snapshot.Providers.Count == 0)
        {
            builder.AddContent(0, RenderEmptyState(L["Diagnostics.ModelRouting.Empty"]));
            return;
        }

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "sx-diag-model-routing__providers");
        builder.AddAttribute(3, CssScope);

        foreach (DiagnosticsModelRoutingProviderSnapshot provider in snapshot.Providers)
        {
            builder.OpenElement(4, "article");
            builder.AddAttribute(5, "class", "sx-diag-model-routing__provider");
            builder.AddAttribute(6, CssScope);
            builder.AddContent(7, RenderHeaderRow(
                RenderNameBlock(
                    provider.ProviderId,
                    $"{provider.ModelCount} {L["Diagnostics.ModelRouting.Models"]} · {provider.ObservedLatencyModelCount} {L["Diagnostics.ModelRouting.Observed"]}",
                    "sx-diag-muted"),
                GetProviderBadgeAppearance(provider),
                GetProviderBadgeText(provider)));
            builder.AddContent(8, RenderText(
                TypographyVariant.Caption2,
                "sx-diag-muted",
                L["Diagnostics.ModelRouting.Fastest"] + " " + FormatFastestProvider(provider)));
            builder.CloseElement();
        }

        builder.CloseElement();
    };

    /// <summary>
    /// Reads FilteredModels once so the emptiness check and the rows use the same array. An active
    /// search that matches nothing also shows the empty message.
    /// </summary>
    private RenderFragment RenderModels() => builder =>
    {
        IReadOnlyList<DiagnosticsModelRoutingModelSnapshot> models = FilteredModels;
        if (models.Count == 0)
        {
            builder.AddContent(0, RenderEmptyState(L["Diagnostics.ModelRouting.Empty"]));
            return;
        }

        builder.AddContent(1, RenderTable(
            "sx-diag-model-routing__table-wrap",
            "sx-diag-model-routing__table",
            [
                L["Diagnostics.ModelRouting.Provider"],
                L["Diagnostics.ModelRouting.Model"],
                L["Diagnostics.ModelRouting.Speed"],
                L["Diagnostics.ModelRouting.Flags"],
                L["Diagnostics.ModelRouting.Latency"],
                L["Diagnostics.ModelRouting.Health"],
                L["Diagnostics.ModelRouting.Context"],
                L["Diagnostics.ModelRouting.Cost"],
                L["Diagnostics.ModelRouting.RecentSamples"],
            ],
            RenderModelRows(models)));
    };

    /// <summary>
    /// Renders one row per model in the order given. The row class marks cooling or failing models,
    /// and the name cell falls back to the model id when no display name exists.
    /// </summary>
    private RenderFragment RenderModelRows(IReadOnlyList<DiagnosticsModelRoutingModelSnapshot> models) => builder =>
    {
        foreach (DiagnosticsModelRoutingModelSnapshot model in models)
        {
            builder.OpenElement(0, "tr");
            builder.AddAttribute(1, "class", GetModelRowClass(model));
            builder.AddAttribute(2, CssScope);
            builder.AddContent(3, RenderTextCell("sx-diag-model-routing__mono", model.ProviderId));
            builder.AddContent(4, RenderCell(null, RenderNameBlock(
                model.DisplayName ?? model.ModelId,
                model.ModelId,
                "sx-diag-muted sx-diag-model-routing__mono")));
            builder.AddContent(5, RenderTextCell(null, model.SpeedClass));
            builder.AddContent(6, RenderTextCell(null, FormatFlags(model)));
            builder.AddContent(7, RenderTextCell("sx-diag-model-routing__mono", FormatLatency(model.ObservedLatencyMs)));
            builder.AddContent(8, RenderCell(null, RenderBadge(GetModelBadgeAppearance(model), GetModelBadgeText(model))));
            builder.AddContent(9, RenderTextCell("sx-diag-model-routing__mono", FormatContext(model)));
            builder.AddContent(10, RenderTextCell("sx-diag-model-routing__mono", FormatCost(model)));
            builder.AddContent(11, RenderTextCell("sx-diag-model-routing__mono", FormatRecentSamples(model)));
            builder.CloseElement();
        }
    };

    /// <summary>
    /// Wraps a body fragment in an SxSection with a medium gutter; the title is passed as plain
    /// text.
    /// </summary>
    private static RenderFragment RenderSection(string title, RenderFragment body) => builder =>
    {
        builder.OpenComponent<SxSection>(0);
        builder.AddComponentParameter(1, "TitleText", title);
        builder.AddComponentParameter(2, "GutterSize", ControlSize.Medium);
        builder.AddAttribute(3, "ChildContent", body);
        builder.CloseComponent();
    };

    /// <summary>
    /// Class is passed only when non-null, so the component keeps its own default class otherwise.
    /// A null text renders no content.
    /// </summary>
    private static RenderFragment RenderText(TypographyVariant variant, string? cssClass, string? text) => builder =>
    {
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(2, "Class", cssClass);
        }

        builder.AddAttribute(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    };

    /// <summary>
    /// Centered stack carrying a single caption, used for loading and for every empty list.
    /// </summary>
    private static RenderFragment RenderEmptyState(string text) => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "HorizontalAlignment", HorizontalAlignment.Center);
        builder.AddComponentParameter(2, "Class", "sx-diag-empty");
        builder.AddAttribute(3, "ChildContent", RenderText(TypographyVariant.Caption2, null, text));
        builder.CloseComponent();
    };

    /// <summary>
    /// Title in strong body text above a muted caption. The caller chooses the CSS class, which is
    /// how the error variant gets its warning modifier.
    /// </summary>
    private static RenderFragment RenderNotice(string cssClass, string title, string? description) => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Small);
        builder.AddComponentParameter(3, "Class", cssClass);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(notice =>
        {
            notice.AddContent(0, RenderText(TypographyVariant.BodyStrong, null, title));
            notice.AddContent(1, RenderText(TypographyVariant.Caption2, "sx-diag-muted", description));
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Two-line block with a strong name and a detail line styled by detailClass. The inline
    /// min-width of zero lets it shrink when space is tight.
    /// </summary>
    private static RenderFragment RenderNameBlock(string? name, string? detail, string detailClass) => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.ExtraSmall);
        builder.AddComponentParameter(3, "Style", "min-width: 0;");
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(block =>
        {
            block.AddContent(0, RenderText(TypographyVariant.BodyStrong, "sx-diag-model-routing__name", name));
            block.AddContent(1, RenderText(TypographyVariant.Caption2, detailClass, detail));
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Places the name block and a badge in one wrapping row, pushed apart with space-between and
    /// aligned to the top.
    /// </summary>
    private static RenderFragment RenderHeaderRow(RenderFragment nameBlock, BadgeAppearance appearance, string badgeText) => builder =>
    {
        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(2, "HorizontalAlignment", HorizontalAlignment.SpaceBetween);
        builder.AddComponentParameter(3, "VerticalAlignment", VerticalAlignment.Top);
        builder.AddComponentParameter(4, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(5, "Wrap", true);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(row =>
        {
            row.AddContent(0, nameBlock);
            row.AddContent(1, RenderBadge(appearance, badgeText));
        }));
        builder.CloseComponent();
    };

    private static RenderFragment RenderBadge(BadgeAppearance appearance, string text) => builder =>
    {
        builder.OpenComponent<SxBadge>(0);
        builder.AddComponentParameter(1, "Appearance", appearance);
        builder.AddComponentParameter(2, "Content", text);
        builder.CloseComponent();
    };

    /// <summary>
    /// Builds a div, table, thead and tbody around the given rows. Each header becomes a
    /// column-scoped th. The five CloseElement calls after the header loop close tr and thead, then
    /// tbody, table and the wrapper div, in that order.
    /// </summary>
    private static RenderFragment RenderTable(string wrapClass, string tableClass, IReadOnlyList<string> headers, RenderFragment rows) => builder =>
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", wrapClass);
        builder.AddAttribute(2, CssScope);
        builder.OpenElement(3, "table");
        builder.AddAttribute(4, "class", tableClass);
        builder.AddAttribute(5, CssScope);
        builder.OpenElement(6, "thead");
        builder.AddAttribute(7, CssScope);
        builder.OpenElement(8, "tr");
        builder.AddAttribute(9, CssScope);

        foreach (string header in headers)
        {
            builder.OpenElement(10, "th");
            builder.AddAttribute(11, "scope", "col");
            builder.AddAttribute(12, CssScope);
            builder.AddContent(13, header);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(14, "tbody");
        builder.AddAttribute(15, CssScope);
        builder.AddContent(16, rows);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    };

    /// <summary>
    /// Plain-text cell. As in RenderText, a null class is omitted instead of written as an empty
    /// attribute.
    /// </summary>
    private static RenderFragment RenderTextCell(string? cssClass, string? text) => builder =>
    {
        builder.OpenElement(0, "td");
        if (cssClass is not null)
        {
            builder.AddAttribute(1, "class", cssClass);
        }

        builder.AddAttribute(2, CssScope);
        builder.AddContent(3, text);
        builder.CloseElement();
    };

    /// <summary>
    /// Same as RenderTextCell but hosts an arbitrary fragment, such as a name block or a badge.
    /// </summary>
    private static RenderFragment RenderCell(string? cssClass, RenderFragment content) => builder =>
    {
        builder.OpenElement(0, "td");
        if (cssClass is not null)
        {
            builder.AddAttribute(1, "class", cssClass);
        }

        builder.AddAttribute(2, CssScope);
        builder.AddContent(3, content);
        builder.CloseElement();
    };

    /// <summary>
    /// Label above value, in two SxTypography components set through AddAttribute. Unlike most raw
    /// elements here, this article does not get the CssScope attribute.
    /// </summary>
    private RenderFragment RenderMetricCard(string label, string value) => builder =>
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "sx-diag-model-routing__metric");

        builder.OpenComponent<SxTypography>(2);
        builder.AddAttribute(3, "Variant", TypographyVariant.Caption2);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
        builder.CloseComponent();

        builder.OpenComponent<SxTypography>(5);
        builder.AddAttribute(6, "Variant", TypographyVariant.TitleSmall);
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(content => content.AddContent(0, value)));
        builder.CloseComponent();

        builder.CloseElement();
    };

    /// <summary>
    /// A provider with any cooling model shows a count, for example "2 " plus the cooling label.
    /// Otherwise it shows the ready label; GetProviderBadgeAppearance uses the same test for its
    /// color.
    /// </summary>
    private string GetProviderBadgeText(DiagnosticsModelRoutingProviderSnapshot provider) =>
        provider.CoolingDownCount > 0
            ? $"{provider.CoolingDownCount} {L["Diagnostics.ModelRouting.Cooling"]}"
            : L["Diagnostics.ModelRouting.Ready"];

    private static BadgeAppearance GetProviderBadgeAppearance(DiagnosticsModelRoutingProviderSnapshot provider) =>
        provider.CoolingDownCount > 0
            ? BadgeAppearance.Warning
            : BadgeAppearance.Success;

    /// <summary>
    /// Precedence matches GetModelBadgeAppearance: cooling, then failures (for example "3 " plus
    /// the failures label), then ready if it ever succeeded, else unobserved.
    /// </summary>
    private string GetModelBadgeText(DiagnosticsModelRoutingModelSnapshot model)
    {
        if (model.IsCoolingDown)
        {
            return L["Diagnostics.ModelRouting.Cooling"];
        }

        if (model.ConsecutiveFailures > 0)
        {
            return $"{model.ConsecutiveFailures} {L["Diagnostics.ModelRouting.Failures"]}";
        }

        return model.SuccessCount > 0
            ? L["Diagnostics.ModelRouting.Ready"]
            : L["Diagnostics.ModelRouting.Unobserved"];
    }

    /// <summary>
    /// Cooling is Warning, failing is Danger, observed is Success, and a model with no successes
    /// and no failures is Neutral.
    /// </summary>
    private static BadgeAppearance GetModelBadgeAppearance(DiagnosticsModelRoutingModelSnapshot model)
    {
        if (model.IsCoolingDown)
        {
            return BadgeAppearance.Warning;
        }

        if (model.ConsecutiveFailures > 0)
        {
            return BadgeAppearance.Danger;
        }

        return model.SuccessCount > 0
            ? BadgeAppearance.Success
            : BadgeAppearance.Neutral;
    }

    /// <summary>
    /// Same precedence as the badge, but models that are merely unobserved or ready get an empty
    /// class string.
    /// </summary>
    private static string GetModelRowClass(DiagnosticsModelRoutingModelSnapshot model)
    {
        if (model.IsCoolingDown)
        {
            return "sx-diag-model-routing__model--cooling";
        }

        return model.ConsecutiveFailures > 0
            ? "sx-diag-model-routing__model--failing"
            : "";
    }

    /// <summary>
    /// Shows "-" when no fastest model id exists, even if a latency value is present.
    /// </summary>
    private string FormatFastestProvider(DiagnosticsModelRoutingProviderSnapshot provider)
    {
        return provider.FastestObservedModelId is null
            ? "-"
            : provider.FastestObservedModelId + " · " + FormatLatency(provider.FastestObservedLatencyMs);
    }

    /// <summary>
    /// Rounds to whole milliseconds, for example 123.6 becomes "124ms". F0 uses no grouping, so
    /// large values print without separators.
    /// </summary>
    private static string FormatLatency(double? latencyMs) =>
        latencyMs == null
            ? "-"
            : $"{latencyMs.Value:F0}ms";

    /// <summary>
    /// Converts to the server process's local time zone and prints a 24-hour clock with no date.
    /// </summary>
    private static string FormatTime(DateTimeOffset timestamp) =>
        timestamp.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// Flags appear in a fixed order, for example a local model with tool calling gives "local,
    /// tools". Health-only marks models missing from the catalog, and "-" means no flag applies.
    /// </summary>
    private static string FormatFlags(DiagnosticsModelRoutingModelSnapshot model)
    {
        var flags = new List<string>();
        if (model.IsLocal)
        {
            flags.Add("local");
        }

        if (model.SupportsToolCalling)
        {
            flags.Add("tools");
        }

        if (model.SupportsVision)
        {
            flags.Add("vision");
        }

        if (model.SupportsStreaming)
        {
            flags.Add("stream");
        }

        if (!model.InCatalog)
        {
            flags.Add("health-only");
        }

        return flags.Count == 0 ? "-" : string.Join(", ", flags);
    }

    private static string FormatContext(DiagnosticsModelRoutingModelSnapshot model)
    {
        // Prefers the context window and falls back to max input tokens. For example 128000 prints
        // as "128,000" with invariant grouping.
        int? context = model.ContextWindow ?? model.MaxInputTokens;
        return context != null
            ? context.Value.ToString("N0", CultureInfo.InvariantCulture)
            : "-";
    }

    private static string FormatCost(DiagnosticsModelRoutingModelSnapshot model)
    {
        // Only when both prices are missing does the cell collapse to a single dash.
        if (model.InputCostPerMTok == null && model.OutputCostPerMTok == null)
        {
            return "-";
        }

        // Up to three decimals with no trailing zeros. For example input 3 and output 15 give
        // "$3/$15", and a missing output gives "$3/$-".
        string input = model.InputCostPerMTok?.ToString("0.###", CultureInfo.InvariantCulture) ?? "-";
        string output = model.OutputCostPerMTok?.ToString("0.###", CultureInfo.InvariantCulture) ?? "-";
        return "$" + input + "/$" + output;
    }

    /// <summary>
    /// Shows at most the last four samples in stored order. With six samples, only the fifth
    /// through eighth positions counted from one... that is, samples three to six, are printed,
    /// each via FormatLatency.
    /// </summary>
    private static string FormatRecentSamples(DiagnosticsModelRoutingModelSnapshot model)
    {
        return model.RecentLatencySamples.Count == 0
            ? "-"
            : string.Join(", ", model.RecentLatencySamples.TakeLast(4).Select(sample => FormatLatency(sample.LatencyMs)));
    }

    private static string FormatSelectedRoute(DiagnosticsAgentRunTelemetryRecord run)
    {
        // The run's own ids take priority over the routed ids, field by field, so provider and
        // model can come from different sources.
        string? provider = run.ProviderId ?? run.RoutedProviderId;
        string? model = run.ModelId ?? run.RoutedModelId;

        if (!string.IsNullOrWhiteSpace(provider) && !string.IsNullOrWhiteSpace(model))
        {
            return provider + "/" + model;
        }

        if (!string.IsNullOrWhiteSpace(provider))
        {
            return provider;
        }

        // A model without a provider is not shown; the harness id is used instead, or "-" when
        // that is also null.
        return run.HarnessId ?? "-";
    }

    /// <summary>
    /// Interpolation formats with the current culture, so N0 grouping follows it. For example 12345
    /// becomes "12,345ms" under an English culture.
    /// </summary>
    private static string FormatDuration(long? latencyMs) =>
        latencyMs == null
            ? "-"
            : $"{latencyMs.Value:N0}ms";

    /// <summary>
    /// Zero or negative totals show "-" rather than "0".
    /// </summary>
    private static string FormatTokens(DiagnosticsAgentRunTelemetryRecord run) =>
        run.TotalTokens > 0
            ? run.TotalTokens.ToString("N0", CultureInfo.InvariantCulture)
            : "-";

    /// <summary>
    /// Prints total tool calls, then diagnostics tool calls, for example "5 / 2", grouped with the
    /// current culture.
    /// </summary>
    private static string FormatToolCounts(DiagnosticsAgentRunTelemetryRecord run) =>
        $"{run.ToolCallCount:N0} / {run.DiagnosticsToolCallCount:N0}";

    /// <summary>
    /// Status text is compared case-insensitively. Any status other than completed or cancelled,
    /// including null, falls through to Warning.
    /// </summary>
    private static BadgeAppearance GetRunStatusBadgeAppearance(DiagnosticsAgentRunTelemetryRecord run)
    {
        if (string.Equals(run.TerminalStatus, "Completed", StringComparison.OrdinalIgnoreCase))
        {
            return BadgeAppearance.Success;
        }

        if (string.Equals(run.TerminalStatus, "Cancelled", StringComparison.OrdinalIgnoreCase))
        {
            return BadgeAppearance.Neutral;
        }

        return BadgeAppearance.Warning;
    }

    /// <summary>
    /// A null value counts as no match, so missing display names or speed classes never satisfy a
    /// search.
    /// </summary>
    private static bool Contains(string? value, string search) =>
        value?.Contains(search, StringComparison.OrdinalIgnoreCase) == true;
}
