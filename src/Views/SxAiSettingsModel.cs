/*
 * Backs the AI settings page: it lists the AI engines from the config service, reads and writes
 * per-engine model, endpoint, API key, command path, working directory and permission mode, and
 * keeps agent permission preferences in user preferences. Edits go through the config service or
 * preferences and then call NotifyChanged so the view redraws. Agent runtime status lookups are
 * cached per provider and command path and are dropped when the command path or the preference
 * scope changes. Short-lived status messages are shown through ShowStatus and cleared by a
 * cancellable two-second timer. OnInitializeAsync subscribes to config and preference events,
 * which DisposeAsyncCore removes again.
 */
using System.ComponentModel;
using System.Threading;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;
using BrinoRex.Core.Services;

namespace BrinoRex.App.Views;

/// <summary>
/// The attribute strings on this class and its members are the text the agent framework sees; the
/// actions marked High risk are the ones that change engine settings, keys or local command and
/// file access.
/// </summary>
[SxAgentObject("AI Settings", Name = "aiSettings", Description = "Live AI provider and agent settings object.")]
[SxAgentOwner(typeof(SxSettingsPageModel))]
public sealed class SxAiSettingsModel : SxComponentModel
{
    /// <summary>
    /// Holds the enum names as strings, in the order shown in the UI; SetPermissionMode parses
    /// these back and GetPermissionModeLabel matches on the same names.
    /// </summary>
    private static readonly IReadOnlyList<string> PermissionModeOptionValues =
    [
        AiAgentPermissionMode.ReadOnly.ToString(),
        AiAgentPermissionMode.WorkspaceWrite.ToString(),
        AiAgentPermissionMode.FullAccess.ToString()
    ];
    /// <summary>
    /// Keyed by "providerId|commandPath", so a status is reused only while the provider's
    /// configured command stays the same.
    /// </summary>
    private readonly Dictionary<string, AiAgentRuntimeStatus> _agentStatusCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Provider ids whose panels are open; each toggle is also saved to preferences under
    /// "ai_expand_" plus the id.
    /// </summary>
    private readonly HashSet<string> _expandedProviders = new(StringComparer.Ordinal);
    /// <summary>
    /// Owns the timer that clears StatusMessage; it is replaced on every ShowStatus call and
    /// cancelled on dispose.
    /// </summary>
    private CancellationTokenSource? _statusCancellation;
    /// <summary>
    /// Set on the first call to BeginBrowserContextInitialization, so the persistent config is
    /// initialized at most once per model.
    /// </summary>
    private bool _persistentConfigInitializationStarted;

    public IAiConfigService AiConfig => _aiConfig;
    public IReadOnlyList<string> PermissionModeOptions => PermissionModeOptionValues;
    public string? StatusMessage { get; private set; }
    public MessageIntent StatusIntent { get; private set; }

    /// <summary>
    /// Rebuilt on every read from AvailableProviders; a provider flagged as both API and agent
    /// appears in both groups.
    /// </summary>
    public IReadOnlyList<SxAiEngineGroup> EngineGroups
    {
        get
        {
            var apiEngines = _aiConfig.AvailableProviders.Where(static provider => provider.IsApi).ToList();
            var agentEngines = _aiConfig.AvailableProviders.Where(static provider => provider.IsAgent).ToList();
            var groups = new List<SxAiEngineGroup>(capacity: 2);
            // The API group shows its header only when an agent group will follow, so a page with
            // API engines alone has no heading.
            if (apiEngines.Count > 0)
                groups.Add(new(_localizer["AiSettings.ApiEngines"], _localizer["AiSettings.ApiEngines.Description"], apiEngines, agentEngines.Count > 0));
            if (agentEngines.Count > 0)
                groups.Add(new(_localizer["AiSettings.AgentEngines"], _localizer["AiSettings.AgentEngines.Description"], agentEngines, ShowHeader: true));
            return groups;
        }
    }

    [SxAgentState("(Read-only) whether write operations require user confirmation; the agent cannot modify this", Name = "agent-confirm-writes", Domain = "settings")]
    public bool ConfirmWrites
    {
        // Falls back to the shared default when the preference has never been written.
        get => _preferences.Get(
            "agent.permission.confirmWrites",
            BrinoRexAgentPermissionSettings.Default.ConfirmWrites);
        set { _preferences.Set("agent.permission.confirmWrites", value); NotifyChanged(); }
    }

    [SxAgentState("(Read-only) sensitive-operation confirmation level; the agent cannot modify this", Name = "agent-sensitive-level", Domain = "settings")]
    public BrinoRexAgentSensitiveConfirmLevel SensitiveLevel
    {
        // The level is stored as its enum name and parsed case-insensitively; an unreadable stored
        // value yields the default level instead of throwing.
        get => Enum.TryParse<BrinoRexAgentSensitiveConfirmLevel>(_preferences.Get("agent.permission.sensitiveLevel", BrinoRexAgentPermissionSettings.Default.SensitiveLevel.ToString()), true, out var level) ? level : BrinoRexAgentPermissionSettings.Default.SensitiveLevel;
        set { _preferences.Set("agent.permission.sensitiveLevel", value.ToString()); NotifyChanged(); }
    }

    public IReadOnlyList<BrinoRexAgentSensitiveConfirmLevel> SensitiveLevelOptions { get; } = new[]
    {
        BrinoRexAgentSensitiveConfirmLevel.Off,
        BrinoRexAgentSensitiveConfirmLevel.HighAndAbove,
        BrinoRexAgentSensitiveConfirmLevel.MediumAndAbove,
        BrinoRexAgentSensitiveConfirmLevel.All
    };

    /// <summary>
    /// Values outside the four known levels show their raw enum name rather than a localized label.
    /// </summary>
    public string GetSensitiveLevelLabel(BrinoRexAgentSensitiveConfirmLevel level)
        => level switch
        {
            BrinoRexAgentSensitiveConfirmLevel.Off => _localizer["AiSettings.Permission.SensitiveLevel.Off"],
            BrinoRexAgentSensitiveConfirmLevel.HighAndAbove => _localizer["AiSettings.Permission.SensitiveLevel.HighAndAbove"],
            BrinoRexAgentSensitiveConfirmLevel.MediumAndAbove => _localizer["AiSettings.Permission.SensitiveLevel.MediumAndAbove"],
            BrinoRexAgentSensitiveConfirmLevel.All => _localizer["AiSettings.Permission.SensitiveLevel.All"],
            _ => level.ToString()
        };

    private readonly IAiConfigService _aiConfig;
    private readonly IAiAgentRuntime _agentRuntime;
    private readonly IClipboardService _clipboard;
    private readonly IUserPreferences _preferences;
    private readonly IDeviceFeatures _deviceFeatures;
    private readonly IBrinoRexLocalizer _localizer;

    public SxAiSettingsModel(
        IAiConfigService aiConfig,
        IAiAgentRuntime agentRuntime,
        IClipboardService clipboard,
        IUserPreferences preferences,
        IDeviceFeatures deviceFeatures,
        IBrinoRexLocalizer localizer)
    {
        _aiConfig = aiConfig;
        _agentRuntime = agentRuntime;
        _clipboard = clipboard;
        _preferences = preferences;
        _deviceFeatures = deviceFeatures;
        _localizer = localizer;
    }

    protected override ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        _aiConfig.Changed += OnConfigChanged;
        _preferences.ScopeChanged += OnPreferencesScopeChanged;
        // Expand state is read after the subscriptions so the first render reflects saved
        // preferences, with the default provider open when nothing is saved.
        InitExpandState();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Unhooks both events so the services stop calling into a disposed model.
    /// </summary>
    protected override ValueTask DisposeAsyncCore()
    {
        _aiConfig.Changed -= OnConfigChanged;
        _preferences.ScopeChanged -= OnPreferencesScopeChanged;
        // Cancelling first stops a pending ClearStatusAfterDelayAsync from touching StatusMessage
        // after disposal.
        _statusCancellation?.Cancel();
        _statusCancellation?.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Falls back from the configured model to the provider's default and then to its first listed
    /// model; null only when all three are missing.
    /// </summary>
    public string? GetCurrentModel(AiProviderInfo provider) =>
        _aiConfig.GetModel(provider.Id) ?? provider.DefaultModel ?? provider.Models.FirstOrDefault();

    public bool IsExpanded(string providerId) => _expandedProviders.Contains(providerId);

    public void ToggleExpand(string providerId)
    {
        // HashSet.Add returns false when the id was already present, so one call both opens a
        // closed panel and closes an open one.
        if (!_expandedProviders.Add(providerId))
            _expandedProviders.Remove(providerId);
        _preferences.Set("ai_expand_" + providerId, IsExpanded(providerId));
        NotifyChanged();
    }

    [SxAgentAction("Set the default AI engine (sensitive)", Name = "set-default-ai-provider", Domain = "settings", Risk = BrinoRexToolRiskLevel.High)]
    public void SetDefaultProvider(string providerId)
    {
        _aiConfig.SetDefaultProvider(providerId);
        NotifyChanged();
    }

    [SxAgentAction("Set the model used by a given AI engine (sensitive)", Name = "set-ai-model", Domain = "settings", Risk = BrinoRexToolRiskLevel.High)]
    public void SetModel(string providerId, string? model)
    {
        // Blank or whitespace input reaches the config service as null, never as an empty string.
        _aiConfig.SetModel(providerId, string.IsNullOrWhiteSpace(model) ? null : model);
        NotifyChanged();
    }

    [SxAgentAction("Set the API endpoint URL for a given AI engine (sensitive)", Name = "set-ai-endpoint", Domain = "settings", Risk = BrinoRexToolRiskLevel.High)]
    public void SetEndpoint(string providerId, string? endpoint)
    {
        _aiConfig.SetEndpoint(providerId, string.IsNullOrWhiteSpace(endpoint) ? null : endpoint);
        NotifyChanged();
    }

    [SxAgentAction("Paste from the clipboard and save the API key for a given AI engine (sensitive)", Name = "paste-ai-api-key", Domain = "settings", Risk = BrinoRexToolRiskLevel.High)]
    public async Task PasteApiKeyAsync(string providerId)
    {
        string? key = await _clipboard.GetTextAsync();
        // An empty clipboard only shows a hint; nothing is saved. A non-blank key is trimmed
        // before it is stored.
        if (!string.IsNullOrWhiteSpace(key))
        {
            await _aiConfig.SetApiKeyAsync(providerId, key.Trim());
            ShowStatus(_localizer["AiSettings.KeySavedSuccess"], MessageIntent.Success);
        }
        else
        {
            ShowStatus(_localizer["AiSettings.PasteHint"], MessageIntent.Warning);
        }
    }

    /// <summary>
    /// The exact negation of IsApiKeyServerProvided, so the copy button and the server-provided
    /// notice never show together.
    /// </summary>
    public bool IsApiKeyCopyable(string providerId) =>
        _aiConfig.GetApiKeyOrigin(providerId) != AiKeyOrigin.ServerProvided;

    public bool IsApiKeyServerProvided(string providerId) =>
        _aiConfig.GetApiKeyOrigin(providerId) == AiKeyOrigin.ServerProvided;

    public async Task CopyApiKeyAsync(string providerId)
    {
        // Keys supplied by the server are never placed on the clipboard.
        if (IsApiKeyServerProvided(providerId))
        {
            ShowStatus(_localizer["AiSettings.Copy.ServerProvidedBlocked"], MessageIntent.Neutral);
            return;
        }
        string? key = _aiConfig.GetApiKey(providerId);
        // When no key is stored, nothing is copied and no status message appears.
        if (!string.IsNullOrEmpty(key))
        {
            await _clipboard.SetTextAsync(key);
            ShowStatus(_localizer["AiSettings.Copied"], MessageIntent.Success);
        }
    }

    [SxAgentAction("Clear the saved API key for a given AI engine (sensitive)", Name = "clear-ai-api-key", Domain = "settings", Risk = BrinoRexToolRiskLevel.High)]
    public async Task ClearApiKeyAsync(string providerId)
    {
        // Passing null to the config service is the way a stored key is cleared.
        await _aiConfig.SetApiKeyAsync(providerId, null);
        ShowStatus(_localizer["AiSettings.KeyCleared"], MessageIntent.Success);
    }

    public async Task CopySupportLinkAsync(string url)
    {
        await _clipboard.SetTextAsync(url);
        ShowStatus(_localizer["AiSettings.Copied"], MessageIntent.Success);
    }

    [SxAgentAction("Set the executable command path for a given agent engine (sensitive: affects local command execution)", Name = "set-ai-command-path", Domain = "settings", Risk = BrinoRexToolRiskLevel.High)]
    public void SetCommandPath(string providerId, string? commandPath)
    {
        _aiConfig.SetCommandPath(providerId, string.IsNullOrWhiteSpace(commandPath) ? null : commandPath);
        // Cached statuses for this provider were computed for the old command, so they are dropped
        // to force a fresh lookup.
        ClearAgentStatus(providerId);
        NotifyChanged();
    }

    [SxAgentAction("Reset a given agent engine's working directory to the default (sensitive)", Name = "reset-ai-working-directory", Domain = "settings", Risk = BrinoRexToolRiskLevel.High)]
    public void ResetWorkingDirectory(string providerId)
    {
        // Same as SetWorkingDirectory with blank input: null goes to the config service.
        _aiConfig.SetWorkingDirectory(providerId, null);
        NotifyChanged();
    }

    [SxAgentAction("Set a given agent engine's working directory (sensitive: affects file access scope)", Name = "set-ai-working-directory", Domain = "settings", Risk = BrinoRexToolRiskLevel.High)]
    public void SetWorkingDirectory(string providerId, string? workingDirectory)
    {
        _aiConfig.SetWorkingDirectory(providerId, string.IsNullOrWhiteSpace(workingDirectory) ? null : workingDirectory);
        NotifyChanged();
    }

    /// <summary>
    /// Resolves the command through the agent runtime and, when found, stores the full executable
    /// path in place of the bare name.
    /// </summary>
    public void DetectCommandPath(AiProviderInfo provider)
    {
        // Prefers the user's configured command and falls back to the provider default; both are
        // trimmed, so whitespace-only values count as missing.
        string? commandName = FirstNonEmpty(_aiConfig.GetCommandPath(provider.Id), provider.DefaultCommand);
        if (string.IsNullOrWhiteSpace(commandName))
        {
            ShowStatus(_localizer["AiSettings.CommandPath.Required"], MessageIntent.Warning);
            return;
        }

        AiAgentRuntimeStatus status = _agentRuntime.GetStatus(provider, commandName);
        // Cleared before a new path may be saved, so the next GetAgentStatus queries the runtime
        // again.
        ClearAgentStatus(provider.Id);
        // Availability alone is not enough: without an executable path there is nothing to store,
        // so the status text is shown instead.
        if (status.IsAvailable && !string.IsNullOrWhiteSpace(status.ExecutablePath))
        {
            _aiConfig.SetCommandPath(provider.Id, status.ExecutablePath);
            ShowStatus($"{_localizer["AiSettings.CommandPath.Detected"]}: {status.ExecutablePath}", MessageIntent.Success);
            return;
        }

        ShowStatus(GetAgentStatusText(status), GetAgentMessageIntent(status));
    }

    [SxAgentAction("Set a given agent engine's permission mode (ReadOnly / WorkspaceWrite / FullAccess; sensitive: affects which write/full-access operations the engine can perform)", Name = "set-ai-permission-mode", Domain = "settings", Risk = BrinoRexToolRiskLevel.High)]
    public void SetPermissionMode(string providerId, string? value)
    {
        // Unparseable or null values are ignored, leaving the mode and the view unchanged.
        if (Enum.TryParse<AiAgentPermissionMode>(value, true, out var parsedMode))
        {
            _aiConfig.SetPermissionMode(providerId, parsedMode);
            NotifyChanged();
        }
    }

    /// <summary>
    /// Null or unrecognized values get the ReadOnly label.
    /// </summary>
    public string GetPermissionModeLabel(string? value) => value switch
    {
        nameof(AiAgentPermissionMode.FullAccess) => _localizer["AiSettings.PermissionMode.FullAccess"],
        nameof(AiAgentPermissionMode.WorkspaceWrite) => _localizer["AiSettings.PermissionMode.WorkspaceWrite"],
        _ => _localizer["AiSettings.PermissionMode.ReadOnly"]
    };

    public string GetDefaultWorkingDirectory() => LocalAiAgentRuntime.GetDefaultWorkingDirectory(_deviceFeatures);
    /// <summary>
    /// The placeholder is always the default directory, so an empty field shows where the agent
    /// will run.
    /// </summary>
    public string GetWorkingDirectoryPlaceholder() => GetDefaultWorkingDirectory();

    /// <summary>
    /// Calls the runtime only on a cache miss; with no configured command the key is "id|", so that
    /// case is cached too.
    /// </summary>
    public AiAgentRuntimeStatus GetAgentStatus(AiProviderInfo provider)
    {
        string? currentCommand = _aiConfig.GetCommandPath(provider.Id);
        string cacheKey = provider.Id + "|" + currentCommand;
        if (!_agentStatusCache.TryGetValue(cacheKey, out AiAgentRuntimeStatus? status))
        {
            status = _agentRuntime.GetStatus(provider, currentCommand);
            _agentStatusCache[cacheKey] = status;
        }
        return status;
    }

    /// <summary>
    /// Unavailable runtimes show their reason, or a localized fallback when the reason is blank.
    /// </summary>
    public string GetAgentStatusText(AiAgentRuntimeStatus status)
    {
        if (!status.IsAvailable)
            return FirstNonEmpty(status.Reason, _localizer["AiSettings.Agent.Unavailable"])!;

        // Version and path are trimmed and de-duplicated; for example version "1.2" and path
        // "/usr/bin/x" give "1.2 · /usr/bin/x", while two identical values give one.
        var details = new[] { status.Version, status.ExecutablePath }
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value!.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // When both are blank the generic "available" text is used instead of an empty string.
        return details.Count == 0 ? _localizer["AiSettings.Agent.Available"] : string.Join(" · ", details);
    }

    /// <summary>
    /// Checks run in order: available, then missing command, then unsupported runtime, otherwise
    /// generally unavailable.
    /// </summary>
    public string GetAgentStatusTitle(AiAgentRuntimeStatus status)
    {
        if (status.IsAvailable)
            return _localizer["AiSettings.Agent.Available"];
        if (IsAgentCommandMissing(status))
            return _localizer["AiSettings.Agent.NeedsCommand"];
        if (IsAgentRuntimeUnsupported(status))
            return _localizer["AiSettings.Agent.NotSupported"];
        return _localizer["AiSettings.Agent.Unavailable"];
    }

    /// <summary>
    /// A working runtime shows the provider's authentication hint; an unavailable one with no
    /// recognized reason has no hint.
    /// </summary>
    public string? GetAgentStatusHint(AiProviderInfo provider, AiAgentRuntimeStatus status)
    {
        if (status.IsAvailable)
            return provider.AuthHint;
        if (IsAgentCommandMissing(status))
            return _localizer["AiSettings.Agent.CommandMissingHint"];
        if (IsAgentRuntimeUnsupported(status))
            return _localizer["AiSettings.Agent.UnsupportedHint"];
        return null;
    }

    /// <summary>
    /// Missing commands and unsupported runtimes are warnings the user can act on; any other
    /// failure is an error.
    /// </summary>
    public MessageIntent GetAgentMessageIntent(AiAgentRuntimeStatus status)
    {
        if (status.IsAvailable)
            return MessageIntent.Success;
        if (IsAgentCommandMissing(status) || IsAgentRuntimeUnsupported(status))
            return MessageIntent.Warning;
        return MessageIntent.Error;
    }

    /// <summary>
    /// Keys of 8 or more characters keep the first 3 and last 4, e.g. "abcdefgh12" gives
    /// "abc...gh12"; shorter keys keep only the first character, e.g. "abc" gives "a...".
    /// </summary>
    public static string? MaskApiKey(string? key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        return key.Length >= 8 ? key[..3] + "..." + key[^4..] : key[..1] + "...";
    }

    public void BeginBrowserContextInitialization()
    {
        if (_persistentConfigInitializationStarted)
            return;
        _persistentConfigInitializationStarted = true;
        // The flag is already set, so a non-persistent config service also counts as started and
        // is never checked again.
        if (_aiConfig is not PersistentAiConfigService persistentConfig)
            return;

        // Started without awaiting; the caller returns at once and the view refreshes when loading
        // finishes.
        _ = InitializePersistentConfigAsync(persistentConfig);
    }

    private async Task InitializePersistentConfigAsync(PersistentAiConfigService persistentConfig)
    {
        try
        {
            await persistentConfig.InitializeAsync();
            NotifyChanged();
        }
        catch (Exception ex)
        {
            // A failed load is only written to the console, and the view is not notified.
            Console.WriteLine($"[SxAiSettingsModel] AI config initialization failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Rebuilds the set from scratch, so providers removed from the config drop out.
    /// </summary>
    private void InitExpandState()
    {
        _expandedProviders.Clear();
        foreach (var p in _aiConfig.AvailableProviders)
        {
            // Without a saved preference only the current default provider starts expanded.
            bool defaultExpand = p.Id == _aiConfig.DefaultProviderId;
            if (_preferences.Get("ai_expand_" + p.Id, defaultExpand))
                _expandedProviders.Add(p.Id);
        }
    }

    private void ClearAgentStatus(string providerId)
    {
        // The keys are copied to a list first because the dictionary cannot be changed while its
        // key collection is being enumerated.
        foreach (string key in _agentStatusCache.Keys.Where(key => key.StartsWith(providerId + "|", StringComparison.Ordinal)).ToList())
            _agentStatusCache.Remove(key);
    }

    private void OnConfigChanged() => NotifyChanged();
    /// <summary>
    /// A new preference scope can hold different expand states and command paths, so both are
    /// reloaded before redrawing.
    /// </summary>
    private void OnPreferencesScopeChanged()
    {
        InitExpandState();
        _agentStatusCache.Clear();
        NotifyChanged();
    }

    /// <summary>
    /// Only the latest message is cleared by its timer; e.g. message A at 0 s and B at 1.5 s
    /// cancels A's timer, and B is cleared at 3.5 s.
    /// </summary>
    private void ShowStatus(string message, MessageIntent intent)
    {
        _statusCancellation?.Cancel();
        _statusCancellation?.Dispose();
        _statusCancellation = new CancellationTokenSource();
        StatusMessage = message;
        StatusIntent = intent;
        NotifyChanged();
        // Started without awaiting; StatusIntent is not reset, only StatusMessage.
        _ = ClearStatusAfterDelayAsync(_statusCancellation.Token);
    }

    private async Task ClearStatusAfterDelayAsync(CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(2000, cancellationToken);
            // Guards the case where cancellation arrives just as the delay completes.
            if (cancellationToken.IsCancellationRequested)
                return;
            StatusMessage = null;
            NotifyChanged();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Classifies by the exact reason text the runtime returns; any other wording falls through to
    /// the general unavailable case.
    /// </summary>
    private static bool IsAgentCommandMissing(AiAgentRuntimeStatus status)
        => string.Equals(status.Reason, "Command path is required.", StringComparison.Ordinal)
           || status.Reason?.StartsWith("Command not found:", StringComparison.Ordinal) == true;

    /// <summary>
    /// The second check matches "not supported" anywhere in the reason, ignoring case.
    /// </summary>
    private static bool IsAgentRuntimeUnsupported(AiAgentRuntimeStatus status)
        => string.Equals(status.Reason, "No local agent runtime is registered.", StringComparison.Ordinal)
           || status.Reason?.Contains("not supported", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed, or null when none qualify.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(static value => !string.IsNullOrWhiteSpace(value))?.Trim();
}

/// <summary>
/// ShowHeader lets the view hide the title of a lone API group.
/// </summary>
public sealed record SxAiEngineGroup(string Title, string Description, IReadOnlyList<AiProviderInfo> Providers, bool ShowHeader);
