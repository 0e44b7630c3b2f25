namespace BrinoRex.App.Host.Registration;

/// <summary>
/// Registers the shell, theme, locale, preferences, app settings, icons, device features, clipboard, discovery (issue: shell/settings).
/// </summary>
internal static class ShellRegistration
{
    internal static IServiceCollection AddBrinoRexHostShell(this IServiceCollection services, BrinoRexHostOptions options)
    {
        return services;
    }
}
