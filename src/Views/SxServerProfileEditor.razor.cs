/*
 * A Blazor form for creating or editing a server profile made of an authentication server plus
 * profile and data endpoint URLs. OnParametersSet seeds the private form fields from an existing
 * profile, from a preset, or with blanks, and the render tree binds each input back to those
 * fields. Changing the auth URL waits briefly, then asks the profile service to discover the other
 * two URLs, which overwrite a field only while its auto-discover box is checked. Save, Save As,
 * Activate and Test Connection each build a ServerProfile snapshot from the fields through
 * BuildProfile and pass it to the injected service; the action handlers then raise the matching
 * callback to the parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Identity.ServerProfile;

namespace BrinoRex.App.Views;

/// <summary>
/// The render tree is built by hand rather than from markup, and CombineClass comes from
/// SxComponentBase.
/// </summary>
public class SxServerProfileEditor : SxComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to every element this component opens directly, so styles
    /// scoped by that attribute apply to them; child components get it only where it is passed
    /// explicitly.
    /// </summary>
    private const string ScopeAttribute = "brinorex-app";

    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    /// <summary>
    /// Raised by the Cancel button; the editor does no cleanup of its own before handing control
    /// back.
    /// </summary>
    [Parameter]
    public EventCallback OnBack { get; set; }

    /// <summary>Existing profile to edit (null = create new).</summary>
    [Parameter]
    public ServerProfile? Profile { get; set; }

    /// <summary>Preset to pre-fill for a new server (null = empty form).</summary>
    [Parameter]
    public ServerPreset? InitialPreset { get; set; }

    /// <summary>When true, applies the embedded layout style to the editor.</summary>
    [Parameter]
    public bool Embedded { get; set; }

    /// <summary>
    /// Raised after both Save and Save As, once the service call has completed.
    /// </summary>
    [Parameter]
    public EventCallback OnSaved { get; set; }

    [Parameter]
    public EventCallback OnDeleted { get; set; }

    /// <summary>
    /// Raised only after the profile has been stored and ActivateProfileAsync has returned.
    /// </summary>
    [Parameter]
    public EventCallback OnActivated { get; set; }

    /// <summary>
    /// Set by dependency injection before any lifecycle method runs; the null-forgiving default
    /// only satisfies nullability.
    /// </summary>
    [Inject]
    private IServerProfileService ProfileService { get; set; } = null!;

    /// <summary>
    /// Loaded once in OnInitialized and read only by OnRestoreDefault to find the preset matching
    /// _presetId.
    /// </summary>
    private IReadOnlyList<ServerPreset> _presets = Array.Empty<ServerPreset>();
    /// <summary>
    /// Non-null when the edited profile came from a preset; it decides whether Restore Default or
    /// Delete is offered.
    /// </summary>
    private string? _presetId;
    /// <summary>
    /// True when no Profile was passed, so saving adds rather than updates and Save As, Restore
    /// Default and Delete are hidden.
    /// </summary>
    private bool _isNew;
    private bool _isActive;

    private string _name = "";
    private string _authUrl = "";
    private string _clientId = "";
    private string _realm = "";
    /// <summary>
    /// Unknown hides the status row; it is reset to Unknown whenever the auth URL changes, so a
    /// stale test result is never shown for a different URL.
    /// </summary>
    private ConnectionStatus _authStatus;
    private string? _authError;
    /// <summary>
    /// Drives the Loading state of the Test Connection button while the service call is in flight.
    /// </summary>
    private bool _testingAuth;

    /// <summary>
    /// When true the URL input below is disabled and discovery results overwrite _profileUrl.
    /// </summary>
    private bool _profileAutoDiscover = true;
    private string _profileUrl = "";

    private bool _dataAutoDiscover = true;
    private string _dataUrl = "";

    /// <summary>
    /// The last discovery result is kept even while manual entry is on, so re-checking
    /// auto-discover can restore it without a new request.
    /// </summary>
    private string? _discoveredProfileUrl;
    private string? _discoveredDataUrl;
    /// <summary>
    /// Previous parameter references, compared by reference in OnParametersSet to decide whether
    /// the form must be reloaded.
    /// </summary>
    private ServerProfile? _previousProfile;
    private ServerPreset? _previousPreset;
    /// <summary>
    /// Needed because a new form with no preset passes null for both parameters, and
    /// ReferenceEquals(null, null) is true; without this flag the first call would skip loading the
    /// blank defaults.
    /// </summary>
    private bool _initialized;

    /// <summary>
    /// One source per auth URL change; cancelling the previous one abandons an older pending
    /// discovery so only the latest URL can write results.
    /// </summary>
    private CancellationTokenSource? _discoverCts;

    /// <summary>
    /// Only the name and auth URL are required; client id, realm and the endpoint URLs may be
    /// blank.
    /// </summary>
    private bool CanSave => !string.IsNullOrWhiteSpace(_name) && !string.IsNullOrWhiteSpace(_authUrl);

    /// <summary>
    /// Adds the embedded modifier class only when Embedded is true, passing null otherwise.
    /// </summary>
    private string GetRootClass() => CombineClass(
        "sx-server-editor-page",
        Embedded ? "sx-server-editor-page--embedded" : null
    );

    /// <summary>
    /// Sequence numbers are fixed per source position so Blazor's diff can match frames across
    /// renders; gaps between them are harmless.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", GetRootClass());
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sx-server-editor-scroll");
        builder.AddAttribute(5, ScopeAttribute);
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "sx-server-editor-content");
        builder.AddAttribute(8, ScopeAttribute);

        builder.OpenComponent<SxInput>(9);
        builder.AddComponentParameter(10, "Label", L["Servers.Editor.Name"]);
        builder.AddComponentParameter(11, "Value", _name);
        // Name edits just assign the field; nothing else depends on the name except CanSave.
        builder.AddComponentParameter(12, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _name = v; }));
        builder.AddComponentParameter(13, "Placeholder", L["Servers.Editor.Name.Placeholder"]);
        builder.AddComponentParameter(14, "Immediate", true);
        builder.CloseComponent();

        builder.OpenComponent<SxTypography>(16);
        builder.AddComponentParameter(17, "Variant", TypographyVariant.Subtitle2);
        builder.AddComponentParameter(18, "Class", "sx-server-section-title");
        builder.AddComponentParameter(19, "ChildContent", (RenderFragment)(b => b.AddContent(20, L["Servers.Editor.AuthServer"])));
        builder.CloseComponent();

        builder.OpenComponent<SxInput>(22);
        builder.AddComponentParameter(23, "Label", L["Servers.Editor.Url"]);
        builder.AddComponentParameter(24, "Value", _authUrl);
        // Unlike the other inputs, auth URL changes go through OnAuthUrlChanged, which also clears
        // the status and starts discovery.
        builder.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<string>(this, OnAuthUrlChanged));
        builder.AddComponentParameter(26, "Placeholder", "https://auth.example.com");
        builder.AddComponentParameter(27, "Immediate", true);
        builder.CloseComponent();

        builder.OpenComponent<SxInput>(29);
        builder.AddComponentParameter(30, "Label", L["Servers.Editor.ClientId"]);
        builder.AddComponentParameter(31, "Value", _clientId);
        builder.AddComponentParameter(32, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _clientId = v; }));
        builder.AddComponentParameter(33, "Placeholder", "my-app");
        builder.AddComponentParameter(34, "Immediate", true);
        builder.CloseComponent();

        builder.OpenComponent<SxInput>(36);
        builder.AddComponentParameter(37, "Label", L["Servers.Editor.Realm"]);
        builder.AddComponentParameter(38, "Value", _realm);
        builder.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _realm = v; }));
        builder.AddComponentParameter(40, "Placeholder", L["Servers.Editor.Realm.Placeholder"]);
        builder.AddComponentParameter(41, "Immediate", true);
        builder.CloseComponent();

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, ScopeAttribute);
        builder.OpenComponent<SxButton>(45);
        builder.AddComponentParameter(46, "Appearance", ButtonAppearance.Secondary);
        builder.AddComponentParameter(47, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, TestAuthConnection));
        // A blank auth URL disables testing, since BuildProfile would send an empty URL to the
        // service.
        builder.AddComponentParameter(48, "Disabled", string.IsNullOrWhiteSpace(_authUrl));
        builder.AddComponentParameter(49, "Loading", _testingAuth);
        builder.AddComponentParameter(50, "IconStart", "plug");
        builder.AddComponentParameter(51, "ChildContent", (RenderFragment)(b => b.AddContent(52, L["Servers.Editor.TestConnection"])));
        builder.CloseComponent();
        builder.CloseElement();

        // The row appears only after a test has set a status or when an existing profile was
        // loaded with a stored non-Unknown status.
        if (_authStatus != ConnectionStatus.Unknown)
        {
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "sx-server-status-row");
            builder.AddAttribute(55, ScopeAttribute);
            builder.OpenComponent<SxIcon>(56);
            builder.AddComponentParameter(57, "Name", GetStatusIcon(_authStatus));
            builder.AddComponentParameter(58, "Class", GetStatusIconClass(_authStatus));
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(60);
            builder.AddComponentParameter(61, "Variant", TypographyVariant.Body1);
            builder.AddComponentParameter(62, "Class", GetStatusTextClass(_authStatus));
            builder.AddComponentParameter(63, "ChildContent", (RenderFragment)(b => b.AddContent(64, GetStatusDisplayText(_authStatus, _authError))));
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenComponent<SxDivider>(65);
        builder.CloseComponent();

        builder.OpenComponent<SxTypography>(67);
        builder.AddComponentParameter(68, "Variant", TypographyVariant.Subtitle2);
        builder.AddComponentParameter(69, "Class", "sx-server-section-title");
        builder.AddComponentParameter(70, "ChildContent", (RenderFragment)(b => b.AddContent(71, L["Servers.Editor.ProfileServer"])));
        builder.CloseComponent();

        builder.OpenComponent<SxCheckbox>(73);
        builder.AddComponentParameter(74, "Label", L["Servers.Editor.AutoDiscover"]);
        builder.AddComponentParameter(75, "Value", _profileAutoDiscover);
        // The checkbox handler may also copy a previously discovered URL into the field, so it
        // cannot be a plain assignment.
        builder.AddComponentParameter(76, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnProfileAutoDiscoverChanged));
        builder.CloseComponent();

        builder.OpenComponent<SxInput>(78);
        builder.AddComponentParameter(79, "Label", L["Servers.Editor.Url"]);
        builder.AddComponentParameter(80, "Value", _profileUrl);
        builder.AddComponentParameter(81, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _profileUrl = v; }));
        builder.AddComponentParameter(82, "Placeholder", "https://api.example.com/profile");
        // While auto-discover is on the URL is shown read-only and is owned by discovery.
        builder.AddComponentParameter(83, "Disabled", _profileAutoDiscover);
        builder.AddComponentParameter(84, "Immediate", true);
        builder.CloseComponent();

        builder.OpenComponent<SxDivider>(86);
        builder.CloseComponent();

        builder.OpenComponent<SxTypography>(88);
        builder.AddComponentParameter(89, "Variant", TypographyVariant.Subtitle2);
        builder.AddComponentParameter(90, "Class", "sx-server-section-title");
        builder.AddComponentParameter(91, "ChildContent", (RenderFragment)(b => b.AddContent(92, L["Servers.Editor.DataServer"])));
        builder.CloseComponent();

        builder.OpenComponent<SxCheckbox>(94);
        builder.AddComponentParameter(95, "Label", L["Servers.Editor.AutoDiscover"]);
        builder.AddComponentParameter(96, "Value", _dataAutoDiscover);
        builder.AddComponentParameter(97, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnDataAutoDiscoverChanged));
        builder.CloseComponent();

        builder.OpenComponent<SxInput>(99);
        builder.AddComponentParameter(100, "Label", L["Servers.Editor.Url"]);
        builder.AddComponentParameter(101, "Value", _dataUrl);
        builder.AddComponentParameter(102, "ValueChanged", EventCallback.Factory.Create<string>(this, v => { _dataUrl = v; }));
        builder.AddComponentParameter(103, "Placeholder", "https://api.example.com/data");
        builder.AddComponentParameter(104, "Disabled", _dataAutoDiscover);
        builder.AddComponentParameter(105, "Immediate", true);
        builder.CloseComponent();

        builder.OpenComponent<SxDivider>(107);
        builder.CloseComponent();

        builder.OpenComponent<SxStack>(109);
        builder.AddComponentParameter(110, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(111, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(112, "Wrap", true);
        // Buttons are rendered by RenderActions inside a wrapping horizontal stack.
        builder.AddComponentParameter(113, "ChildContent", (RenderFragment)RenderActions);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Which buttons appear depends on state: Save always; Save As only for existing profiles;
    /// Activate only when not already active; Restore Default only for existing preset-based
    /// profiles; Delete only for existing profiles without a preset. Restore Default and Delete
    /// therefore never appear together.
    /// </summary>
    private void RenderActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxButton>(114);
        builder.AddComponentParameter(115, "Appearance", ButtonAppearance.Primary);
        builder.AddComponentParameter(116, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSave));
        // Save, Save As and Activate share the same CanSave requirement because each builds and
        // stores the profile.
        builder.AddComponentParameter(117, "Disabled", !CanSave);
        builder.AddComponentParameter(118, "IconStart", "floppy-disk");
        builder.AddComponentParameter(119, "ChildContent", (RenderFragment)(b => b.AddContent(120, L["Servers.Editor.Save"])));
        builder.CloseComponent();

        if (!_isNew)
        {
            builder.OpenComponent<SxButton>(121);
            builder.AddComponentParameter(122, "Appearance", ButtonAppearance.Secondary);
            builder.AddComponentParameter(123, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnSaveAs));
            builder.AddComponentParameter(124, "Disabled", !CanSave);
            builder.AddComponentParameter(125, "IconStart", "copy");
            builder.AddComponentParameter(126, "ChildContent", (RenderFragment)(b => b.AddContent(127, L["Servers.Editor.SaveAs"])));
            builder.CloseComponent();
        }

        if (!_isActive)
        {
            builder.OpenComponent<SxButton>(128);
            builder.AddComponentParameter(129, "Appearance", ButtonAppearance.Secondary);
            builder.AddComponentParameter(130, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnActivate));
            builder.AddComponentParameter(131, "Disabled", !CanSave);
            builder.AddComponentParameter(132, "IconStart", "circle-check");
            builder.AddComponentParameter(133, "ChildContent", (RenderFragment)(b => b.AddContent(134, L["Servers.Editor.Activate"])));
            builder.CloseComponent();
        }

        if (!_isNew && _presetId != null)
        {
            builder.OpenComponent<SxButton>(135);
            builder.AddComponentParameter(136, "Appearance", ButtonAppearance.Secondary);
            builder.AddComponentParameter(137, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnRestoreDefault));
            builder.AddComponentParameter(138, "IconStart", "arrow-rotate-left");
            builder.AddComponentParameter(139, "ChildContent", (RenderFragment)(b => b.AddContent(140, L["Servers.Editor.RestoreDefault"])));
            builder.CloseComponent();
        }

        if (!_isNew && _presetId == null)
        {
            // An icon-only button with no text content; preset-based profiles offer Restore
            // Default here instead.
            builder.OpenComponent<SxButton>(141);
            builder.AddComponentParameter(142, "Appearance", ButtonAppearance.Secondary);
            builder.AddComponentParameter(143, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDeleteClicked));
            builder.AddComponentParameter(144, "IconStart", "trash");
            builder.AddComponentParameter(145, "Class", "sx-server-delete-btn");
            builder.CloseComponent();
        }

        builder.OpenComponent<SxButton>(146);
        builder.AddComponentParameter(147, "Appearance", ButtonAppearance.Subtle);
        builder.AddComponentParameter(148, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleBack));
        builder.AddComponentParameter(149, "IconStart", "xmark");
        builder.AddComponentParameter(150, "ChildContent", (RenderFragment)(b => b.AddContent(151, L["Servers.Editor.Cancel"])));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // Presets are read once per component instance; later preset changes are not picked up
        // while it is alive.
        _presets = ServerPresetLoader.Load();
    }

    protected override void OnParametersSet()
    {
        // Reloads only on the first call or when a parameter reference changes, so a parent
        // re-render passing the same Profile instance keeps the user's unsaved edits, while a new
        // instance, even with equal data, resets the form.
        if (!_initialized || !ReferenceEquals(Profile, _previousProfile) || !ReferenceEquals(InitialPreset, _previousPreset))
        {
            _initialized = true;
            _previousProfile = Profile;
            _previousPreset = InitialPreset;

            if (Profile != null)
            {
                _isNew = false;
                _isActive = Profile.IsActive;
                _presetId = Profile.PresetId;
                _name = Profile.Name;
                _authUrl = Profile.AuthServer.Url;
                _clientId = Profile.AuthServer.ClientId;
                // The form works with empty strings; BuildProfile turns blank values back into
                // null.
                _realm = Profile.AuthServer.Realm ?? "";
                _authStatus = Profile.AuthServer.Status;

                // A missing endpoint config is treated as auto-discovered with an empty URL.
                _profileAutoDiscover = Profile.ProfileServer?.IsAutoDiscovered ?? true;
                _profileUrl = Profile.ProfileServer?.Url ?? "";
                _dataAutoDiscover = Profile.DataServer?.IsAutoDiscovered ?? true;
                _dataUrl = Profile.DataServer?.Url ?? "";
            }
            else
            {
                _isNew = true;
                _isActive = false;
                _presetId = null;
                // A new form always starts with no test result; the preset branch below does not
                // change it.
                _authStatus = ConnectionStatus.Unknown;

                if (InitialPreset != null)
                {
                    ApplyPreset(InitialPreset);
                }
                else
                {
                    _name = "";
                    _authUrl = "";
                    _clientId = "";
                    _realm = "";
                    _profileAutoDiscover = true;
                    _profileUrl = "";
                    _dataAutoDiscover = true;
                    _dataUrl = "";
                }
            }
        }
    }

    /// <summary>
    /// Copies preset values into the form; an endpoint is set to auto-discover only when the preset
    /// leaves its URL null or empty. For example, a preset with ProfileUrl null gives
    /// _profileAutoDiscover true and _profileUrl "", while a preset with a DataUrl gives manual
    /// mode with that URL. The auth status is left unchanged.
    /// </summary>
    private void ApplyPreset(ServerPreset preset)
    {
        _presetId = preset.Id;
        _name = preset.Name;
        _authUrl = preset.AuthUrl;
        _clientId = preset.ClientId;
        _realm = preset.Realm ?? "";
        _profileAutoDiscover = string.IsNullOrEmpty(preset.ProfileUrl);
        _profileUrl = preset.ProfileUrl ?? "";
        _dataAutoDiscover = string.IsNullOrEmpty(preset.DataUrl);
        _dataUrl = preset.DataUrl ?? "";
    }

    /// <summary>
    /// Turning auto-discover on restores the last discovered URL if one exists; turning it off
    /// keeps the current text so the user can edit it.
    /// </summary>
    private void OnProfileAutoDiscoverChanged(bool value)
    {
        _profileAutoDiscover = value;
        if (value && _discoveredProfileUrl != null)
        {
            _profileUrl = _discoveredProfileUrl;
        }
    }

    private void OnDataAutoDiscoverChanged(bool value)
    {
        _dataAutoDiscover = value;
        if (value && _discoveredDataUrl != null)
        {
            _dataUrl = _discoveredDataUrl;
        }
    }

    /// <summary>
    /// Debounced discovery: each change cancels the previous wait, so if the URL changes twice
    /// within 500 ms only the second call reaches the service.
    /// </summary>
    private async Task OnAuthUrlChanged(string url)
    {
        // The field is updated before the delay so the input and CanSave reflect the new text
        // right away.
        _authUrl = url ?? "";
        _authStatus = ConnectionStatus.Unknown;
        _authError = null;

        _discoverCts?.Cancel();
        _discoverCts = new CancellationTokenSource();
        var token = _discoverCts.Token;

        if (!string.IsNullOrWhiteSpace(url))
        {
            try
            {
                // Cancellation during the delay throws TaskCanceledException, which the catch
                // below swallows.
                await Task.Delay(500, token);
                if (token.IsCancellationRequested) return;

                // The discovery call is not given the token, so the check after it is what stops
                // an older result from overwriting fields after a newer URL was entered.
                var result = await ProfileService.AutoDiscoverEndpointsAsync(url);
                if (token.IsCancellationRequested) return;

                // A failed discovery leaves the earlier discovered URLs and the current field
                // values as they were.
                if (result.Success)
                {
                    _discoveredProfileUrl = result.ProfileServerUrl;
                    _discoveredDataUrl = result.DataServerUrl;

                    if (_profileAutoDiscover)
                    {
                        _profileUrl = _discoveredProfileUrl ?? "";
                    }
                    if (_dataAutoDiscover)
                    {
                        _dataUrl = _discoveredDataUrl ?? "";
                    }

                    // Needed because this point is reached after awaits that began inside the
                    // event handler, and a re-render is requested explicitly so discovered URLs
                    // appear.
                    StateHasChanged();
                }
            }
            catch (TaskCanceledException)
            {
            }
        }
    }

    private async Task TestAuthConnection()
    {
        _testingAuth = true;
        // Renders the loading state before the await, so the button shows progress while the
        // service call runs.
        StateHasChanged();

        var profile = BuildProfile();
        var result = await ProfileService.TestConnectionAsync(profile);

        // The result is applied after the await; the handler completing lets Blazor re-render with
        // the new status row.
        _authStatus = result.AuthStatus;
        _authError = result.AuthError;
        _testingAuth = false;
    }

    /// <summary>
    /// Snapshots the form into a new ServerProfile. An existing profile keeps its Id and CreatedAt;
    /// a new one gets a 32-hex-digit GUID and the current UTC time. Blank realm and endpoint URLs
    /// become null, and the current test status is stored with the auth config.
    /// </summary>
    private ServerProfile BuildProfile()
    {
        return new ServerProfile
        {
            Id = Profile?.Id ?? Guid.NewGuid().ToString("N"),
            Name = _name,
            PresetId = _presetId,
            AuthServer = new AuthServerConfig
            {
                Url = _authUrl,
                ClientId = _clientId,
                Realm = string.IsNullOrWhiteSpace(_realm) ? null : _realm,
                Status = _authStatus
            },
            ProfileServer = new EndpointConfig
            {
                Url = string.IsNullOrWhiteSpace(_profileUrl) ? null : _profileUrl,
                IsAutoDiscovered = _profileAutoDiscover
            },
            DataServer = new EndpointConfig
            {
                Url = string.IsNullOrWhiteSpace(_dataUrl) ? null : _dataUrl,
                IsAutoDiscovered = _dataAutoDiscover
            },
            IsActive = _isActive,
            CreatedAt = Profile?.CreatedAt ?? DateTime.UtcNow,
            LastConnectedAt = Profile?.LastConnectedAt
        };
    }

    private async Task OnSave()
    {
        var profile = BuildProfile();
        // _isNew is not changed after adding, so the parent is expected to react to OnSaved.
        if (_isNew)
        {
            await ProfileService.AddProfileAsync(profile);
        }
        else
        {
            await ProfileService.UpdateProfileAsync(profile);
        }
        await OnSaved.InvokeAsync();
    }

    /// <summary>
    /// Stores a copy as a new, inactive, preset-free profile with a new Id and creation time,
    /// leaving the edited profile untouched in the store.
    /// </summary>
    private async Task OnSaveAs()
    {
        var profile = BuildProfile();
        profile.Id = Guid.NewGuid().ToString("N");
        profile.PresetId = null;
        profile.IsActive = false;
        profile.CreatedAt = DateTime.UtcNow;
        await ProfileService.AddProfileAsync(profile);
        await OnSaved.InvokeAsync();
    }

    private async Task OnActivate()
    {
        var profile = BuildProfile();
        // For a new profile the object returned by AddProfileAsync is used so that the Id
        // activated is the one the service stored.
        if (_isNew)
        {
            profile = await ProfileService.AddProfileAsync(profile);
        }
        else
        {
            await ProfileService.UpdateProfileAsync(profile);
        }
        await ProfileService.ActivateProfileAsync(profile.Id);
        await OnActivated.InvokeAsync();
    }

    /// <summary>
    /// Does nothing when no Profile was passed; in practice the button only appears for existing
    /// profiles.
    /// </summary>
    private async Task OnDeleteClicked()
    {
        if (Profile != null)
        {
            await ProfileService.DeleteProfileAsync(Profile.Id);
            await OnDeleted.InvokeAsync();
        }
    }

    private Task HandleBack() => OnBack.InvokeAsync();

    /// <summary>
    /// Resets the form from the preset with the same Id; if no loaded preset matches, the form is
    /// left unchanged. Nothing is saved until the user presses Save.
    /// </summary>
    private void OnRestoreDefault()
    {
        if (_presetId == null) return;
        var preset = _presets.FirstOrDefault(p => p.Id == _presetId);
        if (preset != null)
        {
            ApplyPreset(preset);
        }
    }

    /// <summary>
    /// Disconnected gets its own warning icon, while Unknown and any other value fall back to the
    /// question icon.
    /// </summary>
    private string GetStatusIcon(ConnectionStatus status) => status switch
    {
        ConnectionStatus.Connected => "circle-check",
        ConnectionStatus.Unreachable or ConnectionStatus.Error => "circle-xmark",
        ConnectionStatus.Disconnected => "circle-exclamation",
        _ => "circle-question"
    };

    /// <summary>
    /// Disconnected shares the muted style with Unknown here, unlike its distinct icon.
    /// </summary>
    private string GetStatusIconClass(ConnectionStatus status) => status switch
    {
        ConnectionStatus.Connected => "sx-server-status-icon--success",
        ConnectionStatus.Unreachable or ConnectionStatus.Error => "sx-server-status-icon--error",
        _ => "sx-server-status-icon--muted"
    };

    /// <summary>
    /// Same grouping as the icon class: success, error, or muted text for everything else.
    /// </summary>
    private string GetStatusTextClass(ConnectionStatus status) => status switch
    {
        ConnectionStatus.Connected => "sx-server-status--connected",
        ConnectionStatus.Unreachable or ConnectionStatus.Error => "sx-server-status--error",
        _ => "sx-text-muted"
    };

    /// <summary>
    /// Unreachable and Error show the service's error text when present, with the generic error
    /// label as a fallback. Unknown renders as empty text, though the row is not drawn in that state.
    /// </summary>
    private string GetStatusDisplayText(ConnectionStatus status, string? error) => status switch
    {
        ConnectionStatus.Connected => L["Servers.Status.Connected"],
        ConnectionStatus.Unreachable or ConnectionStatus.Error => error ?? L["Servers.Status.Error"],
        ConnectionStatus.Disconnected => L["Servers.Status.Disconnected"],
        _ => ""
    };
}
