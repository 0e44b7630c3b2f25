namespace BrinoRex.Core.Services;

/// <summary>
/// Finds and checks the local command of an agent engine.
/// </summary>
public interface IAiAgentRuntime
{
    /// <summary>
    /// Resolves <paramref name="commandPath"/> (a path, or a name looked up on PATH; the engine's
    /// default command when blank) and reports whether it runs and its version.
    /// </summary>
    AiAgentRuntimeStatus GetStatus(AiProviderInfo provider, string? commandPath);
}

/// <summary>
/// The result of checking an agent command.
/// </summary>
/// <param name="IsAvailable">Whether the command was found and answered.</param>
/// <param name="ExecutablePath">The full path of the command found, if any.</param>
/// <param name="Version">The first line the command printed for <c>--version</c>, if any.</param>
/// <param name="Reason">Why the command is not available, when it is not.</param>
public sealed record AiAgentRuntimeStatus(bool IsAvailable, string? ExecutablePath, string? Version, string? Reason)
{
    /// <summary>Creates a status for a command that runs.</summary>
    public static AiAgentRuntimeStatus Available(string executablePath, string? version)
        => new(true, executablePath, version, null);

    /// <summary>Creates a status for a command that cannot be used.</summary>
    public static AiAgentRuntimeStatus Unavailable(string reason, string? executablePath = null)
        => new(false, executablePath, null, reason);
}
