namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>One observed latency of a model.</summary>
public sealed record DiagnosticsModelRoutingLatencySample(DateTimeOffset TimestampUtc, double LatencyMs);

/// <summary>Health and catalog facts of one provider's model.</summary>
public sealed record DiagnosticsModelRoutingModelSnapshot
{
    public required string ProviderId { get; init; }
    public required string ModelId { get; init; }
    public string? DisplayName { get; init; }

    /// <summary>Gets "fast", "medium" or "slow" from the observed latency; null when never observed.</summary>
    public string? SpeedClass { get; init; }
    public int SuccessCount { get; init; }
    public int ConsecutiveFailures { get; init; }

    /// <summary>Gets whether the model is resting after repeated recent failures.</summary>
    public bool IsCoolingDown { get; init; }
    public bool IsLocal { get; init; }
    public bool SupportsToolCalling { get; init; }
    public bool SupportsVision { get; init; }
    public bool SupportsStreaming { get; init; }

    /// <summary>Gets whether the configured catalog lists the model (false: seen only in telemetry).</summary>
    public bool InCatalog { get; init; }

    /// <summary>Gets the mean latency of the model's recent completed runs, in ms.</summary>
    public double? ObservedLatencyMs { get; init; }
    public int? ContextWindow { get; init; }
    public int? MaxInputTokens { get; init; }
    public decimal? InputCostPerMTok { get; init; }
    public decimal? OutputCostPerMTok { get; init; }

    /// <summary>Gets the latest latency samples, oldest first.</summary>
    public IReadOnlyList<DiagnosticsModelRoutingLatencySample> RecentLatencySamples { get; init; } = [];
}

/// <summary>Summary of one provider's models.</summary>
public sealed record DiagnosticsModelRoutingProviderSnapshot(
    string ProviderId,
    int ModelCount,
    int ObservedLatencyModelCount,
    int CoolingDownCount,
    string? FastestObservedModelId,
    double? FastestObservedLatencyMs);

/// <summary>
/// The configured AI models merged with their observed health. <paramref name="CatalogAvailable"/>
/// tells whether the provider configuration could be read, <paramref name="HealthAvailable"/> whether
/// the run telemetry could.
/// </summary>
public sealed record DiagnosticsModelRoutingSnapshot(
    bool Succeeded,
    DateTimeOffset GeneratedAtUtc,
    bool CatalogAvailable,
    bool HealthAvailable,
    IReadOnlyList<DiagnosticsModelRoutingProviderSnapshot> Providers,
    IReadOnlyList<DiagnosticsModelRoutingModelSnapshot> Models,
    string? Error,
    DiagnosticsAgentRunTelemetryRecord? LastRun = null,
    IReadOnlyList<DiagnosticsAgentRunTelemetryRecord>? RecentRuns = null);

/// <summary>
/// Builds the model routing view of the diagnostics page.
/// </summary>
public interface IDiagnosticsModelRoutingService
{
    /// <summary>Merges the model catalog with live health and the agent-run telemetry.</summary>
    Task<DiagnosticsModelRoutingSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Default <see cref="IDiagnosticsModelRoutingService"/>: the catalog is every model of
/// <see cref="IAiConfigService.AvailableProviders"/> (its list, default and configured model); health
/// comes from the last 500 agent runs. A model fails "consecutively" for each failed run since its
/// last completed one, and cools down after three such failures within the last five minutes.
/// </summary>
public sealed class DiagnosticsModelRoutingService : IDiagnosticsModelRoutingService
{
    /// <summary>Consecutive failures after which a model cools down.</summary>
    public const int CoolDownFailureCount = 3;

    /// <summary>How long a model cools down after its last failure.</summary>
    public static readonly TimeSpan CoolDownPeriod = TimeSpan.FromMinutes(5);

    private readonly IDiagnosticsAgentRunTelemetryService _telemetry;
    private readonly IAiConfigService? _aiConfig;

    public DiagnosticsModelRoutingService(IDiagnosticsAgentRunTelemetryService telemetry, IAiConfigService? aiConfig = null)
    {
        _telemetry = telemetry;
        _aiConfig = aiConfig;
    }

    /// <inheritdoc />
    public Task<DiagnosticsModelRoutingSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        var runs = _telemetry.Query(new DiagnosticsAgentRunTelemetryQueryRequest(Limit: 500));
        var catalog = ReadCatalog();

        var models = new Dictionary<(string Provider, string Model), DiagnosticsModelRoutingModelSnapshot>();
        foreach (var entry in catalog)
        {
            models[(entry.ProviderId, entry.ModelId)] = entry;
        }

        var runsByModel = runs.Records
            .Where(run => ProviderOf(run) is not null && ModelOf(run) is not null)
            .GroupBy(run => (Provider: ProviderOf(run)!, Model: ModelOf(run)!));
        foreach (var group in runsByModel)
        {
            var key = (group.Key.Provider, group.Key.Model);
            var baseSnapshot = models.TryGetValue(key, out var known)
                ? known
                : new DiagnosticsModelRoutingModelSnapshot { ProviderId = key.Provider, ModelId = key.Model, InCatalog = false };
            models[key] = WithHealth(baseSnapshot, group.ToList(), now);
        }

        var modelList = models.Values
            .OrderBy(model => model.ProviderId, StringComparer.Ordinal)
            .ThenBy(model => model.ModelId, StringComparer.Ordinal)
            .ToList();
        var providers = modelList
            .GroupBy(model => model.ProviderId, StringComparer.Ordinal)
            .Select(group =>
            {
                var fastest = group.Where(model => model.ObservedLatencyMs is not null).MinBy(model => model.ObservedLatencyMs);
                return new DiagnosticsModelRoutingProviderSnapshot(
                    group.Key,
                    group.Count(),
                    group.Count(model => model.ObservedLatencyMs is not null),
                    group.Count(model => model.IsCoolingDown),
                    fastest?.ModelId,
                    fastest?.ObservedLatencyMs);
            })
            .ToList();

        return Task.FromResult(new DiagnosticsModelRoutingSnapshot(
            Succeeded: true,
            GeneratedAtUtc: now,
            CatalogAvailable: _aiConfig is not null,
            HealthAvailable: runs.Succeeded,
            Providers: providers,
            Models: modelList,
            Error: runs.Succeeded ? null : runs.Error,
            LastRun: runs.Records.FirstOrDefault(),
            RecentRuns: runs.Records.Take(20).ToList()));
    }

    /// <summary>Classifies a latency: under 2 s fast, under 8 s medium, else slow.</summary>
    public static string SpeedClassOf(double latencyMs) => latencyMs switch
    {
        < 2000 => "fast",
        < 8000 => "medium",
        _ => "slow"
    };

    private List<DiagnosticsModelRoutingModelSnapshot> ReadCatalog()
    {
        var list = new List<DiagnosticsModelRoutingModelSnapshot>();
        if (_aiConfig is null)
        {
            return list;
        }

        foreach (var provider in _aiConfig.AvailableProviders)
        {
            var ids = provider.Models
                .Append(provider.DefaultModel)
                .Append(_aiConfig.GetModel(provider.Id))
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id!)
                .Distinct(StringComparer.Ordinal);
            bool isLocal = provider.IsAgent || IsLoopback(_aiConfig.GetEndpoint(provider.Id) ?? provider.DefaultEndpoint);
            foreach (var id in ids)
            {
                list.Add(new DiagnosticsModelRoutingModelSnapshot
                {
                    ProviderId = provider.Id,
                    ModelId = id,
                    DisplayName = provider.Name + " " + id,
                    IsLocal = isLocal,
                    SupportsToolCalling = Offers(provider, "tools", "tool-calling", "agent"),
                    SupportsVision = Offers(provider, "vision", "image"),
                    SupportsStreaming = Offers(provider, "streaming", "stream"),
                    InCatalog = true
                });
            }
        }

        return list;
    }

    private static DiagnosticsModelRoutingModelSnapshot WithHealth(
        DiagnosticsModelRoutingModelSnapshot model,
        List<DiagnosticsAgentRunTelemetryRecord> newestFirst,
        DateTimeOffset now)
    {
        int consecutiveFailures = newestFirst.TakeWhile(run => !run.IsCompleted).Count(run => run.IsFailed);
        var lastFailure = newestFirst.FirstOrDefault(run => run.IsFailed);
        var samples = newestFirst
            .Where(run => run.IsCompleted && LatencyOf(run) is not null)
            .Take(8)
            .Select(run => new DiagnosticsModelRoutingLatencySample(run.TimestampUtc, LatencyOf(run)!.Value))
            .Reverse()
            .ToList();
        double? observed = samples.Count == 0 ? null : samples.Average(sample => sample.LatencyMs);
        return model with
        {
            SuccessCount = newestFirst.Count(run => run.IsCompleted),
            ConsecutiveFailures = consecutiveFailures,
            IsCoolingDown = consecutiveFailures >= CoolDownFailureCount
                && lastFailure is not null
                && now - lastFailure.TimestampUtc < CoolDownPeriod,
            ObservedLatencyMs = observed,
            SpeedClass = observed is null ? null : SpeedClassOf(observed.Value),
            RecentLatencySamples = samples
        };
    }

    private static double? LatencyOf(DiagnosticsAgentRunTelemetryRecord run) =>
        run.ModelPlanningLatencyMs ?? run.FullUserVisibleLatencyMs;

    private static string? ProviderOf(DiagnosticsAgentRunTelemetryRecord run) =>
        NullIfBlank(run.RoutedProviderId) ?? NullIfBlank(run.ProviderId);

    private static string? ModelOf(DiagnosticsAgentRunTelemetryRecord run) =>
        NullIfBlank(run.RoutedModelId) ?? NullIfBlank(run.ModelId);

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static bool Offers(AiProviderInfo provider, params string[] capabilities) =>
        provider.Capabilities.Any(capability => capabilities.Contains(capability, StringComparer.OrdinalIgnoreCase));

    private static bool IsLoopback(string? endpoint) =>
        Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && uri.IsLoopback;
}
