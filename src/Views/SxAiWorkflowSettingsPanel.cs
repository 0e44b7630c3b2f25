namespace BrinoRex.App.Views;

using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components;

/// <summary>
/// Reusable workflow settings panel intended for tabs, drawers and other in-app settings surfaces.
/// </summary>
public class SxAiWorkflowSettingsPanel : ComponentBase
{
    /// <summary>
    /// Gets or sets the optional introductory text.
    /// </summary>
    [Parameter]
    public string? IntroText { get; set; }

    /// <summary>
    /// Gets or sets an explicit model-host key.
    /// </summary>
    [Parameter]
    public string? ModelKey { get; set; }

    /// <summary>
    /// Without an explicit key, the model-host key is built from TestId, so two panels on one page
    /// share a model unless their test ids or model keys differ; with the default test id this
    /// gives "ai-workflow-settings:ai-workflow-settings-panel".
    /// </summary>
    private string ResolvedModelKey => ModelKey ?? $"ai-workflow-settings:{TestId}";

    /// <summary>
    /// Gets or sets the global AI settings navigation target.
    /// </summary>
    [Parameter]
    public string GlobalSettingsHref { get; set; } = "/ai-settings";

    /// <summary>
    /// Gets or sets the panel test id.
    /// </summary>
    [Parameter]
    public string TestId { get; set; } = "ai-workflow-settings-panel";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The sequence numbers passed to the builder must stay fixed constants in source order,
        // because Blazor diffs render trees by them; renumbering or computing them at runtime
        // breaks efficient diffing and can lose element state.
        __builder.OpenComponent<SxModelHost<SxAiWorkflowSettingsModel>>(0);
        __builder.AddAttribute(1, "ModelKey", this.ResolvedModelKey);
        // All panel content renders inside the model host's child fragment, so every read of the
        // model happens only after the host supplies it for the resolved key.
        __builder.AddAttribute(2, "ChildContent", (RenderFragment<SxAiWorkflowSettingsModel>)(model => __builder2 =>
        {
            __builder2.OpenElement(3, "div");
            __builder2.AddAttribute(4, "class", "sx-ai-workflow-settings");
            __builder2.AddAttribute(5, "data-testid", this.TestId);
            // A single-argument attribute with no value renders as a bare attribute marker on the
            // element.
            __builder2.AddAttribute(6, "brinorex-app");

            // The intro is skipped for null, empty or whitespace-only text, so no empty subtitle
            // is rendered.
            if (!string.IsNullOrWhiteSpace(this.IntroText))
            {
                __builder2.OpenComponent<SxTypography>(7);
                __builder2.AddAttribute(8, "Variant", TypographyVariant.SubtitleSmall);
                __builder2.AddAttribute(9, "Class", "sx-ai-workflow-settings__intro");
                __builder2.AddAttribute(10, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(11, this.IntroText);
                }));
                __builder2.CloseComponent();
            }

            // The workflow selector appears only when there are at least two workflow definitions;
            // with zero or one there is nothing to choose.
            if (model.WorkflowDefinitions.Count > 1)
            {
                __builder2.OpenElement(12, "div");
                __builder2.AddAttribute(13, "class", "sx-ai-workflow-settings__selector");
                __builder2.AddAttribute(14, "brinorex-app");

                __builder2.OpenComponent<SxTypography>(15);
                __builder2.AddAttribute(16, "Variant", TypographyVariant.SubtitleSmall);
                __builder2.AddAttribute(17, "Class", "sx-ai-workflow-settings__label");
                __builder2.AddAttribute(18, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(19, model.Localizer["AiWorkflowSettings.Workflow"]);
                }));
                __builder2.CloseComponent();

                // Literal whitespace markup between the label and the select keeps the rendered
                // spacing between them.
                __builder2.AddMarkupContent(20, "\n                    ");
                __builder2.OpenComponent<SxSelect<string>>(21);
                __builder2.AddAttribute(22, "Value", model.SelectedWorkflowId);
                // Value changes are routed to the model rather than stored here, so the selected
                // workflow always comes from the model on the next render.
                __builder2.AddAttribute(23, "ValueChanged", EventCallback.Factory.Create<string>(this, model.OnWorkflowChangedAsync));
                __builder2.AddAttribute(24, "Options", model.WorkflowIds);
                // Options are workflow ids; the visible text of each option comes from the model's
                // display-name lookup.
                __builder2.AddAttribute(25, "LabelSelector", (Func<string, string>)(workflowId => model.GetWorkflowDisplayName(workflowId)));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }

            // The editor needs both the selected workflow and its resolved profile, since the
            // effective values shown below read from the profile; if either is null, nothing is
            // rendered beyond the intro and selector.
            if (model.SelectedWorkflow is not null && model.SelectedWorkflowProfile is not null)
            {
                __builder2.OpenComponent<SxTaskAiSettingsEditor>(26);
                __builder2.AddAttribute(27, "Title", model.GetWorkflowDisplayName(model.SelectedWorkflow.Id));
                __builder2.AddAttribute(28, "Description", model.GetWorkflowDescription(model.SelectedWorkflow));
                __builder2.AddAttribute(29, "CurrentMode", model.SelectedWorkflowModeValue);
                __builder2.AddAttribute(30, "CurrentModeChanged", EventCallback.Factory.Create<string>(this, model.OnModeChangedAsync));
                // Editable values come from the workflow's own settings and selected values, while
                // the effective values from the profile show what actually applies, for example
                // under automatic mode.
                __builder2.AddAttribute(31, "SelectedProviderId", model.GetSelectedProviderId());
                __builder2.AddAttribute(32, "SelectedProviderIdChanged", EventCallback.Factory.Create<string>(this, model.OnProviderChangedAsync));
                __builder2.AddAttribute(33, "ModelId", model.SelectedWorkflowSettings.ModelId);
                __builder2.AddAttribute(34, "ModelIdChanged", EventCallback.Factory.Create<string>(this, model.OnModelChangedAsync));
                __builder2.AddAttribute(35, "Endpoint", model.SelectedWorkflowSettings.Endpoint);
                __builder2.AddAttribute(36, "EndpointChanged", EventCallback.Factory.Create<string>(this, model.OnEndpointChangedAsync));
                __builder2.AddAttribute(37, "ExecutionMode", model.SelectedExecutionModeValue);
                __builder2.AddAttribute(38, "ExecutionModeChanged", EventCallback.Factory.Create<string>(this, model.OnExecutionModeChangedAsync));
                __builder2.AddAttribute(39, "Providers", model.AiProviders);
                __builder2.AddAttribute(40, "EffectiveProviderName", model.GetAiProviderDisplayName(model.SelectedWorkflowProfile.ProviderId));
                __builder2.AddAttribute(41, "EffectiveModelId", model.SelectedWorkflowProfile.ModelId);
                __builder2.AddAttribute(42, "EffectiveEndpoint", model.SelectedWorkflowProfile.Endpoint);
                __builder2.AddAttribute(43, "EffectiveExecutionMode", model.SelectedWorkflowProfile.ExecutionMode);
                __builder2.AddAttribute(44, "ModeLabel", model.Localizer["AiWorkflowSettings.Mode"]);
                __builder2.AddAttribute(45, "ModeAutoLabel", model.Localizer["AiWorkflowSettings.Mode.Auto"]);
                __builder2.AddAttribute(46, "ModeCustomLabel", model.Localizer["AiWorkflowSettings.Mode.Custom"]);
                __builder2.AddAttribute(47, "ProviderLabel", model.Localizer["AiWorkflowSettings.Provider"]);
                __builder2.AddAttribute(48, "ExecutionModeLabel", model.Localizer["AiWorkflowSettings.ExecutionMode"]);
                __builder2.AddAttribute(49, "ExecutionAutoLabel", model.Localizer["AiWorkflowSettings.ExecutionMode.Auto"]);
                __builder2.AddAttribute(50, "ExecutionApiLabel", model.Localizer["AiWorkflowSettings.ExecutionMode.Api"]);
                __builder2.AddAttribute(51, "ExecutionAgentLabel", model.Localizer["AiWorkflowSettings.ExecutionMode.Agent"]);
                __builder2.AddAttribute(52, "ModelLabel", model.Localizer["AiWorkflowSettings.Model"]);
                __builder2.AddAttribute(53, "EndpointLabel", model.Localizer["AiWorkflowSettings.Endpoint"]);
                __builder2.AddAttribute(54, "EffectiveConfigLabel", model.Localizer["AiWorkflowSettings.EffectiveConfig"]);
                __builder2.AddAttribute(55, "ModelPlaceholder", model.Localizer["AiWorkflowSettings.Model.Placeholder"]);
                __builder2.AddAttribute(56, "EndpointPlaceholder", model.Localizer["AiWorkflowSettings.Endpoint.Placeholder"]);
                __builder2.AddAttribute(57, "AutoHint", model.GetWorkflowAutoHint(model.SelectedWorkflow));
                __builder2.AddAttribute(58, "ApiKeyHint", model.GetCredentialHint());
                __builder2.AddAttribute(59, "GlobalSettingsButtonLabel", model.Localizer["AiWorkflowSettings.GlobalSettings"]);
                __builder2.AddAttribute(60, "GlobalSettingsHref", this.GlobalSettingsHref);
                // The editor's test id is derived by the model from the selected workflow, not
                // from this panel's TestId.
                __builder2.AddAttribute(61, "TestId", model.GetSelectedWorkflowTestId());
                __builder2.CloseComponent();
            }

            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }
}
