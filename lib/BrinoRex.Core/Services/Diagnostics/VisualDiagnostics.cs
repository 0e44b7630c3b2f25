namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>A capture mode (for example "appWindow" or "webView").</summary>
public sealed record VisualCaptureModeInfo(string Id, string Name, string Description, bool IsSupported);

/// <summary>What the visual diagnostics device can do.</summary>
public sealed record VisualDiagnosticsCapabilities
{
    public bool IsSupported { get; init; }
    public IReadOnlyList<VisualCaptureModeInfo> Modes { get; init; } = [];
    public IReadOnlyList<string>? SupportedRecordingFormats { get; init; }
    public int? MinFrameRate { get; init; }
    public int? MaxFrameRate { get; init; }
    public int? RecommendedFrameRate { get; init; }
    public string? PerformanceNote { get; init; }
}

/// <summary>A screenshot request; width and height ask for a size (the device's own when null).</summary>
public sealed record VisualScreenshotRequest(string? CaptureMode = null, int? Width = null, int? Height = null);

/// <summary>A screenshot taken (or why not).</summary>
public sealed record VisualScreenshotResult
{
    public bool Succeeded { get; init; }
    public string? Error { get; init; }
    public string? FilePath { get; init; }
    public string ContentType { get; init; } = "image/png";
    public string Mode { get; init; } = "";
    public long? SizeBytes { get; init; }
    public int? Width { get; init; }
    public int? Height { get; init; }
}

/// <summary>A request to start a low frame-rate recording.</summary>
public sealed record VisualRecordingStartRequest(string? CaptureMode = null, int FramesPerSecond = 5, string? PlaybackFormat = null, int? Width = null, int? Height = null);

/// <summary>A recording started (or why not).</summary>
public sealed record VisualRecordingStartResult
{
    public bool Succeeded { get; init; }
    public string? Error { get; init; }
    public string? RecordingId { get; init; }
    public string? PlaybackFormat { get; init; }
    public string Mode { get; init; } = "";
}

/// <summary>A request to stop a recording.</summary>
public sealed record VisualRecordingStopRequest(string RecordingId);

/// <summary>One recorded frame.</summary>
public sealed record VisualRecordingFrame(int Index, DateTimeOffset TimestampUtc);

/// <summary>A stopped recording with its playback file (or why not).</summary>
public sealed record VisualRecordingResult
{
    public bool Succeeded { get; init; }
    public string? Error { get; init; }
    public string? RecordingId { get; init; }
    public string? PlaybackFilePath { get; init; }
    public string PlaybackContentType { get; init; } = "";
    public string PlaybackFormat { get; init; } = "";
    public string Mode { get; init; } = "";
    public long? PlaybackSizeBytes { get; init; }
    public IReadOnlyList<VisualRecordingFrame> Frames { get; init; } = [];
    public DateTimeOffset? StartedAt { get; init; }
    public DateTimeOffset? StoppedAt { get; init; }
}

/// <summary>
/// Screen capture of the app: screenshots and low frame-rate recordings written as files under the
/// diagnostics folder (the diagnostics endpoint serves them).
/// </summary>
public interface IVisualDiagnosticsService
{
    Task<VisualDiagnosticsCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default);

    Task<VisualScreenshotResult> CaptureScreenshotAsync(VisualScreenshotRequest request, CancellationToken cancellationToken = default);

    Task<VisualRecordingStartResult> StartRecordingAsync(VisualRecordingStartRequest request, CancellationToken cancellationToken = default);

    Task<VisualRecordingResult> StopRecordingAsync(VisualRecordingStopRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// <see cref="IVisualDiagnosticsService"/> of a platform without screen capture: unsupported, every
/// operation fails with a reason.
/// </summary>
public sealed class NullVisualDiagnosticsService : IVisualDiagnosticsService
{
    private const string Reason = "Visual diagnostics are not available on this platform.";

    public Task<VisualDiagnosticsCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new VisualDiagnosticsCapabilities { IsSupported = false, PerformanceNote = Reason });

    public Task<VisualScreenshotResult> CaptureScreenshotAsync(VisualScreenshotRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new VisualScreenshotResult { Succeeded = false, Error = Reason, Mode = request.CaptureMode ?? "" });

    public Task<VisualRecordingStartResult> StartRecordingAsync(VisualRecordingStartRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new VisualRecordingStartResult { Succeeded = false, Error = Reason, Mode = request.CaptureMode ?? "" });

    public Task<VisualRecordingResult> StopRecordingAsync(VisualRecordingStopRequest request, CancellationToken cancellationToken = default) =>
        Task.FromResult(new VisualRecordingResult { Succeeded = false, Error = Reason, RecordingId = request.RecordingId });
}
