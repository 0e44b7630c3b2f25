namespace BrinoRex.Identity;

/// <summary>
/// Starts the remote account's e-mail flows (verify, change) on the auth server.
/// </summary>
public interface ISyncEmailActionService
{
    /// <summary>Starts e-mail verification; <paramref name="returnUrl"/> is where a redirect flow returns.</summary>
    Task<SyncEmailActionResult> BeginVerifyEmailAsync(string? returnUrl = null, CancellationToken cancellationToken = default);

    /// <summary>Starts the e-mail change flow.</summary>
    Task<SyncEmailActionResult> BeginChangeEmailAsync(string? returnUrl = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// The outcome of an e-mail action.
/// </summary>
public sealed class SyncEmailActionResult
{
    /// <summary>Gets or sets whether the action was started.</summary>
    public bool Success { get; set; }

    /// <summary>Gets or sets whether it was cancelled.</summary>
    public bool IsCanceled { get; set; }

    /// <summary>Gets or sets whether the flow continues after a browser redirect.</summary>
    public bool RequiresRedirect { get; set; }

    /// <summary>Gets or sets the error text of a failure.</summary>
    public string? ErrorMessage { get; set; }
}
