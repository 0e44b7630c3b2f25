using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// The diagnostic state of the program at one moment.
/// </summary>
public sealed record DiagnosticsCapture(
    string Id,
    DateTimeOffset Timestamp,
    SystemInfoSnapshot System,
    PerformanceSnapshot Performance,
    IReadOnlyList<LogEntry> RecentLogs,
    IReadOnlyList<NetworkRequestEntry> RecentRequests,
    int AdvisoryCount,
    int AgentRunCount);

/// <summary>
/// Takes captures of the diagnostic state and keeps a history of them.
/// </summary>
public interface IDiagnosticsCaptureService
{
    /// <summary>Takes a capture and adds it to the history.</summary>
    Task<DiagnosticsCapture> CaptureAsync(CancellationToken cancellationToken = default);

    /// <summary>Returns the captures taken, newest first.</summary>
    IReadOnlyList<DiagnosticsCapture> GetHistory();

    /// <summary>Returns a capture as indented camelCase JSON.</summary>
    Task<string> ExportAsJsonAsync(DiagnosticsCapture capture, CancellationToken cancellationToken = default);
}

/// <summary>
/// Default <see cref="IDiagnosticsCaptureService"/>: system and performance figures, the latest 100 log
/// lines and HTTP requests, and how many agent records are stored. The history is kept in memory.
/// </summary>
public sealed class DiagnosticsCaptureService : IDiagnosticsCaptureService
{
    private const int RecentCount = 100;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly ISystemInfoService _system;
    private readonly ILogCollectorService _logs;
    private readonly INetworkMonitorService _network;
    private readonly IDiagnosticsAdvisoryLogService? _advisories;
    private readonly IDiagnosticsAgentRunTelemetryService? _runs;
    private readonly NewestFirstBuffer<DiagnosticsCapture> _history;

    public DiagnosticsCaptureService(
        ISystemInfoService system,
        ILogCollectorService logs,
        INetworkMonitorService network,
        DiagnosticsOptions? options = null,
        IDiagnosticsAdvisoryLogService? advisories = null,
        IDiagnosticsAgentRunTelemetryService? runs = null)
    {
        _system = system;
        _logs = logs;
        _network = network;
        _advisories = advisories;
        _runs = runs;
        _history = new NewestFirstBuffer<DiagnosticsCapture>(options?.MaxCaptures ?? 20);
    }

    /// <inheritdoc />
    public Task<DiagnosticsCapture> CaptureAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var timestamp = DateTimeOffset.Now;
        var capture = new DiagnosticsCapture(
            $"cap-{timestamp:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N")[..6]}",
            timestamp,
            _system.GetSnapshot(),
            _system.GetPerformance(),
            _logs.GetLogs().Take(RecentCount).ToList(),
            _network.GetRequests().Take(RecentCount).ToList(),
            _advisories?.Query(new DiagnosticsAdvisoryQueryRequest(Limit: 0)).TotalStored ?? 0,
            _runs?.Query(new DiagnosticsAgentRunTelemetryQueryRequest(Limit: 0)).TotalStored ?? 0);
        _history.Add(capture);
        return Task.FromResult(capture);
    }

    /// <inheritdoc />
    public IReadOnlyList<DiagnosticsCapture> GetHistory() => _history.Snapshot();

    /// <inheritdoc />
    public Task<string> ExportAsJsonAsync(DiagnosticsCapture capture, CancellationToken cancellationToken = default) =>
        Task.FromResult(JsonSerializer.Serialize(capture, JsonOptions));
}
