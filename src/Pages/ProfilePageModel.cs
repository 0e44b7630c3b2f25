/*
 * Backs the profile page. It loads the display name, email and bio, tracks unsaved edits against a
 * snapshot, and writes edits back through the shared profile service. It also reports the sync
 * identity and remote binding state, starts interactive binding and the email verify and change
 * flows, and lists and deactivates authorized devices through an optional gate. Optional services
 * are resolved from the provider when the page initializes or at call time. The initial load runs
 * in the background, and CompleteInteractiveRefreshAsync waits for it before a second pass. Every
 * refresh runs the sync identity step before the device step, because the device step reads
 * _hasRemoteBinding, which the identity step sets.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.App.DeviceAuthorization;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Core.Services;
using BrinoRex.Core.Sync;
using BrinoRex.Identity;
using BrinoRex.Identity.Local;
using BrinoRex.Identity.ServerProfile;
using BrinoRex.App.Sync;

namespace BrinoRex.App.Pages;

[SxAgentObject("Profile", Name = "profile", Description = "Live profile page object.")]
[SxAgentRoute("/profile", DisplayName = "Profile")]
public sealed class ProfilePageModel : SxPageModel
{
    private readonly IBrinoRexLocalizer          _l;
    private readonly ICurrentUser              _currentUser;
    private readonly ISharedProfileService     _sharedProfileService;
    private readonly IClipboardService         _clipboard;
    /// <summary>
    /// Used to resolve optional services; GetService&lt;T&gt; returns null when a service is not
    /// registered, and every caller checks for that.
    /// </summary>
    private readonly IServiceProvider          _services;

    // Optional sync services — resolved lazily in OnInitializeAsync.
    private IRemoteIdentityBindingService? _remoteBindingService;
    private ISyncStatusService?            _syncStatus;
    private IAppDeviceAuthorizationGate?   _deviceAuthorizationGate;
    /// <summary>
    /// Keeps the background load started in OnInitializeAsync. Only CompleteInteractiveRefreshAsync
    /// awaits it, so an exception from the load surfaces only there.
    /// </summary>
    private Task?                          _initialLoad;

    // UI state.
    private string? _displayName;
    private string? _email;
    private string? _bio;
    private string? _saveMessage;
    private string  _saveMessageClass = "";
    private string? _syncUserId;
    private string? _syncIdStatusText;
    private string? _remoteBindingMessage;
    /// <summary>
    /// Reset to Warning at the start of each bind attempt and changed only when a bind fails or
    /// succeeds.
    /// </summary>
    private MessageIntent _remoteBindingIntent = MessageIntent.Warning;
    private RemoteIdentityBindingAvailability? _bindingAvailability;
    private RemoteSyncSessionState? _remoteSyncState;
    /// <summary>
    /// Usable means the remote sync session is authenticated or the binding holds a refresh token
    /// that has not expired; _hasRemoteBinding only means a binding with a canonical sync id was
    /// found.
    /// </summary>
    private bool   _hasUsableRemoteBinding;
    private bool   _hasRemoteBinding;
    private bool   _requiresRemoteEmailVerification;
    /// <summary>
    /// Cleared by every RefreshSyncIdentityAsync and set only after a full refresh that propagates
    /// user state, so ShouldShowBindingActions waits for it when a binding exists but is not
    /// usable.
    /// </summary>
    private bool   _remoteSyncInteractiveRefreshCompleted;
    /// <summary>
    /// The busy flags make their actions return early if called again before the previous call
    /// finishes.
    /// </summary>
    private bool   _saving;
    private bool   _bindingBusy;
    private bool   _emailActionBusy;
    private bool   _deviceAuthorizationLoading;
    private bool   _deviceAuthorizationBusy;
    private AppDeviceAuthorizationSummary? _deviceAuthorizationSummary;
    private string? _deviceAuthorizationMessage;
    private MessageIntent _deviceAuthorizationIntent = MessageIntent.Information;
    private string? _emailActionMessage;
    private string  _emailActionMessageClass = "sx-text-muted";

    // Snapshot of the last values loaded from (or saved to) the shared profile,
    // used to track whether the user has unsaved edits.
    private string _initialDisplayName = "";
    private string _initialBio = "";

    /// <summary>
    /// Takes only the required services; the optional sync, binding and device services are not
    /// resolved here.
    /// </summary>
    public ProfilePageModel(
        IBrinoRexLocalizer l,
        ICurrentUser currentUser,
        ISharedProfileService sharedProfileService,
        IClipboardService clipboard,
        IServiceProvider services)
    {
        _l                    = l;
        _currentUser          = currentUser;
        _sharedProfileService = sharedProfileService;
        _clipboard            = clipboard;
        _services             = services;
    }

    public string? AccountDisplayName => _currentUser.DisplayName;
    /// <summary>
    /// Falls back to an empty string when the user has no initials.
    /// </summary>
    public string  AccountInitials    => _currentUser.GetInitials() ?? string.Empty;
    public string? AccountAvatarUrl   => _currentUser.AvatarUrl;

    [SxAgentState("Current profile display name", Name = "display-name", Domain = "profile")]
    public string?            DisplayName          { get => _displayName; set => _displayName = value; }
    [SxAgentState("Current account email", Name = "email", Domain = "profile")]
    public string?            Email                => _email;
    [SxAgentState("Current profile bio", Name = "bio", Domain = "profile")]
    public string?            Bio                  { get => _bio; set => _bio = value; }
    public string?            SaveMessage          => _saveMessage;
    public string             SaveMessageClass     => _saveMessageClass;
    public string?            SyncUserId           => _syncUserId;
    public string?            SyncIdStatusText     => _syncIdStatusText;
    public string?            RemoteBindingMessage => _remoteBindingMessage;
    public MessageIntent      RemoteBindingIntent  => _remoteBindingIntent;
    public bool               BindingBusy          => _bindingBusy;
    public bool               EmailActionBusy      => _emailActionBusy;
    public string?            EmailActionMessage   => _emailActionMessage;
    public string             EmailActionMessageClass => _emailActionMessageClass;
    public bool               DeviceAuthorizationLoading => _deviceAuthorizationLoading;
    public bool               DeviceAuthorizationBusy => _deviceAuthorizationBusy;
    public string?            DeviceAuthorizationMessage => _deviceAuthorizationMessage;
    public MessageIntent      DeviceAuthorizationIntent => _deviceAuthorizationIntent;
    public AppDeviceAuthorizationSummary? DeviceAuthorizationSummary => _deviceAuthorizationSummary;
    /// <summary>
    /// Empty rather than null when no summary is loaded, so the view can enumerate it directly.
    /// </summary>
    public IReadOnlyList<AppDeviceAuthorizationDevice> DeviceAuthorizationDevices =>
        _deviceAuthorizationSummary?.Devices ?? Array.Empty<AppDeviceAuthorizationDevice>();
    /// <summary>
    /// Depends only on the user and whether a gate is registered, not on whether a summary has
    /// loaded.
    /// </summary>
    public bool               ShouldShowDeviceAuthorizations => !IsGuest && _deviceAuthorizationGate != null;
    /// <summary>
    /// Chooses among three texts. A summary whose policy is enabled passes ActiveDeviceCount and
    /// MaxActiveDevices, for example 2 and 3, to the usage format. No summary gives NotLoaded. A
    /// summary whose Policy is null or disabled gives NotEnforced.
    /// </summary>
    public string             DeviceAuthorizationUsageText =>
        _deviceAuthorizationSummary is { Policy.Enabled: true }
            ? _l["Profile.Devices.Usage", _deviceAuthorizationSummary.ActiveDeviceCount, _deviceAuthorizationSummary.MaxActiveDevices]
            : _deviceAuthorizationSummary is null
                ? _l["Profile.Devices.NotLoaded"]
                : _l["Profile.Devices.NotEnforced"];

    /// <summary>
    /// Resolved again on every access instead of being cached, so each use asks the provider
    /// afresh.
    /// </summary>
    private ISyncEmailActionService? EmailActions => _services.GetService<ISyncEmailActionService>();

    public bool HasEmailActions => EmailActions is not null;

    /// <summary>
    /// Recomputed on every read; it is null when the mapper returns no status and otherwise a list
    /// with exactly one item.
    /// </summary>
    public IReadOnlyList<AvatarStatusItem>? ProfileAvatarStatuses => GetProfileAvatarStatuses();

    [SxAgentState("Whether the profile form has unsaved edits", Name = "has-unsaved-changes", Domain = "profile")]
    public bool HasProfileChanges =>
        !string.Equals(NormalizeProfileText(_displayName), _initialDisplayName, StringComparison.Ordinal)
        || !string.Equals(NormalizeProfileText(_bio), _initialBio, StringComparison.Ordinal);

    public bool IsProfileEditingDisabled => IsGuest;
    /// <summary>
    /// Disabled for guests, while a save is running, or when nothing differs from the snapshot.
    /// </summary>
    public bool IsSaveDisabled => IsProfileEditingDisabled || _saving || !HasProfileChanges;
    /// <summary>
    /// Joins the three flags as bool text, for example "False:True:False", so the key changes
    /// whenever any of them changes.
    /// </summary>
    public string ProfileSaveActionKey => $"{IsProfileEditingDisabled}:{HasProfileChanges}:{_saving}";
    /// <summary>
    /// Shown only when an active server allows sign-in and no usable binding exists. If an unusable
    /// binding does exist, the actions also wait for the interactive refresh to complete. With no
    /// binding at all, they show at once.
    /// </summary>
    public bool ShouldShowBindingActions => _bindingAvailability is { HasActiveServer: true, CanSignIn: true } &&
        !_hasUsableRemoteBinding &&
        (!_hasRemoteBinding || _remoteSyncInteractiveRefreshCompleted);
    public bool ShouldShowEmailVerificationWarning => !IsGuest && _requiresRemoteEmailVerification;
    public bool ShouldShowRemoteEmailChangeAction => !IsGuest && _hasRemoteBinding && EmailActions is not null;
    [SxAgentState("Whether the current account is a guest (not signed in)", Name = "is-guest", Domain = "profile")]
    public bool IsGuest => _currentUser.IsInRole("guest") ||
                           (_currentUser.UserId?.Contains("guest", StringComparison.OrdinalIgnoreCase) ?? false);

    // ── Lifecycle ─────────────────────────────────────────────────────────

    protected override ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        // Paired with the unsubscribe on the next line, so the handler is detached when disposal
        // callbacks run.
        _currentUser.Changed += OnUserChanged;
        OnDispose(() => _currentUser.Changed -= OnUserChanged);

        // Each of these may be null when not registered. The event hookups below and every later
        // use check for null first.
        _remoteBindingService = _services.GetService<IRemoteIdentityBindingService>();
        _syncStatus           = _services.GetService<ISyncStatusService>();
        _deviceAuthorizationGate = _services.GetService<IAppDeviceAuthorizationGate>();
        if (_syncStatus is not null)
        {
            _syncStatus.StateChanged += OnSyncStatusChanged;
            OnDispose(() => _syncStatus.StateChanged -= OnSyncStatusChanged);
        }

        if (_deviceAuthorizationGate is { })
        {
            _deviceAuthorizationGate.StateChanged += OnDeviceAuthorizationGateChanged;
            OnDispose(() => _deviceAuthorizationGate.StateChanged -= OnDeviceAuthorizationGateChanged);
            // Applies the gate's current state right away, so the device section has a summary
            // before any change event arrives.
            ApplyDeviceAuthorizationGateState(_deviceAuthorizationGate.CurrentState);
        }

        // Not awaited, so initialization returns at once and the fields fill in when
        // InitialLoadAsync calls NotifyChanged.
        _initialLoad = InitialLoadAsync();
        return ValueTask.CompletedTask;
    }

    private async Task InitialLoadAsync()
    {
        // The profile fields load first, then the sync identity, binding availability and devices,
        // in the order the later steps depend on.
        await LoadProfileFieldsAsync();
        await RefreshSyncIdentityAsync();
        await RefreshBindingAvailabilityAsync();
        await RefreshDeviceAuthorizationsAsync();
        NotifyChanged();
    }

    /// <summary>
    /// Awaits the initial load first so the two passes do not interleave writes to the same fields.
    /// It returns early once the flag is set, which also happens after a user change or a
    /// successful bind.
    /// </summary>
    public async Task CompleteInteractiveRefreshAsync()
    {
        if (_initialLoad is not null)
            await _initialLoad;
        if (_remoteSyncInteractiveRefreshCompleted)
            return;

        // Unlike the initial load, this pass asks the remote sync session refresh to propagate
        // current-user state.
        await RefreshSyncIdentityAsync(propagateCurrentUserState: true);
        await RefreshBindingAvailabilityAsync();
        await RefreshDeviceAuthorizationsAsync();
        _remoteSyncInteractiveRefreshCompleted = true;
        NotifyChanged();
    }

    /// <summary>
    /// Only repaints; the avatar statuses are recomputed when the view reads them.
    /// </summary>
    private void OnSyncStatusChanged() => NotifyChanged();

    private void OnDeviceAuthorizationGateChanged(AppDeviceAuthorizationGateState state)
    {
        ApplyDeviceAuthorizationGateState(state);
        NotifyChanged();
    }

    private void OnUserChanged()
    {
        // The async reload is discarded, so the event handler returns at once and any exception
        // stays on the discarded task.
        _ = OnUserChangedAsync();
    }

    private async Task OnUserChangedAsync()
    {
        // Cleared first so binding actions for a bound but unusable account stay hidden while the
        // reload runs; the reload also overwrites any unsaved edits.
        _remoteSyncInteractiveRefreshCompleted = false;
        await LoadProfileFieldsAsync();
        await RefreshSyncIdentityAsync(propagateCurrentUserState: true);
        await RefreshBindingAvailabilityAsync();
        await RefreshDeviceAuthorizationsAsync();
        _remoteSyncInteractiveRefreshCompleted = true;
        NotifyChanged();
    }

    private IReadOnlyList<AvatarStatusItem>? GetProfileAvatarStatuses()
    {
        // The mapper receives _syncStatus even when it is null.
        var syncStatus = SyncAvatarStatusMapper.ToAvatarStatus(_syncStatus, _l);
        return syncStatus is null ? null : [syncStatus];
    }

    public async Task CopySyncUserIdAsync()
    {
        // Does nothing when there is no sync id to copy.
        if (string.IsNullOrWhiteSpace(_syncUserId)) return;
        await _clipboard.SetTextAsync(_syncUserId);
    }

    // ── Actions ───────────────────────────────────────────────────────────

    [SxAgentAction("Save profile edits (display name + bio)", Name = "save-profile", Domain = "profile", Risk = BrinoRexToolRiskLevel.Safe)]
    public async Task SaveProfileAsync()
    {
        // This guard also stops a second save while one is running, because _saving is part of
        // IsSaveDisabled.
        if (IsSaveDisabled) return;
        // A blank name only sets an error message; _saving is never set, so nothing is sent.
        if (string.IsNullOrWhiteSpace(_displayName))
        {
            _saveMessage      = _l["Profile.DisplayNameRequired"];
            _saveMessageClass = "sx-text-danger";
            NotifyChanged();
            return;
        }

        _saving      = true;
        _saveMessage = null;
        // Repaints before the await so the view shows the saving state.
        NotifyChanged();

        try
        {
            // A whitespace-only bio is stored as null, not as an empty string.
            var displayName = _displayName.Trim();
            var bio = string.IsNullOrWhiteSpace(_bio) ? null : _bio.Trim();

            // The bio key is always present, even when its value is null.
            var customFields = new Dictionary<string, object?> { ["displayName"] = displayName, ["bio"] = bio };
            await _sharedProfileService.UpdateSharedProfileAsync(customFields);

            // Writes back the trimmed values and resets the snapshot, so " Ann " becomes "Ann" and
            // HasProfileChanges turns false.
            _displayName      = displayName;
            _bio              = bio;
            RememberProfileFieldsAsSaved();
            _saveMessage      = _l["Profile.SaveSuccess"];
            _saveMessageClass = "sx-text-success";
        }
        catch (Exception ex)
        {
            // The exception text is appended to the localized prefix. The snapshot is left as it
            // was, so the edits still count as unsaved and Save stays enabled.
            _saveMessage      = _l["Profile.SaveFailed"] + ": " + ex.Message;
            _saveMessageClass = "sx-text-danger";
        }
        finally
        {
            // Runs on both success and failure, so the form is never left in the saving state.
            _saving = false;
            NotifyChanged();
        }
    }

    // ── Data loading ──────────────────────────────────────────────────────

    private async Task LoadProfileFieldsAsync()
    {
        // Guests take the name and email from the current user, have no bio and make no service
        // calls.
        if (IsGuest)
        {
            _displayName = _currentUser.DisplayName;
            _email       = _currentUser.Email;
            _bio         = null;
            RememberProfileFieldsAsSaved();
            return;
        }

        var profileTask = _sharedProfileService.GetSharedProfileAsync();
        // A null task from the service is treated like a completed task with no profile.
        var profile     = await (profileTask ?? Task.FromResult<SharedProfile?>(null));
        // A profile stored for another user id is dropped, so the current user's own values are
        // used instead.
        if (!IsProfileForCurrentUser(profile))
            profile = null;

        var localUserService = _services.GetService<ILocalUserService>();
        // Null when there is no local user service. Otherwise it takes the service's current user,
        // or looks the user up by id when that returns null and the id is not blank.
        var localUser        = localUserService is null
            ? null
            : await localUserService.GetCurrentUserAsync() ?? (string.IsNullOrWhiteSpace(_currentUser.UserId)
                ? null
                : await localUserService.GetUserAsync(_currentUser.UserId));

        // A bound account shows its remote address, which the change-email action changes.
        var binding  = localUser is null ? null : await ResolvePreferredBindingAsync(localUser, null);
        // The name comes from the profile, then the current user. The email comes from the
        // binding's remote email, then the local user, then the current user.
        _displayName = profile?.DisplayName ?? _currentUser.DisplayName;
        _email       = binding?.RemoteEmail ?? localUser?.Email ?? _currentUser.Email;
        _bio         = GetProfileBio(profile);
        // Snapshots the loaded values so they count as saved; any edits made before this reload
        // are lost.
        RememberProfileFieldsAsSaved();
    }

    /// <summary>
    /// Returns null with no profile. Otherwise it returns the bio custom field as text (null if
    /// that value is null), and falls back to the service's "bio" field when the key is missing.
    /// </summary>
    private string? GetProfileBio(SharedProfile? profile)
    {
        if (profile is null)
            return null;

        if (profile?.CustomFields.TryGetValue("bio", out var customBio) == true)
            return customBio?.ToString();

        return _sharedProfileService.GetField<string?>("bio", null);
    }

    private bool IsProfileForCurrentUser(SharedProfile? profile)
    {
        // A null profile counts as matching so the caller keeps null; a real profile must have a
        // UserId equal by ordinal comparison.
        return profile is null ||
               string.Equals(profile.UserId, _currentUser.UserId, StringComparison.Ordinal);
    }

    private void RememberProfileFieldsAsSaved()
    {
        _initialDisplayName = NormalizeProfileText(_displayName);
        _initialBio = NormalizeProfileText(_bio);
    }

    /// <summary>
    /// Maps null to "" and trims, so null, "" and "  " all compare equal.
    /// </summary>
    private static string NormalizeProfileText(string? value) => value?.Trim() ?? "";

    private async Task RefreshSyncIdentityAsync(bool propagateCurrentUserState = false)
    {
        // Resets every sync field first so each early return below leaves a consistent no-binding
        // state with the guest or unavailable status text.
        _syncUserId = null;
        _hasUsableRemoteBinding = false;
        _hasRemoteBinding = false;
        _remoteSyncInteractiveRefreshCompleted = false;
        _remoteSyncState = null;
        _requiresRemoteEmailVerification = false;
        _emailActionMessage = null;
        _syncIdStatusText   = IsGuest ? _l["Profile.SyncIdGuest"] : _l["Profile.SyncIdUnavailable"];
        // Guests, unauthenticated users and users with a blank id stop here with that status text.
        if (!_currentUser.IsAuthenticated || string.IsNullOrWhiteSpace(_currentUser.UserId) || IsGuest)
            return;

        var localUserService = _services.GetService<ILocalUserService>();
        if (localUserService is null)
            return;

        var localUser = await localUserService.GetCurrentUserAsync() ??
                        await localUserService.GetUserAsync(_currentUser.UserId);
        if (localUser is null)
            return;

        var activeProfile = await GetActiveServerProfileAsync();
        // Runs before the binding is resolved because it may already set
        // _requiresRemoteEmailVerification, which the check below respects.
        await RefreshRemoteSyncStateAsync(activeProfile, propagateCurrentUserState);

        // Passes the active profile so ResolvePreferredBindingAsync does not fetch it again.
        var binding = await ResolvePreferredBindingAsync(localUser, activeProfile);
        if (binding is null || string.IsNullOrWhiteSpace(binding.CanonicalSyncUserId))
            return;

        _hasRemoteBinding = true;
        _syncUserId = binding.CanonicalSyncUserId;
        // An authenticated remote session makes the binding usable even when its stored refresh
        // token is missing or expired.
        _hasUsableRemoteBinding = _remoteSyncState?.IsAuthenticated == true || HasUsableRemoteBinding(binding);
        // Only an explicit false marks the email as unverified; an unknown value leaves the flag
        // as the session set it.
        if (!_requiresRemoteEmailVerification && binding.RemoteEmailVerified == false)
            _requiresRemoteEmailVerification = true;
        // Cleared only here, so the status text shows whenever no binding with a sync id was
        // found.
        _syncIdStatusText   = null;
    }

    private static bool HasUsableRemoteBinding(LocalUserRemoteBinding binding)
    {
        // Needs both a sync id and a refresh token.
        if (string.IsNullOrWhiteSpace(binding.CanonicalSyncUserId) ||
            string.IsNullOrWhiteSpace(binding.RefreshToken))
        {
            return false;
        }

        // A null expiry counts as never expiring. Otherwise more than one minute must remain, so a
        // token that expires 30 seconds from now counts as unusable.
        return binding.RefreshTokenExpiresAt is null ||
               binding.RefreshTokenExpiresAt > DateTimeOffset.UtcNow.AddMinutes(1);
    }

    private async Task RefreshBindingAvailabilityAsync()
    {
        // Null when no binding service is registered, which also hides the binding actions.
        _bindingAvailability = _remoteBindingService is null
            ? null
            : await _remoteBindingService.GetBindingAvailabilityAsync();
    }

    // ── Bind an existing remote account ───────────────────────────────────

    [SxAgentAction("Bind an existing remote account (starts an interactive sign-in)", Name = "bind-existing-account", Domain = "profile", Risk = BrinoRexToolRiskLevel.Confirm)]
    public async Task HandleBindExistingAsync()
    {
        if (_remoteBindingService is null || _bindingBusy)
            return;

        _bindingBusy = true;
        _remoteBindingMessage = null;
        _remoteBindingIntent = MessageIntent.Warning;
        NotifyChanged();

        try
        {
            // Passes "/profile" as the page to come back to.
            var result = await _remoteBindingService.BeginInteractiveBindingAsync("/profile");

            // A null result is treated as a failure with the unavailable message.
            result ??= new RemoteIdentityBindingResult
            {
                Success = false,
                ErrorMessage = _l["Profile.SyncIdUnavailable"],
            };

            // A redirect leaves the message empty; the finally block still clears the busy flag.
            if (result.RequiresRedirect)
                return;

            if (!result.Success)
            {
                // A cancellation the user started stays silent. Other cancellations show a
                // warning, and failures show an error with the service message or the fallback
                // text.
                if (result.IsCanceled && result.UserInitiatedCancellation)
                    return;

                _remoteBindingIntent = result.IsCanceled ? MessageIntent.Warning : MessageIntent.Error;
                _remoteBindingMessage = result.IsCanceled
                    ? _l["RemoteAuth.Canceled"]
                    : result.ErrorMessage ?? _l["Profile.SyncIdUnavailable"];
                return;
            }

            await HandleBindExistingSuccessAsync(result);
        }
        finally
        {
            _bindingBusy = false;
            NotifyChanged();
        }
    }

    /// <summary>
    /// Repeats the full refresh so the new binding appears at once. It sets the completion flag so
    /// a later CompleteInteractiveRefreshAsync returns early. The caller's finally block repaints
    /// after the success message is set.
    /// </summary>
    private async Task HandleBindExistingSuccessAsync(RemoteIdentityBindingResult result)
    {
        _remoteBindingMessage = null;
        // Clears any earlier failure message and repaints before the refresh awaits.
        NotifyChanged();

        await RefreshSyncIdentityAsync(propagateCurrentUserState: true);
        await RefreshBindingAvailabilityAsync();
        await RefreshDeviceAuthorizationsAsync();
        _remoteSyncInteractiveRefreshCompleted = true;
        _remoteBindingIntent = MessageIntent.Success;
        _remoteBindingMessage = _l["Profile.BindSuccess"];
    }

    [SxAgentAction("Refresh this app's authorized device list for the current user", Name = "refresh-authorized-devices", Domain = "profile", ReadOnly = true)]
    public async Task RefreshDeviceAuthorizationsAsync()
    {
        // Clears quietly without notifying, because every caller notifies afterwards.
        if (_deviceAuthorizationGate is null || IsGuest)
        {
            _deviceAuthorizationSummary = null;
            _deviceAuthorizationMessage = null;
            return;
        }

        // Reads _hasRemoteBinding, so RefreshSyncIdentityAsync must run first. Without a binding,
        // refresh is allowed only against a loopback data server.
        if (!_hasRemoteBinding && !await CanUseLocalDeviceAuthorizationDevelopmentTokenAsync())
        {
            _deviceAuthorizationSummary = null;
            _deviceAuthorizationIntent = MessageIntent.Information;
            _deviceAuthorizationMessage = _l["Profile.Devices.RemoteSignInRequired"];
            NotifyChanged();
            return;
        }

        _deviceAuthorizationLoading = true;
        _deviceAuthorizationMessage = null;
        NotifyChanged();

        try
        {
            var state = await _deviceAuthorizationGate.RefreshAsync();
            ApplyDeviceAuthorizationGateState(state);
        }
        catch (InvalidOperationException exception)
        {
            // An InvalidOperationException drops the summary and shows an informational message.
            _deviceAuthorizationSummary = null;
            _deviceAuthorizationIntent = MessageIntent.Information;
            _deviceAuthorizationMessage = MapDeviceAuthorizationException(exception);
        }
        catch (HttpRequestException exception)
        {
            // A network failure keeps the last summary and shows a warning beside it; exceptions
            // of other types propagate after the finally block.
            _deviceAuthorizationIntent = MessageIntent.Warning;
            _deviceAuthorizationMessage = MapDeviceAuthorizationException(exception);
        }
        finally
        {
            _deviceAuthorizationLoading = false;
            NotifyChanged();
        }
    }

    [SxAgentAction("Disable one authorized device so another install can be activated", Name = "disable-authorized-device", Domain = "profile", Risk = BrinoRexToolRiskLevel.Moderate)]
    public async Task DeactivateAuthorizedDeviceAsync(string deviceId)
    {
        // Ignores a blank device id and calls made while another device action is running.
        if (_deviceAuthorizationGate is null || _deviceAuthorizationBusy || string.IsNullOrWhiteSpace(deviceId))
            return;

        _deviceAuthorizationBusy = true;
        _deviceAuthorizationMessage = null;
        NotifyChanged();

        try
        {
            // Sends a localized reason. Success does not reload the list or apply a state here.
            await _deviceAuthorizationGate.DeactivateDeviceAsync(deviceId, _l["Profile.Devices.UserDeactivateReason"]);
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException)
        {
            _deviceAuthorizationIntent = MessageIntent.Error;
            _deviceAuthorizationMessage = MapDeviceAuthorizationException(exception);
        }
        finally
        {
            _deviceAuthorizationBusy = false;
            NotifyChanged();
        }
    }

    [SxAgentAction("Sign out and disable this app install as the current authorized device", Name = "sign-out-and-disable-current-device", Domain = "profile", Risk = BrinoRexToolRiskLevel.Confirm)]
    public async Task SignOutAndDeactivateCurrentDeviceAsync()
    {
        if (_deviceAuthorizationGate is null || _deviceAuthorizationBusy)
            return;

        _deviceAuthorizationBusy = true;
        _deviceAuthorizationMessage = null;
        NotifyChanged();

        try
        {
            // Errors are handled the same way as in DeactivateAuthorizedDeviceAsync.
            await _deviceAuthorizationGate.SignOutAndDeactivateCurrentDeviceAsync(_l["Profile.Devices.CurrentDeactivateReason"], "/");
        }
        catch (Exception exception) when (exception is InvalidOperationException or HttpRequestException)
        {
            _deviceAuthorizationIntent = MessageIntent.Error;
            _deviceAuthorizationMessage = MapDeviceAuthorizationException(exception);
        }
        finally
        {
            _deviceAuthorizationBusy = false;
            NotifyChanged();
        }
    }

    private void ApplyDeviceAuthorizationGateState(AppDeviceAuthorizationGateState state)
    {
        // Always replaces the summary with the state's summary, even when that is null, and shows
        // loading only while the gate is checking.
        _deviceAuthorizationSummary = state.Summary;
        _deviceAuthorizationLoading = state.Status == AppDeviceAuthorizationGateStatus.Checking;
        switch (state.Status)
        {
            // LimitReached shows an error. Error shows a warning with the mapped message. Every
            // other status clears the message.
            case AppDeviceAuthorizationGateStatus.LimitReached:
                _deviceAuthorizationIntent = MessageIntent.Error;
                _deviceAuthorizationMessage = _l["Profile.Devices.LimitReached"];
                break;
            case AppDeviceAuthorizationGateStatus.Error:
                _deviceAuthorizationIntent = MessageIntent.Warning;
                _deviceAuthorizationMessage = MapDeviceAuthorizationMessage(state.Message);
                break;
            default:
                _deviceAuthorizationIntent = MessageIntent.Information;
                _deviceAuthorizationMessage = null;
                break;
        }
    }

    private string MapDeviceAuthorizationException(Exception exception)
    {
        // HTTP 401 and 403 map to the remote-auth text; any other exception is mapped by its
        // message text.
        if (exception is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden })
            return _l["Profile.Devices.RemoteAuthRequired"];

        return MapDeviceAuthorizationMessage(exception.Message);
    }

    private string MapDeviceAuthorizationMessage(string? message)
    {
        // A blank message maps to the generic refresh-failed text.
        if (string.IsNullOrWhiteSpace(message))
            return _l["Profile.Devices.RefreshFailed"];

        // Message text containing "401 Unauthorized" or "403 Forbidden" in any letter case maps to
        // the remote-auth text.
        if (message.Contains("401 Unauthorized", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("403 Forbidden", StringComparison.OrdinalIgnoreCase))
        {
            return _l["Profile.Devices.RemoteAuthRequired"];
        }

        if (message.Contains("remote account sign-in is required", StringComparison.OrdinalIgnoreCase))
            return _l["Profile.Devices.RemoteSignInRequired"];

        // Any other message is shown as it came from the exception or the gate state.
        return message;
    }

    private async Task<bool> CanUseLocalDeviceAuthorizationDevelopmentTokenAsync()
    {
        if (!_currentUser.IsAuthenticated || string.IsNullOrWhiteSpace(_currentUser.UserId) || IsGuest)
            return false;

        var activeProfile = await GetActiveServerProfileAsync();
        return Uri.TryCreate(activeProfile?.DataServer?.Url, UriKind.Absolute, out var uri) && uri.IsLoopback;
    }

    private async Task RefreshRemoteSyncStateAsync(
        ServerProfile? activeProfile,
        bool propagateCurrentUserState)
    {
        var remoteSyncSessionService = _services.GetService<IRemoteSyncSessionService>();
        // With no session service, _remoteSyncState stays null, which was set by the caller's
        // reset.
        if (remoteSyncSessionService is null)
            return;

        _remoteSyncState = await remoteSyncSessionService.RefreshAsync(
            _currentUser.UserId,
            isGuest: IsGuest,
            activeProfile: activeProfile,
            propagateCurrentUserState: propagateCurrentUserState);
        // Overwrites the verification flag from the session result, which RefreshSyncIdentityAsync
        // then may only raise, never clear.
        _requiresRemoteEmailVerification = _remoteSyncState.RequiresEmailVerification;
    }

    // ── Remote account actions ────────────────────────────────────────────

    [SxAgentAction("Start account email verification (sends a verification email)", Name = "verify-email", Domain = "profile", Risk = BrinoRexToolRiskLevel.Confirm)]
    public async Task HandleVerifyEmailAsync()
    {
        // A successful start shows the sent text and a failure shows the failed text. A
        // cancellation leaves the message cleared.
        if (EmailActions is null || _emailActionBusy)
            return;

        _emailActionBusy = true;
        _emailActionMessage = null;
        _emailActionMessageClass = "sx-text-muted";
        NotifyChanged();

        try
        {
            var result = await EmailActions.BeginVerifyEmailAsync("/profile");
            if (result.Success)
            {
                _emailActionMessage = _l["Profile.VerifyEmailSent"];
                _emailActionMessageClass = "sx-text-success";
            }
            else if (!result.IsCanceled)
            {
                _emailActionMessage = _l["Profile.VerifyEmailFailed"];
                _emailActionMessageClass = "sx-text-danger";
            }
        }
        finally
        {
            _emailActionBusy = false;
            NotifyChanged();
        }
    }

    [SxAgentAction("Start the account email-change flow", Name = "change-email", Domain = "profile", Risk = BrinoRexToolRiskLevel.Confirm)]
    public async Task HandleChangeEmailAsync()
    {
        // Has no busy flag. Only a failure that carries a non-blank error message is shown;
        // success or a failure with no message leaves the message cleared.
        if (EmailActions is null)
            return;

        _emailActionMessage = null;
        var result = await EmailActions.BeginChangeEmailAsync("/profile");
        if (!result.Success && !string.IsNullOrWhiteSpace(result.ErrorMessage))
        {
            _emailActionMessage = result.ErrorMessage;
            _emailActionMessageClass = "sx-text-danger";
        }

        NotifyChanged();
    }

    private async Task<ServerProfile?> GetActiveServerProfileAsync()
    {
        var activeProfileService = _services.GetService<IServerProfileService>();
        // Null when no server profile service is registered.
        return activeProfileService is null ? null : await activeProfileService.GetActiveProfileAsync();
    }

    private async Task<LocalUserRemoteBinding?> ResolvePreferredBindingAsync(
        LocalUser localUser,
        ServerProfile? activeProfile)
    {
        // Fetches the active profile only when the caller did not pass one.
        activeProfile ??= await GetActiveServerProfileAsync();
        var preferred = FindBindingForActiveProfile(localUser, activeProfile);
        if (preferred is not null)
            return preferred;

        // Falls back when no binding matches the active server. Only bindings with a sync id are
        // considered.
        var bindings = localUser.RemoteBindings.Values
            .Where(binding => !string.IsNullOrWhiteSpace(binding.CanonicalSyncUserId))
            .ToList();

        // Returns the first binding when they all share one sync id. For example, two bindings for
        // "u1" return the first of them, "u1" and "u2" return null, and none returns null.
        return bindings
            .Select(binding => binding.CanonicalSyncUserId)
            .Distinct(StringComparer.Ordinal)
            .Count() == 1
            ? bindings[0]
            : null;
    }

    private static LocalUserRemoteBinding? FindBindingForActiveProfile(
        LocalUser localUser,
        ServerProfile? activeProfile)
    {
        // Without an active profile there is no server key to match.
        if (activeProfile is null)
            return null;

        return RemoteBindingServerKey.FindBindingEntry(localUser, activeProfile)?.Value;
    }
}
