/*
 * Renders a sign-in dialog for binding a remote identity, building the Blazor render tree by hand
 * around SxDialog with a message bar, help text and Cancel and Submit buttons. The binding service
 * is resolved once at initialization, and submitting calls its interactive binding method, then
 * closes the dialog, reports success or shows a message depending on the result. Visibility is
 * two-way bound through Visible and VisibleChanged. _wasVisible tracks transitions so that busy
 * state and messages reset each time the dialog opens. SetVisibleAsync is the shared path for
 * every close, keeping local state and the parent in step.
 */
using System;
using System.Threading.Tasks;
using BrinoRex.Blazor.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Identity;
using Microsoft.Extensions.DependencyInjection;
#nullable disable
namespace BrinoRex.App.Components;
public class SxRemoteSyncSignInDialog : ComponentBase
{
    /// <summary>
    /// Stays null when no IRemoteIdentityBindingService is registered, because it is resolved with
    /// GetService; SubmitAsync checks for this before use.
    /// </summary>
    private IRemoteIdentityBindingService _remoteBindingService;
    private bool _busy;
    /// <summary>
    /// Last Visible value seen by OnParametersSet or SetVisibleAsync, used to detect a
    /// hidden-to-visible transition.
    /// </summary>
    private bool _wasVisible;
    private string _message;
    /// <summary>
    /// Reset to Error on every open, so a warning from an earlier cancellation does not carry over.
    /// </summary>
    private MessageIntent _messageIntent = MessageIntent.Error;
    [Inject]
    private IServiceProvider ServiceProvider
    {
        get;
        set;
    }
    [Inject]
    private Core.IBrinoRexLocalizer L
    {
        get;
        set;
    }
    [Parameter]
    public bool Visible
    {
        get;
        set;
    }
    [Parameter]
    public EventCallback<bool> VisibleChanged
    {
        get;
        set;
    }
    [Parameter]
    public EventCallback<RemoteIdentityBindingResult> OnSuccess
    {
        get;
        set;
    }
    [Parameter]
    public string Width
    {
        get;
        set;
    } = "24rem";

    [Parameter]
    public string DialogAriaLabel
    {
        get;
        set;
    }
    [Parameter]
    public string SubmitAriaLabel
    {
        get;
        set;
    }
    /// <summary>
    /// Sequence numbers are fixed constants that Blazor uses to diff frames, so each new frame
    /// needs its own unique number and existing ones should not be reused or shuffled.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxDialog>(0);
        builder.AddComponentParameter(1, "Title", L["Profile.BindDialogTitle"]);
        builder.AddComponentParameter(2, "Width", Width);
        builder.AddComponentParameter(3, "aria-label", DialogAriaLabel);
        builder.AddComponentParameter(4, "Visible", Visible);
        // The inner dialog can close itself, and that change goes through SetVisibleAsync so the
        // parent hears it.
        builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, SetVisibleAsync));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(dialogContent =>
        {
            dialogContent.OpenComponent<SxStack>(7);
            dialogContent.AddComponentParameter(8, "Orientation", StackOrientation.Vertical);
            dialogContent.AddComponentParameter(9, "Gap", ControlSize.Large);
            dialogContent.AddComponentParameter(10, "HorizontalAlignment", HorizontalAlignment.Stretch);
            dialogContent.AddComponentParameter(11, "Class", "sx-remote-sync-sign-in-dialog");
            dialogContent.AddComponentParameter(12, "Style", "min-width: 0;");
            dialogContent.AddAttribute(13, "ChildContent", (RenderFragment)(stackContent =>
            {
                // The bar renders only for non-whitespace text, so setting _message to null is
                // enough to hide it.
                if (!string.IsNullOrWhiteSpace(_message))
                {
                    stackContent.OpenComponent<SxMessageBar>(14);
                    stackContent.AddComponentParameter(15, "Intent", _messageIntent);
                    stackContent.AddComponentParameter(16, "IsDismissable", false);
                    stackContent.AddComponentParameter(17, "Class", "sx-remote-sync-sign-in-dialog__message");
                    stackContent.AddComponentParameter(18, "Style", "width: 100%;");
                    stackContent.AddAttribute(19, "ChildContent", (RenderFragment)(messageContent =>
                    {
                        messageContent.AddContent(20, _message);
                    }));
                    stackContent.CloseComponent();
                }
                stackContent.OpenComponent<SxTypography>(21);
                stackContent.AddComponentParameter(22, "Variant", TypographyVariant.Body);
                stackContent.AddAttribute(23, "ChildContent", (RenderFragment)(textContent =>
                {
                    textContent.AddContent(24, L["Profile.BindExistingHelp"]);
                }));
                stackContent.CloseComponent();
                stackContent.AddMarkupContent(25, "\n\n        ");
                stackContent.OpenComponent<SxStack>(26);
                stackContent.AddComponentParameter(27, "Orientation", StackOrientation.Horizontal);
                stackContent.AddComponentParameter(28, "Gap", ControlSize.Medium);
                stackContent.AddComponentParameter(29, "HorizontalAlignment", HorizontalAlignment.End);
                stackContent.AddAttribute(30, "ChildContent", (RenderFragment)(buttonsContent =>
                {
                    buttonsContent.OpenComponent<SxButton>(31);
                    buttonsContent.AddComponentParameter(32, "Appearance", ButtonAppearance.Secondary);
                    buttonsContent.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
                    buttonsContent.AddAttribute(34, "ChildContent", (RenderFragment)(cancelContent =>
                    {
                        cancelContent.AddContent(35, L["Profile.Cancel"]);
                    }));
                    buttonsContent.CloseComponent();
                    buttonsContent.AddMarkupContent(36, "\n            ");
                    buttonsContent.OpenComponent<SxButton>(37);
                    buttonsContent.AddComponentParameter(38, "Appearance", ButtonAppearance.Primary);
                    buttonsContent.AddComponentParameter(39, "Loading", _busy);
                    buttonsContent.AddComponentParameter(40, "AriaLabel", SubmitAriaLabel);
                    buttonsContent.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SubmitAsync));
                    buttonsContent.AddAttribute(42, "ChildContent", (RenderFragment)(submitContent =>
                    {
                        submitContent.AddContent(43, L["Profile.BindSubmit"]);
                    }));
                    buttonsContent.CloseComponent();
                }));
                stackContent.CloseComponent();
            }));
            dialogContent.CloseComponent();
        }));
        builder.CloseComponent();
    }
    /// <summary>
    /// GetService returns null rather than throwing for an unregistered service, so the dialog
    /// still renders and reports the gap only on submit.
    /// </summary>
    protected override void OnInitialized()
    {
        _remoteBindingService = ServiceProvider.GetService<IRemoteIdentityBindingService>();
    }
    /// <summary>
    /// A reset happens only on a false-to-true change. For example, Visible true with _wasVisible
    /// false clears state, but a later parameter pass with true and true keeps an error from a
    /// failed attempt on screen.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (Visible && !_wasVisible)
        {
            _busy = false;
            _message = null;
            _messageIntent = MessageIntent.Error;
        }
        _wasVisible = Visible;
    }
    /// <summary>
    /// Clears the message before closing; the next open also resets it through OnParametersSet.
    /// </summary>
    private async Task CloseAsync()
    {
        _message = null;
        await SetVisibleAsync(false);
    }
    private async Task SubmitAsync()
    {
        // Returns before the try block, so _busy is never set and the message simply appears on
        // the next render.
        if (_remoteBindingService == null)
        {
            _messageIntent = MessageIntent.Error;
            _message = L["Profile.SyncIdUnavailable"];
            return;
        }
        try
        {
            _busy = true;
            _message = null;
            RemoteIdentityBindingResult response = await _remoteBindingService.BeginInteractiveBindingAsync();
            // A null result is turned into a failure with the fallback text, so the checks below
            // can read its properties without null tests.
            if (response == null)
            {
                response = new RemoteIdentityBindingResult
                {
                    Success = false,
                    ErrorMessage = L["Profile.SyncIdUnavailable"]
                };
            }
            // Order matters: a redirect closes the dialog without invoking OnSuccess, even if
            // Success is also true, and success notifies the parent before closing.
            if (response.RequiresRedirect)
            {
                await SetVisibleAsync(false);
            }
            else if (response.Success)
            {
                await OnSuccess.InvokeAsync(response);
                await SetVisibleAsync(false);
            }
            else if (response.IsCanceled && response.UserInitiatedCancellation)
            {
                await SetVisibleAsync(false);
            }
            else
            {
                // For example, IsCanceled false with a null ErrorMessage shows the
                // Profile.SyncIdUnavailable text as an Error, and IsCanceled true shows
                // RemoteAuth.Canceled as a Warning.
                _message = (response.IsCanceled ? L["RemoteAuth.Canceled"] : (response.ErrorMessage ?? L["Profile.SyncIdUnavailable"]));
                _messageIntent = (response.IsCanceled ? MessageIntent.Warning : MessageIntent.Error);
            }
        }
        finally
        {
            // Runs even if the service throws, so the Submit button leaves its loading state while
            // the exception still propagates.
            _busy = false;
        }
    }
    /// <summary>
    /// Updates Visible and _wasVisible together, so a later parameter pass that echoes the same
    /// value is not mistaken for a fresh open. The parent is then notified through VisibleChanged.
    /// </summary>
    private async Task SetVisibleAsync(bool visible)
    {
        Visible = visible;
        _wasVisible = visible;
        await VisibleChanged.InvokeAsync(visible);
    }
}
