using System.Text.Json.Nodes;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// One advisory the AI agent recorded: something it needed and could not get, or a problem it met
/// while running diagnostics. Severity is "info", "warning" or "critical".
/// </summary>
public sealed record DiagnosticsAdvisoryRecord
{
    /// <summary>Gets the record's sequence number (the line number when the file carries none).</summary>
    public long Sequence { get; init; }

    /// <summary>Gets the severity, lower case: info, warning or critical.</summary>
    public string Severity { get; init; } = "info";

    /// <summary>Gets the short title.</summary>
    public string? Title { get; init; }

    /// <summary>Gets the machine-readable advisory code.</summary>
    public string Code { get; init; } = "";

    /// <summary>Gets what the agent needed.</summary>
    public string? Need { get; init; }

    /// <summary>Gets what should be done about it.</summary>
    public string? Recommendation { get; init; }

    /// <summary>Gets the kind of operation that raised it.</summary>
    public string? OperationType { get; init; }

    /// <summary>Gets the phase of the operation.</summary>
    public string? Phase { get; init; }

    /// <summary>Gets the component that recorded it.</summary>
    public string? Source { get; init; }

    /// <summary>Gets the code path or tool path involved.</summary>
    public string? Path { get; init; }

    /// <summary>Gets the app route the agent was working on.</summary>
    public string? Route { get; init; }

    /// <summary>Gets the agent capability that was missing or failed.</summary>
    public string? CapabilityId { get; init; }

    /// <summary>Gets when it was recorded.</summary>
    public DateTimeOffset TimestampUtc { get; init; }

    /// <summary>Gets the run metrics (fullUserVisibleLatencyMs, diagnosticsExecutionMs, diagnosticsCallCount, modelRoundCount, totalTokens, toolFailedCount).</summary>
    public JsonNode? Metrics { get; init; }
}

/// <summary>
/// What to read: at most <paramref name="Limit"/> records, at least <paramref name="MinSeverity"/>,
/// whose source and path contain the given text (case-insensitive).
/// </summary>
public sealed record DiagnosticsAdvisoryQueryRequest(int Limit = 100, string? MinSeverity = null, string? Source = null, string? Path = null);

/// <summary>
/// The records read (newest first) and how many the file holds in all.
/// </summary>
public sealed record DiagnosticsAdvisoryQueryResult(bool Succeeded, IReadOnlyList<DiagnosticsAdvisoryRecord> Records, int TotalStored, string? Error);

/// <summary>
/// Reads the advisory records the AI agent leaves in the diagnostics folder.
/// </summary>
public interface IDiagnosticsAdvisoryLogService
{
    /// <summary>Reads records, newest first; never throws (a failure is in the result).</summary>
    DiagnosticsAdvisoryQueryResult Query(DiagnosticsAdvisoryQueryRequest request);

    /// <summary>Deletes every stored record.</summary>
    void Clear();
}

/// <summary>
/// <see cref="IDiagnosticsAdvisoryLogService"/> over the JSON-lines file
/// <c>{DataDirectory}/advisories.jsonl</c>, one camelCase record a line, for example
/// <c>{"sequence":1,"severity":"warning","code":"tool.missing","title":"...","route":"/notes","timestampUtc":"2026-01-02T03:04:05Z","metrics":{"totalTokens":120}}</c>.
/// </summary>
public sealed class DiagnosticsAdvisoryLogService(DiagnosticsOptions options) : IDiagnosticsAdvisoryLogService
{
    private readonly JsonLinesRecordFile _file = new(System.IO.Path.Combine(options.DataDirectory, DiagnosticsOptions.AdvisoryLogFileName));

    /// <inheritdoc />
    public DiagnosticsAdvisoryQueryResult Query(DiagnosticsAdvisoryQueryRequest request)
    {
        try
        {
            var all = _file.ReadAll<DiagnosticsAdvisoryRecord>()
                .Select(item => item.Record with
                {
                    Sequence = item.Record.Sequence > 0 ? item.Record.Sequence : item.Line,
                    Severity = NormalizeSeverity(item.Record.Severity)
                })
                .ToList();
            int minRank = string.IsNullOrWhiteSpace(request.MinSeverity) ? 0 : SeverityRank(NormalizeSeverity(request.MinSeverity));
            var records = all
                .Where(record => SeverityRank(record.Severity) >= minRank)
                .Where(record => Matches(record.Source, request.Source) && Matches(record.Path, request.Path))
                .OrderByDescending(record => record.TimestampUtc)
                .ThenByDescending(record => record.Sequence)
                .Take(Math.Max(0, request.Limit))
                .ToList();
            return new DiagnosticsAdvisoryQueryResult(true, records, all.Count, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new DiagnosticsAdvisoryQueryResult(false, [], 0, ex.Message);
        }
    }

    /// <inheritdoc />
    public void Clear() => _file.Clear();

    /// <summary>
    /// Lower-cases a severity and folds its other spellings: warn -> warning, error/fatal -> critical;
    /// anything unknown is info.
    /// </summary>
    public static string NormalizeSeverity(string? severity) => severity?.Trim().ToLowerInvariant() switch
    {
        "critical" or "error" or "fatal" => "critical",
        "warning" or "warn" => "warning",
        _ => "info"
    };

    private static int SeverityRank(string severity) => severity switch
    {
        "critical" => 2,
        "warning" => 1,
        _ => 0
    };

    private static bool Matches(string? value, string? filter) =>
        string.IsNullOrWhiteSpace(filter) || value?.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase) == true;
}
