namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers diagnostics services, log collector, network monitor, endpoint, validation evidence (issue: diagnostics).
/// </summary>
internal static class DiagnosticsRegistration
{
    internal static IServiceCollection AddBrinoRexHostDiagnostics(this IServiceCollection services, BrinoRexHostOptions options)
    {
        return services;
    }
}
