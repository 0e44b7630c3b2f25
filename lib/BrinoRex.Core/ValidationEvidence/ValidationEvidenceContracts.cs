using System.Net.Http.Headers;

namespace BrinoRex.Core.ValidationEvidence;

/// <summary>
/// Supplies the data server's validation-evidence batch endpoint.
/// </summary>
public interface IValidationEvidenceEndpointProvider
{
    /// <summary>
    /// Returns the batch endpoint, or null when no endpoint is configured.
    /// </summary>
    ValueTask<Uri?> GetBatchEndpointAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The access-token seam of the validation-evidence collector. The remote sync session implements it,
/// so evidence uploads and sync share one token.
/// </summary>
public interface IValidationEvidenceAccessTokenProvider
{
    /// <summary>
    /// Returns the current access token for the data server, or null when there is no signed-in session.
    /// </summary>
    Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Supplies the Authorization header sent with evidence uploads.
/// </summary>
public interface IValidationEvidenceAuthorizationProvider
{
    /// <summary>
    /// Gets whether an authorization source exists at all (a token may still be missing).
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Returns the header to send, or null to send the upload without one.
    /// </summary>
    ValueTask<AuthenticationHeaderValue?> GetAuthorizationAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Forgets any cached credential, for example after the server answered 401.
    /// </summary>
    void Invalidate();
}

/// <summary>
/// Outcome of the validated operation an evidence item describes.
/// </summary>
public enum ValidationEvidenceOutcome
{
    /// <summary>The operation succeeded.</summary>
    Succeeded,

    /// <summary>The operation failed but the app recovered (retry, fallback, re-sign-in).</summary>
    RecoveryRequired,

    /// <summary>The operation failed.</summary>
    Failed
}

/// <summary>
/// One item of bounded operational metadata waiting in the local queue.
/// </summary>
/// <param name="Id">Unique id of the item; the server acknowledges items by it.</param>
/// <param name="Domain">Area of the app, such as "sync".</param>
/// <param name="Capability">What was validated, such as "push-changes".</param>
/// <param name="Protocol">Wire protocol or transport, such as "https".</param>
/// <param name="OccurredAtUtc">When the operation happened.</param>
/// <param name="Outcome">How it ended.</param>
/// <param name="AttemptCount">Upload attempts made for this item so far.</param>
/// <param name="DurationMs">Optional duration of the operation.</param>
/// <param name="Detail">Optional redacted trace; never credentials or user content.</param>
public sealed record ValidationEvidenceItem(
    string Id,
    string Domain,
    string Capability,
    string Protocol,
    DateTimeOffset OccurredAtUtc,
    ValidationEvidenceOutcome Outcome,
    int AttemptCount = 0,
    double? DurationMs = null,
    string? Detail = null);

/// <summary>
/// Result of the most recent upload attempt.
/// </summary>
public sealed record ValidationEvidenceUploadResult(
    bool Succeeded,
    int AcknowledgedCount,
    DateTimeOffset AttemptedAtUtc,
    string? FailureReason = null);

/// <summary>
/// What the diagnostics view shows about the local evidence queue.
/// </summary>
public sealed record ValidationEvidenceStatus(
    bool OptedIn,
    bool EndpointConfigured,
    bool AuthorizationConfigured,
    int QueueCount,
    DateTimeOffset? LastForegroundFlushUtc,
    ValidationEvidenceUploadResult? RecentUpload,
    IReadOnlyList<ValidationEvidenceItem> Queue,
    string PrivacyLabel);

/// <summary>
/// Records validation evidence into a persistent local queue and uploads it, when the user opted in,
/// to the data server's batch endpoint.
/// </summary>
public interface IValidationEvidenceReporter
{
    /// <summary>
    /// Adds one item to the local queue (only while opted in); returns whether it was kept.
    /// </summary>
    Task<bool> RecordAsync(
        string domain,
        string capability,
        string protocol,
        ValidationEvidenceOutcome outcome,
        double? durationMs = null,
        string? detail = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the opt-in, queue and last-upload state. Never throws for a missing endpoint or token.
    /// </summary>
    Task<ValidationEvidenceStatus> GetStatusAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Stores the opt-in choice.
    /// </summary>
    Task SetOptInAsync(bool optedIn, CancellationToken cancellationToken = default);

    /// <summary>
    /// Uploads the queue in batches; acknowledged items leave the queue. Returns null when nothing was
    /// attempted (opted out or empty queue), else the recorded result.
    /// </summary>
    Task<ValidationEvidenceUploadResult?> FlushAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes every locally queued item and the last upload result.
    /// </summary>
    Task DeleteLocalEvidenceAsync(CancellationToken cancellationToken = default);
}
