/*
 * Code-behind for a Blazor component that lists diagnostics advisory records from an injected log
 * service. Refresh asks the service for up to 200 records, filtered by minimum severity, source
 * and path. It runs on initialization, when the minimum severity changes, and after the log is
 * cleared. Free-text search is not sent to the service: FilteredRecords applies it in memory to
 * the last query result. Static helpers turn each record into a severity badge, a metadata line
 * and a metrics summary.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Services.Diagnostics;
using System.Text.Json.Nodes;

namespace BrinoRex.App.Views.Diagnostics;

public partial class SxDiagAdvisories
{
    [Inject] private IDiagnosticsAdvisoryLogService AdvisoryLog { get; set; } = null!;

    [Parameter] public required IBrinoRexLocalizer L { get; set; }

    private string _minSeverity = "";
    private string _source = "";
    private string _path = "";
    private string _searchText = "";
    /// <summary>
    /// Starts as an empty result so FilteredRecords has a non-null record list to read.
    /// </summary>
    private DiagnosticsAdvisoryQueryResult _queryResult = new(true, Array.Empty<DiagnosticsAdvisoryRecord>(), 0, null);
    /// <summary>
    /// Recomputed on every read. A blank search returns the records unchanged. Otherwise the
    /// trimmed text is matched case-insensitively against six fields, so " Warn " matches a title
    /// containing "warning".
    /// </summary>
    private IReadOnlyList<DiagnosticsAdvisoryRecord> FilteredRecords
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_searchText))
            {
                return _queryResult.Records;
            }

            var search = _searchText.Trim();
            return _queryResult.Records
                .Where(record =>
                    Contains(record.Code, search) ||
                    Contains(record.Title, search) ||
                    Contains(record.Need, search) ||
                    Contains(record.Recommendation, search) ||
                    Contains(record.OperationType, search) ||
                    Contains(record.Phase, search))
                .ToArray();
        }
    }

    /// <summary>
    /// The empty first entry means no minimum; Refresh sends it as null.
    /// </summary>
    private static readonly string[] _severityOptions = ["", "info", "warning", "critical"];

    protected override void OnInitialized()
    {
        Refresh();
    }

    private void OnMinSeverityChanged(string value)
    {
        _minSeverity = value;
        Refresh();
    }

    private void Refresh()
    {
        // Blank filter values are sent as null instead of empty strings.
        _queryResult = AdvisoryLog.Query(new DiagnosticsAdvisoryQueryRequest(
            Limit: 200,
            MinSeverity: string.IsNullOrWhiteSpace(_minSeverity) ? null : _minSeverity,
            Source: string.IsNullOrWhiteSpace(_source) ? null : _source,
            Path: string.IsNullOrWhiteSpace(_path) ? null : _path));
    }

    private void Clear()
    {
        // Refresh runs afterwards so the shown list reflects the emptied log.
        AdvisoryLog.Clear();
        Refresh();
    }

    /// <summary>
    /// A null field never matches.
    /// </summary>
    private static bool Contains(string? value, string search) =>
        value?.Contains(search, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Matching ignores case, so "Critical" also maps to Danger; any other value gets Default.
    /// </summary>
    private static BadgeAppearance GetBadgeAppearance(string severity) => severity.ToLowerInvariant() switch
    {
        "critical" => BadgeAppearance.Danger,
        "warning" => BadgeAppearance.Warning,
        "info" => BadgeAppearance.Info,
        _ => BadgeAppearance.Default
    };

    /// <summary>
    /// The time is shown in local time, and blank source or path become "unknown"; for example,
    /// source blank and path "/api" with no route gives "14:03:07 · unknown · /api".
    /// </summary>
    private static string BuildRecordMeta(DiagnosticsAdvisoryRecord record)
    {
        var source = string.IsNullOrWhiteSpace(record.Source) ? "unknown" : record.Source;
        var path = string.IsNullOrWhiteSpace(record.Path) ? "unknown" : record.Path;
        var route = string.IsNullOrWhiteSpace(record.Route) ? null : record.Route;
        var operationType = string.IsNullOrWhiteSpace(record.OperationType) ? null : record.OperationType;
        var phase = string.IsNullOrWhiteSpace(record.Phase) ? null : record.Phase;

        var parts = new List<string>
        {
            record.TimestampUtc.ToLocalTime().ToString("HH:mm:ss"),
            source,
            path
        };
        if (route is not null)
        {
            parts.Add(route);
        }
        if (operationType is not null)
        {
            parts.Add(operationType);
        }
        if (phase is not null)
        {
            parts.Add(phase);
        }

        return string.Join(" · ", parts);
    }

    private static string BuildMetricsSummary(DiagnosticsAdvisoryRecord record)
    {
        // Metrics that are missing or not a JSON object produce an empty summary.
        if (record.Metrics is not JsonObject metrics)
        {
            return "";
        }

        // Entries follow this fixed order and absent keys are skipped, so modelRoundCount 3 and
        // totalTokens 1200 give "rounds: 3 · tokens: 1200".
        var parts = new List<string>();
        AddMetric(parts, metrics, "fullUserVisibleLatencyMs", "total");
        AddMetric(parts, metrics, "diagnosticsExecutionMs", "diag");
        AddMetric(parts, metrics, "diagnosticsCallCount", "calls");
        AddMetric(parts, metrics, "modelRoundCount", "rounds");
        AddMetric(parts, metrics, "totalTokens", "tokens");
        AddMetric(parts, metrics, "toolFailedCount", "tool failures");
        return string.Join(" · ", parts);
    }

    private static void AddMetric(List<string> parts, JsonObject metrics, string key, string label)
    {
        var node = metrics[key];
        if (node is null)
        {
            return;
        }
        // String values are shown without JSON quotes; numbers and other nodes use their JSON
        // text, so 12.5 shows as "12.5".
        var value = node is JsonValue jsonValue && jsonValue.TryGetValue<string>(out var stringValue)
            ? stringValue
            : node.ToJsonString();
        parts.Add(label + ": " + value);
    }
}
