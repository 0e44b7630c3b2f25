namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers local users, identity and the shared profile (issue: local users).
/// </summary>
internal static class UsersRegistration
{
    internal static IServiceCollection AddBrinoRexHostUsers(this IServiceCollection services, BrinoRexHostOptions options)
    {
        return services;
    }
}
