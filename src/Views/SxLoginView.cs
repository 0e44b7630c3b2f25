using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.App.Sync;
using BrinoRex.Blazor.Components;
using BrinoRex.Identity.Local;

namespace BrinoRex.App.Views;

/// <summary>
/// Sign-in screen listing the local profiles. Someone picks a profile and signs in, with a password
/// if it has one, or continues as a guest. A dialog creates local profiles and, when a remote
/// sign-in service is registered, runs server login or registration. OnSignedIn is raised with the
/// user who signed in.
/// </summary>
public class SxLoginView : SxComponentBase, IDisposable
{
    [Inject] private ILocalUserService LocalUserService { get; set; } = null!;
    [Inject] private IServiceProvider ServiceProvider { get; set; } = null!;

    /// <summary>
    /// Raised only after the local service reports a successful sign-in, or after a remote flow
    /// leaves a current user set. Failed attempts never raise it.
    /// </summary>
    [Parameter] public EventCallback<LocalUser> OnSignedIn { get; set; }

    private List<LocalUser> _users = new();
    private LocalUser? _selectedUser;
    private string? _password;
    private bool _loading = true;
    private string? _errorMessage;
    private bool _signingIn;

    /// <summary>
    /// Null when no sync server sign-in is configured. This value is read once at initialization
    /// and not refreshed.
    /// </summary>
    private IRemoteSyncUserSignInService? _remoteUserSignIn;
    private bool _showCreateDialog;
    private string? _newDisplayName;
    private string? _newPassword;
    private bool _creating;
    private bool _remoteLoginBusy;
    private bool _remoteRegistrationBusy;

    protected override async Task OnInitializedAsync()
    {
        // GetService rather than GetRequiredService is used because the remote sign-in service is
        // optional. A null result hides the whole remote section of the create dialog.
        _remoteUserSignIn = ServiceProvider.GetService<IRemoteSyncUserSignInService>();
        // The list is loaded before subscribing to UserChanged. If a change arrives during this
        // first load, it is not seen.
        await LoadUsersAsync();
        // This subscription must be matched by the unsubscription in Dispose. Otherwise the
        // service keeps this component alive and keeps calling into it after removal.
        LocalUserService.UserChanged += OnUserChanged;
    }

    public void Dispose()
    {
        LocalUserService.UserChanged -= OnUserChanged;
    }

    /// <summary>
    /// Replaces the list with a fresh snapshot. _loading shows the placeholder on the first render.
    /// If GetAllUsersAsync throws, _loading stays true.
    /// </summary>
    private async Task LoadUsersAsync()
    {
        _loading = true;
        var users = await LocalUserService.GetAllUsersAsync();
        _users = users.ToList();
        _loading = false;
    }

    /// <summary>
    /// Choosing another profile clears the typed password and any error, so a password typed for
    /// one profile is never sent for another.
    /// </summary>
    private void SelectUser(LocalUser user)
    {
        _selectedUser = user;
        _password = null;
        _errorMessage = null;
    }

    /// <summary>
    /// Does nothing without a selection. The Sign in button is also disabled in that state.
    /// _signingIn drives the button's loading state and is always reset in finally, even if the
    /// service or the callback throws.
    /// </summary>
    private async Task SignInAsync()
    {
        if (_selectedUser == null) return;

        _signingIn = true;
        _errorMessage = null;

        try
        {
            // A password is forwarded only when the selected profile stores a hash, so text left
            // in the password field never reaches SignInAsync for a profile without one. When a
            // hash exists but nothing was typed, null is passed and the service decides the
            // outcome.
            var signingInUser = _selectedUser;
            var password = signingInUser.PasswordHash != null ? _password : null;
            var success = await LocalUserService.SignInAsync(signingInUser.UserId, password);

            if (success)
            {
                await OnSignedIn.InvokeAsync(signingInUser);
            }
            else
            {
                // Any false result from SignInAsync is shown as a wrong-password message, even for
                // a profile without a password.
                _errorMessage = "密码错误";
            }
        }
        finally
        {
            _signingIn = false;
        }
    }

    /// <summary>
    /// Gets the guest profile, creating it if needed, then signs it in with no password. A false
    /// result leaves the view as it is and shows no error.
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

    /// <summary>
    /// Requires a non-blank display name, which is trimmed before it is stored. An empty password
    /// is turned into null, so the profile is created without a password instead of with an empty
    /// one.
    /// </summary>
    private async Task CreateLocalUserAsync()
    {
        if (string.IsNullOrWhiteSpace(_newDisplayName)) return;

        _creating = true;
        try
        {
            var user = await LocalUserService.CreateUserAsync(
                _newDisplayName.Trim(),
                string.IsNullOrEmpty(_newPassword) ? null : _newPassword);

            // The new profile is selected before the reload. The selection is kept by UserId
            // comparison in the list, so it stays highlighted once the new list arrives.
            _selectedUser = user;
            await LoadUsersAsync();
            // The dialog is closed only after a successful create. If CreateUserAsync throws, the
            // dialog and its fields stay as they were.
            CloseCreateDialog();
        }
        finally
        {
            _creating = false;
        }
    }

    /// <summary>
    /// The "/" argument is passed to the remote flow as a path, for use after a redirect. The
    /// null-forgiving operator is backed by the guard in BeginRemoteUserFlowAsync, and both buttons
    /// are rendered only when _remoteUserSignIn is non-null.
    /// </summary>
    private Task LoginRemoteUserAsync() =>
        BeginRemoteUserFlowAsync(
            busy => _remoteLoginBusy = busy,
            cancellationToken => _remoteUserSignIn!.BeginInteractiveUserSignInAsync("/", cancellationToken),
            "远程登录失败");

    private Task RegisterRemoteUserAsync() =>
        BeginRemoteUserFlowAsync(
            busy => _remoteRegistrationBusy = busy,
            cancellationToken => _remoteUserSignIn!.BeginInteractiveUserRegistrationAsync("/", cancellationToken),
            "远程注册失败");

    /// <summary>
    /// Shared body for remote login and remote registration. setBusy toggles only the flag for the
    /// button that was pressed. The finally block clears that flag on every exit path, including
    /// redirect, cancel, error and exceptions. It returns at once when no remote sign-in service is
    /// registered.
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
            // CancellationToken.None is passed, so this component never cancels the flow itself. A
            // cancel can only come from the flow, for example the person dismissing the
            // interactive prompt.
            var result = await beginFlow(CancellationToken.None);
            // A redirect result means the flow continues outside this view, such as through a
            // browser navigation to the server's sign-in page. The dialog is closed and OnSignedIn
            // is not raised here, because no local user is signed in yet.
            if (result.RequiresRedirect)
            {
                CloseCreateDialog();
                return;
            }

            if (!result.Success)
            {
                // A cancel counts as silent only when both flags are set. A cancel the person did
                // not start, such as a timeout inside the flow, falls through and shows an error.
                if (result.IsCanceled && result.UserInitiatedCancellation)
                {
                    return;
                }

                // The server's message wins when there is one. Otherwise the caller's fallback
                // text for login or registration is used.
                _errorMessage = result.ErrorMessage ?? fallbackErrorMessage;
                return;
            }

            // After a successful remote flow the local list is reloaded first, because the flow
            // may have created and bound a new local profile. The signed-in user is then read back
            // from the local service, since the result object does not carry the user.
            await LoadUsersAsync();
            var user = await LocalUserService.GetCurrentUserAsync();
            // When no current user is set after a success, OnSignedIn is skipped, but the dialog
            // is still closed.
            if (user != null)
            {
                await OnSignedIn.InvokeAsync(user);
            }

            CloseCreateDialog();
        }
        finally
        {
            setBusy(false);
        }
    }

    /// <summary>
    /// Resets every dialog field, including both remote busy flags and the shared error text. The
    /// error is shared with the main view, so closing the dialog also clears a sign-in error.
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
    /// Opening the dialog clears the shared error and any busy flags that might be left over.
    /// Previously typed name and password are kept until CloseCreateDialog runs.
    /// </summary>
    private void OpenCreateDialog()
    {
        _showCreateDialog = true;
        _errorMessage = null;
        _remoteLoginBusy = false;
        _remoteRegistrationBusy = false;
    }

    /// <summary>
    /// Handler for LocalUserService.UserChanged. The event can be raised outside the renderer's
    /// synchronization context, so the reload and re-render are marshalled through InvokeAsync.
    /// StateHasChanged is called explicitly because an event from a service does not trigger a
    /// render the way a UI callback does. The changed user argument is ignored and the whole list
    /// is reloaded.
    /// </summary>
    private async void OnUserChanged(LocalUser? user)
    {
        await InvokeAsync(async () =>
        {
            await LoadUsersAsync();
            StateHasChanged();
        });
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-login-view " + Class);
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, "brinorex-app");
        builder.OpenComponent<BrinoRex.Blazor.Components.SxStack>(4);
        builder.AddComponentParameter(5, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Vertical);
        builder.AddComponentParameter(6, "Gap", BrinoRex.Blazor.Components.ControlSize.ExtraLarge);
        builder.AddComponentParameter(7, "Align", "AlignItems.Center");
        builder.AddComponentParameter(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(9);
            __builder2.AddComponentParameter(10, "Variant", BrinoRex.Blazor.Components.TypographyVariant.H5);
            __builder2.AddComponentParameter(11, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.AddMarkupContent(12, "选择用户");
            }));
            __builder2.CloseComponent();
            if (_loading)
            {
                __builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(13);
                __builder2.AddComponentParameter(14, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Body);
                __builder2.AddComponentParameter(15, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.AddMarkupContent(16, "加载中...");
                }));
                __builder2.CloseComponent();
            }
            else
            {
                __builder2.OpenComponent<BrinoRex.Blazor.Components.SxStack>(17);
                __builder2.AddComponentParameter(18, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Vertical);
                __builder2.AddComponentParameter(19, "Gap", BrinoRex.Blazor.Components.ControlSize.Medium);
                __builder2.AddComponentParameter(20, "Class", "sx-login-user-list");
                __builder2.AddComponentParameter(21, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    foreach (var user in _users)
                    {
                        __builder3.OpenElement(22, "div");
                        // Selection is matched by UserId, not by reference, so it survives a list
                        // reload that returns new LocalUser instances.
                        __builder3.AddAttribute(23, "class", "sx-login-user-item " + (_selectedUser?.UserId == user.UserId ? "selected" : ""));
                        __builder3.AddAttribute(24, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectUser(user)));
                        __builder3.AddAttribute(25, "brinorex-app");
                        __builder3.OpenComponent<BrinoRex.Blazor.Components.SxAvatar>(26);
                        __builder3.AddComponentParameter(27, "Name", user.DisplayName);
                        __builder3.AddComponentParameter(28, "Src", user.AvatarUrl);
                        __builder3.AddComponentParameter(29, "Size", BrinoRex.Blazor.Components.ControlSize.Large);
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(30, "\n                        ");
                        __builder3.OpenComponent<BrinoRex.Blazor.Components.SxStack>(31);
                        __builder3.AddComponentParameter(32, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Vertical);
                        __builder3.AddComponentParameter(33, "Gap", BrinoRex.Blazor.Components.ControlSize.ExtraSmall);
                        __builder3.AddComponentParameter(34, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                        {
                            __builder4.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(35);
                            __builder4.AddComponentParameter(36, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Body);
                            __builder4.AddComponentParameter(37, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                            {
                                __builder5.AddContent(38, user.DisplayName);
                            }));
                            __builder4.CloseComponent();
                            if (user.IsGuest)
                            {
                                __builder4.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(39);
                                __builder4.AddComponentParameter(40, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Caption);
                                __builder4.AddComponentParameter(41, "Class", "sx-text-muted");
                                __builder4.AddComponentParameter(42, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                                {
                                    __builder5.AddMarkupContent(43, "访客");
                                }));
                                __builder4.CloseComponent();
                            }
                            else if (user.PasswordHash != null)
                            {
                                __builder4.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(44);
                                __builder4.AddComponentParameter(45, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Caption);
                                __builder4.AddComponentParameter(46, "Class", "sx-text-muted");
                                __builder4.AddComponentParameter(47, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                                {
                                    __builder5.AddMarkupContent(48, "需要密码");
                                }));
                                __builder4.CloseComponent();
                            }
                        }));
                        __builder3.CloseComponent();
                        __builder3.CloseElement();
                    }
                }));
                __builder2.CloseComponent();
                // The password field appears only for a non-guest profile that has a stored hash.
                // This mirrors the check in SignInAsync that decides whether the typed password is
                // sent.
                if (_selectedUser?.PasswordHash != null && !_selectedUser.IsGuest)
                {
                    __builder2.OpenComponent<BrinoRex.Blazor.Components.SxInput>(49);
                    __builder2.AddComponentParameter(50, "Type", BrinoRex.Blazor.Components.TextFieldType.Password);
                    __builder2.AddComponentParameter(51, "Label", "密码");
                    __builder2.AddComponentParameter(52, "Placeholder", "输入密码");
                    __builder2.AddComponentParameter(53, "Class", "sx-login-password");
                    __builder2.AddComponentParameter(54, "Value", _password);
                    __builder2.AddComponentParameter(55, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => _password = __value));
                    __builder2.CloseComponent();
                }
                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    __builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(56);
                    __builder2.AddComponentParameter(57, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Caption);
                    __builder2.AddComponentParameter(58, "Class", "sx-login-error");
                    __builder2.AddComponentParameter(59, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                    {
                        __builder3.AddContent(60, _errorMessage);
                    }));
                    __builder2.CloseComponent();
                }
                __builder2.OpenComponent<BrinoRex.Blazor.Components.SxStack>(61);
                __builder2.AddComponentParameter(62, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Vertical);
                __builder2.AddComponentParameter(63, "Gap", BrinoRex.Blazor.Components.ControlSize.Medium);
                __builder2.AddComponentParameter(64, "Class", "sx-login-actions");
                __builder2.AddComponentParameter(65, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<BrinoRex.Blazor.Components.SxButton>(66);
                    __builder3.AddComponentParameter(67, "Appearance", BrinoRex.Blazor.Components.ButtonAppearance.Primary);
                    __builder3.AddComponentParameter(68, "Fluid", true);
                    __builder3.AddComponentParameter(69, "Loading", _signingIn);
                    __builder3.AddComponentParameter(70, "LoadingText", "登录中...");
                    __builder3.AddComponentParameter(71, "Disabled", _selectedUser == null);
                    __builder3.AddComponentParameter(72, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SignInAsync));
                    __builder3.AddComponentParameter(73, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        __builder4.AddMarkupContent(74, "\n                    登录\n                ");
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(75, "\n\n                ");
                    __builder3.OpenComponent<BrinoRex.Blazor.Components.SxStack>(76);
                    __builder3.AddComponentParameter(77, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Horizontal);
                    __builder3.AddComponentParameter(78, "Gap", BrinoRex.Blazor.Components.ControlSize.Medium);
                    __builder3.AddComponentParameter(79, "Justify", "JustifyContent.Center");
                    __builder3.AddComponentParameter(80, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenComponent<BrinoRex.Blazor.Components.SxButton>(81);
                        __builder4.AddComponentParameter(82, "Appearance", BrinoRex.Blazor.Components.ButtonAppearance.Subtle);
                        __builder4.AddComponentParameter(83, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateDialog));
                        __builder4.AddComponentParameter(84, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                        {
                            __builder5.AddMarkupContent(85, "\n                        创建用户\n                    ");
                        }));
                        __builder4.CloseComponent();
                        __builder4.AddMarkupContent(86, "\n                    ");
                        __builder4.OpenComponent<BrinoRex.Blazor.Components.SxButton>(87);
                        __builder4.AddComponentParameter(88, "Appearance", BrinoRex.Blazor.Components.ButtonAppearance.Text);
                        __builder4.AddComponentParameter(89, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SignInAsGuestAsync));
                        __builder4.AddComponentParameter(90, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                        {
                            __builder5.AddMarkupContent(91, "\n                        访客模式\n                    ");
                        }));
                        __builder4.CloseComponent();
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }

        }));
        builder.CloseComponent();
        builder.AddMarkupContent(92, "\n\n    ");
        builder.OpenComponent<BrinoRex.Blazor.Components.SxDialog>(93);
        builder.AddComponentParameter(94, "Title", "创建新用户");
        builder.AddComponentParameter(95, "Width", "24rem");
        builder.AddComponentParameter(96, "Visible", _showCreateDialog);
        // Two-way binding, so closing the dialog from its own chrome updates _showCreateDialog.
        // That path does not run CloseCreateDialog, so the fields and error are kept.
        builder.AddComponentParameter(97, "VisibleChanged", EventCallback.Factory.Create<bool>(this, __value => _showCreateDialog = __value));
        builder.AddComponentParameter(98, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder2 =>
        {
            __builder2.OpenComponent<BrinoRex.Blazor.Components.SxStack>(99);
            __builder2.AddComponentParameter(100, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Vertical);
            __builder2.AddComponentParameter(101, "Gap", BrinoRex.Blazor.Components.ControlSize.Large);
            __builder2.AddComponentParameter(102, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder3 =>
            {
                // The remote login and registration section, with its divider, is rendered only
                // when the optional remote service was resolved.
                if (_remoteUserSignIn != null)
                {
                __builder3.OpenComponent<BrinoRex.Blazor.Components.SxStack>(103);
                __builder3.AddComponentParameter(104, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Vertical);
                __builder3.AddComponentParameter(105, "Gap", BrinoRex.Blazor.Components.ControlSize.Medium);
                __builder3.AddComponentParameter(106, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                {
                    __builder4.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(107);
                    __builder4.AddComponentParameter(108, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Subtitle);
                    __builder4.AddComponentParameter(109, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                    {
                        __builder5.AddMarkupContent(110, "登录远程用户");
                    }));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(111, "\n                    ");
                    __builder4.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(112);
                    __builder4.AddComponentParameter(113, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Caption);
                    __builder4.AddComponentParameter(114, "Class", "sx-text-muted");
                    __builder4.AddComponentParameter(115, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                    {
                        __builder5.AddMarkupContent(116, "\n                        使用服务器账号登录；如果本机没有对应用户，会自动创建并绑定。\n                    ");
                    }));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(117, "\n                    ");
                    __builder4.OpenComponent<BrinoRex.Blazor.Components.SxButton>(118);
                    __builder4.AddComponentParameter(119, "Appearance", BrinoRex.Blazor.Components.ButtonAppearance.Primary);
                    __builder4.AddComponentParameter(120, "Loading", _remoteLoginBusy);
                    // Each remote button is disabled while the other flow runs, so login and
                    // registration never run at the same time. Pressing the same button again is
                    // left to the button's Loading state.
                    __builder4.AddComponentParameter(121, "Disabled", _remoteRegistrationBusy);
                    __builder4.AddComponentParameter(122, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoginRemoteUserAsync));
                    __builder4.AddComponentParameter(123, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                    {
                        __builder5.AddMarkupContent(124, "\n                        登录远程用户\n                    ");
                    }));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(125, "\n                    ");
                    __builder4.OpenComponent<BrinoRex.Blazor.Components.SxButton>(126);
                    __builder4.AddComponentParameter(127, "Appearance", BrinoRex.Blazor.Components.ButtonAppearance.Subtle);
                    __builder4.AddComponentParameter(128, "Loading", _remoteRegistrationBusy);
                    __builder4.AddComponentParameter(129, "Disabled", _remoteLoginBusy);
                    __builder4.AddComponentParameter(130, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RegisterRemoteUserAsync));
                    __builder4.AddComponentParameter(131, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                    {
                        __builder5.AddMarkupContent(132, "\n                        注册远程用户\n                    ");
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
                __builder3.OpenComponent<BrinoRex.Blazor.Components.SxDivider>(133);
                __builder3.CloseComponent();
                }
                __builder3.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(134);
                __builder3.AddComponentParameter(135, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Subtitle);
                __builder3.AddComponentParameter(136, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                {
                    __builder4.AddMarkupContent(137, "新建本地用户");
                }));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(138, "\n            ");
                __builder3.OpenComponent<BrinoRex.Blazor.Components.SxInput>(139);
                __builder3.AddComponentParameter(140, "Label", "显示名称");
                __builder3.AddComponentParameter(141, "Placeholder", "输入显示名称");
                // Immediate updates _newDisplayName on each keystroke, so the create button sees
                // the current text without the input losing focus first.
                __builder3.AddComponentParameter(142, "Immediate", true);
                __builder3.AddComponentParameter(143, "Value", _newDisplayName);
                __builder3.AddComponentParameter(144, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => _newDisplayName = __value));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(145, "\n            ");
                __builder3.OpenComponent<BrinoRex.Blazor.Components.SxInput>(146);
                __builder3.AddComponentParameter(147, "Type", BrinoRex.Blazor.Components.TextFieldType.Password);
                __builder3.AddComponentParameter(148, "Label", "密码（可选）");
                __builder3.AddComponentParameter(149, "Placeholder", "留空则无需密码");
                __builder3.AddComponentParameter(150, "Value", _newPassword);
                __builder3.AddComponentParameter(151, "ValueChanged", EventCallback.Factory.Create<string>(this, __value => _newPassword = __value));
                __builder3.CloseComponent();
                // The dialog shows the same _errorMessage as the main view, so remote flow errors
                // appear here while the dialog is open.
                if (!string.IsNullOrEmpty(_errorMessage))
                {
                    __builder3.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(152);
                    __builder3.AddComponentParameter(153, "Variant", BrinoRex.Blazor.Components.TypographyVariant.Caption);
                    __builder3.AddComponentParameter(154, "Class", "sx-login-error");
                    __builder3.AddComponentParameter(155, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        __builder4.AddContent(156, _errorMessage);
                    }));
                    __builder3.CloseComponent();
                }
                __builder3.OpenComponent<BrinoRex.Blazor.Components.SxStack>(157);
                __builder3.AddComponentParameter(158, "Orientation", BrinoRex.Blazor.Components.StackOrientation.Horizontal);
                __builder3.AddComponentParameter(159, "Gap", BrinoRex.Blazor.Components.ControlSize.Medium);
                __builder3.AddComponentParameter(160, "HorizontalAlignment", BrinoRex.Blazor.Components.HorizontalAlignment.End);
                __builder3.AddComponentParameter(161, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(__builder4 =>
                {
                    __builder4.OpenComponent<BrinoRex.Blazor.Components.SxButton>(162);
                    __builder4.AddComponentParameter(163, "Appearance", BrinoRex.Blazor.Components.ButtonAppearance.Subtle);
                    __builder4.AddComponentParameter(164, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseCreateDialog));
                    __builder4.AddComponentParameter(165, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                    {
                        __builder5.AddMarkupContent(166, "\n                    取消\n                ");
                    }));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(167, "\n                ");
                    __builder4.OpenComponent<BrinoRex.Blazor.Components.SxButton>(168);
                    __builder4.AddComponentParameter(169, "Appearance", BrinoRex.Blazor.Components.ButtonAppearance.Primary);
                    __builder4.AddComponentParameter(170, "Loading", _creating);
                    __builder4.AddComponentParameter(171, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateLocalUserAsync));
                    __builder4.AddComponentParameter(172, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                    {
                        __builder5.AddMarkupContent(173, "\n                    新建本地用户\n                ");
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
    }
}
