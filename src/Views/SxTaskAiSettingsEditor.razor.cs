/*
 * Renders a hand-built Blazor editor for one task's AI settings, with a mode picker, a summary of
 * the resolved configuration, and, in custom mode, provider, execution mode, model and endpoint
 * fields. Each editable value arrives as a parameter paired with a Changed callback. The handlers
 * clean up the user's input and raise that callback without storing anything locally, so the
 * parent must pass the new value back before the view changes. Display getters fill gaps from the
 * Effective* parameters and the selected provider's defaults. The footer button sends the user to
 * the global settings route.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Core.Services;

namespace BrinoRex.App.Views;

public class SxTaskAiSettingsEditor : ComponentBase
{
    /// <summary>
    /// Added to every div opened through OpenDiv as a bare attribute with no value, so all of this
    /// component's divs carry the same marker.
    /// </summary>
    private const string ScopeAttribute = "brinorex-app";

    /// <summary>
    /// Values offered by the mode select; HandleModeChangedAsync maps anything other than "custom"
    /// to "auto".
    /// </summary>
    private static readonly IReadOnlyList<string> ModeOptions = ["auto", "custom"];
    /// <summary>
    /// Values offered by the execution mode select; HandleExecutionModeChangedAsync maps anything
    /// outside this list to "auto".
    /// </summary>
    private static readonly IReadOnlyList<string> ExecutionModeOptions = ["auto", "api-call", "agent-run"];

    [Inject] private NavigationManager Navigation { get; set; } = null!;

    [Parameter] public string Title { get; set; } = string.Empty;
    [Parameter] public string? Description { get; set; }

    /// <summary>
    /// Compared case-insensitively with "custom" by IsCustomMode; any other value, including an
    /// empty one, renders as auto mode.
    /// </summary>
    [Parameter] public string CurrentMode { get; set; } = "auto";
    [Parameter] public EventCallback<string> CurrentModeChanged { get; set; }

    [Parameter] public string? SelectedProviderId { get; set; }
    [Parameter] public EventCallback<string?> SelectedProviderIdChanged { get; set; }

    [Parameter] public string? ModelId { get; set; }
    [Parameter] public EventCallback<string?> ModelIdChanged { get; set; }

    [Parameter] public string? Endpoint { get; set; }
    [Parameter] public EventCallback<string?> EndpointChanged { get; set; }

    /// <summary>
    /// Passed to the select unchanged; GetExecutionModeLabel shows ExecutionAutoLabel for any value
    /// it does not recognise.
    /// </summary>
    [Parameter] public string ExecutionMode { get; set; } = "auto";
    [Parameter] public EventCallback<string> ExecutionModeChanged { get; set; }

    /// <summary>
    /// When empty, the provider select has no options, GetSelectedProviderId falls back to an empty
    /// string, and SelectedProvider is null, so no models or endpoint field appear.
    /// </summary>
    [Parameter] public IReadOnlyList<AiProviderInfo> Providers { get; set; } = Array.Empty<AiProviderInfo>();

    /// <summary>
    /// The Effective* values describe the resolved configuration; they feed the summary line and
    /// act as fallbacks for the displayed model and endpoint.
    /// </summary>
    [Parameter] public string? EffectiveProviderName { get; set; }
    [Parameter] public string? EffectiveModelId { get; set; }
    [Parameter] public string? EffectiveEndpoint { get; set; }
    /// <summary>
    /// FormatResolvedSummary shows the agent label only for PreferAgentRun; every other value,
    /// including this default, shows the API label.
    /// </summary>
    [Parameter] public AiWorkflowExecutionMode EffectiveExecutionMode { get; set; } = AiWorkflowExecutionMode.AutoPreferred;

    [Parameter] public string ModeLabel { get; set; } = string.Empty;
    [Parameter] public string ModeAutoLabel { get; set; } = string.Empty;
    [Parameter] public string ModeCustomLabel { get; set; } = string.Empty;
    [Parameter] public string ProviderLabel { get; set; } = string.Empty;
    [Parameter] public string ExecutionModeLabel { get; set; } = string.Empty;
    [Parameter] public string ExecutionAutoLabel { get; set; } = string.Empty;
    [Parameter] public string ExecutionApiLabel { get; set; } = string.Empty;
    [Parameter] public string ExecutionAgentLabel { get; set; } = string.Empty;
    [Parameter] public string ModelLabel { get; set; } = string.Empty;
    [Parameter] public string EndpointLabel { get; set; } = string.Empty;
    [Parameter] public string EffectiveConfigLabel { get; set; } = string.Empty;
    [Parameter] public string ModelPlaceholder { get; set; } = string.Empty;
    [Parameter] public string EndpointPlaceholder { get; set; } = string.Empty;
    [Parameter] public string AutoHint { get; set; } = string.Empty;
    [Parameter] public string ApiKeyHint { get; set; } = string.Empty;
    [Parameter] public string GlobalSettingsButtonLabel { get; set; } = string.Empty;
    [Parameter] public string GlobalSettingsHref { get; set; } = SxSettingsPageModel.AiRoute;
    [Parameter] public string TestId { get; set; } = "task-ai-settings-editor";

    private bool IsCustomMode => string.Equals(CurrentMode, "custom", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Builds a new list on each access, so each render produces a fresh options list.
    /// </summary>
    private IReadOnlyList<string> ProviderIds => Providers.Select(provider => provider.Id).ToList();
    /// <summary>
    /// Matches case-insensitively, then falls back to the first provider when nothing matches. For
    /// example, with providers [a, b] and SelectedProviderId "zz", GetSelectedProviderId returns
    /// "zz", no provider matches, and provider a's models and endpoint are used.
    /// </summary>
    private AiProviderInfo? SelectedProvider => Providers.FirstOrDefault(provider => string.Equals(provider.Id, GetSelectedProviderId(), StringComparison.OrdinalIgnoreCase))
        ?? Providers.FirstOrDefault();

    /// <summary>
    /// OpenDiv uses sequences 0 to 2, so the test id attribute starts at 3; the card's content is
    /// supplied by BuildBody.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        OpenDiv(builder, 0, "sx-task-ai-editor");
        builder.AddAttribute(3, "data-testid", TestId);
        builder.OpenComponent<SxCard>(4);
        builder.AddComponentParameter(5, "Flat", true);
        builder.AddComponentParameter(6, "ChildContent", (RenderFragment)BuildBody);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Sequence numbers are spaced by 10 so that OpenDiv's three frames fit between calls; each
    /// number must stay fixed at its place in the code for Blazor's diffing to match frames across
    /// renders.
    /// </summary>
    private void BuildBody(RenderTreeBuilder builder)
    {
        OpenDiv(builder, 0, "sx-task-ai-editor__body");

        OpenDiv(builder, 10, "sx-task-ai-editor__header");
        builder.OpenComponent<SxStack>(20);
        builder.AddComponentParameter(21, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(22, "Gap", ControlSize.Medium);
        builder.AddComponentParameter(23, "Class", "sx-task-ai-editor__heading");
        // The heading fragment gets its own builder, so its sequences restart at 0.
        builder.AddComponentParameter(24, "ChildContent", (RenderFragment)(heading =>
        {
            AddText(heading, 0, TypographyVariant.Subtitle, null, Title);
            if (!string.IsNullOrWhiteSpace(Description))
            {
                AddText(heading, 1, TypographyVariant.Caption, "sx-task-ai-editor__description", Description);
            }
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Wraps the mode section and the summary section; the matching close follows the summary.
        OpenDiv(builder, 30, "sx-task-ai-editor__overview");

        OpenDiv(builder, 40, "sx-task-ai-editor__section sx-task-ai-editor__section--surface");
        OpenDiv(builder, 50, "sx-task-ai-editor__field");
        AddText(builder, 60, TypographyVariant.Caption, "sx-task-ai-editor__label", ModeLabel);
        AddSelect(builder, 61, CurrentMode, HandleModeChangedAsync, ModeOptions, GetModeOptionLabel);
        builder.CloseElement();
        builder.CloseElement();

        OpenDiv(builder, 70, "sx-task-ai-editor__section sx-task-ai-editor__section--surface sx-task-ai-editor__section--summary");
        OpenDiv(builder, 80, "sx-task-ai-editor__field");
        AddText(builder, 90, TypographyVariant.Caption, "sx-task-ai-editor__label", EffectiveConfigLabel);
        OpenDiv(builder, 100, "sx-task-ai-editor__resolved");
        // Shows provider, model and execution mode, with the effective endpoint on its own line
        // only when that endpoint is not blank.
        AddText(builder, 110, TypographyVariant.Subtitle, null, FormatResolvedSummary());
        if (!string.IsNullOrWhiteSpace(EffectiveEndpoint))
        {
            AddText(builder, 111, TypographyVariant.Caption, "sx-task-ai-editor__resolved-endpoint", EffectiveEndpoint);
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // The editing fields render only in custom mode; switching back to auto hides them but
        // leaves their bound values untouched.
        if (IsCustomMode)
        {
            OpenDiv(builder, 120, "sx-task-ai-editor__section sx-task-ai-editor__section--surface sx-task-ai-editor__section--form");
            OpenDiv(builder, 130, "sx-task-ai-editor__field-grid");

            OpenDiv(builder, 140, "sx-task-ai-editor__field");
            AddText(builder, 150, TypographyVariant.Caption, "sx-task-ai-editor__label", ProviderLabel);
            // Uses the fallback id, so the first provider appears selected while
            // SelectedProviderId stays null until the user picks one.
            AddSelect(builder, 151, GetSelectedProviderId(), HandleProviderChangedAsync, ProviderIds, GetProviderDisplayName);
            builder.CloseElement();

            OpenDiv(builder, 160, "sx-task-ai-editor__field");
            AddText(builder, 170, TypographyVariant.Caption, "sx-task-ai-editor__label", ExecutionModeLabel);
            AddSelect(builder, 171, ExecutionMode, HandleExecutionModeChangedAsync, ExecutionModeOptions, GetExecutionModeLabel);
            builder.CloseElement();

            OpenDiv(builder, 180, "sx-task-ai-editor__field");
            AddText(builder, 190, TypographyVariant.Caption, "sx-task-ai-editor__label", ModelLabel);
            builder.OpenComponent<SxCombobox<string>>(191);
            // May show the effective model or the provider's default even when ModelId is null;
            // ModelIdChanged is raised only on an actual edit.
            builder.AddComponentParameter(192, "Value", GetDisplayedModelId());
            builder.AddComponentParameter(193, "ValueChanged", EventCallback.Factory.Create<string>(this, HandleModelChangedAsync));
            builder.AddComponentParameter(194, "Items", GetSelectedProviderModels());
            builder.AddComponentParameter(195, "Placeholder", ModelPlaceholder);
            builder.CloseComponent();
            builder.CloseElement();

            // False when there are no providers, so the endpoint field is skipped.
            if (SelectedProvider?.HasEndpoint ?? false)
            {
                OpenDiv(builder, 200, "sx-task-ai-editor__field sx-task-ai-editor__field--wide");
                AddText(builder, 210, TypographyVariant.Caption, "sx-task-ai-editor__label", EndpointLabel);
                builder.OpenComponent<SxInput>(211);
                builder.AddComponentParameter(212, "Value", GetDisplayedEndpoint());
                builder.AddComponentParameter(213, "ValueChanged", EventCallback.Factory.Create<string>(this, HandleEndpointChangedAsync));
                // The null-forgiving operator relies on the HasEndpoint check above; the
                // provider's default endpoint takes precedence over the generic placeholder.
                builder.AddComponentParameter(214, "Placeholder", SelectedProvider!.DefaultEndpoint ?? EndpointPlaceholder);
                builder.CloseComponent();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(AutoHint))
        {
            // In auto mode this note appears only when AutoHint is not blank; otherwise nothing is
            // rendered between the overview and the footer.
            OpenDiv(builder, 220, "sx-task-ai-editor__section");
            OpenDiv(builder, 230, "sx-task-ai-editor__note");
            AddText(builder, 240, TypographyVariant.Caption, null, AutoHint);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Rendered in both modes.
        OpenDiv(builder, 250, "sx-task-ai-editor__footer");
        AddText(builder, 260, TypographyVariant.Caption, "sx-task-ai-editor__footer-hint", ApiKeyHint);
        builder.OpenComponent<SxButton>(261);
        builder.AddComponentParameter(262, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(263, "Class", "sx-task-ai-editor__footer-button");
        builder.AddComponentParameter(264, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToGlobalSettings));
        builder.AddComponentParameter(265, "ChildContent", (RenderFragment)(content => content.AddContent(0, GlobalSettingsButtonLabel)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Uses three consecutive sequence numbers and leaves the element open; the caller must close
    /// it with CloseElement.
    /// </summary>
    private static void OpenDiv(RenderTreeBuilder builder, int sequence, string cssClass)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, ScopeAttribute);
    }

    /// <summary>
    /// The region scopes the inner sequences 0 to 3, so callers can use adjacent outer numbers such
    /// as 60 and 61. Class is passed only when it is non-null, so SxTypography otherwise keeps its
    /// own value.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, TypographyVariant variant, string? cssClass, string? text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxTypography>(0);
        builder.AddComponentParameter(1, "Variant", variant);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(2, "Class", cssClass);
        }
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Wrapped in a region like AddText. The value is passed through even if it is not among the
    /// options, as can happen with a stale provider id.
    /// </summary>
    private void AddSelect(
        RenderTreeBuilder builder,
        int sequence,
        string value,
        Func<string, Task> onChanged,
        IEnumerable<string> options,
        Func<string, string> labelSelector)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxSelect<string>>(0);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create(this, onChanged));
        builder.AddComponentParameter(3, "Options", options);
        builder.AddComponentParameter(4, "LabelSelector", labelSelector);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Returns the trimmed explicit id, otherwise the first provider's id, otherwise an empty
    /// string. A whitespace-only SelectedProviderId counts as unset.
    /// </summary>
    private string GetSelectedProviderId()
        => FirstNonEmpty(SelectedProviderId, Providers.FirstOrDefault()?.Id) ?? string.Empty;

    private string GetModeOptionLabel(string value)
        => string.Equals(value, "custom", StringComparison.OrdinalIgnoreCase) ? ModeCustomLabel : ModeAutoLabel;

    /// <summary>
    /// Matching is case-sensitive here, unlike mode matching, so "API-CALL" is labelled as auto.
    /// </summary>
    private string GetExecutionModeLabel(string value) => value switch
    {
        "api-call" => ExecutionApiLabel,
        "agent-run" => ExecutionAgentLabel,
        _ => ExecutionAutoLabel
    };

    /// <summary>
    /// For an unknown id it returns the id itself, and for null it returns an empty string, which
    /// FirstNonEmpty then skips.
    /// </summary>
    private string GetProviderDisplayName(string? providerId)
        => Providers.FirstOrDefault(provider => string.Equals(provider.Id, providerId, StringComparison.OrdinalIgnoreCase))?.Name
           ?? providerId
           ?? string.Empty;

    private IReadOnlyList<string> GetSelectedProviderModels()
        => SelectedProvider?.Models ?? Array.Empty<string>();

    /// <summary>
    /// The user's ModelId comes first, then the effective model, then the provider default; an
    /// empty string results only when all three are blank.
    /// </summary>
    private string GetDisplayedModelId()
        => FirstNonEmpty(ModelId, EffectiveModelId, SelectedProvider?.DefaultModel) ?? string.Empty;

    private string GetDisplayedEndpoint()
        => FirstNonEmpty(Endpoint, EffectiveEndpoint, SelectedProvider?.DefaultEndpoint) ?? string.Empty;

    private async Task HandleModeChangedAsync(string? value)
    {
        // Always emits the lower-case canonical value, so "CUSTOM" is reported as "custom".
        await CurrentModeChanged.InvokeAsync(
            string.Equals(value, "custom", StringComparison.OrdinalIgnoreCase) ? "custom" : "auto");
    }

    private async Task HandleProviderChangedAsync(string? value)
    {
        // Blank input becomes null and other input is trimmed, so the parent never receives
        // whitespace.
        await SelectedProviderIdChanged.InvokeAsync(Normalize(value));
    }

    private async Task HandleExecutionModeChangedAsync(string? value)
    {
        // The comparison is case-sensitive, so any other spelling is reported as "auto".
        await ExecutionModeChanged.InvokeAsync(value is "api-call" or "agent-run" ? value : "auto");
    }

    private async Task HandleModelChangedAsync(string? value)
    {
        await ModelIdChanged.InvokeAsync(Normalize(value));
    }

    private async Task HandleEndpointChangedAsync(string? value)
    {
        await EndpointChanged.InvokeAsync(Normalize(value));
    }

    private void NavigateToGlobalSettings()
    {
        Navigation.NavigateTo(GlobalSettingsHref);
    }

    /// <summary>
    /// Uses the raw SelectedProviderId, not the first-provider fallback. Example: with
    /// EffectiveProviderName null, SelectedProviderId "p1" for a provider named "Local",
    /// EffectiveModelId null, ModelId "m1", PreferAgentRun and ExecutionAgentLabel "Agent", the
    /// result is "Local / m1 / Agent". A missing part shows "—".
    /// </summary>
    private string FormatResolvedSummary()
    {
        var provider = FirstNonEmpty(EffectiveProviderName, GetProviderDisplayName(SelectedProviderId), "—");
        var model = FirstNonEmpty(EffectiveModelId, ModelId, "—");
        var executionMode = EffectiveExecutionMode == AiWorkflowExecutionMode.PreferAgentRun
            ? ExecutionAgentLabel
            : ExecutionApiLabel;

        // When the chosen execution label is blank, the third segment is left out instead of
        // leaving a trailing separator.
        return string.IsNullOrWhiteSpace(executionMode)
            ? $"{provider} / {model}"
            : $"{provider} / {model} / {executionMode}";
    }

    private static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return value.Trim();
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or null when every value is blank or none is
    /// given.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
}
