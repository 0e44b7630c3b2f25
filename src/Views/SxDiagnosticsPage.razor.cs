/*
 * Builds the diagnostics page around a model that SxModelHost supplies under ResolvedModelKey.
 * BuildPage wraps an optional back button and an SxTabs control. The tabs read their selection
 * from model.ActiveTab and write it back through model.SetActiveTab. BuildTabPanels adds one
 * SxTabPanel per category through AddTabPanel, and each panel hosts a component that receives only
 * the localizer.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.App.Views.Diagnostics;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.App.Views;

/// <summary>
/// A tabbed diagnostics viewer page. Displays diagnostic categories — System Info,
/// Performance, Model Routing, Agent Failures, Logs, Advisories, Network,
/// Validation Evidence and Capture — plus an Advanced tab that is shown only
/// when the page model enables it.
/// </summary>
public class SxDiagnosticsPage : ComponentBase
{
    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    [Parameter]
    public EventCallback OnBack { get; set; }

    [Parameter]
    public string? ModelKey { get; set; }

    /// <summary>
    /// Falls back to "diagnostics-page" only when ModelKey is null.
    /// </summary>
    private string ResolvedModelKey => ModelKey ?? "diagnostics-page";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        RenderFragment<SxDiagnosticsPageModel> content = model => page => BuildPage(page, model);

        builder.OpenComponent<SxModelHost<SxDiagnosticsPageModel>>(0);
        builder.AddComponentParameter(1, "ModelKey", ResolvedModelKey);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
    }

    private void BuildPage(RenderTreeBuilder builder, SxDiagnosticsPageModel model)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-diag-page");
        builder.AddAttribute(2, "brinorex-app");

        // The back button is rendered only when a parent has bound OnBack. It carries an icon and
        // no child text.
        if (OnBack.HasDelegate)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "sx-diag-back");
            builder.AddAttribute(5, "brinorex-app");
            builder.OpenComponent<SxButton>(6);
            builder.AddComponentParameter(7, "Appearance", ButtonAppearance.Subtle);
            builder.AddComponentParameter(8, "IconStart", "chevron-left");
            // Forwarding through a callback created on this lets the page re-render after the
            // parent's handler finishes.
            builder.AddComponentParameter(9, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnBack.InvokeAsync()));
            builder.CloseComponent();
            builder.CloseElement();
        }

        RenderFragment tabs = panels => BuildTabPanels(panels, model);

        builder.OpenComponent<SxTabs>(10);
        // This is a two-way binding. SxTabs gets the current value here and reports a new
        // selection through SetActiveTab, and because the callback's receiver is this page, the
        // tabs re-render with the updated ActiveTab.
        builder.AddComponentParameter(11, "ActiveTabId", model.ActiveTab);
        builder.AddComponentParameter(12, "ActiveTabIdChanged", EventCallback.Factory.Create<string>(this, model.SetActiveTab));
        builder.AddComponentParameter(13, "Appearance", TabsAppearance.Default);
        builder.AddComponentParameter(14, "Class", "sx-diag-tabs");
        builder.AddAttribute(15, "ChildContent", tabs);
        builder.CloseComponent();

        builder.CloseElement();
    }

    private void BuildTabPanels(RenderTreeBuilder builder, SxDiagnosticsPageModel model)
    {
        // The second argument is each panel's region sequence. It must stay a distinct constant
        // for each call so the diff can match panels; for example, logs is always 4.
        AddTabPanel<SxDiagSystemInfo>(builder, 0, "system", L["Diagnostics.SystemInfo"], "microchip");
        AddTabPanel<SxDiagPerformance>(builder, 1, "performance", L["Diagnostics.Performance"], "gauge-high");
        AddTabPanel<SxDiagModelRouting>(builder, 2, "model-routing", L["Diagnostics.ModelRouting"], "route");
        AddTabPanel<SxDiagAgentFailures>(builder, 3, "agent-failures", L["Diagnostics.AgentFailures"], "list-check");
        AddTabPanel<SxDiagLogs>(builder, 4, "logs", L["Diagnostics.Logs"], "file-lines");
        AddTabPanel<SxDiagAdvisories>(builder, 5, "advisories", L["Diagnostics.Advisories"], "triangle-exclamation");
        AddTabPanel<SxDiagNetwork>(builder, 6, "network", L["Diagnostics.Network"], "network-wired");
        AddTabPanel<SxDiagValidationEvidence>(builder, 7, "validation-evidence", L["Diagnostics.Evidence.Tab"], "shield-check");
        AddTabPanel<SxDiagCapture>(builder, 8, "capture", L["Diagnostics.Capture"], "camera");

        // Sequence 9 is kept for the advanced panel, so toggling IsAdvancedEnabled adds or removes
        // just that region without shifting the other nine.
        if (model.IsAdvancedEnabled)
        {
            AddTabPanel<SxDiagAdvanced>(builder, 9, "advanced", L["Diagnostics.Advanced"], "flask-vial");
        }
    }

    private void AddTabPanel<TContent>(RenderTreeBuilder builder, int sequence, string id, string label, string icon)
        where TContent : IComponent
    {
        // The panel component gets only L as a parameter, so TContent must accept a parameter
        // named L. For a ComponentBase-derived component, an unknown parameter makes rendering
        // throw.
        RenderFragment panelContent = panel =>
        {
            panel.OpenComponent<TContent>(0);
            panel.AddComponentParameter(1, "L", L);
            panel.CloseComponent();
        };

        // The region gives this call its own sequence space, so the inner numbers 0 to 4 can
        // repeat for every panel without colliding. The outer sequence keeps the panels apart.
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxTabPanel>(0);
        builder.AddComponentParameter(1, "Id", id);
        builder.AddComponentParameter(2, "Label", label);
        builder.AddComponentParameter(3, "Icon", icon);
        builder.AddAttribute(4, "ChildContent", panelContent);
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
