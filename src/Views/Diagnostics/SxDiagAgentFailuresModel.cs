/*
 * Turns advisory records and agent-run telemetry into one snapshot for the agent-failures view.
 * BuildSnapshot keeps only warning and critical advisories, then groups that list and the runs by
 * route, by capability and by model. The recommended-task list is built from those three
 * groupings, not from the raw records. Recent failures merge the kept advisories with the failed
 * runs. Every member is static and holds no state between calls.
 */
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.App.Views.Diagnostics;

/// <summary>
/// Groups the agent's advisory records and run telemetry into the agent-failures view: failure
/// advisories are those of warning or critical severity; a run failed when it ended other than
/// completed or cancelled, and is slow when it completed after <see cref="SlowRunThresholdMs"/> or more.
/// </summary>
public static class SxDiagAgentFailuresModel
{
    /// <summary>User-visible latency from which a completed run counts as slow.</summary>
    public const long SlowRunThresholdMs = 30_000;

    /// <summary>How many recent failures the snapshot keeps.</summary>
    public const int RecentFailureLimit = 20;

    /// <summary>
    /// Shared fallback key, so advisories and runs with no usable route fall into the same cluster.
    /// </summary>
    private const string UnknownRoute = "(no route)";

    public static SxDiagAgentFailuresSnapshot BuildSnapshot(
        IReadOnlyList<DiagnosticsAdvisoryRecord> advisories,
        IReadOnlyList<DiagnosticsAgentRunTelemetryRecord> runs)
    {
        // Materialised once because three later builders reuse this list.
        var failureAdvisories = advisories.Where(IsFailureAdvisory).ToList();
        var failedRuns = runs.Where(run => run.IsFailed).ToList();
        var slowRuns = runs.Where(IsSlow).ToList();

        // All runs are passed, not just failed or slow ones, because each cluster looks up every
        // run on its route.
        var routes = BuildRouteClusters(failureAdvisories, runs);
        var capabilities = BuildCapabilityGaps(failureAdvisories);
        var models = BuildModelSlowPoints(runs);

        // The snapshot time is the build time, not a timestamp taken from any record.
        return new SxDiagAgentFailuresSnapshot(
            DateTimeOffset.UtcNow,
            advisories.Count,
            failureAdvisories.Count,
            runs.Count,
            failedRuns.Count,
            slowRuns.Count,
            BuildTasks(routes, capabilities, models),
            routes,
            capabilities,
            models,
            BuildRecentFailures(failureAdvisories, failedRuns));
    }

    /// <summary>
    /// Warning ranks 1 and critical ranks 2. Any other normalised severity ranks 0, so the advisory
    /// is not treated as a failure anywhere in this class.
    /// </summary>
    private static bool IsFailureAdvisory(DiagnosticsAdvisoryRecord record) =>
        SeverityRank(record.Severity) >= 1;

    /// <summary>
    /// The latency is nullable, so a missing value makes the lifted comparison false and the run is
    /// never slow. For example, 30000 ms is slow and 29999 ms is not.
    /// </summary>
    private static bool IsSlow(DiagnosticsAgentRunTelemetryRecord run) =>
        run.IsCompleted && run.FullUserVisibleLatencyMs >= SlowRunThresholdMs;

    private static int SeverityRank(string? severity) =>
        DiagnosticsAdvisoryLogService.NormalizeSeverity(severity) switch
        {
            "critical" => 2,
            "warning" => 1,
            _ => 0
        };

    /// <summary>
    /// Route wins over Path. Runs key only on their own Route, so an advisory with only a Path
    /// joins runs whose Route equals that path.
    /// </summary>
    private static string RouteOf(DiagnosticsAdvisoryRecord record) =>
        NonBlank(record.Route) ?? NonBlank(record.Path) ?? UnknownRoute;

    /// <summary>
    /// Provider and model fall back independently. For example, a blank routed provider, ProviderId
    /// "p" and RoutedModelId "m" give "p/m".
    /// </summary>
    private static string ModelOf(DiagnosticsAgentRunTelemetryRecord run) =>
        $"{NonBlank(run.RoutedProviderId) ?? NonBlank(run.ProviderId) ?? "unknown"}/{NonBlank(run.RoutedModelId) ?? NonBlank(run.ModelId) ?? "unknown"}";

    /// <summary>
    /// Trimming lets " x " and "x" produce the same key.
    /// </summary>
    private static string? NonBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Keeps the first-seen order of the trimmed values and compares them ordinally.
    /// </summary>
    private static IReadOnlyList<string> Distinct(IEnumerable<string?> values) =>
        values.Where(value => !string.IsNullOrWhiteSpace(value)).Select(value => value!.Trim()).Distinct(StringComparer.Ordinal).ToList();

    private static List<SxDiagAgentRouteCluster> BuildRouteClusters(
        List<DiagnosticsAdvisoryRecord> failureAdvisories,
        IReadOnlyList<DiagnosticsAgentRunTelemetryRecord> runs)
    {
        // Only failure advisories and failed-or-slow runs create keys, so a route with only
        // healthy runs gets no cluster.
        var keys = failureAdvisories.Select(RouteOf)
            .Concat(runs.Where(run => run.IsFailed || IsSlow(run)).Select(run => NonBlank(run.Route) ?? UnknownRoute))
            .Distinct(StringComparer.Ordinal);
        return keys.Select(route =>
            {
                // Every run on the route is collected, but only failed and slow runs are counted
                // below.
                var routeAdvisories = failureAdvisories.Where(record => RouteOf(record) == route).ToList();
                var routeRuns = runs.Where(run => (NonBlank(run.Route) ?? UnknownRoute) == route).ToList();
                int critical = routeAdvisories.Count(record => SeverityRank(record.Severity) == 2);
                int failed = routeRuns.Count(run => run.IsFailed);
                // Max throws on an empty sequence. Each key came from at least one advisory or one
                // failed-or-slow run, so the MinValue fallback only guards that call.
                var lastSeen = routeAdvisories.Select(record => record.TimestampUtc)
                    .Concat(routeRuns.Where(run => run.IsFailed || IsSlow(run)).Select(run => run.TimestampUtc))
                    .DefaultIfEmpty(DateTimeOffset.MinValue)
                    .Max();
                // Takes text from the most severe advisory first, and the newest among equal
                // severities. If no advisory has text, the fallback depends on whether any run on
                // the route failed.
                string recommendation = routeAdvisories
                    .OrderByDescending(record => SeverityRank(record.Severity))
                    .ThenByDescending(record => record.TimestampUtc)
                    .Select(record => NonBlank(record.Recommendation))
                    .FirstOrDefault(text => text is not null)
                    ?? (failed > 0
                        ? "Review the failed agent runs on this route."
                        : "Check why agent runs on this route are slow.");
                // Every kept advisory ranks 1 or 2, so the total minus the critical count is the
                // warning count.
                return new SxDiagAgentRouteCluster(
                    route,
                    routeAdvisories.Count,
                    routeAdvisories.Count - critical,
                    critical,
                    failed,
                    routeRuns.Count(IsSlow),
                    lastSeen,
                    Distinct(routeAdvisories.Select(record => record.Code)),
                    recommendation);
            })
            .OrderByDescending(cluster => cluster.CriticalCount + cluster.FailedRunCount)
            .ThenByDescending(cluster => cluster.AdvisoryCount + cluster.SlowRunCount)
            .ThenBy(cluster => cluster.Route, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Advisories with a blank capability are skipped. The group label is "critical" if any member
    /// is critical, otherwise "warning".
    /// </summary>
    private static List<SxDiagAgentCapabilityGap> BuildCapabilityGaps(List<DiagnosticsAdvisoryRecord> failureAdvisories) =>
        failureAdvisories
            .Where(record => NonBlank(record.CapabilityId) is not null)
            .GroupBy(record => record.CapabilityId!.Trim(), StringComparer.Ordinal)
            .Select(group => new SxDiagAgentCapabilityGap(
                group.Key,
                group.Count(),
                group.Max(record => SeverityRank(record.Severity)) == 2 ? "critical" : "warning",
                group.Max(record => record.TimestampUtc),
                Distinct(group.Select(RouteOf)),
                Distinct(group.Select(record => record.Code)),
                group.OrderByDescending(record => record.TimestampUtc).Select(record => NonBlank(record.Recommendation)).FirstOrDefault(text => text is not null)
                    ?? $"Give the agent the '{group.Key}' capability or a tool that covers it."))
            .OrderByDescending(gap => gap.Severity == "critical")
            .ThenByDescending(gap => gap.AdvisoryCount)
            .ThenBy(gap => gap.CapabilityId, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Every run is grouped, healthy ones included, so averages and tool-failure sums cover the
    /// whole model. Groups with neither failed nor slow runs are dropped only after those
    /// statistics are computed.
    /// </summary>
    private static List<SxDiagAgentModelSlowPoint> BuildModelSlowPoints(IReadOnlyList<DiagnosticsAgentRunTelemetryRecord> runs) =>
        runs
            .GroupBy(ModelOf, StringComparer.Ordinal)
            .Select(group =>
            {
                var list = group.ToList();
                int failed = list.Count(run => run.IsFailed);
                int slow = list.Count(IsSlow);
                // Averages use only runs that report a value and are 0 when none do. The cast
                // truncates, so 100 and 101 ms give 100.
                var totals = list.Where(run => run.FullUserVisibleLatencyMs is not null).Select(run => run.FullUserVisibleLatencyMs!.Value).ToList();
                var planning = list.Where(run => run.ModelPlanningLatencyMs is not null).Select(run => run.ModelPlanningLatencyMs!.Value).ToList();
                // ModelOf always inserts a '/', so splitting at the first one into at most two
                // pieces yields provider and model.
                string[] parts = group.Key.Split('/', 2);
                return new SxDiagAgentModelSlowPoint(
                    parts[0],
                    parts[1],
                    list.Count,
                    failed,
                    slow,
                    totals.Count == 0 ? 0 : (long)totals.Average(),
                    planning.Count == 0 ? 0 : (long)planning.Average(),
                    totals.Count == 0 ? 0 : totals.Max(),
                    list.Sum(run => run.ToolFailedCount),
                    Distinct(list.Select(run => run.RouteDegradeReason)),
                    failed > 0
                        ? "Runs on this model fail; check its provider settings or route to another model."
                        : "Runs on this model are slow; consider a faster model for these tasks.");
            })
            .Where(point => point.FailedRunCount > 0 || point.SlowRunCount > 0)
            .OrderByDescending(point => point.FailedRunCount)
            .ThenByDescending(point => point.SlowRunCount)
            .ThenByDescending(point => point.AvgTotalLatencyMs)
            .ToList();

    /// <summary>
    /// Each task gets a rank that only controls ordering. Rank 0 is the most urgent.
    /// </summary>
    private static List<SxDiagAgentRecommendedTask> BuildTasks(
        List<SxDiagAgentRouteCluster> routes,
        List<SxDiagAgentCapabilityGap> capabilities,
        List<SxDiagAgentModelSlowPoint> models)
    {
        var tasks = new List<(int Rank, SxDiagAgentRecommendedTask Task)>();
        foreach (var route in routes)
        {
            // A route with any critical advisory or failed run ranks 0 and is labelled "critical".
            // Otherwise it ranks 1 and is labelled "high".
            int rank = route.CriticalCount > 0 || route.FailedRunCount > 0 ? 0 : 1;
            // The evidence count is the cluster's advisories plus its failed and slow runs. It
            // breaks ties within the same rank.
            int evidence = route.AdvisoryCount + route.FailedRunCount + route.SlowRunCount;
            tasks.Add((rank, new SxDiagAgentRecommendedTask(
                "route:" + route.Route,
                rank == 0 ? "critical" : "high",
                "route",
                "Fix agent problems on " + route.Route,
                $"{route.AdvisoryCount} advisories, {route.FailedRunCount} failed runs, {route.SlowRunCount} slow runs",
                route.Recommendation,
                Route: route.Route,
                EvidenceCount: evidence)));
        }

        foreach (var gap in capabilities)
        {
            // A critical capability gap ranks 1, level with non-critical routes. A warning-only
            // gap ranks 2.
            int rank = gap.Severity == "critical" ? 1 : 2;
            tasks.Add((rank, new SxDiagAgentRecommendedTask(
                "capability:" + gap.CapabilityId,
                rank == 1 ? "high" : "medium",
                "capability",
                "Close the capability gap " + gap.CapabilityId,
                $"{gap.AdvisoryCount} advisories on {gap.Routes.Count} routes",
                gap.Recommendation,
                Route: gap.Routes.FirstOrDefault(),
                CapabilityId: gap.CapabilityId,
                EvidenceCount: gap.AdvisoryCount)));
        }

        foreach (var model in models)
        {
            // A model with failed runs ranks 1. A slow-only model ranks 2 and carries the label
            // "slow".
            int rank = model.FailedRunCount > 0 ? 1 : 2;
            string id = model.ProviderId + "/" + model.ModelId;
            tasks.Add((rank, new SxDiagAgentRecommendedTask(
                "model:" + id,
                rank == 1 ? "high" : "slow",
                "model",
                (model.FailedRunCount > 0 ? "Investigate failing model " : "Speed up slow model ") + id,
                $"{model.RunCount} runs, {model.FailedRunCount} failed, {model.SlowRunCount} slow",
                model.Recommendation,
                Model: id,
                EvidenceCount: model.FailedRunCount + model.SlowRunCount)));
        }

        // Because ordering is by rank first, a critical route precedes every capability and model
        // task regardless of evidence. Ties then go to more evidence, then to the ordinal id.
        return tasks
            .OrderBy(item => item.Rank)
            .ThenByDescending(item => item.Task.EvidenceCount)
            .ThenBy(item => item.Task.Id, StringComparer.Ordinal)
            .Select(item => item.Task)
            .ToList();
    }

    /// <summary>
    /// Advisory severity is normalised and run status is trimmed and lower-cased, so both kinds
    /// appear with comparable labels. A null Title falls back to Code, but a blank Title does not.
    /// </summary>
    private static List<SxDiagAgentRecentFailure> BuildRecentFailures(
        List<DiagnosticsAdvisoryRecord> failureAdvisories,
        List<DiagnosticsAgentRunTelemetryRecord> failedRuns) =>
        failureAdvisories
            .Select(record => new SxDiagAgentRecentFailure(
                "advisory",
                record.TimestampUtc,
                DiagnosticsAdvisoryLogService.NormalizeSeverity(record.Severity),
                record.Title ?? record.Code,
                NonBlank(record.Route) ?? NonBlank(record.Path),
                null,
                record.Need))
            .Concat(failedRuns.Select(run => new SxDiagAgentRecentFailure(
                "run",
                run.TimestampUtc,
                run.TerminalStatus?.Trim().ToLowerInvariant(),
                run.UserGoal,
                NonBlank(run.Route),
                ModelOf(run),
                run.Error ?? run.RouteDegradeReason)))
            .OrderByDescending(failure => failure.TimestampUtc)
            .Take(RecentFailureLimit)
            .ToList();
}
