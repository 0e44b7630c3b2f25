/*
 * Immutable diagnostics snapshot pairing advisory and run counts with read-only lists of the items
 * behind them.
 */
namespace BrinoRex.App.Views.Diagnostics;

/// <summary>
/// The caller supplies the generation timestamp; nothing here sets it.
/// </summary>
public sealed record SxDiagAgentFailuresSnapshot(
    DateTimeOffset GeneratedAtUtc,
    int AdvisoryCount,
    int FailureAdvisoryCount,
    int RunCount,
    int FailedRunCount,
    int SlowRunCount,
    IReadOnlyList<SxDiagAgentRecommendedTask> RecommendedTasks,
    IReadOnlyList<SxDiagAgentRouteCluster> RouteClusters,
    IReadOnlyList<SxDiagAgentCapabilityGap> CapabilityGaps,
    IReadOnlyList<SxDiagAgentModelSlowPoint> ModelSlowPoints,
    IReadOnlyList<SxDiagAgentRecentFailure> RecentFailures);
