/*
 * A Blazor dialog, built by hand in BuildRenderTree, offers two things: creating a local user from
 * a name, an optional email and an optional password, or starting an interactive remote sign-in or
 * registration flow. Optional services are resolved from the service provider at initialization,
 * and whether they are present decides which sections render and how sign-in happens. When Visible
 * turns from false to true, the form is cleared and remote server availability is refreshed, which
 * enables or disables the remote buttons. Successful paths end in CloseAsync, which clears the
 * form and reports false through VisibleChanged. The busy flags are shared, so a running operation
 * disables the other buttons.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Identity;
using BrinoRex.Identity.Local;
using BrinoRex.Identity.ServerProfile;
using BrinoRex.App.Sync;

namespace BrinoRex.App.Components;

public class SxUserCreateDialog : SxComponentBase
{
    /// <summary>
    /// These services are optional and may be null; a null _remoteUserSignIn hides the whole remote
    /// section and makes the remote handlers return immediately.
    /// </summary>
    private IIdentityService? _identityService;
    private IRemoteSyncSessionService? _remoteSyncSession;
    private IRemoteSyncUserSignInService? _remoteUserSignIn;
    private IBrinoRexServerProfileBootstrapper? _serverProfileBootstrapper;
    /// <summary>
    /// These form values are bound to the inputs in BuildRenderTree and are cleared by ResetForm.
    /// </summary>
    private string? _newUserName;
    private string? _newUserEmail;
    private string? _newUserPassword;
    private string? _errorMessage;
    /// <summary>
    /// Each busy flag drives Loading on its own button and Disabled on the other buttons, so only
    /// one operation runs at a time.
    /// </summary>
    private bool _creating;
    private bool _remoteLoginBusy;
    private bool _remoteRegistrationBusy;
    /// <summary>
    /// Set by RefreshRemoteAvailabilityAsync; when false, both remote buttons are disabled and the
    /// server-required caption is shown.
    /// </summary>
    private bool _hasActiveServer;
    /// <summary>
    /// Holds the last Visible value seen in OnParametersSetAsync, so that the false-to-true
    /// transition can be detected.
    /// </summary>
    private bool _previousVisible;

    [Inject]
    private ILocalUserService LocalUserService { get; set; } = null!;

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = null!;

    [Inject]
    private IBrinoRexLocalizer L { get; set; } = null!;

    [Parameter]
    public bool Visible { get; set; }

    [Parameter]
    public EventCallback<bool> VisibleChanged { get; set; }

    [Parameter]
    public string ReturnUrl { get; set; } = "/";

    [Parameter]
    public bool SignInLocalUser { get; set; } = true;

    [Parameter]
    public EventCallback<LocalUser> OnUserCreated { get; set; }

    [Parameter]
    public EventCallback<LocalUser> OnUserSignedIn { get; set; }

    /// <summary>
    /// Falls back to the localized create-user text only when Title is null; an empty Title is
    /// kept.
    /// </summary>
    private string EffectiveTitle => Title ?? L["UserMgmt.CreateUser"];

    protected override void OnInitialized()
    {
        // GetService returns null for unregistered services, whereas [Inject] would require them
        // to be registered, so these lookups let the dialog work without the identity or remote
        // sync services.
        _identityService = ServiceProvider.GetService<IIdentityService>();
        _remoteSyncSession = ServiceProvider.GetService<IRemoteSyncSessionService>();
        _remoteUserSignIn = ServiceProvider.GetService<IRemoteSyncUserSignInService>();
        _serverProfileBootstrapper = ServiceProvider.GetService<IBrinoRexServerProfileBootstrapper>();
    }

    protected override async Task OnParametersSetAsync()
    {
        // Reacts only on opening: with Visible false then true, the form resets and availability
        // refreshes; a later parameter set with Visible still true skips both, so typed input
        // survives re-renders.
        if (Visible && !_previousVisible)
        {
            ResetForm();
            await RefreshRemoteAvailabilityAsync();
        }

        _previousVisible = Visible;
    }

    private async Task RefreshRemoteAvailabilityAsync()
    {
        // Starts false so that an early return or a failure leaves the remote buttons disabled;
        // the only exception is the branch below.
        _hasActiveServer = false;

        if (_remoteUserSignIn == null)
        {
            return;
        }

        // With sign-in available but no session service or bootstrapper, availability cannot be
        // checked, so the server is assumed to be present and the buttons stay enabled.
        if (_remoteSyncSession == null || _serverProfileBootstrapper == null)
        {
            _hasActiveServer = true;
            return;
        }

        try
        {
            // The user id and guest flag are passed as null when no user is current, together with
            // the hydrated active profile.
            var currentUser = await LocalUserService.GetCurrentUserAsync();
            var activeProfile = await _serverProfileBootstrapper.GetHydratedActiveProfileAsync();
            var state = await _remoteSyncSession.RefreshAsync(
                currentUser?.UserId,
                currentUser?.IsGuest,
                activeProfile);
            _hasActiveServer = state.HasActiveServer;
        }
        catch (Exception)
        {
            // Any failure during the refresh counts as having no active server.
            _hasActiveServer = false;
        }
    }

    private async Task CreateLocalUserAsync()
    {
        // This guard also covers a direct call, even though the create button is disabled for a
        // blank name; it runs before the busy flag is set.
        if (string.IsNullOrWhiteSpace(_newUserName))
        {
            _errorMessage = L["UserMgmt.UserNameRequired"];
            return;
        }

        _creating = true;
        _errorMessage = null;

        try
        {
            // An empty password becomes null, while a whitespace-only password is passed through
            // unchanged because IsNullOrEmpty does not treat whitespace as empty.
            var password = string.IsNullOrEmpty(_newUserPassword) ? null : _newUserPassword;
            var user = await LocalUserService.CreateUserAsync(_newUserName.Trim(), password);

            // The email is set in a second call after creation, and the returned user replaces the
            // first so that later callbacks see the email.
            if (!string.IsNullOrWhiteSpace(_newUserEmail))
            {
                user = await LocalUserService.UpdateUserAsync(user.UserId, u => u.Email = _newUserEmail.Trim());
            }

            // OnUserCreated fires before sign-in; if sign-in then throws, the parent has still
            // seen the creation, and the dialog stays open showing the error.
            await OnUserCreated.InvokeAsync(user);

            if (SignInLocalUser)
            {
                // Sign-in prefers the identity service when it resolved and otherwise falls back
                // to the local user service.
                if (_identityService != null)
                {
                    await _identityService.LoginAsync(user.UserId);
                }
                else
                {
                    await LocalUserService.SignInAsync(user.UserId);
                }

                await OnUserSignedIn.InvokeAsync(user);
            }

            // Closing runs ResetForm, which also clears any error message and the entered values.
            await CloseAsync();
        }
        catch (Exception ex)
        {
            // Any exception's message is shown, and the dialog stays open with the entered values
            // intact.
            _errorMessage = ex.Message;
        }
        finally
        {
            // Clearing here also covers the exception path; on success, ResetForm has already
            // cleared it.
            _creating = false;
        }
    }

    /// <summary>
    /// The two remote handlers differ only in the busy flag they toggle, the service method they
    /// call and the fallback message; the null-forgiving operator relies on the null guard in
    /// BeginRemoteUserFlowAsync running before the lambda is invoked.
    /// </summary>
    private async Task LoginRemoteUserAsync()
    {
        await BeginRemoteUserFlowAsync(
            value => _remoteLoginBusy = value,
            cancellationToken => _remoteUserSignIn!.BeginInteractiveUserSignInAsync(ReturnUrl, cancellationToken),
            L["UserMgmt.RemoteUserLoginFailed"]);
    }

    private async Task RegisterRemoteUserAsync()
    {
        await BeginRemoteUserFlowAsync(
            value => _remoteRegistrationBusy = value,
            cancellationToken => _remoteUserSignIn!.BeginInteractiveUserRegistrationAsync(ReturnUrl, cancellationToken),
            L["UserMgmt.RemoteUserRegistrationFailed"]);
    }

    /// <summary>
    /// Outcomes: a redirect closes the dialog; a cancellation started by the user returns silently;
    /// any other cancellation shows the localized canceled text; other failures show the result's
    /// message or the fallback; success reports the current user and closes the dialog.
    /// </summary>
    private async Task BeginRemoteUserFlowAsync(
        Action<bool> setBusy,
        Func<CancellationToken, Task<RemoteSyncLoginResult>> beginFlow,
        string fallbackErrorMessage)
    {
        if (_remoteUserSignIn == null)
        {
            return;
        }

        setBusy(true);
        _errorMessage = null;

        try
        {
            // CancellationToken.None means the dialog offers no way to cancel the flow once it has
            // started.
            var result = await beginFlow(CancellationToken.None);
            // The redirect check comes before Success, so a result that requires a redirect closes
            // the dialog whatever its Success value.
            if (result.RequiresRedirect)
            {
                await CloseAsync();
                return;
            }

            if (!result.Success)
            {
                if (result.IsCanceled && result.UserInitiatedCancellation)
                {
                    return;
                }

                // The conditional binds looser than ??, so the result message or the fallback
                // applies only when the result is not canceled.
                _errorMessage = result.IsCanceled ? L["RemoteAuth.Canceled"] : result.ErrorMessage ?? fallbackErrorMessage;
                return;
            }

            // The signed-in user is read back from the local user service rather than from the
            // result; if that read returns null, the callback is skipped but the dialog still
            // closes.
            var selectedUser = await LocalUserService.GetCurrentUserAsync();
            if (selectedUser != null)
            {
                await OnUserSignedIn.InvokeAsync(selectedUser);
            }

            await CloseAsync();
        }
        catch (Exception ex)
        {
            _errorMessage = ex.Message;
        }
        finally
        {
            // Runs even after CloseAsync has reset the form, which leaves the flag false either
            // way.
            setBusy(false);
        }
    }

    private async Task CloseAsync()
    {
        await HandleVisibleChangedAsync(false);
    }

    /// <summary>
    /// This method is also passed to SxDialog as its VisibleChanged handler, so closing from the
    /// dialog itself follows the same reset-and-notify path as Cancel.
    /// </summary>
    private async Task HandleVisibleChangedAsync(bool visible)
    {
        // Assigning the parameter locally lets the next render reflect the new state before the
        // parent passes parameters again.
        Visible = visible;
        if (!visible)
        {
            ResetForm();
        }

        await VisibleChanged.InvokeAsync(visible);
    }

    /// <summary>
    /// Also clears every busy flag, but not _hasActiveServer, which is recomputed on the next
    /// opening.
    /// </summary>
    private void ResetForm()
    {
        _newUserName = null;
        _newUserEmail = null;
        _newUserPassword = null;
        _errorMessage = null;
        _creating = false;
        _remoteLoginBusy = false;
        _remoteRegistrationBusy = false;
    }

    /// <summary>
    /// Sequence numbers are fixed per source position so that the renderer can match frames between
    /// renders; a new frame needs a new number that does not repeat within the same builder.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxDialog>(0);
        builder.AddComponentParameter(1, "Visible", Visible);
        // Visibility changes raised by SxDialog are routed back through HandleVisibleChangedAsync.
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, HandleVisibleChangedAsync));
        builder.AddComponentParameter(3, "Title", EffectiveTitle);
        builder.AddComponentParameter(4, "Width", "24rem");
        builder.AddComponentParameter(5, "aria-label", "sx-create-user-dialog");
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialogContent =>
        {
            dialogContent.OpenComponent<SxStack>(7);
            dialogContent.AddComponentParameter(8, "Orientation", StackOrientation.Vertical);
            dialogContent.AddComponentParameter(9, "Gap", ControlSize.Lg);
            dialogContent.AddAttribute(10, "ChildContent", (RenderFragment)(stackContent =>
            {
                // The remote section and its divider render only when the sign-in service
                // resolved.
                if (_remoteUserSignIn != null)
                {
                    stackContent.OpenComponent<SxStack>(11);
                    stackContent.AddComponentParameter(12, "Orientation", StackOrientation.Vertical);
                    stackContent.AddComponentParameter(13, "Gap", ControlSize.Md);
                    stackContent.AddAttribute(14, "ChildContent", (RenderFragment)(remoteSectionContent =>
                    {
                        remoteSectionContent.OpenComponent<SxTypography>(15);
                        remoteSectionContent.AddComponentParameter(16, "Variant", TypographyVariant.H4);
                        remoteSectionContent.AddAttribute(17, "ChildContent", (RenderFragment)(remoteTitleContent => remoteTitleContent.AddContent(18, L["UserMgmt.LoginRemoteUser"])));
                        remoteSectionContent.CloseComponent();
                        remoteSectionContent.AddMarkupContent(19, "\n                ");
                        remoteSectionContent.OpenComponent<SxTypography>(20);
                        remoteSectionContent.AddComponentParameter(21, "Variant", TypographyVariant.Caption);
                        remoteSectionContent.AddComponentParameter(22, "Class", "sx-text-muted");
                        remoteSectionContent.AddAttribute(23, "ChildContent", (RenderFragment)(remoteHelpContent => remoteHelpContent.AddContent(24, L["UserMgmt.LoginRemoteUserHelp"])));
                        remoteSectionContent.CloseComponent();
                        remoteSectionContent.AddMarkupContent(25, "\n                ");
                        remoteSectionContent.OpenComponent<SxButton>(26);
                        remoteSectionContent.AddComponentParameter(27, "Appearance", ButtonAppearance.Filled);
                        remoteSectionContent.AddComponentParameter(28, "AriaLabel", "sx-create-user-login-remote");
                        remoteSectionContent.AddComponentParameter(29, "Loading", _remoteLoginBusy);
                        // Disabled without an active server or while creation or registration
                        // runs; its own busy state shows as Loading instead.
                        remoteSectionContent.AddComponentParameter(30, "Disabled", !_hasActiveServer || _creating || _remoteRegistrationBusy);
                        remoteSectionContent.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoginRemoteUserAsync));
                        remoteSectionContent.AddAttribute(32, "ChildContent", (RenderFragment)(remoteLoginContent => remoteLoginContent.AddContent(33, L["UserMgmt.LoginRemoteUser"])));
                        remoteSectionContent.CloseComponent();
                        remoteSectionContent.AddMarkupContent(34, "\n                ");
                        remoteSectionContent.OpenComponent<SxButton>(35);
                        remoteSectionContent.AddComponentParameter(36, "Appearance", ButtonAppearance.Outline);
                        remoteSectionContent.AddComponentParameter(37, "AriaLabel", "sx-create-user-register-remote");
                        remoteSectionContent.AddComponentParameter(38, "Loading", _remoteRegistrationBusy);
                        remoteSectionContent.AddComponentParameter(39, "Disabled", !_hasActiveServer || _creating || _remoteLoginBusy);
                        remoteSectionContent.AddComponentParameter(40, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RegisterRemoteUserAsync));
                        remoteSectionContent.AddAttribute(41, "ChildContent", (RenderFragment)(remoteRegisterContent => remoteRegisterContent.AddContent(42, L["UserMgmt.RegisterRemoteUser"])));
                        remoteSectionContent.CloseComponent();
                        // This caption explains why both remote buttons are disabled.
                        if (!_hasActiveServer)
                        {
                            remoteSectionContent.OpenComponent<SxTypography>(43);
                            remoteSectionContent.AddComponentParameter(44, "Variant", TypographyVariant.Caption);
                            remoteSectionContent.AddComponentParameter(45, "Class", "sx-text-muted");
                            remoteSectionContent.AddAttribute(46, "ChildContent", (RenderFragment)(serverRequiredContent => serverRequiredContent.AddContent(47, L["UserMgmt.RemoteUserServerRequired"])));
                            remoteSectionContent.CloseComponent();
                        }
                    }));
                    stackContent.CloseComponent();
                    stackContent.OpenComponent<SxDivider>(48);
                    stackContent.CloseComponent();
                }

                stackContent.OpenComponent<SxTypography>(49);
                stackContent.AddComponentParameter(50, "Variant", TypographyVariant.H4);
                stackContent.AddAttribute(51, "ChildContent", (RenderFragment)(localTitleContent => localTitleContent.AddContent(52, L["UserMgmt.CreateLocalUser"])));
                stackContent.CloseComponent();
                stackContent.AddMarkupContent(53, "\n        ");
                stackContent.OpenComponent<SxInput>(54);
                stackContent.AddComponentParameter(55, "Label", L["UserMgmt.UserName"]);
                stackContent.AddComponentParameter(56, "Placeholder", L["UserMgmt.UserNamePlaceholder"]);
                stackContent.AddComponentParameter(57, "AriaLabel", "sx-create-user-local-name");
                // Immediate is set only on the name input, whose value controls the Disabled state
                // of the create button.
                stackContent.AddComponentParameter(58, "Immediate", true);
                stackContent.AddComponentParameter(59, "Value", _newUserName);
                stackContent.AddComponentParameter(60, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newUserName = value));
                stackContent.CloseComponent();
                stackContent.AddMarkupContent(61, "\n        ");
                stackContent.OpenComponent<SxInput>(62);
                stackContent.AddComponentParameter(63, "Label", L["UserMgmt.Email"]);
                stackContent.AddComponentParameter(64, "Placeholder", L["UserMgmt.EmailPlaceholder"]);
                stackContent.AddComponentParameter(65, "AriaLabel", "sx-create-user-local-email");
                stackContent.AddComponentParameter(66, "Value", _newUserEmail);
                stackContent.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newUserEmail = value));
                stackContent.CloseComponent();
                stackContent.AddMarkupContent(68, "\n        ");
                stackContent.OpenComponent<SxInput>(69);
                stackContent.AddComponentParameter(70, "Label", L["UserMgmt.Password"]);
                stackContent.AddComponentParameter(71, "Type", BrinoRex.Blazor.Components.TextFieldType.Password);
                stackContent.AddComponentParameter(72, "Placeholder", L["UserMgmt.PasswordPlaceholder"]);
                stackContent.AddComponentParameter(73, "AriaLabel", "sx-create-user-local-password");
                stackContent.AddComponentParameter(74, "Value", _newUserPassword);
                stackContent.AddComponentParameter(75, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newUserPassword = value));
                stackContent.CloseComponent();
                // The error line is shown only when a message exists; ResetForm and the start of
                // each operation set it back to null.
                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    stackContent.OpenComponent<SxTypography>(76);
                    stackContent.AddComponentParameter(77, "Variant", TypographyVariant.Caption);
                    stackContent.AddComponentParameter(78, "Class", "sx-text-danger");
                    stackContent.AddComponentParameter(79, "aria-label", "sx-create-user-error-message");
                    stackContent.AddAttribute(80, "ChildContent", (RenderFragment)(errorContent => errorContent.AddContent(81, _errorMessage)));
                    stackContent.CloseComponent();
                }

                stackContent.OpenComponent<SxStack>(82);
                stackContent.AddComponentParameter(83, "Orientation", StackOrientation.Horizontal);
                stackContent.AddComponentParameter(84, "Gap", ControlSize.Md);
                stackContent.AddComponentParameter(85, "HorizontalAlignment", BrinoRex.Blazor.Components.HorizontalAlignment.End);
                stackContent.AddAttribute(86, "ChildContent", (RenderFragment)(buttonsContent =>
                {
                    buttonsContent.OpenComponent<SxButton>(87);
                    buttonsContent.AddComponentParameter(88, "Appearance", ButtonAppearance.Outline);
                    buttonsContent.AddComponentParameter(89, "AriaLabel", "sx-create-user-cancel");
                    // Cancel uses the same close path, so the entered values are discarded.
                    buttonsContent.AddComponentParameter(90, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
                    buttonsContent.AddAttribute(91, "ChildContent", (RenderFragment)(cancelContent => cancelContent.AddContent(92, L["UserMgmt.Cancel"])));
                    buttonsContent.CloseComponent();
                    buttonsContent.AddMarkupContent(93, "\n            ");
                    buttonsContent.OpenComponent<SxButton>(94);
                    buttonsContent.AddComponentParameter(95, "Appearance", ButtonAppearance.Filled);
                    buttonsContent.AddComponentParameter(96, "AriaLabel", "sx-create-user-local-submit");
                    buttonsContent.AddComponentParameter(97, "Loading", _creating);
                    // Disabled while a remote flow runs or the name is blank; a creation in
                    // progress shows as Loading rather than Disabled.
                    buttonsContent.AddComponentParameter(98, "Disabled", _remoteLoginBusy || _remoteRegistrationBusy || string.IsNullOrWhiteSpace(_newUserName));
                    buttonsContent.AddComponentParameter(99, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateLocalUserAsync));
                    buttonsContent.AddAttribute(100, "ChildContent", (RenderFragment)(createContent => createContent.AddContent(101, L["UserMgmt.CreateLocalUser"])));
                    buttonsContent.CloseComponent();
                }));
                stackContent.CloseComponent();
            }));
            dialogContent.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
