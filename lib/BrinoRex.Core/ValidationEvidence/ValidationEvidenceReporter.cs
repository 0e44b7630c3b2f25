using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace BrinoRex.Core.ValidationEvidence;

/// <summary>
/// Default <see cref="IValidationEvidenceReporter"/>: keeps items in <see cref="ValidationEvidenceQueueStore"/>
/// and posts them as <c>{ sentAtUtc, items: [...] }</c> to the batch endpoint; the server answers
/// <c>{ acknowledged, acknowledgedIds }</c> and acknowledged items leave the queue.
/// </summary>
public sealed class ValidationEvidenceReporter : IValidationEvidenceReporter
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly ValidationEvidenceQueueStore _store;
    private readonly IValidationEvidenceEndpointProvider? _endpoints;
    private readonly IValidationEvidenceAuthorizationProvider? _authorization;
    private readonly IHttpClientFactory _httpClients;
    private readonly ValidationEvidenceOptions _options;
    private readonly ILogger _logger;

    public ValidationEvidenceReporter(
        ValidationEvidenceQueueStore store,
        IHttpClientFactory httpClients,
        IOptions<ValidationEvidenceOptions> options,
        IValidationEvidenceEndpointProvider? endpoints = null,
        IValidationEvidenceAuthorizationProvider? authorization = null,
        ILogger<ValidationEvidenceReporter>? logger = null)
    {
        _store = store;
        _httpClients = httpClients;
        _options = options.Value;
        _endpoints = endpoints;
        _authorization = authorization;
        _logger = logger ?? (ILogger)NullLogger.Instance;
    }

    /// <inheritdoc />
    public Task<bool> RecordAsync(
        string domain,
        string capability,
        string protocol,
        ValidationEvidenceOutcome outcome,
        double? durationMs = null,
        string? detail = null,
        CancellationToken cancellationToken = default)
    {
        // Each item gets a fresh id and an attempt count of 0. When the user has not opted in,
        // nothing is queued and the task yields false.
        var item = new ValidationEvidenceItem(Guid.NewGuid().ToString("N"), domain, capability, protocol, DateTimeOffset.UtcNow, outcome, 0, durationMs, detail);
        return _store.UpdateAsync(state =>
        {
            if (!state.OptedIn)
            {
                return false;
            }

            state.Queue.Add(item);
            return true;
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<ValidationEvidenceStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var endpoint = await TryGetEndpointAsync(cancellationToken).ConfigureAwait(false);
        // The endpoint is read before the store. The queue is listed newest first.
        return await _store.ReadAsync(state => new ValidationEvidenceStatus(
            state.OptedIn,
            endpoint is not null,
            _authorization?.IsConfigured == true,
            state.Queue.Count,
            state.LastForegroundFlushUtc,
            state.RecentUpload,
            state.Queue.AsEnumerable().Reverse().ToList(),
            _options.PrivacyLabel), cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task SetOptInAsync(bool optedIn, CancellationToken cancellationToken = default) =>
        _store.UpdateAsync(state => state.OptedIn = optedIn, cancellationToken);

    /// <inheritdoc />
    public async Task<ValidationEvidenceUploadResult?> FlushAsync(CancellationToken cancellationToken = default)
    {
        // Oldest items go first; a MaxBatchSize below 1 is treated as 1. Not opted in gives an
        // empty batch, so nothing is sent or recorded.
        var batch = await _store.ReadAsync(
            state => state.OptedIn ? state.Queue.Take(Math.Max(1, _options.MaxBatchSize)).ToList() : [],
            cancellationToken).ConfigureAwait(false);
        if (batch.Count == 0)
        {
            return null;
        }

        var attemptedAt = DateTimeOffset.UtcNow;
        var endpoint = await TryGetEndpointAsync(cancellationToken).ConfigureAwait(false);
        if (endpoint is null)
        {
            // A missing endpoint still counts as an attempt: the batch's attempt counts rise and
            // the failure is kept as the recent upload.
            return await SaveResultAsync(batch, [], new ValidationEvidenceUploadResult(false, 0, attemptedAt, "No validation-evidence endpoint is configured."), cancellationToken).ConfigureAwait(false);
        }

        HashSet<string> acknowledged;
        try
        {
            acknowledged = await PostAsync(endpoint, batch, retryOnUnauthorized: true, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Cancellation propagates and records nothing. Any other failure is logged and stored
            // with its message, and the batch stays queued.
            _logger.LogWarning(ex, "Validation evidence upload to {Endpoint} failed", endpoint);
            return await SaveResultAsync(batch, [], new ValidationEvidenceUploadResult(false, 0, attemptedAt, ex.Message), cancellationToken).ConfigureAwait(false);
        }

        var result = new ValidationEvidenceUploadResult(true, acknowledged.Count, attemptedAt);
        return await SaveResultAsync(batch, acknowledged, result, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public Task DeleteLocalEvidenceAsync(CancellationToken cancellationToken = default) =>
        _store.UpdateAsync(state =>
        {
            state.Queue.Clear();
            state.RecentUpload = null;
            return true;
        }, cancellationToken);

    private async Task<HashSet<string>> PostAsync(Uri endpoint, List<ValidationEvidenceItem> batch, bool retryOnUnauthorized, CancellationToken cancellationToken)
    {
        // The request is rebuilt on each call, since an HttpRequestMessage cannot be sent twice.
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = JsonContent.Create(new { sentAtUtc = DateTimeOffset.UtcNow, items = batch }, options: JsonOptions)
        };
        if (_authorization is not null)
        {
            request.Headers.Authorization = await _authorization.GetAuthorizationAsync(cancellationToken).ConfigureAwait(false);
        }

        var client = _httpClients.CreateClient(ValidationEvidenceOptions.HttpClientName);
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // A 401 invalidates the cached token and retries once with a fresh one; a second 401 ends
        // as a failure below.
        if (response.StatusCode == HttpStatusCode.Unauthorized && retryOnUnauthorized && _authorization is not null)
        {
            _authorization.Invalidate();
            return await PostAsync(endpoint, batch, retryOnUnauthorized: false, cancellationToken).ConfigureAwait(false);
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.", null, response.StatusCode);
        }

        // Only ids from this batch count, compared ordinally. A reply without a list acknowledges
        // nothing, and the upload still reports success with 0.
        var ack = await response.Content.ReadFromJsonAsync<BatchAcknowledgement>(JsonOptions, cancellationToken).ConfigureAwait(false);
        return ack?.AcknowledgedIds is { } ids
            ? ids.Intersect(batch.Select(item => item.Id), StringComparer.Ordinal).ToHashSet(StringComparer.Ordinal)
            : [];
    }

    private Task<ValidationEvidenceUploadResult> SaveResultAsync(
        List<ValidationEvidenceItem> batch,
        HashSet<string> acknowledged,
        ValidationEvidenceUploadResult result,
        CancellationToken cancellationToken)
    {
        // Acknowledged items are removed first. Only the rest of this batch gets its attempt count
        // raised; items queued during the upload are left alone.
        var attempted = batch.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        return _store.UpdateAsync(state =>
        {
            state.Queue.RemoveAll(item => acknowledged.Contains(item.Id));
            for (int i = 0; i < state.Queue.Count; i++)
            {
                if (attempted.Contains(state.Queue[i].Id))
                {
                    state.Queue[i] = state.Queue[i] with { AttemptCount = state.Queue[i].AttemptCount + 1 };
                }
            }

            state.RecentUpload = result;
            // Set on failed attempts too, so it marks the last try rather than the last success.
            state.LastForegroundFlushUtc = result.AttemptedAtUtc;
            return result;
        }, cancellationToken);
    }

    private async Task<Uri?> TryGetEndpointAsync(CancellationToken cancellationToken)
    {
        if (_endpoints is null)
        {
            return null;
        }

        try
        {
            return await _endpoints.GetBatchEndpointAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "The validation-evidence endpoint could not be read");
            return null;
        }
    }

    private sealed record BatchAcknowledgement(int Acknowledged, List<string>? AcknowledgedIds);
}
