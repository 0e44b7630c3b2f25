using System.Net.Http.Headers;
using Microsoft.Extensions.Options;

namespace BrinoRex.Core.ValidationEvidence;

/// <summary>
/// Bearer authorization from <see cref="IValidationEvidenceAccessTokenProvider"/>, with the token reused
/// for <see cref="ValidationEvidenceOptions.AuthorizationCacheDuration"/>. Without a token provider
/// uploads go without an Authorization header.
/// </summary>
public sealed class CachedValidationEvidenceAuthorizationProvider : IValidationEvidenceAuthorizationProvider
{
    private readonly IValidationEvidenceAccessTokenProvider? _tokens;
    private readonly TimeSpan _cacheDuration;
    private readonly TimeProvider _time;
    /// <summary>
    /// Null means a fetch is due. A fetched blank token is still cached and gives no header until
    /// it expires.
    /// </summary>
    private string? _token;
    private DateTimeOffset _fetchedAt;

    public CachedValidationEvidenceAuthorizationProvider(
        IOptions<ValidationEvidenceOptions> options,
        IValidationEvidenceAccessTokenProvider? tokens = null,
        TimeProvider? time = null)
    {
        _tokens = tokens;
        _cacheDuration = options.Value.AuthorizationCacheDuration;
        _time = time ?? TimeProvider.System;
    }

    /// <inheritdoc />
    public bool IsConfigured => _tokens is not null;

    /// <inheritdoc />
    public async ValueTask<AuthenticationHeaderValue?> GetAuthorizationAsync(CancellationToken cancellationToken = default)
    {
        if (_tokens is null)
        {
            return null;
        }

        var now = _time.GetUtcNow();
        // A token is reused for any request strictly before fetch time plus the cache duration; a
        // zero duration fetches every time.
        if (_token is null || now - _fetchedAt >= _cacheDuration)
        {
            _token = await _tokens.GetAccessTokenAsync(cancellationToken).ConfigureAwait(false);
            // Stamped with the time taken before the fetch, so the reuse period counts from the
            // request, not the reply.
            _fetchedAt = now;
        }

        return string.IsNullOrWhiteSpace(_token) ? null : new AuthenticationHeaderValue("Bearer", _token);
    }

    /// <inheritdoc />
    public void Invalidate() => _token = null;
}
