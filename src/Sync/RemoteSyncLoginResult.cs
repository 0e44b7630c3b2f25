namespace BrinoRex.App.Sync;

/// <summary>
/// Result of starting an interactive remote login/link flow.
/// Implementations may either complete interactively or require a full-page redirect.
/// </summary>
public sealed record RemoteSyncLoginResult
{
    public bool Success { get; init; }

    /// <summary>
    /// When set, the caller must navigate to ReturnUrl, and Success is not final yet.
    /// </summary>
    public bool RequiresRedirect { get; init; }

    public bool IsCanceled { get; init; }

    /// <summary>
    /// Indicates that <see cref="IsCanceled"/> came from the local signed-in user
    /// dismissing the interactive auth affordance.
    /// </summary>
    public bool UserInitiatedCancellation { get; init; }

    public string? LocalUserId { get; init; }

    public string? SyncUserId { get; init; }

    public string? ReturnUrl { get; init; }

    public string? ErrorMessage { get; init; }
}
