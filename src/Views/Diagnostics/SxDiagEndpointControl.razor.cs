/*
 * Renders the diagnostics endpoint panel: a port input with hints and errors, a status line, a
 * start/stop button and, while the endpoint service runs, a list of its endpoints with copy
 * buttons. Typed port text lives in _endpointPortInput. TryGetRequestedPort checks it for both the
 * input handler, which saves a valid port to app settings, and the toggle handler, which starts
 * the service with it. Any validation message is left in _endpointPortError for the next render.
 * OnInitialized fills the input from settings before the first render, and every render reads the
 * service and settings state live.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Services;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.App.Views.Diagnostics;

public class SxDiagEndpointControl : ComponentBase
{
    /// <summary>
    /// Added as a valueless attribute to every div this component opens itself; child components
    /// such as SxSection do not receive it.
    /// </summary>
    private const string ScopeAttribute = "brinorex-app";

    /// <summary>
    /// Supplies every visible string, and several entries are format strings filled with port
    /// numbers by string.Format.
    /// </summary>
    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    [Inject] private IDiagnosticsEndpointService EndpointService { get; set; } = default!;
    [Inject] private IAppSettingsService AppSettings { get; set; } = default!;
    [Inject] private IClipboardService Clipboard { get; set; } = default!;

    private string _endpointPortInput = "";
    private string _endpointPortError = "";

    /// <summary>
    /// Wraps the content in an SxSection whose ChildContent is built by BuildSectionContent, which
    /// in turn nests BuildEndpointContent inside a vertical SxStack.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-diag-endpoint-control");
        builder.AddAttribute(2, ScopeAttribute);
        builder.OpenComponent<SxSection>(3);
        builder.AddComponentParameter(4, "TitleText", L["Diagnostics.Endpoint.Title"]);
        builder.AddComponentParameter(5, "GutterSize", ControlSize.Medium);
        builder.AddAttribute(6, "ChildContent", new RenderFragment(BuildSectionContent));
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void BuildSectionContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxStack>(7);
        builder.AddComponentParameter(8, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(9, "Gap", ControlSize.Large);
        builder.AddAttribute(10, "ChildContent", new RenderFragment(BuildEndpointContent));
        builder.CloseComponent();
    }

    /// <summary>
    /// AddText uses four sequence numbers, from its start value to start+3, so each call here
    /// leaves a gap of at least four before the next literal (11→17, 30→35, 35→40, 49→55, 80→86).
    /// </summary>
    private void BuildEndpointContent(RenderTreeBuilder builder)
    {
        AddText(builder, 11, TypographyVariant.Caption, "sx-diag-muted", L["Diagnostics.Endpoint.Desc"]);

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "sx-diag-endpoint-settings");
        builder.AddAttribute(19, ScopeAttribute);

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "sx-diag-endpoint-port-panel");
        builder.AddAttribute(22, ScopeAttribute);
        builder.OpenComponent<SxInput>(23);
        builder.AddComponentParameter(24, "Label", L["Diagnostics.Endpoint.PortLabel"]);
        builder.AddComponentParameter(25, "Value", _endpointPortInput);
        builder.AddComponentParameter(26, "ValueChanged", EventCallback.Factory.Create<string>(this, UpdateEndpointPort));
        builder.AddComponentParameter(27, "Placeholder", "0");
        builder.AddComponentParameter(28, "Type", TextFieldType.Number);
        builder.CloseComponent();

        AddText(builder, 30, TypographyVariant.Caption, "sx-diag-muted", L["Diagnostics.Endpoint.PortHint"]);

        // The error text is set only by TryGetRequestedPort and cleared at the start of each input
        // change or toggle.
        if (!string.IsNullOrWhiteSpace(_endpointPortError))
            AddText(builder, 35, TypographyVariant.Caption, "sx-diag-error-text", _endpointPortError);

        // Explains a port mismatch only when a fixed port is configured. For example, configured
        // 5000 but the service reports 5001 shows the fallback message with 5000 and 5001 as its
        // two arguments. In auto mode (setting 0) nothing is shown.
        if (EndpointService.IsRunning && AppSettings.DiagnosticsEndpointPort > 0
            && EndpointService.CurrentPort is { } activePort
            && activePort != AppSettings.DiagnosticsEndpointPort)
        {
            AddText(builder, 40, TypographyVariant.Caption, "sx-diag-muted",
                string.Format(L["Diagnostics.Endpoint.PortFallback"], AppSettings.DiagnosticsEndpointPort, activePort));
        }
        builder.CloseElement();

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "sx-diag-endpoint-action-panel");
        builder.AddAttribute(48, ScopeAttribute);
        AddText(builder, 49, TypographyVariant.Caption, "sx-diag-muted", GetEndpointPortStatus());

        builder.OpenElement(55, "div");
        builder.AddAttribute(56, ScopeAttribute);
        builder.OpenComponent<SxButton>(57);
        // The button's appearance, icon and label all switch on IsRunning, so one button serves as
        // both Start and Stop.
        builder.AddComponentParameter(58, "Appearance", EndpointService.IsRunning ? ButtonAppearance.Secondary : ButtonAppearance.Primary);
        builder.AddComponentParameter(59, "Size", ControlSize.Medium);
        builder.AddComponentParameter(60, "IconStart", EndpointService.IsRunning ? "stop" : "play");
        builder.AddComponentParameter(61, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEndpoint));
        builder.AddAttribute(62, "ChildContent", Text(EndpointService.IsRunning ? L["Diagnostics.Endpoint.Stop"] : L["Diagnostics.Endpoint.Start"]));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        if (EndpointService.IsRunning)
        {
            builder.OpenElement(64, "div");
            builder.AddAttribute(65, "class", "sx-diag-endpoint-list");
            builder.AddAttribute(66, ScopeAttribute);

            // Every endpoint item reuses the same sequence numbers 67–100, and the URL is worked
            // out once per item and shared by the text and the copy button.
            foreach (var ep in EndpointService.GetEndpoints())
            {
                var endpointUrl = GetEndpointUrl(ep);

                builder.OpenElement(67, "div");
                builder.AddAttribute(68, "class", "sx-diag-endpoint-item");
                builder.AddAttribute(69, ScopeAttribute);

                builder.OpenElement(70, "div");
                builder.AddAttribute(71, "class", "sx-diag-endpoint-item-header");
                builder.AddAttribute(72, ScopeAttribute);

                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "sx-diag-endpoint-url-row");
                builder.AddAttribute(75, ScopeAttribute);
                builder.OpenComponent<SxBadge>(76);
                builder.AddComponentParameter(77, "Appearance", BadgeAppearance.Neutral);
                builder.AddComponentParameter(78, "Content", ep.Method);
                builder.CloseComponent();
                AddText(builder, 80, TypographyVariant.Body, "sx-diag-mono sx-diag-endpoint-url", endpointUrl);
                builder.CloseElement();

                builder.OpenComponent<SxButton>(86);
                builder.AddComponentParameter(87, "Appearance", ButtonAppearance.Secondary);
                builder.AddComponentParameter(88, "Size", ControlSize.Medium);
                builder.AddComponentParameter(89, "IconStart", "copy");
                builder.AddComponentParameter(90, "AriaLabel", L["DeviceInfo.Copy"] + " " + endpointUrl);
                builder.AddComponentParameter(91, "Title", L["DeviceInfo.Copy"]);
                // The lambda captures this iteration's endpointUrl. The returned ValueTask is
                // discarded, so the click handler finishes without waiting for the clipboard
                // write.
                builder.AddComponentParameter(92, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _ = CopyEndpointAsync(endpointUrl); }));
                builder.AddAttribute(93, "ChildContent", Text(L["DeviceInfo.Copy"]));
                builder.CloseComponent();
                builder.CloseElement();

                AddText(builder, 96, TypographyVariant.Caption, "sx-diag-muted", ep.Description);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }

    /// <summary>
    /// Uses sequence numbers sequence through sequence+3, and callers must space their literals to
    /// match. A null text renders an empty typography element.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, TypographyVariant variant, string cssClass, string? text)
    {
        builder.OpenComponent<SxTypography>(sequence);
        builder.AddComponentParameter(sequence + 1, "Variant", variant);
        builder.AddComponentParameter(sequence + 2, "Class", cssClass);
        builder.AddAttribute(sequence + 3, "ChildContent", Text(text));
        builder.CloseComponent();
    }

    /// <summary>
    /// The fragment runs in its own child frame, so sequence 0 here cannot clash with the caller's
    /// numbers.
    /// </summary>
    private static RenderFragment Text(string? text) => builder => builder.AddContent(0, text);

    /// <summary>
    /// A stored port of 0 or less leaves the box empty, which TryGetRequestedPort reads as
    /// automatic port selection.
    /// </summary>
    protected override void OnInitialized()
    {
        _endpointPortInput = AppSettings.DiagnosticsEndpointPort > 0
            ? AppSettings.DiagnosticsEndpointPort.ToString()
            : "";
    }

    /// <summary>
    /// Stopping ignores the input entirely. Starting happens only if the input passes validation,
    /// with null meaning an automatic port. On invalid input the error stays set and the service is
    /// not started.
    /// </summary>
    private async Task ToggleEndpoint()
    {
        _endpointPortError = "";

        if (EndpointService.IsRunning)
        {
            await EndpointService.StopAsync();
            return;
        }

        if (TryGetRequestedPort(out var requestedPort))
            await EndpointService.StartAsync(requestedPort);
    }

    /// <summary>
    /// Each keystroke saves the setting only when valid: "  8080 " is trimmed and stored as 8080,
    /// blank or "0" stores 0, and "abc" leaves the saved setting unchanged while showing the error.
    /// </summary>
    private Task UpdateEndpointPort(string value)
    {
        _endpointPortInput = (value ?? "").Trim();
        _endpointPortError = "";

        if (TryGetRequestedPort(out var requestedPort))
            AppSettings.DiagnosticsEndpointPort = requestedPort ?? 0;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns true with null for blank text or "0", and true with the port for 1–65535, e.g.
    /// "8080" → 8080. Text such as "-1", "70000" or "abc" returns false and sets the localized
    /// error.
    /// </summary>
    private bool TryGetRequestedPort(out int? requestedPort)
    {
        requestedPort = null;
        if (string.IsNullOrWhiteSpace(_endpointPortInput))
            return true;

        if (int.TryParse(_endpointPortInput, out var port) && port is >= 0 and <= 65535)
        {
            requestedPort = port > 0 ? port : null;
            return true;
        }

        _endpointPortError = L["Diagnostics.Endpoint.PortInvalid"];
        return false;
    }

    /// <summary>
    /// Priority: the live port when running and known, then a configured fixed port, otherwise the
    /// auto-port message.
    /// </summary>
    private string GetEndpointPortStatus()
    {
        if (EndpointService.IsRunning && EndpointService.CurrentPort is { } currentPort)
            return string.Format(L["Diagnostics.Endpoint.PortCurrent"], currentPort);

        if (AppSettings.DiagnosticsEndpointPort > 0)
            return string.Format(L["Diagnostics.Endpoint.PortConfigured"], AppSettings.DiagnosticsEndpointPort);

        return L["Diagnostics.Endpoint.PortAuto"];
    }

    private string GetEndpointUrl(EndpointInfo endpoint)
    {
        if (endpoint.Path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || endpoint.Path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return endpoint.Path;

        return EndpointService.CurrentPort is { } port
            ? $"http://localhost:{port}{endpoint.Path}"
            : endpoint.Path;
    }

    /// <summary>
    /// Copies the exact URL shown in the item, including any localhost prefix added by
    /// GetEndpointUrl.
    /// </summary>
    private ValueTask CopyEndpointAsync(string endpointUrl) => Clipboard.SetTextAsync(endpointUrl);
}
