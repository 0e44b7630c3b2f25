using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Stubs.Platform;

namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers AI configuration, workflows, agent runtime and speech.
/// </summary>
internal static class AiRegistration
{
    internal static IServiceCollection AddBrinoRexHostAi(this IServiceCollection services, BrinoRexHostOptions options)
    {
        services.AddSingleton<PersistentAiConfigService>();
        services.AddSingleton<IAiConfigService>(provider => provider.GetRequiredService<PersistentAiConfigService>());
        services.AddSingleton<IAiAgentRuntime, LocalAiAgentRuntime>();
        services.AddSingleton<IAiWorkflowCatalog, AiWorkflowCatalog>();
        services.AddSingleton<IAiWorkflowSettingsStore, JsonAiWorkflowSettingsStore>();
        services.AddSingleton<IAiWorkflowProfileResolver, AiWorkflowProfileResolver>();

        // Speech output is a device: the web host has none, so the platform stand-in answers.
        services.AddSingleton<StubTtsService>();
        services.AddSingleton<ITtsService>(provider => provider.GetRequiredService<StubTtsService>());
        return services;
    }
}
