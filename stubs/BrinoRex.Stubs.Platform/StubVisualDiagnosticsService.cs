// Stand-in for screen capture (IVisualDiagnosticsService): there is no screen to read here, so a
// screenshot is a blank PNG of the asked size, and a recording is a list of frame times with one blank
// PNG as its playback file. Files go to "visual" under the diagnostics folder, where the diagnostics
// endpoint's /api/diag/artifacts route serves them.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.Stubs.Platform;

/// <summary>
/// Screen-capture stand-in: blank PNG frames of the asked size (default 1280x720).
/// </summary>
public sealed class StubVisualDiagnosticsService(DiagnosticsOptions options) : IVisualDiagnosticsService
{
    /// <summary>Size used when a request asks for none.</summary>
    public const int DefaultWidth = 1280, DefaultHeight = 720;

    private const int MaxSide = 8192;
    private readonly ConcurrentDictionary<string, Recording> _recordings = new();

    private string Folder => Path.Combine(options.DataDirectory, "visual");

    /// <inheritdoc />
    public Task<VisualDiagnosticsCapabilities> GetCapabilitiesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new VisualDiagnosticsCapabilities
        {
            IsSupported = true,
            Modes =
            [
                new("appWindow", "App window", "Stand-in: a blank frame of the asked size.", true),
                new("webView", "Web view", "Stand-in: a blank frame of the asked size.", true),
            ],
            SupportedRecordingFormats = ["apng"],
            MinFrameRate = 1,
            MaxFrameRate = 30,
            RecommendedFrameRate = 5,
            PerformanceNote = "Stand-in device: frames are blank PNG images."
        });

    /// <inheritdoc />
    public async Task<VisualScreenshotResult> CaptureScreenshotAsync(VisualScreenshotRequest request, CancellationToken cancellationToken = default)
    {
        string mode = request.CaptureMode ?? "appWindow";
        if (!TryGetSize(request.Width, request.Height, out int width, out int height, out string? error))
        {
            return new VisualScreenshotResult { Succeeded = false, Error = error, Mode = mode };
        }

        string path = Path.Combine(Folder, $"screenshot-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss-fff}.png");
        long size = await WriteBlankPngAsync(path, width, height, cancellationToken).ConfigureAwait(false);
        return new VisualScreenshotResult
        {
            Succeeded = true,
            FilePath = path,
            ContentType = "image/png",
            Mode = mode,
            SizeBytes = size,
            Width = width,
            Height = height
        };
    }

    /// <inheritdoc />
    public Task<VisualRecordingStartResult> StartRecordingAsync(VisualRecordingStartRequest request, CancellationToken cancellationToken = default)
    {
        string mode = request.CaptureMode ?? "appWindow";
        if (!TryGetSize(request.Width, request.Height, out int width, out int height, out string? error))
        {
            return Task.FromResult(new VisualRecordingStartResult { Succeeded = false, Error = error, Mode = mode });
        }

        string id = "rec-" + Guid.NewGuid().ToString("N")[..8];
        _recordings[id] = new Recording(mode, Math.Clamp(request.FramesPerSecond, 1, 30), width, height, DateTimeOffset.UtcNow);
        return Task.FromResult(new VisualRecordingStartResult { Succeeded = true, RecordingId = id, PlaybackFormat = "apng", Mode = mode });
    }

    /// <inheritdoc />
    public async Task<VisualRecordingResult> StopRecordingAsync(VisualRecordingStopRequest request, CancellationToken cancellationToken = default)
    {
        if (!_recordings.TryRemove(request.RecordingId, out var recording))
        {
            return new VisualRecordingResult { Succeeded = false, Error = $"No active recording '{request.RecordingId}'.", RecordingId = request.RecordingId };
        }

        var stopped = DateTimeOffset.UtcNow;
        // The stub captures no frames. It only computes frame times from the elapsed time. At 5
        // fps, stopping after 2.5 s gives 2.5 × 5 = 12.5, cut to 12 frames, and stopping after
        // less than 0.2 s still gives one frame.
        int frameCount = Math.Max(1, (int)((stopped - recording.StartedAt).TotalSeconds * recording.FramesPerSecond));
        var frames = Enumerable.Range(0, frameCount)
            .Select(i => new VisualRecordingFrame(i, recording.StartedAt + TimeSpan.FromSeconds((double)i / recording.FramesPerSecond)))
            .ToList();
        string path = Path.Combine(Folder, $"{request.RecordingId}.png");
        long size = await WriteBlankPngAsync(path, recording.Width, recording.Height, cancellationToken).ConfigureAwait(false);
        return new VisualRecordingResult
        {
            Succeeded = true,
            RecordingId = request.RecordingId,
            PlaybackFilePath = path,
            PlaybackContentType = "image/apng",
            PlaybackFormat = "apng",
            Mode = recording.Mode,
            PlaybackSizeBytes = size,
            Frames = frames,
            StartedAt = recording.StartedAt,
            StoppedAt = stopped
        };
    }

    private static bool TryGetSize(int? requestedWidth, int? requestedHeight, out int width, out int height, out string? error)
    {
        width = requestedWidth ?? DefaultWidth;
        height = requestedHeight ?? DefaultHeight;
        error = width is < 1 or > MaxSide || height is < 1 or > MaxSide ? $"A frame is 1 to {MaxSide} pixels a side." : null;
        return error is null;
    }

    /// <summary>Writes a white 8-bit greyscale PNG and returns its size in bytes.</summary>
    private static async Task<long> WriteBlankPngAsync(string path, int width, int height, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        // IHDR is width, height, bit depth, colour type, compression, filter and interlace. Every
        // byte after the depth stays 0.
        header[8] = 8; // bit depth; colour type 0 (greyscale), default compression, filter, no interlace

        using var pixels = new MemoryStream();
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
        {
            // Each scanline starts with its PNG filter-type byte. With 0 (none), the zlib stream
            // holds the raw 0xFF white samples.
            byte[] row = new byte[width + 1]; // filter byte 0, then white pixels
            Array.Fill(row, (byte)0xFF, 1, width);
            for (int y = 0; y < height; y++)
            {
                zlib.Write(row);
            }
        }

        await using var file = File.Create(path);
        file.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        WriteChunk(file, "IHDR", header);
        WriteChunk(file, "IDAT", pixels.ToArray());
        WriteChunk(file, "IEND", []);
        await file.FlushAsync(cancellationToken).ConfigureAwait(false);
        return file.Length;
    }

    private static void WriteChunk(Stream stream, string type, byte[] data)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        stream.Write(number);
        byte[] typeBytes = System.Text.Encoding.ASCII.GetBytes(type);
        stream.Write(typeBytes);
        stream.Write(data);
        // The PNG CRC-32 runs over the chunk type and data but not over the length. It starts at
        // all ones and is inverted at the end, which is why the type and data are fed through the
        // same running value.
        uint crc = Crc32(Crc32(0xFFFFFFFF, typeBytes), data) ^ 0xFFFFFFFF;
        BinaryPrimitives.WriteUInt32BigEndian(number, crc);
        stream.Write(number);
    }

    private static uint Crc32(uint crc, byte[] data)
    {
        foreach (byte b in data)
        {
            crc ^= b;
            for (int k = 0; k < 8; k++)
            {
                // 0xEDB88320 is the bit-reversed CRC-32 polynomial, processed one bit at a time
                // from the least significant bit.
                crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
        }

        return crc;
    }

    private sealed record Recording(string Mode, int FramesPerSecond, int Width, int Height, DateTimeOffset StartedAt);
}
