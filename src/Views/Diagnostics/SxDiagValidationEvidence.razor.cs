/*
 * Renders a diagnostics panel for the local validation evidence queue. Every value it shows comes
 * from one ValidationEvidenceStatus snapshot fetched from the injected reporter. Each user action
 * (opt-in toggle, flush, delete) first awaits the matching reporter call and then fetches a fresh
 * snapshot, so the view shows the result of that action. Until a fetch finishes, a loading message
 * takes the place of the summary, the action buttons and the queue list. The header and privacy
 * text are always rendered.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.ValidationEvidence;

namespace BrinoRex.App.Views.Diagnostics;

/// <summary>
/// Review, flush, and control the local validation evidence queue.
/// </summary>
public class SxDiagValidationEvidence : ComponentBase
{
    /// <summary>
    /// The reporter supplies the status snapshot and carries out every action the panel offers.
    /// </summary>
    [Inject] private IValidationEvidenceReporter Reporter { get; set; } = null!;
    [Parameter] public required IBrinoRexLocalizer L { get; set; }

    /// <summary>
    /// Starts as true so that any render before the first fetch completes shows the loading message
    /// rather than the placeholder status.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Starts as a non-null placeholder, so rendering code never has to check _status for null
    /// before the first fetch replaces it.
    /// </summary>
    private ValidationEvidenceStatus _status = EmptyStatus();

    /// <summary>
    /// Three cases. With no recorded upload it shows the "Never" text. A successful upload shows
    /// the acknowledged count. A failed one shows the attempt time, converted to local time in the
    /// short "g" date/time format.
    /// </summary>
    private string RecentStatus => _status.RecentUpload is null
        ? L["Diagnostics.Evidence.Never"]
        : _status.RecentUpload.Succeeded
            ? L["Diagnostics.Evidence.Sent", _status.RecentUpload.AcknowledgedCount]
            : L["Diagnostics.Evidence.FailedAt", _status.RecentUpload.AttemptedAtUtc.ToLocalTime().ToString("g")];

    /// <summary>
    /// The render tree is built by hand. Each sequence number must stay fixed for its source
    /// position so Blazor can diff renders correctly. Gaps in the numbering are harmless.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-diag-evidence");
        builder.AddAttribute(2, "brinorex-app");

        builder.OpenComponent<SxStack>(3);
        builder.AddComponentParameter(4, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(5, "Gap", ControlSize.Medium);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(header =>
        {
            header.OpenComponent<SxTypography>(7);
            header.AddComponentParameter(8, "Variant", TypographyVariant.Subtitle2);
            header.AddAttribute(9, "ChildContent", (RenderFragment)(text => text.AddContent(10, L["Diagnostics.Evidence.Title"])));
            header.CloseComponent();

            header.OpenComponent<SxTypography>(12);
            header.AddComponentParameter(13, "Variant", TypographyVariant.Body1);
            header.AddComponentParameter(14, "Class", "sx-diag-evidence-muted");
            header.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, L["Diagnostics.Evidence.Privacy"])));
            header.CloseComponent();
        }));
        builder.CloseComponent();

        // While loading, only the header and this message render. The buttons are not rendered, so
        // no action can start while a fetch is pending.
        if (_loading)
        {
            builder.OpenComponent<SxTypography>(17);
            builder.AddComponentParameter(18, "Variant", TypographyVariant.Body1);
            builder.AddAttribute(19, "ChildContent", (RenderFragment)(text => text.AddContent(20, L["Diagnostics.Evidence.Loading"])));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(21, "div");
            builder.AddAttribute(22, "class", "sx-diag-evidence-summary");
            builder.AddAttribute(23, "brinorex-app");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "sx-diag-evidence-setting");
            builder.AddAttribute(26, "brinorex-app");
            builder.OpenComponent<SxCheckbox>(27);
            // The checkbox is bound one way. It shows the opt-in value from the snapshot, and a
            // change goes through SetOptIn, which saves it and then re-fetches. The box therefore
            // ends up showing whatever the reporter reports afterwards.
            builder.AddComponentParameter(28, "Value", _status.OptedIn);
            builder.AddComponentParameter(29, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetOptIn));
            builder.AddComponentParameter(30, "Label", L["Diagnostics.Evidence.OptIn"]);
            builder.AddComponentParameter(31, "AriaLabel", L["Diagnostics.Evidence.OptIn"]);
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(33);
            builder.AddComponentParameter(34, "Variant", TypographyVariant.Body1);
            builder.AddComponentParameter(35, "Class", "sx-diag-evidence-muted");
            // The text depends only on the snapshot's EndpointConfigured flag.
            // AuthorizationConfigured is not shown here.
            builder.AddAttribute(36, "ChildContent", (RenderFragment)(text => text.AddContent(37,
                _status.EndpointConfigured ? L["Diagnostics.Evidence.EndpointReady"] : L["Diagnostics.Evidence.EndpointMissing"])));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "sx-diag-evidence-metric");
            builder.AddAttribute(41, "brinorex-app");
            builder.OpenComponent<SxTypography>(42);
            builder.AddComponentParameter(43, "Variant", TypographyVariant.Body1);
            builder.AddComponentParameter(44, "Class", "sx-diag-evidence-muted");
            builder.AddAttribute(45, "ChildContent", (RenderFragment)(text => text.AddContent(46, L["Diagnostics.Evidence.Queue"])));
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(48);
            builder.AddComponentParameter(49, "Variant", TypographyVariant.Display);
            builder.AddAttribute(50, "ChildContent", (RenderFragment)(text => text.AddContent(51, _status.QueueCount)));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "sx-diag-evidence-metric");
            builder.AddAttribute(55, "brinorex-app");
            builder.OpenComponent<SxTypography>(56);
            builder.AddComponentParameter(57, "Variant", TypographyVariant.Body1);
            builder.AddComponentParameter(58, "Class", "sx-diag-evidence-muted");
            builder.AddAttribute(59, "ChildContent", (RenderFragment)(text => text.AddContent(60, L["Diagnostics.Evidence.Recent"])));
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(62);
            builder.AddComponentParameter(63, "Variant", TypographyVariant.Subtitle2);
            builder.AddAttribute(64, "ChildContent", (RenderFragment)(text => text.AddContent(65, RecentStatus)));
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenComponent<SxStack>(66);
            builder.AddComponentParameter(67, "Orientation", StackOrientation.Horizontal);
            builder.AddComponentParameter(68, "Gap", ControlSize.Medium);
            builder.AddComponentParameter(69, "Wrap", true);
            builder.AddAttribute(70, "ChildContent", (RenderFragment)(actions =>
            {
                actions.OpenComponent<SxButton>(71);
                actions.AddComponentParameter(72, "Appearance", ButtonAppearance.Primary);
                actions.AddComponentParameter(73, "Size", ControlSize.Medium);
                actions.AddComponentParameter(74, "IconStart", "rotate");
                // Retrying makes sense only when the user has opted in and something is queued.
                // For example, OptedIn true with QueueCount 0 still disables the button.
                actions.AddComponentParameter(75, "Disabled", !_status.OptedIn || _status.QueueCount == 0);
                actions.AddComponentParameter(76, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Flush));
                actions.AddAttribute(77, "ChildContent", (RenderFragment)(text => text.AddContent(78, L["Diagnostics.Evidence.Retry"])));
                actions.CloseComponent();

                actions.OpenComponent<SxButton>(80);
                actions.AddComponentParameter(81, "Appearance", ButtonAppearance.Secondary);
                actions.AddComponentParameter(82, "Size", ControlSize.Medium);
                actions.AddComponentParameter(83, "IconStart", "arrows-rotate");
                // Refresh has no disabled condition. It can always re-fetch the status.
                actions.AddComponentParameter(84, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Refresh));
                actions.AddAttribute(85, "ChildContent", (RenderFragment)(text => text.AddContent(86, L["Diagnostics.Refresh"])));
                actions.CloseComponent();

                actions.OpenComponent<SxButton>(88);
                actions.AddComponentParameter(89, "Appearance", ButtonAppearance.Secondary);
                actions.AddComponentParameter(90, "Size", ControlSize.Medium);
                actions.AddComponentParameter(91, "IconStart", "trash-can");
                // Unlike Retry, Delete does not depend on opt-in, so queued evidence can be
                // cleared even after opting out.
                actions.AddComponentParameter(92, "Disabled", _status.QueueCount == 0);
                actions.AddComponentParameter(93, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, DeleteLocal));
                actions.AddAttribute(94, "ChildContent", (RenderFragment)(text => text.AddContent(95, L["Diagnostics.Evidence.Delete"])));
                actions.CloseComponent();
            }));
            builder.CloseComponent();

            // The failure note appears only when a recent upload exists and its FailureReason is
            // not blank. The null-forgiving operators inside the fragment rely on this check, made
            // in the same render pass.
            if (!string.IsNullOrWhiteSpace(_status.RecentUpload?.FailureReason))
            {
                builder.OpenElement(96, "div");
                builder.AddAttribute(97, "class", "sx-diag-evidence-failure");
                // With the "status" role, assistive technology announces the failure text when it
                // appears.
                builder.AddAttribute(98, "role", "status");
                builder.AddAttribute(99, "brinorex-app");
                builder.OpenComponent<SxTypography>(100);
                builder.AddComponentParameter(101, "Variant", TypographyVariant.Body1);
                builder.AddAttribute(102, "ChildContent", (RenderFragment)(text =>
                    text.AddContent(103, L["Diagnostics.Evidence.Failure", _status.RecentUpload!.FailureReason!])));
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.OpenElement(104, "div");
            builder.AddAttribute(105, "class", "sx-diag-evidence-list");
            builder.AddAttribute(106, "aria-label", L["Diagnostics.Evidence.Queue"]);
            builder.AddAttribute(107, "brinorex-app");
            // The list is driven by the Queue items themselves, while the count metric and the
            // button states use the separate QueueCount field.
            if (_status.Queue.Count == 0)
            {
                builder.OpenComponent<SxTypography>(108);
                builder.AddComponentParameter(109, "Variant", TypographyVariant.Body1);
                builder.AddComponentParameter(110, "Class", "sx-diag-evidence-empty");
                builder.AddAttribute(111, "ChildContent", (RenderFragment)(text => text.AddContent(112, L["Diagnostics.Evidence.Empty"])));
                builder.CloseComponent();
            }
            else
            {
                // Every row reuses the same sequence numbers and has no key, so Blazor matches
                // rows by position between renders.
                foreach (var item in _status.Queue)
                {
                    builder.OpenElement(113, "div");
                    builder.AddAttribute(114, "class", "sx-diag-evidence-row");
                    builder.AddAttribute(115, "brinorex-app");

                    builder.OpenComponent<SxStack>(116);
                    builder.AddComponentParameter(117, "Orientation", StackOrientation.Vertical);
                    builder.AddComponentParameter(118, "Gap", ControlSize.ExtraSmall);
                    // min-width 0 lets the text column shrink inside the row instead of forcing it
                    // wider.
                    builder.AddComponentParameter(119, "Style", "min-width: 0;");
                    // The fragment captures the current loop item. Each foreach iteration gets its
                    // own variable, so every row renders its own item.
                    builder.AddAttribute(120, "ChildContent", (RenderFragment)(details =>
                    {
                        details.OpenComponent<SxTypography>(121);
                        details.AddComponentParameter(122, "Variant", TypographyVariant.Subtitle2);
                        details.AddComponentParameter(123, "Class", "sx-diag-evidence-name");
                        details.AddAttribute(124, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(125, item.Domain);
                            text.AddContent(126, " / ");
                            text.AddContent(127, item.Capability);
                        }));
                        details.CloseComponent();

                        details.OpenComponent<SxTypography>(129);
                        details.AddComponentParameter(130, "Variant", TypographyVariant.Body1);
                        details.AddComponentParameter(131, "Class", "sx-diag-evidence-muted");
                        details.AddAttribute(132, "ChildContent", (RenderFragment)(text =>
                        {
                            text.AddContent(133, item.Protocol);
                            // The separator is a fixed string added as markup, not as escaped
                            // text.
                            text.AddMarkupContent(134, " · ");
                            text.AddContent(135, item.OccurredAtUtc.ToLocalTime().ToString("g"));
                        }));
                        details.CloseComponent();
                    }));
                    builder.CloseComponent();

                    builder.OpenComponent<SxBadge>(137);
                    // Badge color and label come from the two mappings below. Both treat every
                    // outcome other than Succeeded and RecoveryRequired as a failure.
                    builder.AddComponentParameter(138, "Appearance", OutcomeAppearance(item.Outcome));
                    builder.AddComponentParameter(139, "Content", OutcomeLabel(item.Outcome));
                    builder.CloseComponent();

                    builder.OpenComponent<SxTypography>(141);
                    builder.AddComponentParameter(142, "Variant", TypographyVariant.Body1);
                    builder.AddComponentParameter(143, "Class", "sx-diag-evidence-attempts");
                    builder.AddAttribute(144, "ChildContent", (RenderFragment)(text =>
                        text.AddContent(145, L["Diagnostics.Evidence.Attempts", item.AttemptCount])));
                    builder.CloseComponent();

                    builder.CloseElement();
                }
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The first fetch runs when the component initializes. The loading state set by the field
    /// initializer covers the wait.
    /// </summary>
    protected override async Task OnInitializedAsync() => await Refresh();

    /// <summary>
    /// Sets the loading flag, fetches a new snapshot and always clears the flag in finally. If
    /// GetStatusAsync throws, _status keeps its previous value and the exception still propagates
    /// to the caller.
    /// </summary>
    private async Task Refresh()
    {
        _loading = true;
        try { _status = await Reporter.GetStatusAsync(); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Saves the choice first and then re-fetches, so the checkbox and the Retry button state
    /// reflect the stored value, not the clicked one.
    /// </summary>
    private async Task SetOptIn(bool enabled)
    {
        await Reporter.SetOptInAsync(enabled);
        await Refresh();
    }

    /// <summary>
    /// The flush is awaited in full before the refresh. The queue count and recent upload result
    /// then include this attempt.
    /// </summary>
    private async Task Flush()
    {
        await Reporter.FlushAsync();
        await Refresh();
    }

    /// <summary>
    /// Clears local evidence through the reporter, then re-fetches so the list and counts show what
    /// actually remains.
    /// </summary>
    private async Task DeleteLocal()
    {
        await Reporter.DeleteLocalEvidenceAsync();
        await Refresh();
    }

    /// <summary>
    /// Succeeded maps to Success and RecoveryRequired to Warning. The default arm sends every other
    /// outcome to Danger.
    /// </summary>
    private static BadgeAppearance OutcomeAppearance(ValidationEvidenceOutcome outcome) => outcome switch
    {
        ValidationEvidenceOutcome.Succeeded => BadgeAppearance.Success,
        ValidationEvidenceOutcome.RecoveryRequired => BadgeAppearance.Warning,
        _ => BadgeAppearance.Danger
    };

    /// <summary>
    /// Uses the same case split as OutcomeAppearance, so a badge's color and label always agree.
    /// </summary>
    private string OutcomeLabel(ValidationEvidenceOutcome outcome) => outcome switch
    {
        ValidationEvidenceOutcome.Succeeded => L["Diagnostics.Evidence.Outcome.Succeeded"],
        ValidationEvidenceOutcome.RecoveryRequired => L["Diagnostics.Evidence.Outcome.RecoveryRequired"],
        _ => L["Diagnostics.Evidence.Outcome.Failed"]
    };

    /// <summary>
    /// A placeholder used only before the first successful fetch. It reports opted-in, no endpoint
    /// or authorization configured, a count of zero and an empty queue, so any early render shows
    /// an empty panel.
    /// </summary>
    private static ValidationEvidenceStatus EmptyStatus() => new(
        OptedIn: true,
        EndpointConfigured: false,
        AuthorizationConfigured: false,
        QueueCount: 0,
        LastForegroundFlushUtc: null,
        RecentUpload: null,
        Queue: [],
        PrivacyLabel: "Opt-in only. Uploads bounded operational metadata and redacted traces; never credentials, user content, or hardware serial numbers.");
}
