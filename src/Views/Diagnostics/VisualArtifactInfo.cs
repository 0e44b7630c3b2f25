/*
 * Describes a captured screenshot or recording in one shape for diagnostic views. Two factories
 * map the core service results into it, and derived flags decide which links exist and whether it
 * renders as video or image.
 */
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.App.Views.Diagnostics;

public sealed record VisualArtifactInfo(
    string Kind,
    string Path,
    string ContentType,
    string Format,
    string Mode,
    long? SizeBytes,
    int? Width,
    int? Height,
    int? FrameCount,
    double? EffectiveFrameRate,
    string? PreviewUrl,
    string? DownloadUrl)
{
    /// <summary>
    /// Null, empty and whitespace-only URLs all count as absent.
    /// </summary>
    public bool HasPreviewUrl => !string.IsNullOrWhiteSpace(PreviewUrl);

    public bool HasDownloadUrl => !string.IsNullOrWhiteSpace(DownloadUrl);

    /// <summary>
    /// Either the MIME type or the format marks a video, compared case-insensitively.
    /// </summary>
    public bool IsVideo =>
        string.Equals(ContentType, "video/mp4", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(Format, "mp4", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Video takes precedence, so an mp4 whose content type starts with image/ is not an image; a
    /// null ContentType falls through to the apng check.
    /// </summary>
    public bool IsImage =>
        !IsVideo &&
        (ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true ||
         string.Equals(Format, "apng", StringComparison.OrdinalIgnoreCase));

    public static VisualArtifactInfo FromScreenshot(
        VisualScreenshotResult result,
        string? previewUrl,
        string? downloadUrl)
    {
        // Screenshots always report png and no frame data; a null file path becomes an empty
        // string.
        return new VisualArtifactInfo(
            "screenshot",
            result.FilePath ?? "",
            result.ContentType,
            "png",
            result.Mode,
            result.SizeBytes,
            result.Width,
            result.Height,
            null,
            null,
            previewUrl,
            downloadUrl);
    }

    public static VisualArtifactInfo FromRecording(
        VisualRecordingResult result,
        double effectiveFrameRate,
        string? previewUrl,
        string? downloadUrl)
    {
        // Uses the playback file's fields, leaves width and height null, and takes the frame count
        // from result.Frames.
        return new VisualArtifactInfo(
            "recording",
            result.PlaybackFilePath ?? "",
            result.PlaybackContentType,
            result.PlaybackFormat,
            result.Mode,
            result.PlaybackSizeBytes,
            null,
            null,
            result.Frames.Count,
            effectiveFrameRate,
            previewUrl,
            downloadUrl);
    }
}
