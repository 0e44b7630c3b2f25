/*
 * Renders a login screen where the user picks a local account from a list, enters a password when
 * that account has one, or continues as a guest, plus a dialog for creating a local user or
 * starting a remote sign-in or registration. All view state lives in private fields that the
 * action methods change and BuildRenderTree reads back on the next render. Each action sets its
 * own busy flag, awaits ILocalUserService or the optional remote sign-in service, and on success
 * raises OnSignedIn with the signed-in user so the parent decides what follows. One error message
 * field is shared by the main view and the dialog. The user list is loaded at initialization and
 * reloaded whenever the local user service raises UserChanged, until Dispose removes that handler.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.App.Sync;
using BrinoRex.Blazor.Components;
using BrinoRex.Identity.Local;

namespace BrinoRex.App.Views;

/// <summary>
/// Component with no markup file: its UI is built by hand in BuildRenderTree, and Class and Style
/// come from SxComponentBase. It implements IDisposable so the renderer calls Dispose when the
/// component leaves the tree, which is where the event subscription made in OnInitializedAsync is
/// undone.
/// </summary>
public class SxLoginView : SxComponentBase, IDisposable
{
    [Inject] private ILocalUserService LocalUserService { get; set; } = null!;
    [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;

    /// <summary>
    /// Raised with the LocalUser that was signed in, by the password, guest and remote flows. It is
    /// not raised when a sign-in fails or when a remote flow only starts a redirect.
    /// </summary>
    [Parameter] public EventCallback<LocalUser> OnSignedIn { get; set; }

    /// <summary>
    /// Snapshot of all local users, replaced as a whole by LoadUsersAsync and enumerated by the
    /// user list in BuildRenderTree.
    /// </summary>
    private List<LocalUser> _users = new();
    /// <summary>
    /// Account the next SignInAsync uses. The list highlights an entry by comparing UserId, not by
    /// reference, so this object still shows as selected after the list is reloaded with new
    /// instances.
    /// </summary>
    private LocalUser? _selectedUser;
    /// <summary>
    /// Text typed into the password box. SelectUser clears it, so a password typed for one account
    /// is never sent for another.
    /// </summary>
    private string? _password;
    /// <summary>
    /// Starts as true so the first render, which can happen before the awaited user load finishes,
    /// shows the loading text instead of an empty list.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// One message for both the main view and the create dialog, so an error set while the dialog
    /// is open also shows under the user list, and the reverse.
    /// </summary>
    private string? _errorMessage;
    private bool _signingIn;

    /// <summary>
    /// Null when no IRemoteSyncUserSignInService is registered. The remote section of the dialog
    /// and both remote flows depend on it being set.
    /// </summary>
    private IRemoteSyncUserSignInService? _remoteUserSignIn;
    private bool _showCreateDialog;
    private string? _newDisplayName;
    private string? _newPassword;
    private bool _creating;
    /// <summary>
    /// Kept as two flags so each remote button shows its own spinner and disables the other button
    /// while its flow runs.
    /// </summary>
    private bool _remoteLoginBusy;
    private bool _remoteRegistrationBusy;

    protected override async Task OnInitializedAsync()
    {
        // GetService, unlike GetRequiredService, returns null for an unregistered service instead
        // of throwing, which makes remote sign-in optional for the host.
        _remoteUserSignIn = ServiceProvider.GetService<IRemoteSyncUserSignInService>();
        await LoadUsersAsync();
        // Subscribed only after the first load has finished. A change raised before this point is
        // not seen, but the list was just read anyway.
        LocalUserService.UserChanged += OnUserChanged;
    }

    public void Dispose()
    {
        LocalUserService.UserChanged -= OnUserChanged;
    }

    /// <summary>
    /// Awaits the service, copies its result into a list and clears the loading flag. Callers that
    /// run inside a Blazor event handler get a re-render when the handler finishes; OnUserChanged,
    /// which is not such a handler, calls StateHasChanged itself.
    /// </summary>
    private async Task LoadUsersAsync()
    {
        _loading = true;
        var users = await LocalUserService.GetAllUsersAsync();
        _users = users.ToList();
        _loading = false;
    }

    /// <summary>
    /// Picking a different entry drops the password and any error left from the previous attempt.
    /// </summary>
    private void SelectUser(LocalUser user)
    {
        _selectedUser = user;
        _password = null;
        _errorMessage = null;
    }

    /// <summary>
    /// Does nothing without a selection. The sign-in button is also disabled then, so this guard
    /// only covers a call made some other way.
    /// </summary>
    private async Task SignInAsync()
    {
        if (_selectedUser == null) return;

        _signingIn = true;
        _errorMessage = null;

        try
        {
            // The selection is copied to a local so that the user passed to OnSignedIn is the one
            // whose id was checked, even if the field changes while the sign-in is awaited.
            var signingInUser = _selectedUser;
            // A password is sent only for accounts that have a PasswordHash. For example, an
            // account with no hash is signed in with null even if text was left in the box.
            var password = signingInUser.PasswordHash != null ? _password : null;
            var success = await LocalUserService.SignInAsync(signingInUser.UserId, password);

            // Only a false result shows the error text here. An exception from the service still
            // passes through the finally below, which clears the busy flag, and then reaches the
            // caller.
            if (success)
            {
                await OnSignedIn.InvokeAsync(signingInUser);
            }
            else
            {
                _errorMessage = "密码错误";
            }
        }
        finally
        {
            // Runs on success, failure and exception alike, so the sign-in button never stays in
            // its loading state.
            _signingIn = false;
        }
    }

    /// <summary>
    /// Gets the stored guest account, or lets the service create one, then signs it in with no
    /// password. A false result just ends the attempt: no error message is set on this path.
    /// </summary>
    private async Task SignInAsGuestAsync()
    {
        _signingIn = true;
        _errorMessage = null;

        try
        {
            var guest = await LocalUserService.GetOrCreateGuestAsync();
            var success = await LocalUserService.SignInAsync(guest.UserId, null);

            if (success)
            {
                await OnSignedIn.InvokeAsync(guest);
            }
        }
        finally
        {
            _signingIn = false;
        }
    }

    private async Task CreateLocalUserAsync()
    {
        // A blank or whitespace-only name makes the create button do nothing, leaving the dialog
        // open with its inputs as they are.
        if (string.IsNullOrWhiteSpace(_newDisplayName)) return;

        _creating = true;
        try
        {
            // The name is trimmed before saving. An empty password becomes null, which creates an
            // account without a password, matching the hint in the dialog's password field.
            var user = await LocalUserService.CreateUserAsync(
                _newDisplayName.Trim(),
                string.IsNullOrEmpty(_newPassword) ? null : _newPassword);

            // The new account becomes the selection before the reload, and the highlight still
            // matches because the list compares UserId. CloseCreateDialog runs last because it
            // clears the name and password fields that the create call above has already read.
            _selectedUser = user;
            await LoadUsersAsync();
            CloseCreateDialog();
        }
        finally
        {
            _creating = false;
        }
    }

    /// <summary>
    /// The null-forgiving operator is used because BeginRemoteUserFlowAsync returns before calling
    /// the delegate when the service is null, and the button that triggers this only renders when
    /// it is set.
    /// </summary>
    private Task LoginRemoteUserAsync() =>
        BeginRemoteUserFlowAsync(
            busy => _remoteLoginBusy = busy,
            cancellationToken => _remoteUserSignIn!.BeginInteractiveUserSignInAsync("/", cancellationToken),
            "远程登录失败");

    /// <summary>
    /// Same flow as LoginRemoteUserAsync, with the registration call, the registration busy flag
    /// and its own fallback message passed in.
    /// </summary>
    private Task RegisterRemoteUserAsync() =>
        BeginRemoteUserFlowAsync(
            busy => _remoteRegistrationBusy = busy,
            cancellationToken => _remoteUserSignIn!.BeginInteractiveUserRegistrationAsync("/", cancellationToken),
            "远程注册失败");

    /// <summary>
    /// Shared driver for both remote flows. setBusy chooses which busy flag to toggle, beginFlow
    /// starts the interactive flow, and fallbackErrorMessage is shown when a failure carries no
    /// message of its own. The flows are started with CancellationToken.None, so nothing here can
    /// cancel them once started.
    /// </summary>
    private async Task BeginRemoteUserFlowAsync(
        Action<bool> setBusy,
        Func<CancellationToken, Task<RemoteSyncLoginResult>> beginFlow,
        string fallbackErrorMessage)
    {
        if (_remoteUserSignIn == null) return;

        setBusy(true);
        try
        {
            var result = await beginFlow(CancellationToken.None);
            // A redirect result means the flow goes on outside this component. The dialog is
            // closed, but no user list reload and no OnSignedIn happen on this path.
            if (result.RequiresRedirect)
            {
                CloseCreateDialog();
                return;
            }

            if (!result.Success)
            {
                // A cancellation the user chose ends the flow quietly. Any other failure,
                // including a cancellation not started by the user, is reported.
                if (result.IsCanceled && result.UserInitiatedCancellation)
                {
                    return;
                }

                _errorMessage = result.ErrorMessage ?? fallbackErrorMessage;
                return;
            }

            // After a successful remote flow the list is reloaded first, since the help text in
            // the dialog says a matching local user may be created and bound. The service's
            // current user is then passed to OnSignedIn, and that callback is skipped when it is
            // null.
            await LoadUsersAsync();
            var user = await LocalUserService.GetCurrentUserAsync();
            if (user != null)
            {
                await OnSignedIn.InvokeAsync(user);
            }

            // Also clears the error message and both busy flags. The finally block then clears the
            // active flag again, which has no further effect.
            CloseCreateDialog();
        }
        finally
        {
            // Runs after every outcome, including early returns and exceptions, so the calling
            // button cannot stay in its loading state.
            setBusy(false);
        }
    }

    /// <summary>
    /// Resets every dialog input and flag, including the shared error message. The dialog's own
    /// VisibleChanged callback only sets _showCreateDialog, so closing it that way keeps the typed
    /// name, password and error.
    /// </summary>
    private void CloseCreateDialog()
    {
        _showCreateDialog = false;
        _errorMessage = null;
        _newDisplayName = null;
        _newPassword = null;
        _remoteLoginBusy = false;
        _remoteRegistrationBusy = false;
    }

    /// <summary>
    /// Clears a leftover error and both remote busy flags, but keeps any name or password left from
    /// a dialog that was closed through VisibleChanged.
    /// </summary>
    private void OpenCreateDialog()
    {
        _showCreateDialog = true;
        _errorMessage = null;
        _remoteLoginBusy = false;
        _remoteRegistrationBusy = false;
    }

    /// <summary>
    /// The service raises this event outside Blazor's event pipeline and possibly on another
    /// thread, so the work is moved onto the renderer's context with InvokeAsync, and
    /// StateHasChanged is needed because nothing else would re-render. Event handlers must return
    /// void, hence async void; an exception thrown inside is not caught here.
    /// </summary>
    private async void OnUserChanged(LocalUser? user)
    {
        await InvokeAsync(async () =>
        {
            await LoadUsersAsync();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Builds the whole UI by hand. Each sequence number is a fixed source position that the
    /// renderer's diff relies on, so numbers must stay constant and in order when frames are added
    /// or moved. Inside the user loop the same numbers repeat for every entry and no keys are set,
    /// so entries are matched by position.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-login-view " + Class);
        builder.AddAttribute(2, "style", Style);
        // The overload with only a name adds a bool attribute with the value true, giving a bare
        // marker attribute on the root element.
        builder.AddAttribute(3, "brinorex-app");
        builder.OpenComponent<BrinoRex.Blazor.Components.SxStack>(4);
        builder.AddComponentParameter(5, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Vertical);
        builder.AddComponentParameter(6, "Gap", BrinoRex.Blazor.Components.ControlSize.ExtraLarge);
        builder.AddComponentParameter(7, "Align", "AlignItems.Center");
        builder.AddComponentParameter(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(stackContent =>
        {
            stackContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(9);
            stackContent.AddComponentParameter(10, "Variant", BrinoRex.Blazor.Components.TypographyVariant.H5);
            stackContent.AddComponentParameter(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((titleContent) =>
            {
                titleContent.AddMarkupContent(12, "选择用户");
            }));
            stackContent.CloseComponent();
            // While loading, only the title and loading text render, so the list, password box and
            // action buttons are absent rather than disabled.
            if (_loading)
            {
                stackContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(13);
                stackContent.AddComponentParameter(14, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Body);
                stackContent.AddComponentParameter(15, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((loadingContent) =>
                {
                    loadingContent.AddMarkupContent(16, "加载中...");
                }));
                stackContent.CloseComponent();
            }
            else
            {
                stackContent.OpenComponent<BrinoRex.Blazor.Components.SxStack>(17);
                stackContent.AddComponentParameter(18, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Vertical);
                stackContent.AddComponentParameter(19, "Gap", BrinoRex.Blazor.Components.ControlSize.Medium);
                stackContent.AddComponentParameter(20, "Class", "sx-login-user-list");
                stackContent.AddComponentParameter(21, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(userListContent =>
                {
                    // The foreach variable is new on each pass in C#, so every click closure below
                    // selects its own entry and not the last one.
                    foreach (var user in _users)
                    {
                        userListContent.OpenElement(22, "div");
                        // Selection is matched by UserId. An entry whose id equals the selected
                        // one gets the extra class, and an unselected entry gets a trailing space
                        // instead.
                        userListContent.AddAttribute(23, "class", "sx-login-user-item " + (_selectedUser?.UserId == user.UserId ? "selected" : ""));
                        userListContent.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectUser(user)));
                        userListContent.AddAttribute(25, "brinorex-app");
                        userListContent.OpenComponent<BrinoRex.Blazor.Components.SxAvatar>(26);
                        userListContent.AddComponentParameter(27, "Name", user.DisplayName);
                        userListContent.AddComponentParameter(28, "Src", user.AvatarUrl);
                        userListContent.AddComponentParameter(29, "Size", BrinoRex.Blazor.Components.ControlSize.Large);
                        userListContent.CloseComponent();
                        userListContent.AddMarkupContent(30, "\n                        ");
                        userListContent.OpenComponent<BrinoRex.Blazor.Components.SxStack>(31);
                        userListContent.AddComponentParameter(32, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Vertical);
                        userListContent.AddComponentParameter(33, "Gap", BrinoRex.Blazor.Components.ControlSize.ExtraSmall);
                        userListContent.AddComponentParameter(34, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(userDetailsContent =>
                        {
                            userDetailsContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(35);
                            userDetailsContent.AddComponentParameter(36, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Body);
                            userDetailsContent.AddComponentParameter(37, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((nameContent) =>
                            {
                                nameContent.AddContent(38, user.DisplayName);
                            }));
                            userDetailsContent.CloseComponent();
                            // Guest entries are labelled as guests and never as needing a
                            // password, even if a hash is set; other entries get the password
                            // label only when their PasswordHash is not null.
                            if (user.IsGuest)
                            {
                                userDetailsContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(39);
                                userDetailsContent.AddComponentParameter(40, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Caption);
                                userDetailsContent.AddComponentParameter(41, "Class", "sx-text-muted");
                                userDetailsContent.AddComponentParameter(42, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((guestContent) =>
                                {
                                    guestContent.AddMarkupContent(43, "访客");
                                }));
                                userDetailsContent.CloseComponent();
                            }
                            else if (user.PasswordHash != null)
                            {
                                userDetailsContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(44);
                                userDetailsContent.AddComponentParameter(45, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Caption);
                                userDetailsContent.AddComponentParameter(46, "Class", "sx-text-muted");
                                userDetailsContent.AddComponentParameter(47, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((passwordRequiredContent) =>
                                {
                                    passwordRequiredContent.AddMarkupContent(48, "需要密码");
                                }));
                                userDetailsContent.CloseComponent();
                            }
                        }));
                        userListContent.CloseComponent();
                        userListContent.CloseElement();
                    }
                }));
                stackContent.CloseComponent();
                // The password box needs both a hash and a non-guest account. SignInAsync checks
                // only the hash, so for a guest with a hash it sends whatever _password holds,
                // which SelectUser has cleared.
                if (_selectedUser?.PasswordHash != null && !_selectedUser.IsGuest)
                {
                    stackContent.OpenComponent<BrinoRex.Blazor.Components.SxInput>(49);
                    stackContent.AddComponentParameter(50, "Type", BrinoRex.Blazor.Components.TextFieldType.Password);
                    stackContent.AddComponentParameter(51, "Label", "密码");
                    stackContent.AddComponentParameter(52, "Placeholder", "输入密码");
                    stackContent.AddComponentParameter(53, "Class", "sx-login-password");
                    stackContent.AddComponentParameter(54, "Value", _password);
                    // Two-way binding done by hand: the box gets _password as its value and writes
                    // edits back through this callback. EventCallback.Factory with this as
                    // receiver makes the component re-render after each change.
                    stackContent.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _password = value));
                    stackContent.CloseComponent();
                }
                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    stackContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(56);
                    stackContent.AddComponentParameter(57, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Caption);
                    stackContent.AddComponentParameter(58, "Class", "sx-login-error");
                    stackContent.AddComponentParameter(59, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((errorContent) =>
                    {
                        errorContent.AddContent(60, _errorMessage);
                    }));
                    stackContent.CloseComponent();
                }
                stackContent.OpenComponent<BrinoRex.Blazor.Components.SxStack>(61);
                stackContent.AddComponentParameter(62, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Vertical);
                stackContent.AddComponentParameter(63, "Gap", BrinoRex.Blazor.Components.ControlSize.Medium);
                stackContent.AddComponentParameter(64, "Class", "sx-login-actions");
                stackContent.AddComponentParameter(65, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(actionsContent =>
                {
                    actionsContent.OpenComponent<BrinoRex.Blazor.Components.SxButton>(66);
                    actionsContent.AddComponentParameter(67, "Appearance", BrinoRex.Blazor.Components.ButtonAppearance.Primary);
                    actionsContent.AddComponentParameter(68, "Fluid", true);
                    actionsContent.AddComponentParameter(69, "Loading", _signingIn);
                    actionsContent.AddComponentParameter(70, "LoadingText", "登录中...");
                    // Disabled until a user is picked; Loading follows _signingIn, which
                    // SignInAsync sets and clears.
                    actionsContent.AddComponentParameter(71, "Disabled", _selectedUser == null);
                    actionsContent.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SignInAsync));
                    actionsContent.AddComponentParameter(73, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((signInContent) =>
                    {
                        signInContent.AddMarkupContent(74, "\n                    登录\n                ");
                    }));
                    actionsContent.CloseComponent();
                    actionsContent.AddMarkupContent(75, "\n\n                ");
                    actionsContent.OpenComponent<BrinoRex.Blazor.Components.SxStack>(76);
                    actionsContent.AddComponentParameter(77, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Horizontal);
                    actionsContent.AddComponentParameter(78, "Gap", BrinoRex.Blazor.Components.ControlSize.Medium);
                    actionsContent.AddComponentParameter(79, "Justify", "JustifyContent.Center");
                    actionsContent.AddComponentParameter(80, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(secondaryActionsContent =>
                    {
                        secondaryActionsContent.OpenComponent<BrinoRex.Blazor.Components.SxButton>(81);
                        secondaryActionsContent.AddComponentParameter(82, "Appearance", BrinoRex.Blazor.Components.ButtonAppearance.Subtle);
                        secondaryActionsContent.AddComponentParameter(83, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateDialog));
                        secondaryActionsContent.AddComponentParameter(84, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((createUserContent) =>
                        {
                            createUserContent.AddMarkupContent(85, "\n                        创建用户\n                    ");
                        }));
                        secondaryActionsContent.CloseComponent();
                        secondaryActionsContent.AddMarkupContent(86, "\n                    ");
                        secondaryActionsContent.OpenComponent<BrinoRex.Blazor.Components.SxButton>(87);
                        secondaryActionsContent.AddComponentParameter(88, "Appearance", BrinoRex.Blazor.Components.ButtonAppearance.Text);
                        // The guest button sets no Loading or Disabled state, although
                        // SignInAsGuestAsync sets _signingIn, which shows on the main sign-in
                        // button instead.
                        secondaryActionsContent.AddComponentParameter(89, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SignInAsGuestAsync));
                        secondaryActionsContent.AddComponentParameter(90, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((guestModeContent) =>
                        {
                            guestModeContent.AddMarkupContent(91, "\n                        访客模式\n                    ");
                        }));
                        secondaryActionsContent.CloseComponent();
                    }));
                    actionsContent.CloseComponent();
                }));
                stackContent.CloseComponent();
            }

        }));
        builder.CloseComponent();
        builder.AddMarkupContent(92, "\n\n    ");
        builder.OpenComponent<BrinoRex.Blazor.Components.SxDialog>(93);
        builder.AddComponentParameter(94, "Title", "创建新用户");
        builder.AddComponentParameter(95, "Width", "24rem");
        // Visibility is driven by _showCreateDialog. VisibleChanged writes back the dialog's own
        // changes, which skips the field reset that CloseCreateDialog does.
        builder.AddComponentParameter(96, "Visible", _showCreateDialog);
        builder.AddComponentParameter(97, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => _showCreateDialog = value));
        builder.AddComponentParameter(98, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(dialogContent =>
        {
            dialogContent.OpenComponent<BrinoRex.Blazor.Components.SxStack>(99);
            dialogContent.AddComponentParameter(100, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Vertical);
            dialogContent.AddComponentParameter(101, "Gap", BrinoRex.Blazor.Components.ControlSize.Large);
            dialogContent.AddComponentParameter(102, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(stackContent =>
            {
                // The remote sign-in block and its divider render only when the optional remote
                // service was found during initialization.
                if (_remoteUserSignIn != null)
                {
                stackContent.OpenComponent<BrinoRex.Blazor.Components.SxStack>(103);
                stackContent.AddComponentParameter(104, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Vertical);
                stackContent.AddComponentParameter(105, "Gap", BrinoRex.Blazor.Components.ControlSize.Medium);
                stackContent.AddComponentParameter(106, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(remoteSectionContent =>
                {
                    remoteSectionContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(107);
                    remoteSectionContent.AddComponentParameter(108, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Subtitle);
                    remoteSectionContent.AddComponentParameter(109, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((remoteTitleContent) =>
                    {
                        remoteTitleContent.AddMarkupContent(110, "登录远程用户");
                    }));
                    remoteSectionContent.CloseComponent();
                    remoteSectionContent.AddMarkupContent(111, "\n                    ");
                    remoteSectionContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(112);
                    remoteSectionContent.AddComponentParameter(113, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Caption);
                    remoteSectionContent.AddComponentParameter(114, "Class", "sx-text-muted");
                    remoteSectionContent.AddComponentParameter(115, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((remoteHelpContent) =>
                    {
                        remoteHelpContent.AddMarkupContent(116, "\n                        使用服务器账号登录；如果本机没有对应用户，会自动创建并绑定。\n                    ");
                    }));
                    remoteSectionContent.CloseComponent();
                    remoteSectionContent.AddMarkupContent(117, "\n                    ");
                    remoteSectionContent.OpenComponent<BrinoRex.Blazor.Components.SxButton>(118);
                    remoteSectionContent.AddComponentParameter(119, "Appearance", BrinoRex.Blazor.Components.ButtonAppearance.Primary);
                    remoteSectionContent.AddComponentParameter(120, "Loading", _remoteLoginBusy);
                    // Each remote button is disabled while the other flow runs, so both flows
                    // cannot be started together from this dialog.
                    remoteSectionContent.AddComponentParameter(121, "Disabled", _remoteRegistrationBusy);
                    remoteSectionContent.AddComponentParameter(122, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoginRemoteUserAsync));
                    remoteSectionContent.AddComponentParameter(123, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((remoteLoginContent) =>
                    {
                        remoteLoginContent.AddMarkupContent(124, "\n                        登录远程用户\n                    ");
                    }));
                    remoteSectionContent.CloseComponent();
                    remoteSectionContent.AddMarkupContent(125, "\n                    ");
                    remoteSectionContent.OpenComponent<BrinoRex.Blazor.Components.SxButton>(126);
                    remoteSectionContent.AddComponentParameter(127, "Appearance", BrinoRex.Blazor.Components.ButtonAppearance.Subtle);
                    remoteSectionContent.AddComponentParameter(128, "Loading", _remoteRegistrationBusy);
                    remoteSectionContent.AddComponentParameter(129, "Disabled", _remoteLoginBusy);
                    remoteSectionContent.AddComponentParameter(130, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RegisterRemoteUserAsync));
                    remoteSectionContent.AddComponentParameter(131, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((remoteRegisterContent) =>
                    {
                        remoteRegisterContent.AddMarkupContent(132, "\n                        注册远程用户\n                    ");
                    }));
                    remoteSectionContent.CloseComponent();
                }));
                stackContent.CloseComponent();
                stackContent.OpenComponent<BrinoRex.Blazor.Components.SxDivider>(133);
                stackContent.CloseComponent();
                }
                stackContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(134);
                stackContent.AddComponentParameter(135, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Subtitle);
                stackContent.AddComponentParameter(136, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((localTitleContent) =>
                {
                    localTitleContent.AddMarkupContent(137, "新建本地用户");
                }));
                stackContent.CloseComponent();
                stackContent.AddMarkupContent(138, "\n            ");
                stackContent.OpenComponent<BrinoRex.Blazor.Components.SxInput>(139);
                stackContent.AddComponentParameter(140, "Label", "显示名称");
                stackContent.AddComponentParameter(141, "Placeholder", "输入显示名称");
                stackContent.AddComponentParameter(142, "Immediate", true);
                stackContent.AddComponentParameter(143, "Value", _newDisplayName);
                stackContent.AddComponentParameter(144, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newDisplayName = value));
                stackContent.CloseComponent();
                stackContent.AddMarkupContent(145, "\n            ");
                stackContent.OpenComponent<BrinoRex.Blazor.Components.SxInput>(146);
                stackContent.AddComponentParameter(147, "Type", BrinoRex.Blazor.Components.TextFieldType.Password);
                stackContent.AddComponentParameter(148, "Label", "密码（可选）");
                stackContent.AddComponentParameter(149, "Placeholder", "留空则无需密码");
                stackContent.AddComponentParameter(150, "Value", _newPassword);
                stackContent.AddComponentParameter(151, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newPassword = value));
                stackContent.CloseComponent();
                // Shows the same _errorMessage as the main view, so a failed remote flow's message
                // appears in the dialog and stays visible after the dialog closes through
                // VisibleChanged.
                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    stackContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(152);
                    stackContent.AddComponentParameter(153, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Caption);
                    stackContent.AddComponentParameter(154, "Class", "sx-login-error");
                    stackContent.AddComponentParameter(155, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((errorContent) =>
                    {
                        errorContent.AddContent(156, _errorMessage);
                    }));
                    stackContent.CloseComponent();
                }
                stackContent.OpenComponent<BrinoRex.Blazor.Components.SxStack>(157);
                stackContent.AddComponentParameter(158, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Horizontal);
                stackContent.AddComponentParameter(159, "Gap", BrinoRex.Blazor.Components.ControlSize.Medium);
                stackContent.AddComponentParameter(160, "HorizontalAlignment", BrinoRex.Blazor.Components.HorizontalAlignment.End);
                stackContent.AddComponentParameter(161, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(buttonsContent =>
                {
                    buttonsContent.OpenComponent<BrinoRex.Blazor.Components.SxButton>(162);
                    buttonsContent.AddComponentParameter(163, "Appearance", BrinoRex.Blazor.Components.ButtonAppearance.Subtle);
                    // Cancel goes through CloseCreateDialog, so unlike the dialog's own close it
                    // also clears the typed fields, the error and the busy flags.
                    buttonsContent.AddComponentParameter(164, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCreateDialog));
                    buttonsContent.AddComponentParameter(165, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((cancelContent) =>
                    {
                        cancelContent.AddMarkupContent(166, "\n                    取消\n                ");
                    }));
                    buttonsContent.CloseComponent();
                    buttonsContent.AddMarkupContent(167, "\n                ");
                    buttonsContent.OpenComponent<BrinoRex.Blazor.Components.SxButton>(168);
                    buttonsContent.AddComponentParameter(169, "Appearance", BrinoRex.Blazor.Components.ButtonAppearance.Primary);
                    // Loading follows _creating. The button is never disabled, and a blank name is
                    // rejected quietly inside CreateLocalUserAsync.
                    buttonsContent.AddComponentParameter(170, "Loading", _creating);
                    buttonsContent.AddComponentParameter(171, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateLocalUserAsync));
                    buttonsContent.AddComponentParameter(172, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((createContent) =>
                    {
                        createContent.AddMarkupContent(173, "\n                    新建本地用户\n                ");
                    }));
                    buttonsContent.CloseComponent();
                }));
                stackContent.CloseComponent();
            }));
            dialogContent.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }
}
