// Stand-in for virtual input (IVirtualInputService): there is no pointer or keyboard to drive here, so
// every action is checked, recorded (with where the pointer would be) and reported back.
using System.Collections.Concurrent;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Stubs.Platform;

/// <summary>
/// Virtual-input stand-in: records the actions it is given and reports them as performed.
/// </summary>
public sealed class StubVirtualInputService : IVirtualInputService
{
    private static readonly string[] ActionTypes = ["pointer", "move", "click", "double-click", "scroll", "drag", "key", "text"];
    private readonly ConcurrentQueue<VirtualInputActionResult> _performed = new();
    private double _pointerX;
    private double _pointerY;

    /// <summary>Gets every action performed so far, oldest first.</summary>
    public IReadOnlyList<VirtualInputActionResult> PerformedActions => _performed.ToArray();

    /// <inheritdoc />
    public Task<VirtualInputCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new VirtualInputCapabilities(true, "Stand-in device: actions are recorded, not performed.", ActionTypes));

    /// <inheritdoc />
    public Task<VirtualInputActionResult> ExecuteAsync(VirtualInputActionRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(Perform(request));

    /// <inheritdoc />
    public async Task<VirtualInputSequenceResult> ExecuteSequenceAsync(VirtualInputSequenceRequest request, CancellationToken cancellationToken = default)
    {
        var results = new List<VirtualInputActionResult>();
        foreach (var action in request.Actions)
        {
            var result = Perform(action);
            results.Add(result);
            if (!result.Succeeded)
            {
                return new VirtualInputSequenceResult { Succeeded = false, Error = $"Action {results.Count - 1}: {result.Error}", Results = results };
            }

            int delay = action.DelayMs ?? request.DefaultDelayMs ?? 0;
            if (delay > 0)
            {
                await Task.Delay(Math.Min(delay, 2000), cancellationToken).ConfigureAwait(false);
            }
        }

        return new VirtualInputSequenceResult { Succeeded = true, Results = results };
    }

    /// <inheritdoc />
    public Task<VirtualInputTargetsResult> ListTargetsAsync(VirtualInputTargetsRequest request, CancellationToken cancellationToken = default)
    {
        VirtualInputTargetInfo[] targets =
        [
            new("active", "Focused element", "The element that has the keyboard focus."),
            new("point", "Pointer", "The current pointer position.", _pointerX, _pointerY),
        ];
        var matching = targets
            .Where(target => string.IsNullOrWhiteSpace(request.Query)
                || target.Name.Contains(request.Query, StringComparison.OrdinalIgnoreCase)
                || target.Kind.Contains(request.Query, StringComparison.OrdinalIgnoreCase))
            .ToList();
        return Task.FromResult(new VirtualInputTargetsResult { Succeeded = true, Targets = matching });
    }

    /// <summary>
    /// Nothing is sent to a device here: an action only has its fields checked and is queued as
    /// performed. The pointer it reports is just the last point target it was given, starting at
    /// 0,0.
    /// </summary>
    private VirtualInputActionResult Perform(VirtualInputActionRequest request)
    {
        string type = request.Type?.Trim().ToLowerInvariant() ?? "";
        string? error = type switch
        {
            _ when !ActionTypes.Contains(type) => $"Unknown action type '{request.Type}'.",
            "drag" when request.From is null || request.To is null => "A drag needs \"from\" and \"to\".",
            "scroll" when request.DeltaX is null && request.DeltaY is null => "A scroll needs \"deltaX\" or \"deltaY\".",
            "key" when string.IsNullOrEmpty(request.Key) => "A key action needs \"key\".",
            "text" when request.Text is null => "A text action needs \"text\".",
            "pointer" or "move" or "click" or "double-click" when request.Target is null => $"A {type} needs \"target\".",
            _ => null
        };

        var destination = type == "drag" ? request.To : request.Target;
        // Only a point target with both coordinates moves the recorded pointer. An "active"
        // target, or any failed action, leaves it where it was.
        if (error is null && destination is { Kind: "point", X: { } x, Y: { } y })
        {
            _pointerX = x;
            _pointerY = y;
        }

        var result = new VirtualInputActionResult
        {
            Succeeded = error is null,
            Error = error,
            Type = type,
            Mode = request.Mode,
            PointerX = _pointerX,
            PointerY = _pointerY,
            PerformedAtUtc = DateTimeOffset.UtcNow,
            Detail = error is null ? "recorded" : null
        };
        if (error is null)
        {
            _performed.Enqueue(result);
        }

        return result;
    }
}
