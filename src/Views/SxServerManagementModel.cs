/*
 * Builds the server list for a management page by merging the stored server profiles with the
 * loaded presets, and lets the page or an agent activate, add, edit or leave a server profile.
 * OnInitializeAsync loads presets, orders the section providers, subscribes to the profile
 * service's change event and loads profiles. Each load rebuilds CustomItems and PresetItems from
 * the latest profile snapshot. Actions that change profiles reload them and then call
 * NotifyChanged so the view re-renders. DisposeAsyncCore removes the event subscription.
 */
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;
using BrinoRex.Identity.ServerProfile;

namespace BrinoRex.App.Views;

/// <summary>
/// Live server-management page object. Exposes dynamic profile/preset data the agent can see
/// and act on.
/// </summary>
[SxAgentObject("Servers", Name = "servers", Description = "Live server management page object.")]
[SxAgentRoute("/servers", DisplayName = "Servers")]
public sealed class SxServerManagementModel : SxComponentModel
{
    private readonly IServerProfileService _profileService;
    private readonly IEnumerable<ISxServerSettingsSectionProvider> _serverSectionProviders;
    private readonly IBrinoRexLocalizer _localizer;
    /// <summary>
    /// Snapshot from the last LoadProfilesAsync call. It stays empty until initialization runs.
    /// </summary>
    private IReadOnlyList<ServerProfile> _profiles = Array.Empty<ServerProfile>();
    /// <summary>
    /// Presets are loaded once during initialization and reused on every rebuild of the item lists.
    /// </summary>
    private IReadOnlyList<ServerPreset> _presets = Array.Empty<ServerPreset>();

    public SxServerManagementModel(
        IServerProfileService profileService,
        IEnumerable<ISxServerSettingsSectionProvider> serverSectionProviders,
        IBrinoRexLocalizer localizer)
    {
        _profileService = profileService;
        _serverSectionProviders = serverSectionProviders;
        _localizer = localizer;

        // Starts the lists empty so the view can bind to them before OnInitializeAsync has run.
        CustomItems = Array.Empty<SxServerItem>();
        PresetItems = Array.Empty<SxServerItem>();
        SectionProviders = Array.Empty<ISxServerSettingsSectionProvider>();
    }

    public IReadOnlyList<SxServerItem> CustomItems { get; private set; }
    public IReadOnlyList<SxServerItem> PresetItems { get; private set; }
    public IReadOnlyList<ISxServerSettingsSectionProvider> SectionProviders { get; private set; }

    /// <summary>
    /// Falls back to the localized local-mode text when no loaded profile is marked active.
    /// </summary>
    [SxAgentState("Name of the active server profile (a local-mode marker when none)", Name = "active-server", Domain = "servers")]
    public string ActiveServerSummary => ActiveProfile?.Name ?? _localizer["Servers.LocalMode"];
    public ServerProfile? ActiveProfile { get; private set; }
    public bool IsEditingDataServer { get; private set; }
    public ServerProfile? EditingProfile { get; private set; }
    public ServerPreset? EditingPreset { get; private set; }
    /// <summary>
    /// OpenDataServerEditor increments this on every editor open, so each opening has a distinct
    /// value.
    /// </summary>
    public int DataEditorKey { get; private set; }

    protected override async ValueTask OnInitializeAsync(
        SxPresentationModelContext context,
        CancellationToken cancellationToken)
    {
        _presets = ServerPresetLoader.Load();
        // Sorts by Order ascending and materializes the result, so the injected sequence is
        // enumerated only once.
        SectionProviders = _serverSectionProviders.OrderBy(provider => provider.Order).ToList();

        // DisposeAsyncCore removes this subscription, so any change to the initialization order
        // must keep the pair balanced.
        _profileService.ProfilesChanged += OnProfilesChanged;

        await LoadProfilesAsync();
    }

    protected override ValueTask DisposeAsyncCore()
    {
        _profileService.ProfilesChanged -= OnProfilesChanged;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Lists presets before custom items. IsUnconfiguredPreset is true only for items without a
    /// profile, which are the placeholders for unused presets.
    /// </summary>
    [SxAgentAction("List all server profiles (name + url + active + connection status)",
        Name = "list-servers", Domain = "servers", ReadOnly = true)]
    public IReadOnlyList<ServerSummary> ListServers()
        => PresetItems.Concat(CustomItems).Select(item => new ServerSummary(
            item.Name,
            item.Url,
            item.IsActive,
            GetStatusText(item.Status),
            item.Profile is null)).ToList();

    [SxAgentAction("Activate a server profile by name (a preset is created first, then activated)",
        Name = "activate-server", Domain = "servers",
        Risk = BrinoRexToolRiskLevel.Confirm)]
    public async Task<bool> ActivateServerByNameAsync(string name)
    {
        // Returns false for a blank name or when nothing matches. The match ignores case and
        // presets are searched first, so a preset wins over a custom item with the same name.
        var item = FindItemByName(name);
        if (item is null) return false;
        await ActivateItemAsync(item);
        return true;
    }

    private SxServerItem? FindItemByName(string name)
        => string.IsNullOrWhiteSpace(name)
            ? null
            : PresetItems.Concat(CustomItems).FirstOrDefault(
                x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An item with a profile is activated by id. A preset-only item is first turned into a new
    /// profile and stored, then activated. An item with neither only triggers a reload.
    /// </summary>
    public async Task ActivateItemAsync(SxServerItem item)
    {
        if (item.Profile is not null)
        {
            await _profileService.ActivateProfileAsync(item.Profile.Id);
        }
        else if (item.Preset is not null)
        {
            var profile = CreateProfileFromPreset(item.Preset);
            // Reassigned so the activation below uses the Id of the profile the service returns.
            profile = await _profileService.AddProfileAsync(profile);
            await _profileService.ActivateProfileAsync(profile.Id);
        }

        // Reloads so that ActiveProfile and each item's IsActive reflect the new activation.
        await LoadProfilesAsync();
        NotifyChanged();
    }

    /// <summary>
    /// Opens the editor for the item's profile if it has one, otherwise for its preset. An item
    /// with neither does nothing.
    /// </summary>
    public void EditItem(SxServerItem item)
    {
        if (item.Profile is not null)
        {
            OpenDataServerEditor(profile: item.Profile);
        }
        else if (item.Preset is not null)
        {
            OpenDataServerEditor(preset: item.Preset);
        }
    }

    [SxAgentAction("Open the \"add server profile\" editor dialog",
        Name = "add-server", Domain = "servers",
        Risk = BrinoRexToolRiskLevel.Confirm)]
    public void AddProfile() => OpenDataServerEditor();

    public void CloseDataServerEditor()
    {
        IsEditingDataServer = false;
        EditingProfile = null;
        EditingPreset = null;
        NotifyChanged();
    }

    /// <summary>
    /// Hiding the dialog clears the editor state, while showing it only sets the editing flag and
    /// keeps the current profile or preset.
    /// </summary>
    public Task OnDataServerDialogVisibleChanged(bool visible)
    {
        if (!visible)
        {
            CloseDataServerEditor();
        }
        else
        {
            IsEditingDataServer = true;
            NotifyChanged();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Clears the same state as CloseDataServerEditor, but reloads profiles before notifying so the
    /// list shows the saved edits.
    /// </summary>
    public async Task OnDataServerEditorCompletedAsync()
    {
        IsEditingDataServer = false;
        EditingProfile = null;
        EditingPreset = null;
        await LoadProfilesAsync();
        NotifyChanged();
    }

    /// <summary>
    /// With nothing being edited this is the add-server title. Otherwise it is the profile name,
    /// then the preset name, then a generic localized title.
    /// </summary>
    public string GetDataServerEditorTitle()
        => EditingProfile is null && EditingPreset is null
            ? _localizer["Servers.Data.AddServer"]
            : EditingProfile?.Name ?? EditingPreset?.Name ?? _localizer["Servers.Data.Title"];

    [SxAgentAction("Switch to local mode (deactivate all remote server profiles)",
        Name = "switch-to-local-mode", Domain = "servers",
        Risk = BrinoRexToolRiskLevel.Confirm)]
    public async Task SwitchToLocalModeAsync()
    {
        // Does nothing when no profile is active. Passing null to ActivateProfileAsync is how the
        // service is asked to leave every profile inactive.
        if (ActiveProfile is not null)
        {
            await _profileService.ActivateProfileAsync(null);
            await LoadProfilesAsync();
            NotifyChanged();
        }
    }

    /// <summary>
    /// Error and Unreachable share one class. Any other status, such as Unknown, gets the muted
    /// class.
    /// </summary>
    public string GetStatusClass(ConnectionStatus status) => status switch
    {
        ConnectionStatus.Connected => "sx-server-status--connected",
        ConnectionStatus.Disconnected => "sx-server-status--disconnected",
        ConnectionStatus.Error or ConnectionStatus.Unreachable => "sx-server-status--error",
        _ => "sx-text-muted"
    };

    /// <summary>
    /// Statuses with no localized text, such as Unknown, yield an empty string.
    /// </summary>
    public string GetStatusText(ConnectionStatus status) => status switch
    {
        ConnectionStatus.Connected => _localizer["Servers.Status.Connected"],
        ConnectionStatus.Disconnected => _localizer["Servers.Status.Disconnected"],
        ConnectionStatus.Error or ConnectionStatus.Unreachable => _localizer["Servers.Status.Error"],
        _ => ""
    };

    private async Task LoadProfilesAsync()
    {
        _profiles = await _profileService.GetAllProfilesAsync();
        // Takes the first profile flagged active, or null when none is.
        ActiveProfile = _profiles.FirstOrDefault(p => p.IsActive);
        BuildServerItems();
    }

    /// <summary>
    /// Profiles that carry a PresetId go into the preset list, and the rest go into the custom
    /// list. Presets that no profile uses are then appended as placeholders. For example, with
    /// presets A and B and one profile made from A, PresetItems holds the A profile item followed
    /// by a B placeholder.
    /// </summary>
    private void BuildServerItems()
    {
        var customItems = new List<SxServerItem>();
        var presetItems = new List<SxServerItem>();

        // Each preset id found here suppresses that preset's placeholder in the second loop.
        var usedPresetIds = new HashSet<string>();

        foreach (var profile in _profiles)
        {
            // This is null when the profile's PresetId matches no loaded preset. The item is still
            // placed in the preset list.
            var preset = profile.PresetId != null
                ? _presets.FirstOrDefault(p => p.Id == profile.PresetId)
                : null;

            var item = new SxServerItem(
                profile,
                preset,
                profile.Name,
                profile.AuthServer.Url,
                profile.IsActive,
                profile.AuthServer.Status);

            if (profile.PresetId != null)
            {
                usedPresetIds.Add(profile.PresetId);
                presetItems.Add(item);
            }
            else
            {
                customItems.Add(item);
            }
        }

        foreach (var presetItem in _presets.Where(presetItem => !usedPresetIds.Contains(presetItem.Id)))
        {
            // A placeholder has no profile, is inactive and has Unknown status. It shows the
            // preset description, or the auth URL when there is no description.
            presetItems.Add(new SxServerItem(
                null,
                presetItem,
                presetItem.Name,
                presetItem.Description ?? presetItem.AuthUrl,
                false,
                ConnectionStatus.Unknown));
        }

        // Both properties get fresh lists instead of being mutated in place.
        CustomItems = customItems;
        PresetItems = presetItems;
    }

    private void OpenDataServerEditor(ServerProfile? profile = null, ServerPreset? preset = null)
    {
        EditingProfile = profile;
        EditingPreset = preset;
        IsEditingDataServer = true;
        DataEditorKey++;
        NotifyChanged();
    }

    private void OnProfilesChanged()
    {
        // The event handler is synchronous, so the refresh is started without being awaited.
        _ = RefreshProfilesAsync();
    }

    private async Task RefreshProfilesAsync()
    {
        await LoadProfilesAsync();
        NotifyChanged();
    }

    /// <summary>
    /// The profile and data endpoints are left null when the preset's URL is null or empty.
    /// Endpoints that are set are marked as not auto-discovered.
    /// </summary>
    private static ServerProfile CreateProfileFromPreset(ServerPreset preset)
    {
        return new ServerProfile
        {
            Name = preset.Name,
            PresetId = preset.Id,
            AuthServer = new AuthServerConfig
            {
                Url = preset.AuthUrl,
                ClientId = preset.ClientId,
                Realm = preset.Realm
            },
            ProfileServer = string.IsNullOrEmpty(preset.ProfileUrl) ? null : new EndpointConfig
            {
                Url = preset.ProfileUrl,
                IsAutoDiscovered = false
            },
            DataServer = string.IsNullOrEmpty(preset.DataUrl) ? null : new EndpointConfig
            {
                Url = preset.DataUrl,
                IsAutoDiscovered = false
            },
        };
    }
}

/// <summary>
/// A null Profile means the preset has not yet been turned into a stored profile.
/// </summary>
public sealed record SxServerItem(
    ServerProfile? Profile,
    ServerPreset? Preset,
    string Name,
    string Url,
    bool IsActive,
    ConnectionStatus Status);

/// <summary>
/// A flattened view of an SxServerItem returned to the agent by ListServers, with the status
/// converted to localized text.
/// </summary>
public sealed record ServerSummary(
    string Name,
    string Url,
    bool IsActive,
    string StatusText,
    bool IsUnconfiguredPreset);
