/*
 * Finds the validation evidence upload endpoint from the active saved server profile. It also
 * registers that lookup and the cached authorization provider as scoped services before the
 * general evidence registration. Because both use TryAddScoped, a provider registered earlier for
 * either interface is kept.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using System.Threading.Tasks;
using BrinoRex.Core.ValidationEvidence;
using BrinoRex.Identity.ServerProfile;

namespace BrinoRex.App.ValidationEvidence;

/// <summary>
/// Uses the active saved server's data-server block for evidence exports.
/// </summary>
public sealed class ServerProfileValidationEvidenceEndpointProvider(IServerProfileService serverProfiles)
    : IValidationEvidenceEndpointProvider
{
    public async ValueTask<Uri?> GetBatchEndpointAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var url = (await serverProfiles.GetActiveProfileAsync().ConfigureAwait(false))?.DataServer?.Url;
        // A missing profile, a missing data-server block or a blank URL all give null instead of
        // an endpoint. Otherwise FromDataServer turns the URL into the batch endpoint.
        return string.IsNullOrWhiteSpace(url) ? null : ValidationEvidenceEndpoint.FromDataServer(url);
    }
}

public static class ValidationEvidenceServerProfileServiceCollectionExtensions
{
    public static IServiceCollection AddBrinoRexValidationEvidenceForCurrentServer(
        this IServiceCollection services,
        Action<ValidationEvidenceOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddScoped<IValidationEvidenceEndpointProvider, ServerProfileValidationEvidenceEndpointProvider>();
        services.TryAddScoped<IValidationEvidenceAuthorizationProvider, CachedValidationEvidenceAuthorizationProvider>();
        return services.AddBrinoRexValidationEvidence(configure);
    }
}
