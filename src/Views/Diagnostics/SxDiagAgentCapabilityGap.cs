/*
 * Immutable record summarizing one capability's advisories, routes, codes and recommendation.
 */
namespace BrinoRex.App.Views.Diagnostics;

/// <summary>
/// Record equality compares the Routes and Codes lists by reference, not by contents.
/// </summary>
public sealed record SxDiagAgentCapabilityGap(string CapabilityId, int AdvisoryCount, string Severity, DateTimeOffset LastSeenUtc, IReadOnlyList<string> Routes, IReadOnlyList<string> Codes, string Recommendation);
