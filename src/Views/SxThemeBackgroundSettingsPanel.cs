/*
 * Renders a settings panel for a theme background image, written as a hand-built render tree
 * rather than markup. BuildRenderTree hosts an SxModelHost keyed "theme-background-settings", and
 * the host hands an SxThemeBackgroundSettingsModel to RenderPanel, which draws everything else.
 * The panel holds no state of its own. Every value shown comes from the model, and every input,
 * button, switch and upload sends its change back through a model method. The model's
 * SelectedSource picks which of three source sections is drawn: a user image URL or upload, a
 * curated provider, or an AI prompt. A preview and a status line come from the same model.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.App.Views;

/// <summary>
/// Blazor component with no markup file. The layout is emitted in code, and the base class supplies
/// the shared class, style, title and extra-attribute plumbing that RenderPanel copies onto its
/// root element.
/// </summary>
public class SxThemeBackgroundSettingsPanel : SxComponentBase
{
    /// <summary>
    /// Bare attribute added to every element the panel opens itself, but never to child components
    /// such as SxIcon or SxButton. Styles keyed on this attribute therefore reach only the panel's
    /// own divs and sections. Change it in step with any stylesheet that selects on it.
    /// </summary>
    private const string ScopeAttribute = "brinorex-app";

    /// <summary>
    /// Required localizer. Every fixed label, placeholder and message in the panel is looked up
    /// through its string indexer by a "ThemeBackground.*" key, so a renamed key changes only the
    /// text that is shown.
    /// </summary>
    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    /// <summary>
    /// The outer tree holds only the model host. All panel content is drawn later, inside the
    /// fragment the host invokes, so a new model instance redraws the panel without this method
    /// changing.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxModelHost<SxThemeBackgroundSettingsModel>>(0);
        // The key is a fixed literal, so every instance of this panel asks the host for the model
        // under the same key.
        builder.AddComponentParameter(1, "ModelKey", "theme-background-settings");
        // The host receives a RenderFragment<T>: given a model, it returns a fragment that
        // forwards to RenderPanel with the host's content builder. Sequence numbers in RenderPanel
        // therefore start again at 0 on that separate builder.
        builder.AddAttribute(2, "ChildContent", (RenderFragment<SxThemeBackgroundSettingsModel>)(model => content => RenderPanel(content, model)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits root, scroll and content divs, then the preview, the enabled switch, the source tabs,
    /// one source-specific section and an optional status line. Sequence numbers are unique
    /// literals in source order, and each conditional branch uses its own range (16–25, 26–29,
    /// 82–110, 111–149, 150–197), so the diff can tell the branches apart. Insert new frames with
    /// fresh numbers rather than renumbering.
    /// </summary>
    private void RenderPanel(RenderTreeBuilder builder, SxThemeBackgroundSettingsModel model)
    {
        builder.OpenElement(0, "div");
        // CombineClass comes from the base class; the panel passes its fixed root class to it.
        builder.AddAttribute(1, "class", CombineClass("sx-theme-background-settings"));
        builder.AddAttribute(2, "style", Style);
        builder.AddAttribute(3, "title", Title);
        // AdditionalAttributes are added after class, style and title. Under Blazor's
        // last-one-wins rule for duplicate attribute names, a caller-supplied class or style in
        // them would therefore replace these values. Moving this line above them would reverse
        // that precedence.
        builder.AddMultipleAttributes(4, AdditionalAttributes);
        builder.AddAttribute(5, ScopeAttribute);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "sx-theme-background-settings__scroll");
        builder.AddAttribute(8, ScopeAttribute);

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "sx-theme-background-settings__content");
        builder.AddAttribute(11, ScopeAttribute);

        // Preview
        builder.OpenElement(12, "section");
        // With no image, the string concatenation with null leaves "sx-theme-background-preview "
        // with a trailing space. With an image, the has-image modifier is appended.
        builder.AddAttribute(13, "class", "sx-theme-background-preview " + (model.Current.HasImage ? "sx-theme-background-preview--has-image" : null));
        // The inline style, presumably including the background image itself, is built by the
        // model, so the preview follows whatever the model reports as current.
        builder.AddAttribute(14, "style", model.GetPreviewStyle());
        builder.AddAttribute(15, ScopeAttribute);
        // Exactly one of two overlays can appear. Without an image the panel shows the empty-state
        // icon and text. With an image it shows a caption, but only when Attribution is not blank.
        // An image with a blank attribution shows nothing over the preview.
        if (!model.Current.HasImage)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "sx-theme-background-preview__empty");
            builder.AddAttribute(18, ScopeAttribute);
            builder.OpenComponent<SxIcon>(19);
            builder.AddComponentParameter(20, "Name", "image");
            builder.AddComponentParameter(21, "Class", "sx-theme-background-preview__icon");
            builder.CloseComponent();
            builder.OpenComponent<SxTypography>(22);
            builder.AddComponentParameter(23, "Variant", TypographyVariant.Muted);
            // Child content is a separate fragment with its own builder, so sequence 25 belongs to
            // that builder's numbering.
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(content => content.AddContent(25, L["ThemeBackground.Preview.Empty"])));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (!string.IsNullOrWhiteSpace(model.Current.Attribution))
        {
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "sx-theme-background-preview__caption");
            builder.AddAttribute(28, ScopeAttribute);
            builder.AddContent(29, model.Current.Attribution);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Enabled switch
        builder.OpenElement(30, "section");
        builder.AddAttribute(31, "class", "sx-theme-background-section");
        builder.AddAttribute(32, ScopeAttribute);
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "sx-theme-background-row sx-theme-background-row--switch");
        builder.AddAttribute(35, ScopeAttribute);
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "sx-theme-background-row__body");
        builder.AddAttribute(38, ScopeAttribute);
        builder.OpenComponent<SxTypography>(39);
        builder.AddComponentParameter(40, "Variant", TypographyVariant.SmallStrong);
        builder.AddAttribute(41, "ChildContent", (RenderFragment)(content => content.AddContent(42, L["ThemeBackground.Enabled"])));
        builder.CloseComponent();
        builder.OpenComponent<SxTypography>(43);
        builder.AddComponentParameter(44, "Variant", TypographyVariant.SmallMuted);
        builder.AddComponentParameter(45, "Class", "sx-theme-background-muted");
        builder.AddAttribute(46, "ChildContent", (RenderFragment)(content => content.AddContent(47, L["ThemeBackground.Enabled.Desc"])));
        builder.CloseComponent();
        builder.CloseElement();
        // Toggling calls model.OnEnabledChanged with the new bool. Creating the callback with this
        // as receiver routes the event through this component, so it is the component re-rendered
        // after the handler runs.
        builder.OpenComponent<SxSwitch>(48);
        builder.AddComponentParameter(49, "Value", model.Current.Enabled);
        builder.AddComponentParameter(50, "ValueChanged", EventCallback.Factory.Create<bool>(this, model.OnEnabledChanged));
        // The switch stays disabled until the model has a current image, so Enabled can only be
        // toggled here once there is something to show.
        builder.AddComponentParameter(51, "Disabled", !model.Current.HasImage);
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // Source tabs
        builder.OpenElement(52, "section");
        builder.AddAttribute(53, "class", "sx-theme-background-section");
        builder.AddAttribute(54, ScopeAttribute);
        builder.OpenComponent<SxTypography>(55);
        builder.AddComponentParameter(56, "Variant", TypographyVariant.SmallMuted);
        builder.AddComponentParameter(57, "Class", "sx-theme-background-field-label");
        builder.AddAttribute(58, "ChildContent", (RenderFragment)(content => content.AddContent(59, L["ThemeBackground.Source"])));
        builder.CloseComponent();
        builder.OpenElement(60, "div");
        // role="tablist" marks the three buttons as tabs for assistive tech. Their selected look
        // comes from model.GetSourceButtonAppearance rather than any state in this panel.
        builder.AddAttribute(61, "class", "sx-theme-background-source-tabs");
        builder.AddAttribute(62, "role", "tablist");
        builder.AddAttribute(63, ScopeAttribute);
        builder.OpenComponent<SxButton>(64);
        builder.AddComponentParameter(65, "Appearance", model.GetSourceButtonAppearance(ThemeBackgroundSourceKind.UserDefined));
        builder.AddComponentParameter(66, "IconStart", "image");
        // Each tab only calls SelectSource with its kind. The re-render then picks the matching
        // section below; the enum value alone decides which fields appear.
        builder.AddComponentParameter(67, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SelectSource(ThemeBackgroundSourceKind.UserDefined)));
        builder.AddAttribute(68, "ChildContent", (RenderFragment)(content => content.AddContent(69, L["ThemeBackground.Source.Image"])));
        builder.CloseComponent();
        builder.OpenComponent<SxButton>(70);
        builder.AddComponentParameter(71, "Appearance", model.GetSourceButtonAppearance(ThemeBackgroundSourceKind.ProviderDriven));
        builder.AddComponentParameter(72, "IconStart", "images");
        builder.AddComponentParameter(73, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SelectSource(ThemeBackgroundSourceKind.ProviderDriven)));
        builder.AddAttribute(74, "ChildContent", (RenderFragment)(content => content.AddContent(75, L["ThemeBackground.Source.Curated"])));
        builder.CloseComponent();
        builder.OpenComponent<SxButton>(76);
        builder.AddComponentParameter(77, "Appearance", model.GetSourceButtonAppearance(ThemeBackgroundSourceKind.Ai));
        builder.AddComponentParameter(78, "IconStart", "sparkles");
        builder.AddComponentParameter(79, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SelectSource(ThemeBackgroundSourceKind.Ai)));
        builder.AddAttribute(80, "ChildContent", (RenderFragment)(content => content.AddContent(81, L["ThemeBackground.Source.Ai"])));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // The three branches are exclusive and keyed on SelectedSource. A value matching none of
        // the three kinds draws no source section, though the status line below still renders.
        if (model.SelectedSource == ThemeBackgroundSourceKind.UserDefined)
        {
            builder.OpenElement(82, "section");
            builder.AddAttribute(83, "class", "sx-theme-background-section");
            builder.AddAttribute(84, ScopeAttribute);
            builder.OpenComponent<SxInput>(85);
            builder.AddComponentParameter(86, "Label", L["ThemeBackground.ImageUrl"]);
            builder.AddComponentParameter(87, "Placeholder", L["ThemeBackground.ImageUrl.Placeholder"]);
            builder.AddComponentParameter(88, "Value", model.ImageUrl);
            // Typing only updates model.ImageUrl through SetImageUrl. Nothing is applied until
            // Apply is clicked.
            builder.AddComponentParameter(89, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetImageUrl));
            builder.CloseComponent();
            builder.OpenElement(90, "div");
            builder.AddAttribute(91, "class", "sx-theme-background-actions");
            builder.AddAttribute(92, ScopeAttribute);
            builder.OpenComponent<SxButton>(93);
            builder.AddComponentParameter(94, "Appearance", ButtonAppearance.Primary);
            builder.AddComponentParameter(95, "IconStart", "check");
            // Apply is disabled while the URL is empty or whitespace, so this button never calls
            // SaveImageUrl with blank input.
            builder.AddComponentParameter(96, "Disabled", string.IsNullOrWhiteSpace(model.ImageUrl));
            builder.AddComponentParameter(97, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.SaveImageUrl));
            builder.AddAttribute(98, "ChildContent", (RenderFragment)(content => content.AddContent(99, L["ThemeBackground.Apply"])));
            builder.CloseComponent();
            builder.OpenComponent<SxButton>(100);
            builder.AddComponentParameter(101, "Appearance", ButtonAppearance.Secondary);
            builder.AddComponentParameter(102, "IconStart", "xmark");
            // The Clear button appears in each source section and calls the same
            // model.ClearBackground. In every case it is disabled while no current image exists.
            builder.AddComponentParameter(103, "Disabled", !model.Current.HasImage);
            builder.AddComponentParameter(104, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.ClearBackground));
            builder.AddAttribute(105, "ChildContent", (RenderFragment)(content => content.AddContent(106, L["ThemeBackground.Clear"])));
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenComponent<SxFileUpload>(107);
            // Accept narrows the browser's file picker to image MIME types. It is a picker hint,
            // so the model's handler still receives whatever file arrives.
            builder.AddComponentParameter(108, "Accept", "image/*");
            // The model's upload limit (2 MiB), a long constant as the parameter expects.
            builder.AddComponentParameter(109, "MaximumFileSize", SxThemeBackgroundSettingsModel.MaximumUploadSize);
            // Only args.File, the single-file accessor, is forwarded. The async model handler is
            // wrapped in an EventCallback, so the panel re-renders after the returned task
            // completes.
            builder.AddComponentParameter(110, "OnFilesChanged", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, args => model.OnFileSelectedAsync(args.File)));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (model.SelectedSource == ThemeBackgroundSourceKind.ProviderDriven)
        {
            builder.OpenElement(111, "section");
            builder.AddAttribute(112, "class", "sx-theme-background-section");
            builder.AddAttribute(113, ScopeAttribute);
            // With no curated providers, this section shows only a message: no select, no Refresh
            // button and no Clear button. Clearing then needs another source tab.
            if (model.CuratedProviderIds.Count == 0)
            {
                builder.OpenComponent<SxTypography>(114);
                builder.AddComponentParameter(115, "Variant", TypographyVariant.Muted);
                builder.AddComponentParameter(116, "Class", "sx-theme-background-muted");
                builder.AddAttribute(117, "ChildContent", (RenderFragment)(content => content.AddContent(118, L["ThemeBackground.NoProvider"])));
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<SxSelect<string>>(119);
                builder.AddComponentParameter(120, "Label", L["ThemeBackground.Provider"]);
                // The curated select and the AI select both bind model.ProviderId and report
                // changes through OnProviderChanged. A provider chosen in one section is therefore
                // the value the other section shows.
                builder.AddComponentParameter(121, "Value", model.ProviderId);
                builder.AddComponentParameter(122, "ValueChanged", EventCallback.Factory.Create<string>(this, model.OnProviderChanged));
                builder.AddComponentParameter(123, "Options", model.CuratedProviderIds);
                // Options are raw provider ids. GetProviderLabel maps each id to its display text,
                // and AllowClear false stops the user from emptying the selection through the
                // select.
                builder.AddComponentParameter(124, "LabelSelector", new Func<string, string>(model.GetProviderLabel));
                builder.AddComponentParameter(125, "AllowClear", false);
                builder.CloseComponent();
                builder.OpenComponent<SxTypography>(126);
                builder.AddComponentParameter(127, "Variant", TypographyVariant.SmallMuted);
                builder.AddComponentParameter(128, "Class", "sx-theme-background-muted");
                // The description text comes entirely from the model and presumably follows the
                // currently selected ProviderId.
                builder.AddAttribute(129, "ChildContent", (RenderFragment)(content => content.AddContent(130, model.GetProviderDescription())));
                builder.CloseComponent();
                builder.OpenElement(131, "div");
                builder.AddAttribute(132, "class", "sx-theme-background-actions");
                builder.AddAttribute(133, ScopeAttribute);
                builder.OpenComponent<SxButton>(134);
                builder.AddComponentParameter(135, "Appearance", ButtonAppearance.Primary);
                builder.AddComponentParameter(136, "IconStart", "arrows-rotate");
                // Loading is bound to model.Refreshing. The AI Generate button binds the same flag
                // and calls the same RefreshProviderImage, so a refresh in progress shows as
                // loading in whichever section is visible.
                builder.AddComponentParameter(137, "Loading", model.Refreshing);
                builder.AddComponentParameter(138, "LoadingText", L["ThemeBackground.Refreshing"]);
                // Refresh is disabled only on a blank ProviderId. Whether a refresh is already
                // running is shown through Loading, not through Disabled.
                builder.AddComponentParameter(139, "Disabled", string.IsNullOrWhiteSpace(model.ProviderId));
                builder.AddComponentParameter(140, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.RefreshProviderImage));
                builder.AddAttribute(141, "ChildContent", (RenderFragment)(content => content.AddContent(142, L["ThemeBackground.Refresh"])));
                builder.CloseComponent();
                builder.OpenComponent<SxButton>(143);
                builder.AddComponentParameter(144, "Appearance", ButtonAppearance.Secondary);
                builder.AddComponentParameter(145, "IconStart", "xmark");
                builder.AddComponentParameter(146, "Disabled", !model.Current.HasImage);
                builder.AddComponentParameter(147, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.ClearBackground));
                builder.AddAttribute(148, "ChildContent", (RenderFragment)(content => content.AddContent(149, L["ThemeBackground.Clear"])));
                builder.CloseComponent();
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (model.SelectedSource == ThemeBackgroundSourceKind.Ai)
        {
            builder.OpenElement(150, "section");
            builder.AddAttribute(151, "class", "sx-theme-background-section");
            builder.AddAttribute(152, ScopeAttribute);
            builder.OpenComponent<SxTextArea>(153);
            builder.AddComponentParameter(154, "Label", L["ThemeBackground.Prompt"]);
            builder.AddComponentParameter(155, "Placeholder", L["ThemeBackground.Prompt.Placeholder"]);
            builder.AddComponentParameter(156, "Rows", 4);
            builder.AddComponentParameter(157, "Resize", TextAreaResize.Vertical);
            builder.AddComponentParameter(158, "Value", model.Prompt);
            builder.AddComponentParameter(159, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetPrompt));
            builder.CloseComponent();
            // The provider select and the Generate button appear only when AI providers exist.
            // Without them the section still offers the prompt box, the generated-URL field, Save
            // and Clear, so a URL obtained elsewhere can be pasted and saved.
            if (model.AiProviderIds.Count > 0)
            {
                builder.OpenComponent<SxSelect<string>>(160);
                builder.AddComponentParameter(161, "Label", L["ThemeBackground.Provider"]);
                builder.AddComponentParameter(162, "Value", model.ProviderId);
                builder.AddComponentParameter(163, "ValueChanged", EventCallback.Factory.Create<string>(this, model.OnProviderChanged));
                builder.AddComponentParameter(164, "Options", model.AiProviderIds);
                builder.AddComponentParameter(165, "LabelSelector", new Func<string, string>(model.GetProviderLabel));
                builder.AddComponentParameter(166, "AllowClear", false);
                builder.CloseComponent();
            }
            builder.OpenComponent<SxInput>(167);
            builder.AddComponentParameter(168, "Label", L["ThemeBackground.GeneratedUrl"]);
            builder.AddComponentParameter(169, "Placeholder", L["ThemeBackground.GeneratedUrl.Placeholder"]);
            // GeneratedUrl is editable by hand through SetGeneratedUrl, not just filled in by
            // generation. Save uses whatever text is in the field at the time.
            builder.AddComponentParameter(170, "Value", model.GeneratedUrl);
            builder.AddComponentParameter(171, "ValueChanged", EventCallback.Factory.Create<string>(this, model.SetGeneratedUrl));
            builder.CloseComponent();
            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "class", "sx-theme-background-actions");
            builder.AddAttribute(174, ScopeAttribute);
            if (model.AiProviderIds.Count > 0)
            {
                builder.OpenComponent<SxButton>(175);
                builder.AddComponentParameter(176, "Appearance", ButtonAppearance.Primary);
                builder.AddComponentParameter(177, "IconStart", "wand-magic-sparkles");
                builder.AddComponentParameter(178, "Loading", model.Refreshing);
                builder.AddComponentParameter(179, "LoadingText", L["ThemeBackground.Generating"]);
                // Generate is gated on a non-blank prompt only. It is not gated on ProviderId,
                // unlike Refresh in the curated section, although both call RefreshProviderImage.
                builder.AddComponentParameter(180, "Disabled", string.IsNullOrWhiteSpace(model.Prompt));
                builder.AddComponentParameter(181, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.RefreshProviderImage));
                builder.AddAttribute(182, "ChildContent", (RenderFragment)(content => content.AddContent(183, L["ThemeBackground.Generate"])));
                builder.CloseComponent();
            }
            builder.OpenComponent<SxButton>(184);
            builder.AddComponentParameter(185, "Appearance", ButtonAppearance.Primary);
            builder.AddComponentParameter(186, "IconStart", "check");
            // Save is disabled on a blank GeneratedUrl, mirroring the Apply rule for the image
            // URL.
            builder.AddComponentParameter(187, "Disabled", string.IsNullOrWhiteSpace(model.GeneratedUrl));
            builder.AddComponentParameter(188, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.SaveGeneratedUrl));
            builder.AddAttribute(189, "ChildContent", (RenderFragment)(content => content.AddContent(190, L["ThemeBackground.SaveGenerated"])));
            builder.CloseComponent();
            builder.OpenComponent<SxButton>(191);
            builder.AddComponentParameter(192, "Appearance", ButtonAppearance.Secondary);
            builder.AddComponentParameter(193, "IconStart", "xmark");
            builder.AddComponentParameter(194, "Disabled", !model.Current.HasImage);
            builder.AddComponentParameter(195, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.ClearBackground));
            builder.AddAttribute(196, "ChildContent", (RenderFragment)(content => content.AddContent(197, L["ThemeBackground.Clear"])));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The status line sits after all source sections, inside the content div, and renders only
        // for a non-blank message. StatusIsSuccess picks the success or error class. A true flag
        // with an error text would still be styled as success.
        if (!string.IsNullOrWhiteSpace(model.StatusMessage))
        {
            builder.OpenComponent<SxTypography>(198);
            builder.AddComponentParameter(199, "Variant", TypographyVariant.SmallMuted);
            builder.AddComponentParameter(200, "Class", model.StatusIsSuccess ? "sx-theme-background-status--success" : "sx-theme-background-status--error");
            builder.AddAttribute(201, "ChildContent", (RenderFragment)(content => content.AddContent(202, model.StatusMessage)));
            builder.CloseComponent();
        }

        // These three closes end the content, scroll and root divs in reverse order of opening.
        // Every Open* in RenderPanel must be balanced by a Close* before this point, or the frame
        // tree is malformed.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
