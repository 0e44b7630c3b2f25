/*
 * Holds one diagnostics row per provider and model, with run and failure counts, latency figures,
 * degrade reasons and a recommendation text.
 */
using System.Collections.Generic;

namespace BrinoRex.App.Views.Diagnostics;

/// <summary>
/// Record equality compares DegradeReasons with the list's own Equals rather than item by item.
/// </summary>
public sealed record SxDiagAgentModelSlowPoint(
    string ProviderId,
    string ModelId,
    int RunCount,
    int FailedRunCount,
    int SlowRunCount,
    long AvgTotalLatencyMs,
    long AvgModelPlanningMs,
    long MaxTotalLatencyMs,
    int ToolFailedCount,
    IReadOnlyList<string> DegradeReasons,
    string Recommendation);
