namespace BrinoRex.Core.Sync;

/// <summary>
/// The outcome of one sync run.
/// </summary>
public sealed class SyncResult
{
    /// <summary>Gets whether the run finished without error.</summary>
    public bool Success { get; init; }

    /// <summary>Gets the error text of a failed run.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Gets how many local changes were sent to the server.</summary>
    public int PushedCount { get; init; }

    /// <summary>Gets how many remote changes were applied locally.</summary>
    public int PulledCount { get; init; }

    /// <summary>Gets when the run finished.</summary>
    public DateTimeOffset CompletedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>A successful run.</summary>
    public static SyncResult Succeeded(int pushedCount, int pulledCount) =>
        new() { Success = true, PushedCount = pushedCount, PulledCount = pulledCount };

    /// <summary>A failed run.</summary>
    public static SyncResult Failed(string errorMessage, int pushedCount = 0, int pulledCount = 0) =>
        new() { Success = false, ErrorMessage = errorMessage, PushedCount = pushedCount, PulledCount = pulledCount };
}
