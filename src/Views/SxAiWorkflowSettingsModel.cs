/*
 * Backs the AI workflow settings view. It loads the workflow catalog, picks one workflow, and
 * exposes that workflow's stored settings, its resolved profile and the providers that support its
 * required capabilities. ReloadState runs on initialization and again whenever the AI
 * configuration or the preference scope changes. It chooses the selected id from the saved
 * preference, then the previous selection, then the first definition. Each change action saves an
 * edited copy of the current settings through SaveSettings, which re-reads settings, profile and
 * providers before NotifyChanged lets the view re-render. DisposeAsyncCore removes the event
 * subscriptions made in OnInitializeAsync.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Core.BackgroundTasks;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRex.App.Views;
[SxAgentObject("AI Workflow Settings", Name = "aiWorkflowSettings", Description = "Live AI workflow settings object.")]
[SxAgentOwner(typeof(SxSettingsPageModel))]
public sealed class SxAiWorkflowSettingsModel : SxComponentModel
{
    /// <summary>
    /// The selected workflow id is stored under this preference key, and ResolveSelectedWorkflowId
    /// reads it back first on every reload.
    /// </summary>
    private const string SelectedWorkflowPreferenceKey = "ai.workflow.settings.selected";
    private readonly IBrinoRexLocalizer _localizer;
    private readonly IAiConfigService _aiConfig;
    private readonly IAiWorkflowCatalog _workflowCatalog;
    private readonly IAiWorkflowSettingsStore _workflowSettingsStore;
    private readonly IAiWorkflowProfileResolver _workflowProfileResolver;
    private readonly IUserPreferences _preferences;

    public SxAiWorkflowSettingsModel(
        IBrinoRexLocalizer localizer,
        IAiConfigService aiConfig,
        IAiWorkflowCatalog workflowCatalog,
        IAiWorkflowSettingsStore workflowSettingsStore,
        IAiWorkflowProfileResolver workflowProfileResolver,
        IUserPreferences preferences)
    {
        _localizer = localizer;
        _aiConfig = aiConfig;
        _workflowCatalog = workflowCatalog;
        _workflowSettingsStore = workflowSettingsStore;
        _workflowProfileResolver = workflowProfileResolver;
        _preferences = preferences;
        // These empty placeholders keep every property non-null until OnInitializeAsync calls
        // ReloadState, so bindings read before then see no workflows, no providers and Auto
        // settings.
        WorkflowDefinitions = Array.Empty<AiWorkflowDefinition>();
        AiProviders = Array.Empty<AiProviderInfo>();
        SelectedWorkflowSettings = new AiWorkflowSettings(AiWorkflowMode.Auto, null, null, null, AiWorkflowExecutionMode.Auto);
        SelectedWorkflowId = string.Empty;
    }

    public IBrinoRexLocalizer Localizer => _localizer;

    public IReadOnlyList<AiWorkflowDefinition> WorkflowDefinitions { get; private set; }

    public IReadOnlyList<AiProviderInfo> AiProviders { get; private set; }

    public AiWorkflowSettings SelectedWorkflowSettings { get; private set; }

    public AiWorkflowResolvedProfile? SelectedWorkflowProfile { get; private set; }

    [SxAgentState("Id of the currently selected AI workflow", Name = "selected-workflow", Domain = "settings")]
    public string SelectedWorkflowId { get; private set; }

    /// <summary>
    /// This list is projected again on each read, so it always reflects WorkflowDefinitions as
    /// ReloadState last loaded them.
    /// </summary>
    public IReadOnlyList<string> WorkflowIds => WorkflowDefinitions.Select(definition => definition.Id).ToList();

    /// <summary>
    /// This is a case-insensitive lookup of SelectedWorkflowId. It returns null when the id is
    /// empty or matches no definition, and each change action checks for that before writing.
    /// </summary>
    public AiWorkflowDefinition SelectedWorkflow => WorkflowDefinitions.FirstOrDefault(
        definition => string.Equals(definition.Id, SelectedWorkflowId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any mode other than Custom is reported as "auto", which OnModeChangedAsync also treats as
    /// Auto, so a bound select round-trips.
    /// </summary>
    public string SelectedWorkflowModeValue => SelectedWorkflowSettings.Mode == AiWorkflowMode.Custom ? "custom" : "auto";

    /// <summary>
    /// These are the same strings ParseExecutionMode reads back, and any other enum value is shown
    /// as "auto".
    /// </summary>
    public string SelectedExecutionModeValue => SelectedWorkflowSettings.ExecutionMode switch
    {
        AiWorkflowExecutionMode.ApiCall => "api-call",
        AiWorkflowExecutionMode.AgentRun => "agent-run",
        _ => "auto"
    };

    protected override ValueTask OnInitializeAsync(
        SxPresentationModelContext context,
        CancellationToken cancellationToken)
    {
        // Each handler added here is removed in DisposeAsyncCore; while subscribed, the service
        // events hold a reference to this model and keep calling it.
        _aiConfig.Changed += HandleExternalStateChanged;
        _preferences.ScopeChanged += HandleExternalStateChanged;
        _localizer.Changed += HandleLocalizerChanged;

        // State is loaded synchronously before initialization completes, so the first render
        // already has the selected workflow and its providers.
        ReloadState();
        return ValueTask.CompletedTask;
    }

    protected override ValueTask DisposeAsyncCore()
    {
        _aiConfig.Changed -= HandleExternalStateChanged;
        _preferences.ScopeChanged -= HandleExternalStateChanged;
        _localizer.Changed -= HandleLocalizerChanged;
        return ValueTask.CompletedTask;
    }

    [SxAgentAction("Select the AI workflow to configure (by id)", Name = "select-workflow", Domain = "settings")]
    public Task OnWorkflowChangedAsync(string? workflowId)
    {
        // An unknown or blank id falls back to the first definition; for example, "missing" with
        // definitions [a, b] selects "a". The catalog's own casing is stored, not the caller's.
        SelectedWorkflowId = ResolveKnownWorkflowId(workflowId) ?? WorkflowDefinitions.FirstOrDefault()?.Id ?? string.Empty;
        // The id is saved before reloading so that a later ReloadState, triggered by a config or
        // scope change, restores this same selection.
        _preferences.Set(SelectedWorkflowPreferenceKey, SelectedWorkflowId);
        ReloadSelectedWorkflow();
        NotifyChanged();
        return Task.CompletedTask;
    }

    public string GetSelectedProviderId()
    {
        // This takes the first non-blank value in priority order: the workflow's own setting, the
        // resolved profile, the global default, then the first supported provider. The result is
        // trimmed, and it is an empty string if all four are blank.
        return FirstNonEmpty(
                   SelectedWorkflowSettings.ProviderId,
                   SelectedWorkflowProfile?.ProviderId,
                   _aiConfig.DefaultProviderId,
                   AiProviders.FirstOrDefault()?.Id)
               ?? string.Empty;
    }

    public string GetAiProviderDisplayName(string? providerId)
    {
        // An unknown provider shows its raw id, and a null id shows an em dash.
        return AiProviders.FirstOrDefault(provider => string.Equals(provider.Id, providerId, StringComparison.OrdinalIgnoreCase))?.Name
               ?? providerId
               ?? "—";
    }

    public string GetWorkflowDisplayName(string? workflowId)
    {
        var definition = WorkflowDefinitions.FirstOrDefault(
            candidate => string.Equals(candidate.Id, workflowId, StringComparison.OrdinalIgnoreCase));

        // The localized name comes first, then the definition's literal display name, then the id
        // itself. An id with no definition is returned unchanged.
        return ResolveLocalizedText(definition?.DisplayNameKey, definition?.DisplayName)
               ?? workflowId
               ?? string.Empty;
    }

    public string? GetWorkflowDescription(AiWorkflowDefinition workflow)
    {
        return ResolveLocalizedText(workflow.DescriptionKey, workflow.Description);
    }

    public string GetWorkflowAutoHint(AiWorkflowDefinition workflow)
    {
        // The generic AutoHint text is the last fallback, used only when the workflow has neither
        // a translated key nor a literal hint.
        return ResolveLocalizedText(workflow.AutoHintKey, workflow.AutoHint, _localizer["AiWorkflowSettings.AutoHint"])
               ?? string.Empty;
    }

    public string GetCredentialHint()
    {
        // This uses the resolved profile's provider rather than the stored setting, so in Auto
        // mode the hint follows the provider the resolver picked. No matching provider gives the
        // API key hint.
        var providerId = SelectedWorkflowProfile?.ProviderId;
        var provider = AiProviders.FirstOrDefault(
            candidate => string.Equals(candidate.Id, providerId, StringComparison.OrdinalIgnoreCase));

        return provider?.IsAgent == true
            ? _localizer["AiWorkflowSettings.AgentHint"]
            : _localizer["AiWorkflowSettings.ApiKeyHint"];
    }

    public string GetSelectedWorkflowTestId()
    {
        // Spaces become hyphens; for example, id "code review" gives "ai-workflow-code-review".
        // Other characters pass through as they are.
        return $"ai-workflow-{(SelectedWorkflowId ?? "unknown").Replace(' ', '-')}";
    }

    [SxAgentAction("Set the current workflow's mode (auto / custom)", Name = "set-workflow-mode", Domain = "settings")]
    public Task OnModeChangedAsync(string? value)
    {
        // Every change action starts with this guard, because with no matching workflow there is
        // no id to save settings under.
        if (SelectedWorkflow is null)
        {
            return Task.CompletedTask;
        }

        var current = SelectedWorkflowSettings;
        // Only "custom", in any case, selects Custom; every other value, null included, selects
        // Auto.
        if (string.Equals(value, "custom", StringComparison.OrdinalIgnoreCase))
        {
            // Switching to Custom pins a provider straight away from the setting, the profile or
            // the default, so custom settings get a concrete provider whenever one of these is
            // known.
            SaveSettings(current with
            {
                Mode = AiWorkflowMode.Custom,
                ProviderId = FirstNonEmpty(current.ProviderId, SelectedWorkflowProfile?.ProviderId, _aiConfig.DefaultProviderId)
            });
        }
        else
        {
            // Only Mode changes here; the provider, model, endpoint and execution mode already in
            // the record are passed to the store as they are.
            SaveSettings(current with { Mode = AiWorkflowMode.Auto });
        }

        NotifyChanged();
        return Task.CompletedTask;
    }

    [SxAgentAction("Set the AI engine used by the current workflow (switches to custom mode)", Name = "set-workflow-provider", Domain = "settings")]
    public Task OnProviderChangedAsync(string? providerId)
    {
        if (SelectedWorkflow is null)
        {
            return Task.CompletedTask;
        }

        // A new provider clears the model, endpoint and execution mode so that values picked for
        // the previous provider are not carried over. A blank id is stored as null.
        SaveSettings(SelectedWorkflowSettings with
        {
            Mode = AiWorkflowMode.Custom,
            ProviderId = Normalize(providerId),
            ModelId = null,
            Endpoint = null,
            ExecutionMode = AiWorkflowExecutionMode.Auto
        });

        NotifyChanged();
        return Task.CompletedTask;
    }

    [SxAgentAction("Set the model id used by the current workflow (switches to custom mode)", Name = "set-workflow-model", Domain = "settings")]
    public Task OnModelChangedAsync(string? modelId)
    {
        if (SelectedWorkflow is null)
        {
            return Task.CompletedTask;
        }

        // Editing any single field also forces Custom mode. Blank input is stored as null, and the
        // other fields are kept.
        SaveSettings(SelectedWorkflowSettings with
        {
            Mode = AiWorkflowMode.Custom,
            ModelId = Normalize(modelId)
        });

        NotifyChanged();
        return Task.CompletedTask;
    }

    [SxAgentAction("Set the current workflow's custom API endpoint URL (sensitive)", Name = "set-workflow-endpoint", Domain = "settings", Risk = BrinoRexToolRiskLevel.SensitiveAction)]
    public Task OnEndpointChangedAsync(string? endpoint)
    {
        if (SelectedWorkflow is null)
        {
            return Task.CompletedTask;
        }

        // The endpoint is trimmed, and whitespace-only input clears it to null.
        SaveSettings(SelectedWorkflowSettings with
        {
            Mode = AiWorkflowMode.Custom,
            Endpoint = Normalize(endpoint)
        });

        NotifyChanged();
        return Task.CompletedTask;
    }

    [SxAgentAction("Set the current workflow's execution mode (auto / api-call / agent-run)", Name = "set-workflow-execution-mode", Domain = "settings")]
    public Task OnExecutionModeChangedAsync(string? value)
    {
        if (SelectedWorkflow is null)
        {
            return Task.CompletedTask;
        }

        // An unrecognized value parses to Auto execution, yet the workflow mode still becomes
        // Custom.
        SaveSettings(SelectedWorkflowSettings with
        {
            Mode = AiWorkflowMode.Custom,
            ExecutionMode = ParseExecutionMode(value)
        });

        NotifyChanged();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The catalog, the preference scope and the provider list may all have changed, so the whole
    /// state is rebuilt, not just the selected workflow.
    /// </summary>
    private void HandleExternalStateChanged()
    {
        ReloadState();
        NotifyChanged();
    }

    /// <summary>
    /// A language change only alters displayed text, so a re-render is enough and nothing is
    /// reloaded.
    /// </summary>
    private void HandleLocalizerChanged()
    {
        NotifyChanged();
    }

    private void ReloadState()
    {
        // Definitions must be loaded before the id is resolved, because ResolveKnownWorkflowId
        // matches ids against them.
        WorkflowDefinitions = _workflowCatalog.GetDefinitions();
        SelectedWorkflowId = ResolveSelectedWorkflowId();
        ReloadSelectedWorkflow();
    }

    private void ReloadSelectedWorkflow()
    {
        // With no workflow selected, the settings reset to Auto defaults, the profile is cleared,
        // and every available provider is offered unfiltered.
        if (SelectedWorkflow is null)
        {
            SelectedWorkflowSettings = new AiWorkflowSettings(AiWorkflowMode.Auto, null, null, null, AiWorkflowExecutionMode.Auto);
            SelectedWorkflowProfile = null;
            AiProviders = _aiConfig.AvailableProviders;
            return;
        }

        // Only providers whose capabilities cover the workflow's requirements are offered, so the
        // last fallback in GetSelectedProviderId is also a supported provider.
        AiProviders = _aiConfig.AvailableProviders
            .Where(provider => provider.Supports(SelectedWorkflow.RequiredCapabilities))
            .ToList();

        // Settings and profile are re-read from the store and the resolver each time, so after
        // SaveSettings they show what the store now returns.
        SelectedWorkflowSettings = _workflowSettingsStore.GetSettings(SelectedWorkflow.Id);
        SelectedWorkflowProfile = _workflowProfileResolver.Resolve(SelectedWorkflow.Id);
    }

    private string ResolveSelectedWorkflowId()
    {
        // The priority order is saved preference, then the current in-memory selection, then the
        // first definition, then an empty string. For example, a preference naming a workflow no
        // longer in the catalog is skipped, and the previous selection is kept if it is still
        // known.
        return ResolveKnownWorkflowId(_preferences.Get(SelectedWorkflowPreferenceKey, string.Empty))
               ?? ResolveKnownWorkflowId(SelectedWorkflowId)
               ?? WorkflowDefinitions.FirstOrDefault()?.Id
               ?? string.Empty;
    }

    /// <summary>
    /// This returns the catalog's own id for a trimmed, case-insensitive match; for example, " Chat
    /// " gives "chat" when the catalog holds "chat". Blank or unknown input gives null.
    /// </summary>
    private string? ResolveKnownWorkflowId(string? workflowId)
    {
        var normalizedWorkflowId = Normalize(workflowId);
        if (string.IsNullOrWhiteSpace(normalizedWorkflowId))
        {
            return null;
        }

        return WorkflowDefinitions.FirstOrDefault(
                definition => string.Equals(definition.Id, normalizedWorkflowId, StringComparison.OrdinalIgnoreCase))
            ?.Id;
    }

    /// <summary>
    /// Settings are written under the selected workflow's id and then reloaded at once, so the
    /// model shows the stored result rather than the value passed in.
    /// </summary>
    private void SaveSettings(AiWorkflowSettings settings)
    {
        if (SelectedWorkflow is null)
        {
            return;
        }

        _workflowSettingsStore.SetSettings(SelectedWorkflow.Id, settings);
        ReloadSelectedWorkflow();
    }

    /// <summary>
    /// A localizer result equal to the key itself is treated as untranslated, and the literal text,
    /// then the fallback, is used instead. For example, if key "Wf.Name" returns "Wf.Name", the
    /// text is used.
    /// </summary>
    private string? ResolveLocalizedText(string? key, string? text, string? fallback = null)
    {
        if (!string.IsNullOrWhiteSpace(key))
        {
            var localized = _localizer[key];
            if (!string.Equals(localized, key, StringComparison.Ordinal))
            {
                return localized;
            }
        }

        return FirstNonEmpty(text, fallback);
    }

    /// <summary>
    /// Whitespace-only input becomes null, so it is stored as an absent value rather than as blank
    /// text.
    /// </summary>
    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    private static string? FirstNonEmpty(params string?[] values)
    {
        // This returns the first value that is neither null nor whitespace, trimmed, and null when
        // all values are blank or none are given.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }

    private static AiWorkflowExecutionMode ParseExecutionMode(string? value)
    {
        // This is an exact, case-sensitive match on the strings SelectedExecutionModeValue
        // produces; anything else, null included, gives Auto.
        return value switch
        {
            "api-call" => AiWorkflowExecutionMode.ApiCall,
            "agent-run" => AiWorkflowExecutionMode.AgentRun,
            _ => AiWorkflowExecutionMode.Auto
        };
    }
}
