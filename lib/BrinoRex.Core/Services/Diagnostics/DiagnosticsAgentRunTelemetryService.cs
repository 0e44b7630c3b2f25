namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// One AI agent run as the agent recorded it: which provider/model it asked for and which one the
/// router picked, how it ended and what it cost.
/// </summary>
public sealed record DiagnosticsAgentRunTelemetryRecord
{
    /// <summary>Gets the run id.</summary>
    public string? RunId { get; init; }

    /// <summary>Gets when the run ended.</summary>
    public DateTimeOffset TimestampUtc { get; init; }

    /// <summary>Gets the provider the run asked for.</summary>
    public string? ProviderId { get; init; }

    /// <summary>Gets the provider the router used.</summary>
    public string? RoutedProviderId { get; init; }

    /// <summary>Gets the model the run asked for.</summary>
    public string? ModelId { get; init; }

    /// <summary>Gets the model the router used.</summary>
    public string? RoutedModelId { get; init; }

    /// <summary>Gets the agent harness that ran it.</summary>
    public string? HarnessId { get; init; }

    /// <summary>Gets the user's goal.</summary>
    public string? UserGoal { get; init; }

    /// <summary>Gets the app route the run worked on.</summary>
    public string? Route { get; init; }

    /// <summary>Gets how the run ended: Completed, Failed, Cancelled, TimedOut, ...</summary>
    public string? TerminalStatus { get; init; }

    /// <summary>Gets the error text of a failed run.</summary>
    public string? Error { get; init; }

    /// <summary>Gets the latency the user saw, in ms.</summary>
    public long? FullUserVisibleLatencyMs { get; init; }

    /// <summary>Gets the model's planning latency, in ms.</summary>
    public long? ModelPlanningLatencyMs { get; init; }

    /// <summary>Gets the tokens used.</summary>
    public long TotalTokens { get; init; }

    /// <summary>Gets the tool calls made.</summary>
    public int ToolCallCount { get; init; }

    /// <summary>Gets the diagnostics tool calls made.</summary>
    public int DiagnosticsToolCallCount { get; init; }

    /// <summary>Gets the tool calls that failed.</summary>
    public int ToolFailedCount { get; init; }

    /// <summary>Gets the permission requests shown to the user.</summary>
    public int PermissionRequestCount { get; init; }

    /// <summary>Gets the routing policy used.</summary>
    public string RoutePolicy { get; init; } = "default";

    /// <summary>Gets why the router fell back to another model, when it did.</summary>
    public string? RouteDegradeReason { get; init; }

    /// <summary>Gets whether the run ended as completed.</summary>
    public bool IsCompleted => IsStatus(TerminalStatus, "completed", "succeeded", "success");

    /// <summary>Gets whether the run ended in failure (any end other than completed or cancelled).</summary>
    public bool IsFailed => !string.IsNullOrWhiteSpace(TerminalStatus) && !IsCompleted && !IsStatus(TerminalStatus, "cancelled", "canceled");

    private static bool IsStatus(string? status, params string[] names) =>
        status is not null && names.Contains(status.Trim(), StringComparer.OrdinalIgnoreCase);
}

/// <summary>What to read: at most <paramref name="Limit"/> runs, optionally of one provider.</summary>
public sealed record DiagnosticsAgentRunTelemetryQueryRequest(int Limit = 100, string? ProviderId = null);

/// <summary>The runs read (newest first) and how many the file holds in all.</summary>
public sealed record DiagnosticsAgentRunTelemetryQueryResult(bool Succeeded, IReadOnlyList<DiagnosticsAgentRunTelemetryRecord> Records, int TotalStored, string? Error);

/// <summary>
/// Reads the agent-run telemetry the AI agent leaves in the diagnostics folder.
/// </summary>
public interface IDiagnosticsAgentRunTelemetryService
{
    /// <summary>Reads runs, newest first; never throws (a failure is in the result).</summary>
    DiagnosticsAgentRunTelemetryQueryResult Query(DiagnosticsAgentRunTelemetryQueryRequest request);

    /// <summary>Deletes every stored run.</summary>
    void Clear();
}

/// <summary>
/// <see cref="IDiagnosticsAgentRunTelemetryService"/> over the JSON-lines file
/// <c>{DataDirectory}/agent-runs.jsonl</c>, one camelCase record a line, for example
/// <c>{"timestampUtc":"2026-01-02T03:04:05Z","providerId":"openai","modelId":"gpt-4o","terminalStatus":"Completed","fullUserVisibleLatencyMs":2300,"totalTokens":800}</c>.
/// </summary>
public sealed class DiagnosticsAgentRunTelemetryService(DiagnosticsOptions options) : IDiagnosticsAgentRunTelemetryService
{
    private readonly JsonLinesRecordFile _file = new(Path.Combine(options.DataDirectory, DiagnosticsOptions.AgentRunTelemetryFileName));

    /// <inheritdoc />
    public DiagnosticsAgentRunTelemetryQueryResult Query(DiagnosticsAgentRunTelemetryQueryRequest request)
    {
        try
        {
            var all = _file.ReadAll<DiagnosticsAgentRunTelemetryRecord>();
            var records = all
                .Where(item => string.IsNullOrWhiteSpace(request.ProviderId)
                    || string.Equals(item.Record.ProviderId ?? item.Record.RoutedProviderId, request.ProviderId, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(item => item.Record.TimestampUtc)
                .ThenByDescending(item => item.Line)
                .Take(Math.Max(0, request.Limit))
                .Select(item => item.Record)
                .ToList();
            return new DiagnosticsAgentRunTelemetryQueryResult(true, records, all.Count, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new DiagnosticsAgentRunTelemetryQueryResult(false, [], 0, ex.Message);
        }
    }

    /// <inheritdoc />
    public void Clear() => _file.Clear();
}
