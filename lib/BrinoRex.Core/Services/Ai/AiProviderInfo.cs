namespace BrinoRex.Core.Services;

/// <summary>
/// Describes one AI engine the program can use: an API reached over HTTP, or a local agent
/// command run in a working directory.
/// </summary>
public sealed class AiProviderInfo
{
    /// <summary>Gets the stable provider id (lower case).</summary>
    public required string Id { get; init; }

    /// <summary>Gets the display name.</summary>
    public required string Name { get; init; }

    /// <summary>Gets whether the engine is an API called with an API key.</summary>
    public bool IsApi { get; init; }

    /// <summary>Gets whether the engine is a local agent command.</summary>
    public bool IsAgent { get; init; }

    /// <summary>Gets the model ids offered for choice; the user may type another.</summary>
    public IReadOnlyList<string> Models { get; init; } = Array.Empty<string>();

    /// <summary>Gets the model used when none is set.</summary>
    public string? DefaultModel { get; init; }

    /// <summary>Gets the command name looked up on PATH for an agent engine.</summary>
    public string? DefaultCommand { get; init; }

    /// <summary>Gets the API base URL used when no endpoint is set.</summary>
    public string? DefaultEndpoint { get; init; }

    /// <summary>Gets a short hint on how the engine signs in.</summary>
    public string? AuthHint { get; init; }

    /// <summary>Gets the page where an API key is created.</summary>
    public string? ApiKeyUrl { get; init; }

    /// <summary>Gets the page that tells how to install the agent command.</summary>
    public string? InstallUrl { get; init; }

    /// <summary>Gets the capability ids the engine offers (for example "chat").</summary>
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();

    /// <summary>Gets whether a model can be chosen.</summary>
    public bool HasModel => Models.Count > 0 || DefaultModel is not null;

    /// <summary>Gets whether the engine takes an API key.</summary>
    public bool HasApiKey => IsApi;

    /// <summary>Gets whether the engine runs a local command.</summary>
    public bool HasCommandPath => IsAgent;

    /// <summary>Gets whether the engine runs in a working directory.</summary>
    public bool HasWorkingDirectory => IsAgent;

    /// <summary>Gets whether the engine takes a permission mode.</summary>
    public bool HasPermissionMode => IsAgent;

    /// <summary>Gets whether the engine's endpoint can be changed.</summary>
    public bool HasEndpoint => IsApi && DefaultEndpoint is not null;

    /// <summary>Returns whether the engine offers every capability in <paramref name="capabilities"/>.</summary>
    public bool Supports(IEnumerable<string>? capabilities)
        => capabilities is null || capabilities.All(capability => Capabilities.Contains(capability, StringComparer.OrdinalIgnoreCase));
}
