/*
 * Tracks which diagnostics tab is selected and re-renders the page when the localizer or the app
 * settings change. Subscriptions made in OnInitializeAsync are removed in DisposeAsyncCore. The
 * "advanced" tab is only reachable while experimental settings are enabled. Selecting it otherwise
 * lands on "system", and switching the setting off while the tab is shown moves back to "system".
 */
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;
using BrinoRex.Core.Services;
namespace BrinoRex.App.Views;

[SxAgentObject("Diagnostics", Name = "diagnostics", Description = "Live diagnostics page object.")]
[SxAgentRoute("/diagnostics", DisplayName = "Diagnostics")]
public sealed class SxDiagnosticsPageModel : SxComponentModel
{
    private readonly IBrinoRexLocalizer _localizer;
    private readonly IAppSettingsService _appSettings;
    /// <summary>
    /// Defaults to "system"; compared case-sensitively when deciding whether a selection is a
    /// change.
    /// </summary>
    private string _activeTab = "system";

    public SxDiagnosticsPageModel(IBrinoRexLocalizer localizer, IAppSettingsService appSettings)
    {
        _localizer = localizer;
        _appSettings = appSettings;
    }

    [SxAgentState("Id of the currently selected diagnostics tab", Name = "active-tab", Domain = "diagnostics")]
    public string ActiveTab => _activeTab;

    [SxAgentState("Whether the advanced (experimental) diagnostics tab is enabled", Name = "advanced-enabled", Domain = "diagnostics")]
    public bool IsAdvancedEnabled => _appSettings.ExperimentalEnabled;

    protected override ValueTask OnInitializeAsync(
        SxPresentationModelContext context,
        CancellationToken cancellationToken)
    {
        // Must stay paired with the detach calls in DisposeAsyncCore, or the services keep
        // referencing this model through the event handlers.
        _localizer.Changed += OnStateChanged;
        _appSettings.Changed += OnSettingsChanged;
        return ValueTask.CompletedTask;
    }

    protected override ValueTask DisposeAsyncCore()
    {
        _localizer.Changed -= OnStateChanged;
        _appSettings.Changed -= OnSettingsChanged;
        return ValueTask.CompletedTask;
    }

    [SxAgentAction("Switch the diagnostics tab (e.g. system / performance / model-routing / agent-failures / logs / advisories / network / validation-evidence / capture / advanced)", Name = "select-diagnostics-tab", Domain = "diagnostics", Risk = BrinoRex.AI.Abstractions.BrinoRexToolRiskLevel.Low)]
    public void SetActiveTab(string tabId)
    {
        // Blank input falls back to "system". Other ids are trimmed but not checked against a
        // list, so any string becomes the active tab.
        var normalized = string.IsNullOrWhiteSpace(tabId) ? "system" : tabId.Trim();
        // "advanced" matches case-insensitively, so with experimental settings off "ADVANCED" also
        // becomes "system".
        if (string.Equals(normalized, "advanced", StringComparison.OrdinalIgnoreCase) && !IsAdvancedEnabled)
        {
            normalized = "system";
        }

        // Reselecting the current tab returns without a notification. The comparison is
        // case-sensitive, so "Logs" after "logs" still notifies.
        if (string.Equals(_activeTab, normalized, StringComparison.Ordinal))
        {
            return;
        }

        _activeTab = normalized;
        NotifyChanged();
    }

    private void OnSettingsChanged()
    {
        // Notifies even when the tab is unchanged, so views bound to IsAdvancedEnabled refresh.
        if (!IsAdvancedEnabled && string.Equals(_activeTab, "advanced", StringComparison.OrdinalIgnoreCase))
        {
            _activeTab = "system";
        }

        NotifyChanged();
    }

    private void OnStateChanged() => NotifyChanged();
}
