/*
 * Immutable record for one recommended task; every field except EvidenceCount is nullable.
 */
namespace BrinoRex.App.Views.Diagnostics;

/// <summary>
/// The last four parameters are optional; omitted ones become null or zero.
/// </summary>
public sealed record SxDiagAgentRecommendedTask(string? Id, string? Priority, string? Category, string? Title, string? Evidence, string? Recommendation, string? Route = null, string? CapabilityId = null, string? Model = null, int EvidenceCount = 0);
