/*
 * Immutable record holding one route's advisory, warning, critical, failed-run and slow-run counts
 * plus codes.
 */
namespace BrinoRex.App.Views.Diagnostics;

/// <summary>
/// Record equality compares Codes by list reference.
/// </summary>
public sealed record SxDiagAgentRouteCluster(string Route, int AdvisoryCount, int WarningCount, int CriticalCount, int FailedRunCount, int SlowRunCount, DateTimeOffset LastSeenUtc, IReadOnlyList<string> Codes, string Recommendation);
