using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrinoRex.Core.ValidationEvidence;

/// <summary>
/// Registers the validation-evidence reporter.
/// </summary>
public static class ValidationEvidenceServiceCollectionExtensions
{
    /// <summary>
    /// Adds the options, the persistent queue (one per app) and the reporter (scoped, like the endpoint and
    /// authorization providers it reads). Providers registered earlier are kept.
    /// </summary>
    public static IServiceCollection AddBrinoRexValidationEvidence(
        this IServiceCollection services,
        Action<ValidationEvidenceOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        var optionsBuilder = services.AddOptions<ValidationEvidenceOptions>();
        if (configure is not null)
        {
            optionsBuilder.Configure(configure);
        }

        services.AddHttpClient(ValidationEvidenceOptions.HttpClientName);
        services.TryAddSingleton<ValidationEvidenceQueueStore>();
        services.TryAddScoped<IValidationEvidenceAuthorizationProvider, CachedValidationEvidenceAuthorizationProvider>();
        services.TryAddScoped<IValidationEvidenceReporter, ValidationEvidenceReporter>();
        return services;
    }
}
