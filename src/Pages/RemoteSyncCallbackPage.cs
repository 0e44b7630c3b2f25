/*
 * Completes an interactive remote identity binding when the browser returns to
 * /authentication/remote-sync-callback. After the first render it resolves an optional binding
 * service and hands it the current URL's query parameters. On success it navigates to the result's
 * return URL. When a redirect is required it stays put. Otherwise it swaps the spinner for a
 * warning and a button that navigates to the same return URL. OnAfterRenderAsync writes
 * _processing, _message and _returnUrl, and the render fragments read them.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Components;
using BrinoRex.Identity;

namespace BrinoRex.App.Pages;

[Route("/authentication/remote-sync-callback")]
public class RemoteSyncCallbackPage : LocalizedComponentBase
{
    private IRemoteIdentityBindingService? _remoteBindingService;
    /// <summary>
    /// Starts true so the first render shows the spinner before any result exists.
    /// </summary>
    private bool _processing = true;
    private string? _message;
    /// <summary>
    /// Stays "/profile" unless a result supplies a non-blank return URL, including when the binding
    /// service is missing.
    /// </summary>
    private string _returnUrl = "/profile";
    /// <summary>
    /// Ensures the callback is sent to the binding service at most once per component instance.
    /// </summary>
    private bool _callbackHandled;

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;

    private RenderFragment _RenderTitle()
        => builder =>
        {
            builder.OpenComponent<SxPageTitle>(0);
            builder.AddComponentParameter(1, "Title", L["Profile.BindDialogTitle"]);
            builder.CloseComponent();
        };

    private RenderFragment _RenderTitleText()
        => builder =>
        {
            builder.OpenComponent<SxTypography>(0);
            builder.AddComponentParameter(1, "Variant", TypographyVariant.H3);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["Profile.BindDialogTitle"])));
            builder.CloseComponent();
        };

    private RenderFragment _RenderSpinnerIcon()
        => builder =>
        {
            builder.OpenComponent<SxIcon>(0);
            builder.AddComponentParameter(1, "Name", "spinner");
            builder.AddComponentParameter(2, "Class", "fa-spin");
            builder.CloseComponent();
        };

    private RenderFragment _RenderProcessingStatus()
        => builder =>
        {
            builder.OpenComponent<SxTypography>(0);
            builder.AddComponentParameter(1, "Variant", TypographyVariant.Body);
            builder.AddComponentParameter(2, "ChildContent", _RenderSpinnerIcon());
            builder.CloseComponent();
        };

    private RenderFragment _RenderMessageBar()
        => builder =>
        {
            builder.OpenComponent<SxMessageBar>(0);
            builder.AddComponentParameter(1, "Intent", MessageIntent.Warning);
            builder.AddComponentParameter(2, "IsDismissable", false);
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, _message)));
            builder.CloseComponent();
        };

    private RenderFragment _RenderContinueButton()
        => builder =>
        {
            builder.OpenComponent<SxButton>(0);
            builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Primary);
            builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ContinueAsync));
            // The button label uses the "Profile.Cancel" key while its handler navigates to
            // _returnUrl.
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, L["Profile.Cancel"])));
            builder.CloseComponent();
        };

    private RenderFragment _RenderMessagePanel()
        => builder =>
        {
            // Renders nothing while there is no message, so the warning and button appear together
            // or not at all.
            if (string.IsNullOrWhiteSpace(_message))
            {
                return;
            }

            builder.AddContent(0, _RenderMessageBar());
            builder.AddContent(1, _RenderContinueButton());
        };

    private RenderFragment _RenderResultStack()
        => builder =>
        {
            builder.OpenComponent<SxStack>(0);
            builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
            builder.AddComponentParameter(2, "Gap", ControlSize.MD);
            builder.AddComponentParameter(3, "HorizontalAlignment", HorizontalAlignment.Right);
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
            {
                content.AddContent(0, _RenderTitleText());

                // While processing, only the title and spinner are shown. Sequence number 2 is
                // never reused for the spinner branch, which keeps frame diffing stable when the
                // state flips.
                if (_processing)
                {
                    content.AddContent(1, _RenderProcessingStatus());
                    return;
                }

                content.AddContent(2, _RenderMessagePanel());
            }));
            builder.CloseComponent();
        };

    private RenderFragment _RenderResultPanel()
        => builder =>
        {
            builder.OpenComponent<SxPageBox>(0);
            builder.AddComponentParameter(1, "ChildContent", _RenderResultStack());
            builder.CloseComponent();
        };

    private RenderFragment _RenderPageContent()
        => builder =>
        {
            builder.OpenComponent<SxSection>(0);
            builder.AddComponentParameter(1, "GutterSize", ControlSize.LG);
            builder.AddComponentParameter(2, "Fill", true);
            builder.AddComponentParameter(3, "ChildContent", _RenderResultPanel());
            builder.CloseComponent();
        };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, _RenderTitle());
        builder.AddMarkupContent(1, "\n\n");
        builder.AddContent(2, _RenderPageContent());
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Runs only after the first render, when navigation and JS interop are available. The flag
        // adds a second guard so the one-shot binding call cannot repeat.
        if (!firstRender || _callbackHandled)
        {
            return;
        }

        _callbackHandled = true;

        // GetService returns null instead of throwing when no binding service is registered.
        _remoteBindingService = ServiceProvider.GetService<IRemoteIdentityBindingService>();
        if (_remoteBindingService is null)
        {
            _message = "Remote sync binding is not available in this app.";
            _processing = false;
            // A state change inside OnAfterRenderAsync does not trigger a re-render by itself, so
            // StateHasChanged is requested explicitly.
            await InvokeAsync(StateHasChanged);
            return;
        }

        var result = await _remoteBindingService.CompleteInteractiveBindingAsync(ParseQueryParameters(Navigation.Uri));
        // A null or blank ReturnUrl falls back to "/profile", so the button and the success
        // navigation always have a target.
        _returnUrl = string.IsNullOrWhiteSpace(result.ReturnUrl) ? "/profile" : result.ReturnUrl;

        if (result.Success)
        {
            // Replacing the history entry keeps the callback URL out of browser history, so Back
            // does not replay the callback.
            Navigation.NavigateTo(_returnUrl, new NavigationOptions { ReplaceHistoryEntry = true });
            return;
        }

        // Returns without setting a message or re-rendering, so the page keeps showing the
        // spinner.
        if (result.RequiresRedirect)
        {
            return;
        }

        // Cancellation takes priority, giving the canceled text even if ErrorMessage is set.
        // Otherwise the service's ErrorMessage is used, or the generic failure text when it is
        // null.
        _message = result.IsCanceled
            ? L["RemoteAuth.Canceled"]
            : result.ErrorMessage ?? L["RemoteAuth.Failed"];
        _processing = false;
        await InvokeAsync(StateHasChanged);
    }

    private Task ContinueAsync()
    {
        Navigation.NavigateTo(_returnUrl, new NavigationOptions { ReplaceHistoryEntry = true });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Keys are compared case-sensitively, and a later duplicate overwrites an earlier one. For
    /// example, "?a=1&amp;b&amp;c=x%20y&amp;a=2" gives a="2", b=null and c="x y".
    /// UnescapeDataString does not turn "+" into a space.
    /// </summary>
    private static IReadOnlyDictionary<string, string?> ParseQueryParameters(string uri)
    {
        var dict = new Dictionary<string, string?>(StringComparer.Ordinal);
        var query = new Uri(uri).Query;
        if (string.IsNullOrWhiteSpace(query))
        {
            return dict;
        }

        foreach (var segment in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // The split happens at the first '=' only, so "k=a=b" yields key "k" with value "a=b",
            // and "k=" yields an empty string rather than null.
            var index = segment.IndexOf('=');
            if (index < 0)
            {
                dict[Uri.UnescapeDataString(segment)] = null;
                continue;
            }

            dict[Uri.UnescapeDataString(segment[..index])] = Uri.UnescapeDataString(segment[(index + 1)..]);
        }

        return dict;
    }
}
