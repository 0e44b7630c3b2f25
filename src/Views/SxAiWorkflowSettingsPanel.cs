/*
 * Renders the AI settings panel for a workflow by wrapping its content in a model host. Every
 * value and change handler shown comes from the SxAiWorkflowSettingsModel that the host passes to
 * the child-content template. The component's own parameters only set the host key, the intro
 * text, the test ids and the global settings link. Inside an outer div it emits, in order, an
 * optional intro, a workflow selector and a task settings editor bound to the selected workflow.
 * The selector appears only when there are several workflow definitions.
 */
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
    /// Falls back to a key built from TestId when no explicit key is given. With both defaults the
    /// key is "ai-workflow-settings:ai-workflow-settings-panel", so two panels that leave ModelKey
    /// unset and keep the same TestId hand the host the same key.
    /// </summary>
    private string ResolvedModelKey => ModelKey ?? $"ai-workflow-settings:{TestId}";

    /// <summary>
    /// Gets or sets the global AI settings navigation target.
    /// </summary>
    [Parameter]
    public string GlobalSettingsHref { get; set; } = SxSettingsPageModel.AiRoute;

    /// <summary>
    /// Gets or sets the panel test id.
    /// </summary>
    [Parameter]
    public string TestId { get; set; } = "ai-workflow-settings-panel";

    /// <summary>
    /// Builds the render tree by hand. The sequence numbers are fixed literals, unique across the
    /// nested fragments, because Blazor's diffing matches frames by sequence; computing them at
    /// runtime or reusing one would make updates match the wrong frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxModelHost<SxAiWorkflowSettingsModel>>(0);
        builder.AddAttribute(1, "ModelKey", this.ResolvedModelKey);
        // The child content is a template that receives the model, so every read below happens
        // against whichever model instance the host supplies at render time.
        builder.AddAttribute(2, "ChildContent", (RenderFragment<SxAiWorkflowSettingsModel>)(model => panelContent =>
        {
            panelContent.OpenElement(3, "div");
            panelContent.AddAttribute(4, "class", "sx-ai-workflow-settings");
            panelContent.AddAttribute(5, "data-testid", this.TestId);
            // Adds an attribute with no value, so it renders as a bare marker on the element.
            panelContent.AddAttribute(6, "brinorex-app");

            // Null or whitespace-only intro text renders nothing, rather than an empty typography
            // block.
            if (!string.IsNullOrWhiteSpace(this.IntroText))
            {
                panelContent.OpenComponent<SxTypography>(7);
                panelContent.AddAttribute(8, "Variant", TypographyVariant.SubtitleSmall);
                panelContent.AddAttribute(9, "Class", "sx-ai-workflow-settings__intro");
                panelContent.AddAttribute(10, "ChildContent", (RenderFragment)(introContent =>
                {
                    introContent.AddContent(11, this.IntroText);
                }));
                panelContent.CloseComponent();
            }

            // With zero or one workflow definitions the selector is omitted because there is
            // nothing to choose. For example, a count of 1 skips straight to the editor check.
            if (model.WorkflowDefinitions.Count > 1)
            {
                panelContent.OpenElement(12, "div");
                panelContent.AddAttribute(13, "class", "sx-ai-workflow-settings__selector");
                panelContent.AddAttribute(14, "brinorex-app");

                panelContent.OpenComponent<SxTypography>(15);
                panelContent.AddAttribute(16, "Variant", TypographyVariant.SubtitleSmall);
                panelContent.AddAttribute(17, "Class", "sx-ai-workflow-settings__label");
                panelContent.AddAttribute(18, "ChildContent", (RenderFragment)(labelContent =>
                {
                    labelContent.AddContent(19, model.Localizer["AiWorkflowSettings.Workflow"]);
                }));
                panelContent.CloseComponent();

                // Emits literal whitespace between the label and the select in the rendered
                // markup.
                panelContent.AddMarkupContent(20, "\n                    ");
                panelContent.OpenComponent<SxSelect<string>>(21);
                panelContent.AddAttribute(22, "Value", model.SelectedWorkflowId);
                // Because this component is the callback receiver, Blazor re-renders the panel
                // after the model's async handler finishes, so the new selection is reflected.
                panelContent.AddAttribute(23, "ValueChanged", EventCallback.Factory.Create<string>(this, model.OnWorkflowChangedAsync));
                panelContent.AddAttribute(24, "Options", model.WorkflowIds);
                // The options are raw workflow ids; this selector turns each id into its display
                // name for the dropdown text.
                panelContent.AddAttribute(25, "LabelSelector", (Func<string, string>)(workflowId => model.GetWorkflowDisplayName(workflowId)));
                panelContent.CloseComponent();
                panelContent.CloseElement();
            }

            // The editor needs both the selected workflow and its profile. If either is null, only
            // the outer div, the intro and the selector render.
            if (model.SelectedWorkflow is not null && model.SelectedWorkflowProfile is not null)
            {
                panelContent.OpenComponent<SxTaskAiSettingsEditor>(26);
                panelContent.AddAttribute(27, "Title", model.GetWorkflowDisplayName(model.SelectedWorkflow.Id));
                panelContent.AddAttribute(28, "Description", model.GetWorkflowDescription(model.SelectedWorkflow));
                panelContent.AddAttribute(29, "CurrentMode", model.SelectedWorkflowModeValue);
                panelContent.AddAttribute(30, "CurrentModeChanged", EventCallback.Factory.Create<string>(this, model.OnModeChangedAsync));
                panelContent.AddAttribute(31, "SelectedProviderId", model.GetSelectedProviderId());
                panelContent.AddAttribute(32, "SelectedProviderIdChanged", EventCallback.Factory.Create<string>(this, model.OnProviderChangedAsync));
                // The editable values come from SelectedWorkflowSettings, while the Effective
                // attributes further down come from SelectedWorkflowProfile. This lets the editor
                // show the user's entries next to the profile's values.
                panelContent.AddAttribute(33, "ModelId", model.SelectedWorkflowSettings.ModelId);
                panelContent.AddAttribute(34, "ModelIdChanged", EventCallback.Factory.Create<string>(this, model.OnModelChangedAsync));
                panelContent.AddAttribute(35, "Endpoint", model.SelectedWorkflowSettings.Endpoint);
                panelContent.AddAttribute(36, "EndpointChanged", EventCallback.Factory.Create<string>(this, model.OnEndpointChangedAsync));
                panelContent.AddAttribute(37, "ExecutionMode", model.SelectedExecutionModeValue);
                panelContent.AddAttribute(38, "ExecutionModeChanged", EventCallback.Factory.Create<string>(this, model.OnExecutionModeChangedAsync));
                panelContent.AddAttribute(39, "Providers", model.AiProviders);
                // The provider id from the profile is turned into a display name here, whereas the
                // editable provider is passed as a raw id through GetSelectedProviderId.
                panelContent.AddAttribute(40, "EffectiveProviderName", model.GetAiProviderDisplayName(model.SelectedWorkflowProfile.ProviderId));
                panelContent.AddAttribute(41, "EffectiveModelId", model.SelectedWorkflowProfile.ModelId);
                panelContent.AddAttribute(42, "EffectiveEndpoint", model.SelectedWorkflowProfile.Endpoint);
                panelContent.AddAttribute(43, "EffectiveExecutionMode", model.SelectedWorkflowProfile.ExecutionMode);
                panelContent.AddAttribute(44, "ModeLabel", model.Localizer["AiWorkflowSettings.Mode"]);
                panelContent.AddAttribute(45, "ModeAutoLabel", model.Localizer["AiWorkflowSettings.Mode.Auto"]);
                panelContent.AddAttribute(46, "ModeCustomLabel", model.Localizer["AiWorkflowSettings.Mode.Custom"]);
                panelContent.AddAttribute(47, "ProviderLabel", model.Localizer["AiWorkflowSettings.Provider"]);
                panelContent.AddAttribute(48, "ExecutionModeLabel", model.Localizer["AiWorkflowSettings.ExecutionMode"]);
                panelContent.AddAttribute(49, "ExecutionAutoLabel", model.Localizer["AiWorkflowSettings.ExecutionMode.Auto"]);
                panelContent.AddAttribute(50, "ExecutionApiLabel", model.Localizer["AiWorkflowSettings.ExecutionMode.Api"]);
                panelContent.AddAttribute(51, "ExecutionAgentLabel", model.Localizer["AiWorkflowSettings.ExecutionMode.Agent"]);
                panelContent.AddAttribute(52, "ModelLabel", model.Localizer["AiWorkflowSettings.Model"]);
                panelContent.AddAttribute(53, "EndpointLabel", model.Localizer["AiWorkflowSettings.Endpoint"]);
                panelContent.AddAttribute(54, "EffectiveConfigLabel", model.Localizer["AiWorkflowSettings.EffectiveConfig"]);
                panelContent.AddAttribute(55, "ModelPlaceholder", model.Localizer["AiWorkflowSettings.Model.Placeholder"]);
                panelContent.AddAttribute(56, "EndpointPlaceholder", model.Localizer["AiWorkflowSettings.Endpoint.Placeholder"]);
                panelContent.AddAttribute(57, "AutoHint", model.GetWorkflowAutoHint(model.SelectedWorkflow));
                panelContent.AddAttribute(58, "ApiKeyHint", model.GetCredentialHint());
                panelContent.AddAttribute(59, "GlobalSettingsButtonLabel", model.Localizer["AiWorkflowSettings.GlobalSettings"]);
                panelContent.AddAttribute(60, "GlobalSettingsHref", this.GlobalSettingsHref);
                // The editor's test id is produced by the model for the selected workflow and is
                // separate from the panel's own TestId on the outer div.
                panelContent.AddAttribute(61, "TestId", model.GetSelectedWorkflowTestId());
                panelContent.CloseComponent();
            }

            // Closes the outer div opened at the start of the template. Every open must pair with
            // a close in order, or the render tree is malformed.
            panelContent.CloseElement();
        }));
        // Closes the model host component opened first, after its child-content attribute has been
        // added.
        builder.CloseComponent();
    }
}
