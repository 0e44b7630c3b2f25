/*
 * Shows a modal dialog that follows the progress of an interactive remote-sync sign-in,
 * registration or e-mail flow. The status service is resolved optionally when the component
 * initializes. Its StateChanged event is the only source of new states: each one is copied into
 * _state and the component re-renders. BuildRenderTree then chooses between a progress layout for
 * the waiting phases and a message bar for the finished phases. A successful state closes itself
 * after a delay, matched by version, unless a newer state arrives first. Cancel and Close buttons
 * send requests back to the same status service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.App.Sync;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.App.Components;

/// <summary>
/// Displays application-level feedback for remote authentication.
/// </summary>
public class SxRemoteSyncInteractiveAuthDialog : SxComponentBase, IDisposable
{
    /// <summary>
    /// Stays null when no IRemoteSyncInteractiveAuthStatus is registered; every later use is
    /// null-conditional, so the component then keeps its initial Idle state.
    /// </summary>
    private IRemoteSyncInteractiveAuthStatus? _status;
    /// <summary>
    /// Local copy of the last state received, which every render reads; it is replaced only by
    /// OnInitialized and HandleStatusChanged.
    /// </summary>
    private RemoteSyncInteractiveAuthState _state = RemoteSyncInteractiveAuthState.Idle;
    /// <summary>
    /// Owns the pending success auto-dismiss timer, with at most one alive at a time;
    /// CancelSuccessDismiss is the only place that cancels and releases it.
    /// </summary>
    private CancellationTokenSource? _autoDismissCancellation;
    /// <summary>
    /// Set when the user clicks Cancel and cleared when a terminal phase arrives; it blocks repeat
    /// requests and switches the button text to the canceling label.
    /// </summary>
    private bool _cancelRequested;

    /// <summary>
    /// Gets or sets the application localizer.
    /// </summary>
    [Inject]
    private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// Gets or sets the service provider.
    /// </summary>
    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    /// <summary>
    /// Gets or sets the delay before the success state closes automatically.
    /// </summary>
    [Parameter]
    public int SuccessAutoDismissMilliseconds { get; set; } = 1400;

    /// <summary>
    /// These two phases render the progress ring layout; every other active phase falls through to
    /// the message-bar layout.
    /// </summary>
    private bool IsWaiting =>
        _state.Phase is RemoteSyncInteractiveAuthPhase.WaitingForUser or RemoteSyncInteractiveAuthPhase.Redirecting;

    /// <summary>
    /// Only the terminal phases expose the dismiss control and the Close button, so a running flow
    /// cannot be closed from the dialog.
    /// </summary>
    private bool CanDismiss =>
        _state.Phase is RemoteSyncInteractiveAuthPhase.Succeeded
            or RemoteSyncInteractiveAuthPhase.Canceled
            or RemoteSyncInteractiveAuthPhase.Failed;

    /// <summary>
    /// Asks the service on each render rather than caching, so the Cancel button follows the
    /// service's current ability to cancel.
    /// </summary>
    private bool CanCancel =>
        _status?.CanCancel == true;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Nothing at all is emitted while the state is inactive, so no dialog markup exists
        // between flows.
        if (!_state.IsActive)
        {
            return;
        }

        builder.OpenComponent<SxDialog>(0);
        builder.AddComponentParameter(1, "Visible", true);
        // Visible is always passed as true; closing is handled entirely through this callback,
        // which asks the service to dismiss instead of hiding the dialog locally.
        builder.AddComponentParameter(2, "VisibleChanged", EventCallback.Factory.Create<bool>(this, HandleVisibleChangedAsync));
        builder.AddComponentParameter(3, "Title", GetTitle());
        builder.AddComponentParameter(4, "Width", "28rem");
        builder.AddComponentParameter(5, "ShowDismiss", CanDismiss);
        builder.AddComponentParameter(6, "aria-label", "sx-remote-auth-status-dialog");
        builder.AddAttribute(7, "ChildContent", (RenderFragment)BuildDialogContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers are fixed literals because Blazor's diff matches frames by them; they are
    /// kept distinct from the numbers in BuildWaitingContent and BuildStatusContent.
    /// </summary>
    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(8);
        builder.AddComponentParameter(9, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(10, "Gap", ControlSize.Large);
        builder.AddComponentParameter(11, "HorizontalAlignment", HorizontalAlignment.Stretch);
        builder.AddComponentParameter(12, "Class", "sx-remote-auth-dialog");
        builder.AddComponentParameter(13, "Style", "min-width: 0;");
        builder.AddAttribute(14, "ChildContent", (RenderFragment)(content =>
        {
            if (IsWaiting)
            {
                BuildWaitingContent(content);
            }
            else
            {
                BuildStatusContent(content);
            }

            // The raw service message is shown only for failures and only when it contains
            // non-whitespace text; other phases rely on their localized texts alone.
            if (!string.IsNullOrWhiteSpace(_state.Message) && _state.Phase == RemoteSyncInteractiveAuthPhase.Failed)
            {
                content.OpenComponent<SxTypography>(49);
                content.AddComponentParameter(50, "Variant", TypographyVariant.Caption);
                content.AddComponentParameter(51, "Class", "sx-text-danger");
                content.AddComponentParameter(52, "aria-label", "sx-remote-auth-error-message");
                content.AddAttribute(53, "ChildContent", (RenderFragment)(text => text.AddContent(54, _state.Message)));
                content.CloseComponent();
            }

            // The `|| _cancelRequested` keeps the disabled "Canceling" button on screen after a
            // request, even if the service has already stopped reporting that it can cancel.
            if (IsWaiting && (CanCancel || _cancelRequested))
            {
                content.OpenComponent<SxStack>(55);
                content.AddComponentParameter(56, "Orientation", StackOrientation.Horizontal);
                content.AddComponentParameter(57, "Gap", ControlSize.Medium);
                content.AddComponentParameter(58, "HorizontalAlignment", HorizontalAlignment.End);
                content.AddComponentParameter(59, "Class", "sx-remote-auth-dialog__actions");
                content.AddComponentParameter(60, "Style", "width: 100%;");
                content.AddAttribute(61, "ChildContent", (RenderFragment)(actions =>
                {
                    actions.OpenComponent<SxButton>(62);
                    actions.AddComponentParameter(63, "Appearance", ButtonAppearance.Secondary);
                    actions.AddComponentParameter(64, "AriaLabel", "sx-remote-auth-cancel");
                    // Disabling after the first click works together with the guard in CancelAsync
                    // to prevent duplicate cancel requests.
                    actions.AddComponentParameter(65, "Disabled", _cancelRequested);
                    actions.AddComponentParameter(66, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
                    actions.AddAttribute(67, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(68, _cancelRequested ? L["RemoteAuth.Canceling"] : L["RemoteAuth.Cancel"])));
                    actions.CloseComponent();
                }));
                content.CloseComponent();
            }

            if (CanDismiss)
            {
                content.OpenComponent<SxStack>(69);
                content.AddComponentParameter(70, "Orientation", StackOrientation.Horizontal);
                content.AddComponentParameter(71, "Gap", ControlSize.Medium);
                content.AddComponentParameter(72, "HorizontalAlignment", HorizontalAlignment.End);
                content.AddComponentParameter(73, "Class", "sx-remote-auth-dialog__actions");
                content.AddComponentParameter(74, "Style", "width: 100%;");
                content.AddAttribute(75, "ChildContent", (RenderFragment)(actions =>
                {
                    actions.OpenComponent<SxButton>(76);
                    actions.AddComponentParameter(77, "Appearance", ButtonAppearance.Primary);
                    actions.AddComponentParameter(78, "AriaLabel", "sx-remote-auth-close");
                    actions.AddComponentParameter(79, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissAsync));
                    actions.AddAttribute(80, "ChildContent", (RenderFragment)(text => text.AddContent(81, L["RemoteAuth.Close"])));
                    actions.CloseComponent();
                }));
                content.CloseComponent();
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders a progress ring beside a bold primary line and a muted help line, both chosen from
    /// the current phase.
    /// </summary>
    private void BuildWaitingContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(15);
        builder.AddComponentParameter(16, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(17, "Gap", ControlSize.Large);
        builder.AddComponentParameter(18, "VerticalAlignment", VerticalAlignment.Center);
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenComponent<SxProgressRing>(20);
            row.AddComponentParameter(21, "Class", "sx-remote-auth-dialog__progress");
            row.CloseComponent();

            row.OpenComponent<SxStack>(23);
            row.AddComponentParameter(24, "Orientation", StackOrientation.Vertical);
            row.AddComponentParameter(25, "Gap", ControlSize.Small);
            row.AddAttribute(26, "ChildContent", (RenderFragment)(texts =>
            {
                texts.OpenComponent<SxTypography>(27);
                texts.AddComponentParameter(28, "Variant", TypographyVariant.BodyStrong);
                texts.AddAttribute(29, "ChildContent", (RenderFragment)(text => text.AddContent(30, GetPrimaryMessage())));
                texts.CloseComponent();

                texts.OpenComponent<SxTypography>(32);
                texts.AddComponentParameter(33, "Variant", TypographyVariant.Body);
                texts.AddComponentParameter(34, "Class", "sx-text-muted");
                texts.AddAttribute(35, "ChildContent", (RenderFragment)(text => text.AddContent(36, GetSecondaryMessage())));
                texts.CloseComponent();
            }));
            row.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void BuildStatusContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxMessageBar>(37);
        builder.AddComponentParameter(38, "Intent", GetMessageIntent());
        builder.AddComponentParameter(39, "IsDismissable", false);
        builder.AddComponentParameter(40, "Class", "sx-remote-auth-dialog__message");
        builder.AddComponentParameter(41, "Style", "width: 100%;");
        builder.AddAttribute(42, "ChildContent", (RenderFragment)(text => text.AddContent(43, GetPrimaryMessage())));
        builder.CloseComponent();

        // GetSecondaryMessage returns an empty string for phases it does not map, so no empty
        // caption is rendered for them.
        if (!string.IsNullOrWhiteSpace(GetSecondaryMessage()))
        {
            builder.OpenComponent<SxTypography>(44);
            builder.AddComponentParameter(45, "Variant", TypographyVariant.Body);
            builder.AddComponentParameter(46, "Class", "sx-text-muted");
            builder.AddAttribute(47, "ChildContent", (RenderFragment)(text => text.AddContent(48, GetSecondaryMessage())));
            builder.CloseComponent();
        }
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // GetService instead of GetRequiredService lets the dialog be placed in hosts without a
        // status service, where it simply never renders.
        _status = ServiceProvider.GetService<IRemoteSyncInteractiveAuthStatus>();
        if (_status is null)
        {
            return;
        }

        // Seeds from the current state before subscribing, so a flow that is already in progress
        // shows at once instead of waiting for the next change.
        _state = _status.CurrentState;
        _status.StateChanged += HandleStatusChanged;
    }

    private void HandleStatusChanged(RemoteSyncInteractiveAuthState state)
    {
        // When the user cancels, the Canceled result is not displayed: local state goes straight
        // to Idle and the service is told to dismiss, so the dialog closes silently.
        if (state.Phase == RemoteSyncInteractiveAuthPhase.Canceled && state.UserInitiatedCancellation)
        {
            _cancelRequested = false;
            _state = RemoteSyncInteractiveAuthState.Idle;
            _status?.Dismiss();
            return;
        }

        // For any other state the incoming value replaces the local copy wholesale, including
        // phase, kind, message and version.
        _state = state;

        if (state.Phase == RemoteSyncInteractiveAuthPhase.Succeeded)
        {
            // Passes the version so the timer can later confirm it is still looking at this same
            // success and not at a later one.
            ScheduleSuccessDismiss(state.Version);
        }
        else
        {
            // Any non-success state cancels a pending success timer, so a new flow that starts
            // quickly is not closed by the timer of the previous flow.
            CancelSuccessDismiss();
        }

        if (state.Phase is RemoteSyncInteractiveAuthPhase.Succeeded
            or RemoteSyncInteractiveAuthPhase.Canceled
            or RemoteSyncInteractiveAuthPhase.Failed)
        {
            // A terminal phase ends the flow, so the cancel flag is reset for the next attempt.
            _cancelRequested = false;
        }

        // The event may be raised outside the renderer's synchronization context, so the re-render
        // is marshaled through InvokeAsync.
        InvokeAsync(StateHasChanged);
    }

    private Task CancelAsync()
    {
        // A repeat click, or a missing service, returns without sending another request.
        if (_cancelRequested || _status is null)
        {
            return Task.CompletedTask;
        }

        _cancelRequested = true;
        _status.RequestCancel();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Replaces any earlier timer first. A value of zero or less turns auto-dismiss off, leaving
    /// only the Close button.
    /// </summary>
    private void ScheduleSuccessDismiss(long version)
    {
        CancelSuccessDismiss();
        if (SuccessAutoDismissMilliseconds <= 0)
        {
            return;
        }

        _autoDismissCancellation = new CancellationTokenSource();
        var cancellationToken = _autoDismissCancellation.Token;
        // Runs fire-and-forget; the cancellation it expects is caught inside
        // AutoDismissSuccessAsync.
        _ = AutoDismissSuccessAsync(version, cancellationToken);
    }

    /// <summary>
    /// Example with the default 1400 ms: success version 5 schedules a timer. If version 6 arrives
    /// after 1000 ms, the token is canceled and the delay throws. Had version 6 been a success, its
    /// own timer would dismiss it instead.
    /// </summary>
    private async Task AutoDismissSuccessAsync(long version, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(SuccessAutoDismissMilliseconds, cancellationToken);
            // Rereads the service state instead of trusting _state, and requires both the
            // Succeeded phase and the same version before dismissing.
            var state = _status?.CurrentState;
            if (state is not null &&
                state.Phase == RemoteSyncInteractiveAuthPhase.Succeeded &&
                state.Version == version)
            {
                _status?.Dismiss();
            }
        }
        catch (OperationCanceledException)
        {
            // A newer authentication state replaced the success timer.
        }
    }

    /// <summary>
    /// Dismiss requests from the dialog frame are ignored while the flow is still waiting,
    /// redirecting or in any other non-terminal phase.
    /// </summary>
    private async Task HandleVisibleChangedAsync(bool visible)
    {
        if (!visible && CanDismiss)
        {
            await DismissAsync();
        }
    }

    /// <summary>
    /// Only asks the service to dismiss; local state changes when the service raises the resulting
    /// StateChanged event.
    /// </summary>
    private Task DismissAsync()
    {
        _status?.Dismiss();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Any kind not listed, including sign-in itself, falls back to the sign-in title.
    /// </summary>
    private string GetTitle() =>
        _state.Kind switch
        {
            RemoteSyncInteractiveAuthKind.Registration => L["RemoteAuth.Title.Registration"],
            RemoteSyncInteractiveAuthKind.VerifyEmail => L["RemoteAuth.Title.VerifyEmail"],
            RemoteSyncInteractiveAuthKind.ChangeEmail => L["RemoteAuth.Title.ChangeEmail"],
            _ => L["RemoteAuth.Title.SignIn"],
        };

    /// <summary>
    /// The fallback covers WaitingForUser and any other phase not listed.
    /// </summary>
    private string GetPrimaryMessage() =>
        _state.Phase switch
        {
            RemoteSyncInteractiveAuthPhase.Redirecting => L["RemoteAuth.Redirecting"],
            RemoteSyncInteractiveAuthPhase.Succeeded => L["RemoteAuth.Succeeded"],
            RemoteSyncInteractiveAuthPhase.Canceled => L["RemoteAuth.Canceled"],
            RemoteSyncInteractiveAuthPhase.Failed => L["RemoteAuth.Failed"],
            _ => L["RemoteAuth.Waiting"],
        };

    private string GetSecondaryMessage() =>
        _state.Phase switch
        {
            RemoteSyncInteractiveAuthPhase.WaitingForUser => L["RemoteAuth.WaitingHelp"],
            RemoteSyncInteractiveAuthPhase.Redirecting => L["RemoteAuth.RedirectingHelp"],
            RemoteSyncInteractiveAuthPhase.Succeeded => L["RemoteAuth.SucceededHelp"],
            RemoteSyncInteractiveAuthPhase.Canceled => L["RemoteAuth.CanceledHelp"],
            RemoteSyncInteractiveAuthPhase.Failed => L["RemoteAuth.FailedHelp"],
            _ => string.Empty,
        };

    private MessageIntent GetMessageIntent() =>
        _state.Phase switch
        {
            RemoteSyncInteractiveAuthPhase.Succeeded => MessageIntent.Success,
            RemoteSyncInteractiveAuthPhase.Canceled => MessageIntent.Warning,
            RemoteSyncInteractiveAuthPhase.Failed => MessageIntent.Error,
            _ => MessageIntent.Info,
        };

    /// <summary>
    /// Cancels before disposing so a running Task.Delay wakes up, then clears the field so a second
    /// call does nothing.
    /// </summary>
    private void CancelSuccessDismiss()
    {
        if (_autoDismissCancellation is null)
        {
            return;
        }

        _autoDismissCancellation.Cancel();
        _autoDismissCancellation.Dispose();
        _autoDismissCancellation = null;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // Stops any pending timer and unsubscribes, so the status service no longer holds this
        // component through its event handler.
        CancelSuccessDismiss();
        if (_status is not null)
        {
            _status.StateChanged -= HandleStatusChanged;
        }
    }
}
