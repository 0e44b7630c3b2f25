namespace BrinoRex.Identity;

/// <summary>
/// Binds the current local user to an account on the active server (interactive sign-in).
/// </summary>
public interface IRemoteIdentityBindingService
{
    /// <summary>Starts the interactive sign-in; <paramref name="returnUrl"/> is where a redirect flow returns.</summary>
    Task<RemoteIdentityBindingResult> BeginInteractiveBindingAsync(string? returnUrl = null);

    /// <summary>Finishes a redirect flow from the callback's query parameters.</summary>
    Task<RemoteIdentityBindingResult> CompleteInteractiveBindingAsync(IReadOnlyDictionary<string, string?> parameters);

    /// <summary>Tells whether a server is active and whether signing in to it is possible.</summary>
    Task<RemoteIdentityBindingAvailability> GetBindingAvailabilityAsync();
}

/// <summary>
/// The outcome of a remote binding attempt.
/// </summary>
public sealed class RemoteIdentityBindingResult
{
    /// <summary>Gets or sets whether the local user is now bound.</summary>
    public bool Success { get; set; }

    /// <summary>Gets or sets whether the flow continues after a browser redirect.</summary>
    public bool RequiresRedirect { get; set; }

    /// <summary>Gets or sets whether the flow was cancelled.</summary>
    public bool IsCanceled { get; set; }

    /// <summary>Gets or sets whether the person cancelled it themselves.</summary>
    public bool UserInitiatedCancellation { get; set; }

    /// <summary>Gets or sets where to go after the flow.</summary>
    public string? ReturnUrl { get; set; }

    /// <summary>Gets or sets the error text of a failure.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Gets or sets the canonical sync user id the local user was bound to.</summary>
    public string? CanonicalSyncUserId { get; set; }
}

/// <summary>
/// Whether binding to a remote account can be offered now.
/// </summary>
public sealed class RemoteIdentityBindingAvailability
{
    /// <summary>Gets or sets whether a server profile is active.</summary>
    public bool HasActiveServer { get; set; }

    /// <summary>Gets or sets whether the active server lets the user sign in.</summary>
    public bool CanSignIn { get; set; }

    /// <summary>Gets or sets why binding is not possible, when it is not.</summary>
    public string? Reason { get; set; }
}
