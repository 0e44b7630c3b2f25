namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>What the virtual input device can do.</summary>
public sealed record VirtualInputCapabilities(bool IsSupported, string? Reason = null, IReadOnlyList<string>? ActionTypes = null);

/// <summary>
/// Where an input action points: kind "point" (X, Y), "active" (the focused element), or
/// "element" (Selector).
/// </summary>
public sealed record VirtualInputTarget(string Kind = "point", double? X = null, double? Y = null, string? Selector = null);

/// <summary>
/// One input action: type pointer, click, double-click, scroll, drag, key or text.
/// </summary>
public sealed record VirtualInputActionRequest(string Type)
{
    public string? Mode { get; init; }
    public bool? Visual { get; init; }
    public int? VisualDurationMs { get; init; }
    public VirtualInputTarget? Target { get; init; }
    public VirtualInputTarget? From { get; init; }
    public VirtualInputTarget? To { get; init; }
    public double? DeltaX { get; init; }
    public double? DeltaY { get; init; }
    public int? Steps { get; init; }
    public string? Key { get; init; }
    public string? Text { get; init; }
    public int? DelayMs { get; init; }
}

/// <summary>A sequence of input actions run one after another.</summary>
public sealed record VirtualInputSequenceRequest
{
    public bool? Visual { get; init; }
    public int? VisualDurationMs { get; init; }
    public string? Mode { get; init; }
    public int? DefaultDelayMs { get; init; }
    public IReadOnlyList<VirtualInputActionRequest> Actions { get; init; } = [];
}

/// <summary>The result of one input action.</summary>
public sealed record VirtualInputActionResult
{
    public bool Succeeded { get; init; }
    public string? Error { get; init; }
    public string Type { get; init; } = "";
    public string? Mode { get; init; }
    public double? PointerX { get; init; }
    public double? PointerY { get; init; }
    public DateTimeOffset PerformedAtUtc { get; init; }
    public string? Detail { get; init; }
}

/// <summary>The result of a sequence; it stops at the first failed action.</summary>
public sealed record VirtualInputSequenceResult
{
    public bool Succeeded { get; init; }
    public string? Error { get; init; }
    public IReadOnlyList<VirtualInputActionResult> Results { get; init; } = [];
}

/// <summary>A request to list input targets, optionally matching <paramref name="Query"/>.</summary>
public sealed record VirtualInputTargetsRequest(string? Query = null);

/// <summary>One input target.</summary>
public sealed record VirtualInputTargetInfo(string Kind, string Name, string? Description = null, double? X = null, double? Y = null);

/// <summary>The targets found.</summary>
public sealed record VirtualInputTargetsResult
{
    public bool Succeeded { get; init; }
    public string? Error { get; init; }
    public IReadOnlyList<VirtualInputTargetInfo> Targets { get; init; } = [];
}

/// <summary>
/// Synthesized pointer and keyboard input for automated checks and demonstrations.
/// </summary>
public interface IVirtualInputService
{
    Task<VirtualInputCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default);

    Task<VirtualInputActionResult> ExecuteAsync(VirtualInputActionRequest request, CancellationToken cancellationToken = default);

    Task<VirtualInputSequenceResult> ExecuteSequenceAsync(VirtualInputSequenceRequest request, CancellationToken cancellationToken = default);

    Task<VirtualInputTargetsResult> ListTargetsAsync(VirtualInputTargetsRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// <see cref="IVirtualInputService"/> of a platform without virtual input: unsupported, every
/// operation fails with a reason.
/// </summary>
public sealed class NullVirtualInputService : IVirtualInputService
{
    private const string Reason = "Virtual input is not available on this platform.";

    public Task<VirtualInputCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new VirtualInputCapabilities(false, Reason));

    public Task<VirtualInputActionResult> ExecuteAsync(VirtualInputActionRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new VirtualInputActionResult { Succeeded = false, Error = Reason, Type = request.Type, PerformedAtUtc = DateTimeOffset.UtcNow });

    public Task<VirtualInputSequenceResult> ExecuteSequenceAsync(VirtualInputSequenceRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new VirtualInputSequenceResult { Succeeded = false, Error = Reason });

    public Task<VirtualInputTargetsResult> ListTargetsAsync(VirtualInputTargetsRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new VirtualInputTargetsResult { Succeeded = false, Error = Reason });
}
