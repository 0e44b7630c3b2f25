using System.Diagnostics;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// One HTTP request the program made.
/// </summary>
public sealed record NetworkRequestEntry(
    DateTimeOffset Timestamp,
    string Method,
    string Url,
    int? StatusCode,
    string? Error,
    double DurationMs,
    long? ResponseSizeBytes);

/// <summary>
/// The program's own HTTP traffic, kept in a bounded in-memory buffer.
/// </summary>
public interface INetworkMonitorService
{
    /// <summary>Raised when a request completes or fails; may be raised on any thread.</summary>
    event Action<NetworkRequestEntry>? OnRequestCompleted;

    /// <summary>Gets the number of requests kept.</summary>
    int Count { get; }

    /// <summary>Returns the kept requests, newest first.</summary>
    IReadOnlyList<NetworkRequestEntry> GetRequests();

    /// <summary>Adds a completed request.</summary>
    void Record(NetworkRequestEntry entry);

    /// <summary>Forgets every kept request.</summary>
    void Clear();
}

/// <summary>
/// Default <see cref="INetworkMonitorService"/>; <see cref="NetworkMonitorHandler"/> feeds it.
/// </summary>
public sealed class NetworkMonitorService : INetworkMonitorService
{
    private readonly NewestFirstBuffer<NetworkRequestEntry> _entries;

    public NetworkMonitorService(DiagnosticsOptions? options = null)
    {
        _entries = new NewestFirstBuffer<NetworkRequestEntry>(options?.MaxNetworkEntries ?? 500);
    }

    /// <inheritdoc />
    public event Action<NetworkRequestEntry>? OnRequestCompleted;

    /// <inheritdoc />
    public int Count => _entries.Count;

    /// <inheritdoc />
    public IReadOnlyList<NetworkRequestEntry> GetRequests()
    {
        return _entries.Snapshot();
    }

    /// <inheritdoc />
    public void Record(NetworkRequestEntry entry)
    {
        _entries.Add(entry);
        OnRequestCompleted?.Invoke(entry);
    }

    /// <inheritdoc />
    public void Clear() => _entries.Clear();
}

/// <summary>
/// The handler the host adds to every HttpClient pipeline: times each request and records method,
/// URL, status, duration and response size in <see cref="INetworkMonitorService"/>; a reply without
/// Content-Length (chunked) is read into its buffer first, so its size is known.
/// </summary>
public sealed class NetworkMonitorHandler(INetworkMonitorService monitor) : DelegatingHandler
{
    /// <inheritdoc />
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.Now;
        long startTicks = Stopwatch.GetTimestamp();
        string url = request.RequestUri?.ToString() ?? "";
        try
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.Content.Headers.ContentLength is null)
            {
                await response.Content.LoadIntoBufferAsync(cancellationToken).ConfigureAwait(false);
            }

            monitor.Record(new NetworkRequestEntry(
                started,
                request.Method.Method,
                url,
                (int)response.StatusCode,
                null,
                Stopwatch.GetElapsedTime(startTicks).TotalMilliseconds,
                response.Content.Headers.ContentLength));
            return response;
        }
        catch (Exception ex)
        {
            monitor.Record(new NetworkRequestEntry(
                started,
                request.Method.Method,
                url,
                null,
                ex.Message,
                Stopwatch.GetElapsedTime(startTicks).TotalMilliseconds,
                null));
            throw;
        }
    }
}
