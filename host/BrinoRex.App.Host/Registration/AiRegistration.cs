namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers AI configuration, workflows, agent runtime and speech (issue: AI and speech settings).
/// </summary>
internal static class AiRegistration
{
    internal static IServiceCollection AddBrinoRexHostAi(this IServiceCollection services, BrinoRexHostOptions options)
    {
        return services;
    }
}
