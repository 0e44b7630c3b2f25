/*
 * Renders the signed-in local user as an avatar button whose drop-down menu shows the user's name,
 * a guest label or email, optional profile, switch-user and settings entries, any caller-supplied
 * items and a sign-out entry. The current user is read once at initialization and then replaced
 * whenever the user service raises its change event. An optional sync status service only triggers
 * re-renders and feeds the avatar status badge. Both subscriptions are made in OnInitializedAsync
 * and removed in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Identity.Local;

namespace BrinoRex.App.Components;

public class SxUserMenu : SxComponentBase, IDisposable
{
    [Inject] private ILocalUserService LocalUserService { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private IBrinoRexLocalizer L { get; set; } = null!;

    [Parameter] public string? SettingsPath { get; set; } = null;
    [Parameter] public string? ProfilePath { get; set; } = null;
    [Parameter] public bool ShowSwitchUser { get; set; } = true;
    [Parameter] public string? LoginPath { get; set; } = "/login";
    [Parameter] public RenderFragment? ChildContent { get; set; }

    [Parameter] public EventCallback OnSignedOut { get; set; }

    private LocalUser? _currentUser;
    private BrinoRex.Core.Sync.ISyncStatusService? _syncStatus;

    /// <summary>
    /// Guests always show the localized Profile.Guest text regardless of their stored display name;
    /// a non-guest with no DisplayName and a missing user (for example before initialization
    /// finishes or after sign-out) both fall back to the literal 未登录.
    /// </summary>
    private string CurrentDisplayName => _currentUser?.IsGuest == true
        ? L["Profile.Guest"]
        : _currentUser?.DisplayName ?? "未登录";

    /// <summary>
    /// Recomputed on every read, so the mapper runs once for the trigger avatar and again for the
    /// header avatar in each render, and both show the sync state current at render time.
    /// </summary>
    private IReadOnlyList<AvatarStatusItem>? AvatarStatuses => GetAvatarStatuses();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so Blazor's diff can match frames across
        // renders; a new frame needs its own unused number.
        builder.OpenComponent<SxMenuButton>(0);
        builder.AddComponentParameter(1, "Placement", MenuPlacement.Bottom);
        builder.AddComponentParameter(2, "Alignment", MenuAlignment.End);
        builder.AddComponentParameter(3, "TriggerAppearance", ButtonAppearance.Subtle);
        builder.AddComponentParameter(4, "Class", CombineClass("sx-user-menu", null));
        builder.AddAttribute(5, "Trigger", (RenderFragment)(trigger =>
        {
            trigger.OpenComponent<SxAvatar>(6);
            trigger.AddComponentParameter(7, "Name", CurrentDisplayName);
            trigger.AddComponentParameter(8, "Src", _currentUser?.AvatarUrl);
            trigger.AddComponentParameter(9, "Size", ControlSize.Medium);
            trigger.AddComponentParameter(10, "Statuses", AvatarStatuses);
            trigger.AddComponentParameter(11, "Class", "sx-user-menu-avatar");
            trigger.CloseComponent();
        }));
        builder.AddAttribute(12, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenElement(13, "div");
            content.AddAttribute(14, "class", "sx-user-menu-header");
            content.AddAttribute(15, "brinorex-app");
            content.OpenComponent<SxAvatar>(16);
            content.AddComponentParameter(17, "Name", CurrentDisplayName);
            content.AddComponentParameter(18, "Src", _currentUser?.AvatarUrl);
            content.AddComponentParameter(19, "Size", ControlSize.ExtraLarge);
            content.AddComponentParameter(20, "Statuses", AvatarStatuses);
            content.CloseComponent();
            content.AddMarkupContent(21, "\n            ");
            content.OpenComponent<SxStack>(22);
            content.AddComponentParameter(23, "Orientation", StackOrientation.Vertical);
            content.AddComponentParameter(24, "Gap", ControlSize.ExtraSmall);
            content.AddAttribute(25, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxTypography>(26);
                stack.AddComponentParameter(27, "Variant", TypographyVariant.BodyStrong);
                stack.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, CurrentDisplayName)));
                stack.CloseComponent();

                // Guests get the guest label again as a caption instead of an email; a non-guest
                // with no Email gets no caption line at all.
                if (_currentUser?.IsGuest == true)
                {
                    stack.OpenComponent<SxTypography>(30);
                    stack.AddComponentParameter(31, "Variant", TypographyVariant.Caption);
                    stack.AddComponentParameter(32, "Class", "sx-text-muted");
                    stack.AddAttribute(33, "ChildContent", (RenderFragment)(text => text.AddContent(34, L["Profile.Guest"])));
                    stack.CloseComponent();
                }
                else if (_currentUser?.Email != null)
                {
                    stack.OpenComponent<SxTypography>(35);
                    stack.AddComponentParameter(36, "Variant", TypographyVariant.Caption);
                    stack.AddComponentParameter(37, "Class", "sx-text-muted");
                    stack.AddAttribute(38, "ChildContent", (RenderFragment)(text => text.AddContent(39, _currentUser!.Email)));
                    stack.CloseComponent();
                }
            }));
            content.CloseComponent();
            content.CloseElement();
            content.AddMarkupContent(40, "\n\n        <div class=\"sx-user-menu-divider\" brinorex-app></div>");

            // Profile and settings entries appear only when their path parameter is non-empty, so
            // their click handlers never navigate to a null or empty path; switch-user is gated by
            // ShowSwitchUser alone and navigates to LoginPath.
            if (!string.IsNullOrEmpty(ProfilePath))
            {
                content.OpenComponent<SxMenuItem>(41);
                content.AddComponentParameter(42, "Text", "个人资料");
                content.AddComponentParameter(43, "Icon", "fa-solid fa-circle-user");
                content.AddComponentParameter(44, "OnClick", EventCallback.Factory.Create(this, NavigateToProfile));
                content.CloseComponent();
            }

            if (ShowSwitchUser)
            {
                content.OpenComponent<SxMenuItem>(45);
                content.AddComponentParameter(46, "Text", "切换用户");
                content.AddComponentParameter(47, "Icon", "fa-solid fa-users");
                content.AddComponentParameter(48, "OnClick", EventCallback.Factory.Create(this, OnSwitchUserClicked));
                content.CloseComponent();
            }

            if (!string.IsNullOrEmpty(SettingsPath))
            {
                content.OpenComponent<SxMenuItem>(49);
                content.AddComponentParameter(50, "Text", "设置");
                content.AddComponentParameter(51, "Icon", "fa-solid fa-gear");
                content.AddComponentParameter(52, "OnClick", EventCallback.Factory.Create(this, NavigateToSettings));
                content.CloseComponent();
            }

            // Caller-supplied items land after the built-in entries and before the second divider,
            // so sign-out always stays last.
            content.AddContent(53, ChildContent);
            content.AddMarkupContent(54, "\n\n        <div class=\"sx-user-menu-divider\" brinorex-app></div>\n\n        ");

            content.OpenComponent<SxMenuItem>(55);
            content.AddComponentParameter(56, "Text", "退出登录");
            content.AddComponentParameter(57, "Icon", "fa-solid fa-right-from-bracket");
            content.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create(this, SignOutAsync));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        // The user is loaded before subscribing, so a change event raised during this await is not
        // seen here; later changes replace _currentUser through OnUserChanged.
        _currentUser = await LocalUserService.GetCurrentUserAsync();
        LocalUserService.UserChanged += OnUserChanged;

        // Subscribe to sync status changes if available
        _syncStatus = Services.GetService<BrinoRex.Core.Sync.ISyncStatusService>();
        // GetService returns null when no sync status service is registered, in which case no
        // subscription is made and sync changes never cause a re-render.
        if (_syncStatus != null)
            _syncStatus.StateChanged += OnSyncStatusChanged;
    }

    public void Dispose()
    {
        // Removes both handlers added in OnInitializedAsync so the services no longer hold a
        // reference to this component; the null check matches the optional sync service
        // resolution.
        LocalUserService.UserChanged -= OnUserChanged;
        if (_syncStatus != null)
            _syncStatus.StateChanged -= OnSyncStatusChanged;
    }

    /// <summary>
    /// Sync state is not copied into a field; the re-render makes AvatarStatuses read the service
    /// again.
    /// </summary>
    private void OnSyncStatusChanged() => InvokeAsync(StateHasChanged);

    private void OnUserChanged(LocalUser user)
    {
        // The event may be raised off the renderer's context, so the assignment and the re-render
        // are dispatched together through InvokeAsync.
        _ = InvokeAsync(() =>
        {
            _currentUser = user;
            StateHasChanged();
        });
    }

    private IReadOnlyList<AvatarStatusItem>? GetAvatarStatuses()
    {
        var status = SyncAvatarStatusMapper.ToAvatarStatus(_syncStatus, L);
        // The avatar takes a list, so a single mapped status becomes a one-element list and a null
        // mapping becomes a null list rather than an empty one.
        return status == null ? null : [status];
    }

    private void OnSwitchUserClicked() => Navigation.NavigateTo(LoginPath, forceLoad: false);

    private void NavigateToSettings() => Navigation.NavigateTo(SettingsPath, forceLoad: false);

    private void NavigateToProfile() => Navigation.NavigateTo(ProfilePath, forceLoad: false);

    private async Task SignOutAsync()
    {
        // Order matters: the service signs out first, the local field is cleared so any re-render
        // shows the signed-out name, the parent is notified, and only then does navigation to
        // LoginPath happen, client-side because forceLoad is false.
        await LocalUserService.SignOutAsync();
        _currentUser = null;
        await OnSignedOut.InvokeAsync();
        Navigation.NavigateTo(LoginPath, forceLoad: false);
    }
}
