/*
 * Shows the current local user as a drop-down trigger and lists every local user as a menu item
 * that signs that user in. The current user and the full user list are loaded at initialization,
 * and both are reloaded whenever the user service raises its change event. A successful switch
 * also updates the current user directly and notifies the parent through OnUserSwitched.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components;
using BrinoRex.Identity.Local;

namespace BrinoRex.App.Components;

public class SxUserSwitcher : SxComponentBase, IDisposable
{
    [Inject] private ILocalUserService LocalUserService { get; set; } = null!;

    [Parameter] public EventCallback<LocalUser> OnUserSwitched { get; set; }

    private LocalUser? _currentUser;
    private List<LocalUser> _users = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxMenuButton>(0);
        builder.AddComponentParameter(1, "Placement", MenuPlacement.Bottom);
        builder.AddComponentParameter(2, "Alignment", MenuAlignment.Start);
        builder.AddComponentParameter(3, "TriggerAppearance", ButtonAppearance.Subtle);
        builder.AddComponentParameter(4, "Class", CombineClass("sx-user-switcher", null));
        builder.AddAttribute(5, "Trigger", (RenderFragment)(trigger =>
        {
            trigger.OpenElement(6, "div");
            trigger.AddAttribute(7, "class", "sx-user-switcher-trigger");
            trigger.AddAttribute(8, "brinorex-app");
            trigger.OpenComponent<SxAvatar>(9);
            // Without a current user the avatar shows ? and the label shows 未登录.
            trigger.AddComponentParameter(10, "Name", _currentUser?.DisplayName ?? "?");
            trigger.AddComponentParameter(11, "Src", _currentUser?.AvatarUrl);
            trigger.AddComponentParameter(12, "Size", ControlSize.Medium);
            trigger.CloseComponent();
            trigger.AddMarkupContent(13, "\n            ");
            trigger.OpenComponent<SxTypography>(14);
            trigger.AddComponentParameter(15, "Variant", TypographyVariant.Body);
            trigger.AddComponentParameter(16, "Class", "sx-user-switcher-name");
            trigger.AddAttribute(17, "ChildContent", (RenderFragment)(text => text.AddContent(18, _currentUser?.DisplayName ?? "未登录")));
            trigger.CloseComponent();
            trigger.AddMarkupContent(19, "\n            ");
            trigger.OpenComponent<SxIcon>(20);
            trigger.AddComponentParameter(21, "Name", "fa-solid fa-chevron-down");
            trigger.AddComponentParameter(22, "Class", "sx-user-switcher-arrow");
            trigger.CloseComponent();
            trigger.CloseElement();
        }));
        builder.AddAttribute(23, "ChildContent", (RenderFragment)(content =>
        {
            // Every item reuses sequences 24 to 27, so items are matched by position across
            // renders; the lambda captures the loop variable, which C# creates fresh per
            // iteration, so each item switches to its own user.
            foreach (var user in _users)
            {
                content.OpenComponent<SxMenuItem>(24);
                content.AddComponentParameter(25, "Text", user.DisplayName);
                // The check mark goes to the entry whose UserId equals the current user's; with no
                // current user every entry gets the plain user icon.
                content.AddComponentParameter(26, "Icon", user.UserId == _currentUser?.UserId ? "fa-solid fa-check" : "fa-regular fa-user");
                content.AddComponentParameter(27, "OnClick", EventCallback.Factory.Create(this, () => SwitchToUserAsync(user)));
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    protected override async Task OnInitializedAsync()
    {
        _currentUser = await LocalUserService.GetCurrentUserAsync();
        var users = await LocalUserService.GetAllUsersAsync();
        _users = users.ToList();
        LocalUserService.UserChanged += OnUserChanged;
    }

    public void Dispose()
    {
        LocalUserService.UserChanged -= OnUserChanged;
    }

    private async Task SwitchToUserAsync(LocalUser user)
    {
        // Choosing the already-active user does nothing; if SignInAsync returns false the current
        // user stays as it was and the parent is not notified.
        if (user.UserId == _currentUser?.UserId) return;

        var success = await LocalUserService.SignInAsync(user.UserId);
        if (success)
        {
            _currentUser = user;
            await OnUserSwitched.InvokeAsync(user);
        }
    }

    private async void OnUserChanged(LocalUser user)
    {
        // The list is re-fetched inside InvokeAsync so the new list and current user are assigned
        // on the renderer's context before the re-render.
        await InvokeAsync(async () =>
        {
            _currentUser = user;
            var users = await LocalUserService.GetAllUsersAsync();
            _users = users.ToList();
            StateHasChanged();
        });
    }
}
