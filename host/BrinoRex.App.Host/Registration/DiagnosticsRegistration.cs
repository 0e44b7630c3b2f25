using BrinoRex.App.ValidationEvidence;
using BrinoRex.Blazor.Services.Diagnostics;
using BrinoRex.Core.Services.Diagnostics;
using BrinoRex.Stubs.Platform;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers diagnostics services, log collector, network monitor, endpoint, validation evidence.
/// </summary>
internal static class DiagnosticsRegistration
{
    internal static IServiceCollection AddBrinoRexHostDiagnostics(this IServiceCollection services, BrinoRexHostOptions options)
    {
        var diagnostics = new DiagnosticsOptions { DataDirectory = Path.Combine(options.AppDataDirectory, "diagnostics") };
        services.AddSingleton(diagnostics);

        // The program's own log lines: the collector is a logging provider.
        services.AddSingleton<LogCollectorService>();
        services.AddSingleton<ILogCollectorService>(sp => sp.GetRequiredService<LogCollectorService>());
        services.AddLogging();
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ILoggerProvider, LogCollectorService>(sp => sp.GetRequiredService<LogCollectorService>()));

        // The program's own HTTP traffic: every HttpClient from the factory goes through the monitor.
        services.AddSingleton<INetworkMonitorService, NetworkMonitorService>();
        services.AddTransient<NetworkMonitorHandler>();
        services.AddHttpClient();
        services.ConfigureHttpClientDefaults(client => client.AddHttpMessageHandler<NetworkMonitorHandler>());

        services.AddSingleton<ISystemInfoService, SystemInfoService>();
        services.AddSingleton<IDiagnosticsAdvisoryLogService, DiagnosticsAdvisoryLogService>();
        services.AddSingleton<IDiagnosticsAgentRunTelemetryService, DiagnosticsAgentRunTelemetryService>();
        services.AddSingleton<IDiagnosticsModelRoutingService, DiagnosticsModelRoutingService>();
        services.AddSingleton<IDiagnosticsCaptureService, DiagnosticsCaptureService>();
        services.AddSingleton<IDiagnosticsEndpointService, DiagnosticsEndpointService>();

        // Automation runs on the live page models of a session, so it lives per session.
        services.AddScoped<IAutomationService, AgentAutomationService>();
        services.AddScoped<IScenarioRunnerService, ScenarioRunnerService>();

        // Devices: plain stand-ins (stubs/BrinoRex.Stubs.Platform).
        services.AddSingleton<IVisualDiagnosticsService, StubVisualDiagnosticsService>();
        services.AddSingleton<StubVirtualInputService>();
        services.AddSingleton<IVirtualInputService>(sp => sp.GetRequiredService<StubVirtualInputService>());

        services.AddBrinoRexValidationEvidenceForCurrentServer(evidence =>
            evidence.StorageDirectory = Path.Combine(options.AppDataDirectory, "validation-evidence"));
        return services;
    }
}
