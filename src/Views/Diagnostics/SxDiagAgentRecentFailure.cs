/*
 * Immutable record for one recent agent failure: its kind and timestamp, plus optional status,
 * summary, route, model and error text.
 */
using System;

namespace BrinoRex.App.Views.Diagnostics;

public sealed record SxDiagAgentRecentFailure(
    string Kind,
    DateTimeOffset TimestampUtc,
    string? Status,
    string? Summary,
    string? Route,
    string? Model,
    string? Error);
