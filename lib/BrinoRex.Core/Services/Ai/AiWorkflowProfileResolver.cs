namespace BrinoRex.Core.Services;

/// <summary>
/// Lays a workflow's own settings over the global AI settings. In auto mode the workflow runs on
/// the default engine (or, when that engine lacks a capability the workflow needs, the first
/// engine that has them all) with that engine's model and endpoint; in custom mode each value set
/// for the workflow wins and each unset one falls back the same way. An auto execution mode
/// resolves to an agent run for agent engines and an API call otherwise.
/// </summary>
public sealed class AiWorkflowProfileResolver : IAiWorkflowProfileResolver
{
    private readonly IAiConfigService _config;
    private readonly IAiWorkflowCatalog _catalog;
    private readonly IAiWorkflowSettingsStore _store;

    /// <summary>Creates the resolver.</summary>
    public AiWorkflowProfileResolver(IAiConfigService config, IAiWorkflowCatalog catalog, IAiWorkflowSettingsStore store)
    {
        _config = config;
        _catalog = catalog;
        _store = store;
    }

    /// <inheritdoc />
    public AiWorkflowResolvedProfile Resolve(string workflowId)
    {
        var definition = _catalog.GetDefinitions().FirstOrDefault(candidate => string.Equals(candidate.Id, workflowId, StringComparison.OrdinalIgnoreCase));
        var required = definition?.RequiredCapabilities ?? Array.Empty<string>();
        var settings = _store.GetSettings(definition?.Id ?? workflowId);
        bool custom = settings.Mode == AiWorkflowMode.Custom;

        AiProviderInfo? provider = custom ? Find(settings.ProviderId) : null;
        if (provider is null && Find(_config.DefaultProviderId) is { } globalDefault && globalDefault.Supports(required))
        {
            provider = globalDefault;
        }

        provider ??= _config.AvailableProviders.FirstOrDefault(candidate => candidate.Supports(required));

        if (provider is null)
        {
            return new AiWorkflowResolvedProfile(definition?.Id ?? workflowId, null, null, null, AiWorkflowExecutionMode.Auto);
        }

        string? model = (custom ? settings.ModelId : null) ?? _config.GetModel(provider.Id) ?? provider.DefaultModel ?? provider.Models.FirstOrDefault();
        string? endpoint = provider.HasEndpoint
            ? (custom ? settings.Endpoint : null) ?? _config.GetEndpoint(provider.Id) ?? provider.DefaultEndpoint
            : null;
        var executionMode = custom ? settings.ExecutionMode : AiWorkflowExecutionMode.Auto;
        if (executionMode == AiWorkflowExecutionMode.Auto)
        {
            executionMode = provider.IsAgent ? AiWorkflowExecutionMode.AgentRun : AiWorkflowExecutionMode.ApiCall;
        }

        return new AiWorkflowResolvedProfile(definition?.Id ?? workflowId, provider.Id, model, endpoint, executionMode);
    }

    private AiProviderInfo? Find(string? providerId)
        => string.IsNullOrWhiteSpace(providerId)
            ? null
            : _config.AvailableProviders.FirstOrDefault(provider => string.Equals(provider.Id, providerId, StringComparison.OrdinalIgnoreCase));
}
