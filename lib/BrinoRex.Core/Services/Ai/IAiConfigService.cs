namespace BrinoRex.Core.Services;

/// <summary>
/// The user's AI engine configuration: the default engine and, per engine, model, endpoint, API
/// key, command path, working directory and permission mode. A null value means "use the
/// engine's default".
/// </summary>
public interface IAiConfigService
{
    /// <summary>Gets the engines the program knows.</summary>
    IReadOnlyList<AiProviderInfo> AvailableProviders { get; }

    /// <summary>Gets the id of the default engine.</summary>
    string? DefaultProviderId { get; }

    /// <summary>Raised after any setting changes.</summary>
    event Action? Changed;

    /// <summary>Sets the default engine.</summary>
    void SetDefaultProvider(string providerId);

    /// <summary>Gets the model set for an engine, or null.</summary>
    string? GetModel(string providerId);

    /// <summary>Sets (or with null clears) the model for an engine.</summary>
    void SetModel(string providerId, string? model);

    /// <summary>Gets the endpoint set for an engine, or null.</summary>
    string? GetEndpoint(string providerId);

    /// <summary>Sets (or with null clears) the endpoint for an engine.</summary>
    void SetEndpoint(string providerId, string? endpoint);

    /// <summary>Gets the API key for an engine, or null.</summary>
    string? GetApiKey(string providerId);

    /// <summary>Stores (or with null removes) the user's API key for an engine.</summary>
    Task SetApiKeyAsync(string providerId, string? apiKey);

    /// <summary>Gets where the engine's API key came from.</summary>
    AiKeyOrigin GetApiKeyOrigin(string providerId);

    /// <summary>Gets the command path set for an agent engine, or null.</summary>
    string? GetCommandPath(string providerId);

    /// <summary>Sets (or with null clears) the command path for an agent engine.</summary>
    void SetCommandPath(string providerId, string? commandPath);

    /// <summary>Gets the working directory set for an agent engine, or null.</summary>
    string? GetWorkingDirectory(string providerId);

    /// <summary>Sets (or with null clears) the working directory for an agent engine.</summary>
    void SetWorkingDirectory(string providerId, string? workingDirectory);

    /// <summary>Gets the permission mode of an agent engine (read-only unless set).</summary>
    AiAgentPermissionMode GetPermissionMode(string providerId);

    /// <summary>Sets the permission mode of an agent engine.</summary>
    void SetPermissionMode(string providerId, AiAgentPermissionMode mode);
}
