namespace BrinoRex.Core.Services;

/// <summary>
/// Whether a workflow follows the global AI settings or its own.
/// </summary>
public enum AiWorkflowMode
{
    /// <summary>The workflow uses the global default engine and its settings.</summary>
    Auto,

    /// <summary>The workflow uses the engine, model and endpoint set for it.</summary>
    Custom,
}

/// <summary>
/// How a workflow runs its engine: a direct API call or an agent run. <c>AutoPreferred</c> and
/// <c>PreferAgentRun</c> are other names of <c>Auto</c> and <c>AgentRun</c>.
/// </summary>
public enum AiWorkflowExecutionMode
{
    /// <summary>Chosen from the engine: an agent run for agent engines, else an API call.</summary>
    Auto,

    /// <summary>A direct API call.</summary>
    ApiCall,

    /// <summary>A run of the local agent command.</summary>
    AgentRun,

    /// <summary>Same as <see cref="Auto"/>.</summary>
    AutoPreferred = Auto,

    /// <summary>Same as <see cref="AgentRun"/>.</summary>
    PreferAgentRun = AgentRun,
}

/// <summary>
/// One task of the program that uses an AI engine.
/// </summary>
public sealed class AiWorkflowDefinition
{
    /// <summary>Gets the stable workflow id.</summary>
    public required string Id { get; init; }

    /// <summary>Gets the display name used when <see cref="DisplayNameKey"/> has no text.</summary>
    public string? DisplayName { get; init; }

    /// <summary>Gets the localizer key of the display name.</summary>
    public string? DisplayNameKey { get; init; }

    /// <summary>Gets the description used when <see cref="DescriptionKey"/> has no text.</summary>
    public string? Description { get; init; }

    /// <summary>Gets the localizer key of the description.</summary>
    public string? DescriptionKey { get; init; }

    /// <summary>Gets the hint shown in auto mode when <see cref="AutoHintKey"/> has no text.</summary>
    public string? AutoHint { get; init; }

    /// <summary>Gets the localizer key of the auto-mode hint.</summary>
    public string? AutoHintKey { get; init; }

    /// <summary>Gets the capabilities an engine must offer to run the workflow.</summary>
    public IReadOnlyList<string> RequiredCapabilities { get; init; } = Array.Empty<string>();
}

/// <summary>
/// The settings stored for one workflow. In <see cref="AiWorkflowMode.Auto"/> mode the other
/// values are kept but not applied.
/// </summary>
public sealed record AiWorkflowSettings(
    AiWorkflowMode Mode,
    string? ProviderId,
    string? ModelId,
    string? Endpoint,
    AiWorkflowExecutionMode ExecutionMode)
{
    /// <summary>Gets the settings of a workflow that was never configured.</summary>
    public static AiWorkflowSettings Default { get; } = new(AiWorkflowMode.Auto, null, null, null, AiWorkflowExecutionMode.Auto);
}

/// <summary>
/// The configuration a workflow runs with, after its own settings are laid over the global ones.
/// </summary>
public sealed record AiWorkflowResolvedProfile(
    string WorkflowId,
    string? ProviderId,
    string? ModelId,
    string? Endpoint,
    AiWorkflowExecutionMode ExecutionMode);

/// <summary>
/// The workflows the program has.
/// </summary>
public interface IAiWorkflowCatalog
{
    /// <summary>Gets the workflow definitions, in display order.</summary>
    IReadOnlyList<AiWorkflowDefinition> GetDefinitions();
}

/// <summary>
/// Keeps each workflow's own settings.
/// </summary>
public interface IAiWorkflowSettingsStore
{
    /// <summary>Gets a workflow's settings (<see cref="AiWorkflowSettings.Default"/> when none are stored).</summary>
    AiWorkflowSettings GetSettings(string workflowId);

    /// <summary>Stores a workflow's settings.</summary>
    void SetSettings(string workflowId, AiWorkflowSettings settings);
}

/// <summary>
/// Works out the configuration a workflow runs with.
/// </summary>
public interface IAiWorkflowProfileResolver
{
    /// <summary>Resolves the effective engine, model, endpoint and execution mode of a workflow.</summary>
    AiWorkflowResolvedProfile Resolve(string workflowId);
}
