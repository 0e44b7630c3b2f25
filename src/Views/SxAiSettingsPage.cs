/*
 * Renders the AI settings screen as three tabs: general permission options, a list of engine
 * providers grouped into sections, and an "other" tab with a single message. A status bar can
 * appear below the tabs. All data comes from an SxAiSettingsModel that an SxModelHost keyed
 * "ai-settings" passes to a render fragment. Each control reads its current value from the model
 * or its AiConfig on every render, and writes changes back through model methods in event
 * callbacks created with this page as receiver. Provider cards switch between a collapsed summary
 * and an expanded body according to model.IsExpanded. The page keeps the model it last rendered in
 * a field so that, after its first render, it can call BeginBrowserContextInitialization on it.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BrinoRex.Blazor.Components;
using BrinoRex.Core.Services;
using BrinoRex.Core;

namespace BrinoRex.App.Views;

/// <summary>
/// Component that writes its render tree by hand. BuildRenderTree emits all markup through
/// RenderTreeBuilder calls, and OnAfterRender makes the one-time initialization call. The page
/// keeps no settings of its own: everything it shows or edits is read from, or written to, the
/// model the host supplies.
/// </summary>
public class SxAiSettingsPage : SxComponentBase
{
    /// <summary>
    /// Holds the model instance from the most recent run of the render fragment. It is declared
    /// non-nullable, but null! only silences the compiler, so it is really null until the host
    /// first invokes ChildContent. That is why OnAfterRender reads it with the null-conditional
    /// operator.
    /// </summary>
    private SxAiSettingsModel _model = null!;

    /// <summary>
    /// Localizer for every visible label, caption, placeholder and tooltip on the page. Keys are
    /// looked up with the indexer, and the working-directory help text also passes an extra
    /// argument. A missing or renamed key changes the text shown, not the page structure.
    /// </summary>
    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    [Parameter]
    public EventCallback OnBack { get; set; }

    /// <summary>
    /// Builds the whole page in one pass: model host, page div, tabs (general, engines, other),
    /// then an optional status bar. Each nested RenderFragment lambda gets its own builder. Every
    /// Open call must be matched by a Close call on that same builder, at the same nesting level;
    /// one extra or missing Close moves every later frame under the wrong parent. Sequence numbers
    /// are literal and follow source order. Reusing a number for two call sites, or computing
    /// numbers at run time, makes the diff match the wrong frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The host receives the key "ai-settings" and a RenderFragment<SxAiSettingsModel>. It
        // calls that fragment with a model instance, so nothing inside the lambda runs until the
        // host renders its child content.
        builder.OpenComponent<SxModelHost<SxAiSettingsModel>>(0);
        builder.AddComponentParameter(1, "ModelKey", "ai-settings");
        // AddComponentParameter takes an object, so the lambda needs the explicit cast to
        // RenderFragment<SxAiSettingsModel> to get a delegate type at all.
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment<SxAiSettingsModel>)(model =>
        {
            // The outer lambda receives the model, and the inner lambda is the RenderFragment that
            // writes frames. The callbacks below close over this model parameter, not over the
            // _model field, so they act on the instance that was rendered.
            return pageContent =>
            {
                // Assigned on every run of the fragment so OnAfterRender can reach the model. The
                // render tree itself uses only the local parameter.
                _model = model;

                pageContent.OpenElement(3, "div");
                pageContent.AddAttribute(4, "class", "sx-ai-settings-page");
                // AddAttribute with only a name adds a value-less attribute. Every HTML element
                // opened on this page gets brinorex-app this way; the child components such as
                // SxTabs or SxTypography are not given it.
                pageContent.AddAttribute(5, "brinorex-app");

                pageContent.OpenComponent<SxTabs>(6);
                pageContent.AddComponentParameter(7, "Class", "sx-ai-settings-tabs");
                pageContent.AddComponentParameter(8, "ContentClass", "sx-ai-settings-tabs-content");
                // The same id is passed on every render, and it matches the Id of the second
                // panel, so the engines tab is the one requested as active rather than the first,
                // general tab.
                pageContent.AddComponentParameter(9, "ActiveTabId", "ai-settings-engines");
                pageContent.AddComponentParameter(10, "ChildContent", (RenderFragment)(tabsContent =>
                {
                    // General tab: a permission section heading and description, then two fields,
                    // a write-confirmation switch and a sensitivity-level select. Its elements
                    // nest as scroll div, then content div, then section and field divs. They are
                    // closed in reverse order at the end of this lambda.
                    tabsContent.OpenComponent<SxTabPanel>(11);
                    tabsContent.AddComponentParameter(12, "Id", "ai-settings-general");
                    // Tab labels are looked up on each render of the tabs fragment, so they follow
                    // whatever the localizer returns at that moment.
                    tabsContent.AddComponentParameter(13, "Label", L["AiSettings.Tab.General"]);
                    tabsContent.AddComponentParameter(14, "ChildContent", (RenderFragment)(generalTabContent =>
                    {
                        generalTabContent.OpenElement(15, "div");
                        generalTabContent.AddAttribute(16, "class", "sx-ai-settings-scroll");
                        generalTabContent.AddAttribute(17, "brinorex-app");

                        generalTabContent.OpenElement(18, "div");
                        generalTabContent.AddAttribute(19, "class", "sx-ai-settings-content");
                        generalTabContent.AddAttribute(20, "brinorex-app");

                        generalTabContent.OpenElement(21, "div");
                        generalTabContent.AddAttribute(22, "class", "sx-ai-permission-section");
                        generalTabContent.AddAttribute(23, "brinorex-app");

                        generalTabContent.OpenComponent<SxTypography>(24);
                        generalTabContent.AddComponentParameter(25, "Variant", TypographyVariant.Body);
                        generalTabContent.AddComponentParameter(26, "Class", "sx-ai-section-title");
                        generalTabContent.AddComponentParameter(27, "ChildContent", (RenderFragment)(permissionTitleContent =>
                        {
                            permissionTitleContent.AddContent(28, L["AiSettings.Permission.Section"]);
                        }));
                        generalTabContent.CloseComponent();

                        // Literal whitespace between the title and the description. Markup nodes
                        // like this take a sequence number of their own, the same as any other
                        // frame, and the diff tracks them that way.
                        generalTabContent.AddMarkupContent(29, "\n                                ");

                        generalTabContent.OpenComponent<SxTypography>(30);
                        generalTabContent.AddComponentParameter(31, "Variant", TypographyVariant.Caption);
                        generalTabContent.AddComponentParameter(32, "Class", "sx-ai-section-desc");
                        generalTabContent.AddComponentParameter(33, "ChildContent", (RenderFragment)(permissionDescriptionContent =>
                        {
                            permissionDescriptionContent.AddContent(34, L["AiSettings.Permission.Section.Description"]);
                        }));
                        generalTabContent.CloseComponent();

                        // Closes the section div. The two field divs that follow are its siblings
                        // inside the content div, not its children.
                        generalTabContent.CloseElement();

                        generalTabContent.AddMarkupContent(35, "\n\n                            ");

                        generalTabContent.OpenElement(36, "div");
                        generalTabContent.AddAttribute(37, "class", "sx-ai-permission-field");
                        // Fixed test id for locating this field in the rendered DOM. The provider
                        // cards use the same attribute with the provider id appended.
                        generalTabContent.AddAttribute(38, "data-testid", "sx-ai-settings-confirm-writes");
                        generalTabContent.AddAttribute(39, "brinorex-app");

                        generalTabContent.OpenElement(40, "div");
                        generalTabContent.AddAttribute(41, "class", "sx-ai-permission-field-head");
                        generalTabContent.AddAttribute(42, "brinorex-app");

                        generalTabContent.OpenComponent<SxSwitch>(43);
                        // Two-way binding by hand: Value is read from model.ConfirmWrites on every
                        // render, and ValueChanged writes the new bool straight back into that
                        // property. Because the callback is created with this page as receiver,
                        // the event goes through this page's event handling.
                        generalTabContent.AddComponentParameter(44, "Value", model.ConfirmWrites);
                        generalTabContent.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => model.ConfirmWrites = v));
                        generalTabContent.AddComponentParameter(46, "Label", L["AiSettings.Permission.ConfirmWrites"]);
                        // The same localized string is used for the visible label and for the
                        // aria-label, so both change together when the key's text changes.
                        generalTabContent.AddComponentParameter(47, "AriaLabel", L["AiSettings.Permission.ConfirmWrites"]);
                        generalTabContent.CloseComponent();

                        generalTabContent.CloseElement();

                        generalTabContent.AddMarkupContent(48, "\n                                ");

                        generalTabContent.OpenComponent<SxTypography>(49);
                        generalTabContent.AddComponentParameter(50, "Variant", TypographyVariant.Caption);
                        generalTabContent.AddComponentParameter(51, "Class", "sx-ai-field-help");
                        generalTabContent.AddComponentParameter(52, "ChildContent", (RenderFragment)(confirmWritesHelpContent =>
                        {
                            confirmWritesHelpContent.AddContent(53, L["AiSettings.Permission.ConfirmWrites.Caption"]);
                        }));
                        generalTabContent.CloseComponent();

                        generalTabContent.CloseElement();

                        generalTabContent.AddMarkupContent(54, "\n\n                            ");

                        // Second field: a caption label, the level select and a help caption, all
                        // inside one field div closed after the help text.
                        generalTabContent.OpenElement(55, "div");
                        generalTabContent.AddAttribute(56, "class", "sx-ai-permission-field");
                        generalTabContent.AddAttribute(57, "data-testid", "sx-ai-settings-sensitive-level");
                        generalTabContent.AddAttribute(58, "brinorex-app");

                        generalTabContent.OpenComponent<SxTypography>(59);
                        generalTabContent.AddComponentParameter(60, "Variant", TypographyVariant.Caption);
                        generalTabContent.AddComponentParameter(61, "Class", "sx-ai-field-label");
                        generalTabContent.AddComponentParameter(62, "ChildContent", (RenderFragment)(sensitiveLevelLabelContent =>
                        {
                            sensitiveLevelLabelContent.AddContent(63, L["AiSettings.Permission.SensitiveLevel"]);
                        }));
                        generalTabContent.CloseComponent();

                        generalTabContent.AddMarkupContent(64, "\n                                ");

                        // Select over the BrinoRexAgentSensitiveConfirmLevel values. The option
                        // list comes from model.SensitiveLevelOptions, the text per option from
                        // model.GetSensitiveLevelLabel, and a chosen value is written back to
                        // model.SensitiveLevel.
                        generalTabContent.OpenComponent<SxSelect<BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSensitiveConfirmLevel>>(65);
                        generalTabContent.AddComponentParameter(66, "Value", model.SensitiveLevel);
                        generalTabContent.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSensitiveConfirmLevel>(this, v => model.SensitiveLevel = v));
                        generalTabContent.AddComponentParameter(68, "Options", model.SensitiveLevelOptions);
                        // A method group has no type of its own, so it is cast to Func<level,
                        // string> before being boxed into the parameter object.
                        generalTabContent.AddComponentParameter(69, "LabelSelector", (Func<BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSensitiveConfirmLevel, string>)model.GetSensitiveLevelLabel);
                        // With AllowClear false, the select is not asked to offer a cleared state,
                        // so the user can only move between the listed levels.
                        generalTabContent.AddComponentParameter(70, "AllowClear", false);
                        generalTabContent.AddComponentParameter(71, "Class", "sx-ai-sensitive-level-select");
                        generalTabContent.CloseComponent();

                        generalTabContent.AddMarkupContent(72, "\n                                ");

                        generalTabContent.OpenComponent<SxTypography>(73);
                        generalTabContent.AddComponentParameter(74, "Variant", TypographyVariant.Caption);
                        generalTabContent.AddComponentParameter(75, "Class", "sx-ai-field-help");
                        generalTabContent.AddComponentParameter(76, "ChildContent", (RenderFragment)(sensitiveLevelHelpContent =>
                        {
                            sensitiveLevelHelpContent.AddContent(77, L["AiSettings.Permission.SensitiveLevel.Caption"]);
                        }));
                        generalTabContent.CloseComponent();

                        // These three closes end the sensitive-level field div, the content div
                        // and the scroll div, in that order, and balance the three divs opened at
                        // the start of this tab.
                        generalTabContent.CloseElement();

                        generalTabContent.CloseElement();

                        generalTabContent.CloseElement();
                    }));
                    tabsContent.CloseComponent();

                    tabsContent.AddMarkupContent(78, "\n\n                ");

                    // Engines tab: for each engine group, an optional header block, then one card
                    // per provider. Cards carry no key, so the diff lines them up by position
                    // within the loop. The flags that change a card's look (isDefault, isExpanded)
                    // are recomputed from the model on every render.
                    tabsContent.OpenComponent<SxTabPanel>(79);
                    tabsContent.AddComponentParameter(80, "Id", "ai-settings-engines");
                    tabsContent.AddComponentParameter(81, "Label", L["AiSettings.Tab.Engines"]);
                    tabsContent.AddComponentParameter(82, "ChildContent", (RenderFragment)(enginesTabContent =>
                    {
                        enginesTabContent.OpenElement(83, "div");
                        enginesTabContent.AddAttribute(84, "class", "sx-ai-settings-scroll");
                        enginesTabContent.AddAttribute(85, "brinorex-app");

                        enginesTabContent.OpenElement(86, "div");
                        enginesTabContent.AddAttribute(87, "class", "sx-ai-settings-content");
                        enginesTabContent.AddAttribute(88, "brinorex-app");
                        // Groups and providers are drawn in the order the model enumerates them.
                        // Reusing the same sequence numbers on every loop iteration is expected
                        // inside loops; the diff tells the iterations apart by their position.
                        foreach (var group in model.EngineGroups)
                        {
                            // ShowHeader only controls the title and description block. The
                            // group's providers are listed after it whether or not the header is
                            // shown.
                            if (group.ShowHeader)
                            {
                                enginesTabContent.OpenElement(89, "div");
                                enginesTabContent.AddAttribute(90, "class", "sx-ai-engine-section");
                                enginesTabContent.AddAttribute(91, "brinorex-app");

                                enginesTabContent.OpenComponent<SxTypography>(92);
                                enginesTabContent.AddComponentParameter(93, "Variant", TypographyVariant.Body);
                                enginesTabContent.AddComponentParameter(94, "Class", "sx-ai-section-title");
                                enginesTabContent.AddComponentParameter(95, "ChildContent", (RenderFragment)(groupTitleContent =>
                                {
                                    groupTitleContent.AddContent(96, group.Title);
                                }));
                                enginesTabContent.CloseComponent();

                                enginesTabContent.AddMarkupContent(97, "\n                                        ");

                                enginesTabContent.OpenComponent<SxTypography>(98);
                                enginesTabContent.AddComponentParameter(99, "Variant", TypographyVariant.Caption);
                                enginesTabContent.AddComponentParameter(100, "Class", "sx-ai-section-desc");
                                enginesTabContent.AddComponentParameter(101, "ChildContent", (RenderFragment)(groupDescriptionContent =>
                                {
                                    groupDescriptionContent.AddContent(102, group.Description);
                                }));
                                enginesTabContent.CloseComponent();

                                enginesTabContent.CloseElement();
                            }

                            // Each card has a clickable header (caret, name, engine-kind badge,
                            // then either default controls or a collapsed summary). When expanded,
                            // it also has a body with the provider's settings below the header.
                            foreach (var provider in group.Providers)
                            {
                                // Copied into a local inside each iteration so every lambda below
                                // captures this card's own id. For a provider with Id "x", the
                                // toggle, set-default, model, path, key and endpoint callbacks of
                                // that card all act on "x".
                                string pid = provider.Id;
                                // Uses an ordinal, case-sensitive string comparison. A provider
                                // counts as default only when its Id equals
                                // AiConfig.DefaultProviderId exactly; a null default id matches no
                                // provider with a non-null Id.
                                bool isDefault = pid == model.AiConfig.DefaultProviderId;
                                bool isExpanded = model.IsExpanded(pid);

                                enginesTabContent.OpenElement(103, "div");
                                // The class list is built from the two flags. Example: a default,
                                // collapsed card gives "sx-ai-provider-card
                                // sx-ai-provider-selected ", and a card with neither flag gives
                                // "sx-ai-provider-card  ". The leftover spaces add no classes.
                                enginesTabContent.AddAttribute(104, "class", $"sx-ai-provider-card {(isDefault ? "sx-ai-provider-selected" : "")} {(isExpanded ? "expanded" : "")}");
                                // Test id with the raw provider id appended; for pid "x" it reads
                                // sx-ai-settings-page-provider-x.
                                enginesTabContent.AddAttribute(105, "data-testid", $"sx-ai-settings-page-provider-{pid}");
                                enginesTabContent.AddAttribute(106, "brinorex-app");

                                enginesTabContent.OpenElement(107, "div");
                                enginesTabContent.AddAttribute(108, "class", $"sx-ai-provider-header {(isDefault ? "sx-ai-provider-header--default" : "")}");
                                // Clicking anywhere in the header flips the card through
                                // model.ToggleExpand(pid). This overload ignores the
                                // MouseEventArgs. Controls placed inside the header stop click
                                // propagation, so using them does not also toggle the card.
                                enginesTabContent.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.ToggleExpand(pid)));
                                enginesTabContent.AddAttribute(110, "brinorex-app");

                                enginesTabContent.OpenElement(111, "div");
                                enginesTabContent.AddAttribute(112, "class", "sx-ai-provider-name");
                                enginesTabContent.AddAttribute(113, "brinorex-app");

                                enginesTabContent.OpenElement(114, "span");
                                // The caret rotates through CSS only. The sx-ai-caret--expanded
                                // modifier follows the same isExpanded flag as the card and header
                                // classes.
                                enginesTabContent.AddAttribute(115, "class", $"sx-ai-caret {(isExpanded ? "sx-ai-caret--expanded" : "")}");
                                enginesTabContent.AddAttribute(116, "brinorex-app");

                                enginesTabContent.OpenComponent<SxIcon>(117);
                                enginesTabContent.AddComponentParameter(118, "Name", "caret-down");
                                enginesTabContent.AddComponentParameter(119, "Size", IconSize.Small);
                                enginesTabContent.AddComponentParameter(120, "IconStyle", IconStyle.Regular);
                                enginesTabContent.CloseComponent();

                                enginesTabContent.CloseElement();

                                enginesTabContent.AddMarkupContent(121, "\n                                                ");

                                // The provider's display name comes from the descriptor as is; it
                                // is not looked up in the localizer.
                                enginesTabContent.OpenComponent<SxTypography>(122);
                                enginesTabContent.AddComponentParameter(123, "Variant", TypographyVariant.Body);
                                enginesTabContent.AddComponentParameter(124, "ChildContent", (RenderFragment)(providerNameContent =>
                                {
                                    providerNameContent.AddContent(125, provider.Name);
                                }));
                                enginesTabContent.CloseComponent();

                                enginesTabContent.AddMarkupContent(126, "\n                                                ");

                                enginesTabContent.OpenComponent<SxTypography>(127);
                                enginesTabContent.AddComponentParameter(128, "Variant", TypographyVariant.Caption);
                                enginesTabContent.AddComponentParameter(129, "Class", "sx-ai-kind-badge");
                                enginesTabContent.AddComponentParameter(130, "ChildContent", (RenderFragment)(kindBadgeContent =>
                                {
                                    // The badge text is chosen by provider.IsAgent alone: agent
                                    // engines get the agent label and every other provider gets
                                    // the API label.
                                    kindBadgeContent.AddContent(131, provider.IsAgent ? L["AiSettings.AgentEngine"] : L["AiSettings.ApiEngine"]);
                                }));
                                enginesTabContent.CloseComponent();

                                enginesTabContent.CloseElement();

                                // Header tail when expanded: a non-default provider gets a Set as
                                // default button, and the default provider gets a badge instead.
                                // The button is never offered on the card that already matches
                                // DefaultProviderId.
                                if (isExpanded)
                                {
                                    if (!isDefault)
                                    {
                                        enginesTabContent.OpenElement(132, "span");
                                        // The span stops the click from bubbling to the header's
                                        // onclick. Without it, pressing the button would also run
                                        // ToggleExpand and collapse the card.
                                        enginesTabContent.AddEventStopPropagationAttribute(133, "onclick", true);
                                        enginesTabContent.AddAttribute(134, "brinorex-app");
                                        enginesTabContent.OpenComponent<SxButton>(135);
                                        enginesTabContent.AddComponentParameter(136, "Variant", "ButtonVariant.Subtle");
                                        enginesTabContent.AddComponentParameter(137, "Size", ControlSize.Small);
                                        // Only this card's captured pid is passed. Clearing the
                                        // previous default is up to the model, and this page just
                                        // re-reads DefaultProviderId on the next render.
                                        enginesTabContent.AddComponentParameter(138, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetDefaultProvider(pid)));
                                        enginesTabContent.AddComponentParameter(139, "ChildContent", (RenderFragment)(setAsDefaultContent =>
                                        {
                                            setAsDefaultContent.AddContent(140, L["AiSettings.SetAsDefault"]);
                                        }));
                                        enginesTabContent.CloseComponent();

                                        enginesTabContent.CloseElement();
                                    }
                                    else
                                    {
                                        enginesTabContent.OpenComponent<SxTypography>(141);
                                        enginesTabContent.AddComponentParameter(142, "Variant", TypographyVariant.Caption);
                                        enginesTabContent.AddComponentParameter(143, "Class", "sx-ai-default-badge");
                                        enginesTabContent.AddComponentParameter(144, "ChildContent", (RenderFragment)(defaultBadgeContent =>
                                        {
                                            defaultBadgeContent.AddContent(145, L["AiSettings.Default"]);
                                        }));
                                        enginesTabContent.CloseComponent();
                                    }
                                }
                                else
                                {
                                    // Header tail when collapsed: a compact model summary and a
                                    // status icon. The div stops click propagation so that opening
                                    // the inline model dropdown does not toggle the card.
                                    enginesTabContent.OpenElement(146, "div");
                                    enginesTabContent.AddAttribute(147, "class", "sx-ai-summary");
                                    enginesTabContent.AddEventStopPropagationAttribute(148, "onclick", true);
                                    enginesTabContent.AddAttribute(149, "brinorex-app");

                                    // Read once per card and reused by both summary branches,
                                    // including the text fragment that captures it.
                                    string currentModel = model.GetCurrentModel(provider);
                                    // Three cases. A non-empty model list gives an inline
                                    // dropdown. No list but a non-empty current model gives plain
                                    // text. Anything else shows no model. HasModel false skips
                                    // both. Example: Models empty and current model "m1" renders
                                    // the caption "m1".
                                    if (provider.HasModel && provider.Models.Count > 0)
                                    {
                                        enginesTabContent.OpenComponent<SxSelect<string>>(150);
                                        enginesTabContent.AddComponentParameter(151, "Value", currentModel);
                                        // The null-forgiving v! only silences the nullable
                                        // warning. A null value coming from the select still
                                        // reaches SetModel unchanged.
                                        enginesTabContent.AddComponentParameter(152, "ValueChanged", EventCallback.Factory.Create<string>(this, v => model.SetModel(pid, v!)));
                                        enginesTabContent.AddComponentParameter(153, "Options", provider.Models);
                                        enginesTabContent.AddComponentParameter(154, "Compact", true);
                                        enginesTabContent.AddComponentParameter(155, "Borderless", true);
                                        enginesTabContent.AddComponentParameter(156, "AllowClear", false);
                                        enginesTabContent.AddComponentParameter(157, "Class", "sx-ai-summary-select");
                                        enginesTabContent.CloseComponent();
                                    }
                                    else if (provider.HasModel && !string.IsNullOrEmpty(currentModel))
                                    {
                                        enginesTabContent.OpenComponent<SxTypography>(158);
                                        enginesTabContent.AddComponentParameter(159, "Variant", TypographyVariant.Caption);
                                        enginesTabContent.AddComponentParameter(160, "Class", "sx-ai-summary-model");
                                        enginesTabContent.AddComponentParameter(161, "ChildContent", (RenderFragment)(summaryModelContent =>
                                        {
                                            summaryModelContent.AddContent(162, currentModel);
                                        }));
                                        enginesTabContent.CloseComponent();
                                    }

                                    // Status icon: agents get a terminal icon whose tooltip and
                                    // colour class come from GetAgentStatus. API providers that
                                    // take a key get a key icon, marked active when a non-empty
                                    // key is stored. A provider that is neither shows no icon.
                                    if (provider.IsAgent)
                                    {
                                        var status = model.GetAgentStatus(provider);
                                        enginesTabContent.OpenComponent<SxIcon>(163);
                                        enginesTabContent.AddComponentParameter(164, "Name", "terminal");
                                        enginesTabContent.AddComponentParameter(165, "Title", model.GetAgentStatusText(status));
                                        enginesTabContent.AddComponentParameter(166, "Class", status.IsAvailable ? "sx-ai-agent-icon--active" : "sx-ai-agent-icon--inactive");
                                        enginesTabContent.CloseComponent();
                                    }
                                    else if (provider.HasApiKey)
                                    {
                                        // Only presence is checked here. The key itself is not
                                        // rendered in the collapsed summary.
                                        bool hasKey = !string.IsNullOrEmpty(model.AiConfig.GetApiKey(pid));
                                        enginesTabContent.OpenComponent<SxIcon>(167);
                                        enginesTabContent.AddComponentParameter(168, "Name", "key");
                                        enginesTabContent.AddComponentParameter(169, "Class", hasKey ? "sx-ai-key-icon--active" : "sx-ai-key-icon--inactive");
                                        enginesTabContent.CloseComponent();
                                    }

                                    enginesTabContent.CloseElement();
                                }

                                // Closes the header div. The body below is a sibling of the header
                                // inside the card, so clicks in the body never reach the header's
                                // toggle handler.
                                enginesTabContent.CloseElement();

                                if (isExpanded)
                                {
                                    // Expanded body. Which fields appear depends on the provider's
                                    // Has* flags and on IsAgent; the help link and the endpoint
                                    // field follow whichever branch ran.
                                    enginesTabContent.OpenElement(170, "div");
                                    enginesTabContent.AddAttribute(171, "class", "sx-ai-provider-body");
                                    enginesTabContent.AddAttribute(172, "brinorex-app");

                                    // Model field for any provider with HasModel; agents label it
                                    // as a profile instead. The combobox takes its suggestions
                                    // from provider.Models, and a null current model is shown as
                                    // an empty string.
                                    if (provider.HasModel)
                                    {
                                        enginesTabContent.OpenComponent<SxTypography>(173);
                                        enginesTabContent.AddComponentParameter(174, "Variant", TypographyVariant.Caption);
                                        enginesTabContent.AddComponentParameter(175, "Class", "sx-ai-field-label");
                                        enginesTabContent.AddComponentParameter(176, "ChildContent", (RenderFragment)(modelLabelContent =>
                                        {
                                            modelLabelContent.AddContent(177, provider.IsAgent ? L["AiSettings.AgentProfile"] : L["AiSettings.Model"]);
                                        }));
                                        enginesTabContent.CloseComponent();

                                        enginesTabContent.AddMarkupContent(178, "\n                                                    ");

                                        enginesTabContent.OpenComponent<SxCombobox<string>>(179);
                                        enginesTabContent.AddComponentParameter(180, "Value", model.GetCurrentModel(provider) ?? "");
                                        enginesTabContent.AddComponentParameter(181, "ValueChanged", EventCallback.Factory.Create<string>(this, v => model.SetModel(pid, v!)));
                                        enginesTabContent.AddComponentParameter(182, "Items", provider.Models);
                                        enginesTabContent.AddComponentParameter(183, "Placeholder", L["AiSettings.Model.Placeholder"]);
                                        enginesTabContent.CloseComponent();
                                    }

                                    // Agent providers get a status message, then optional command
                                    // path, working directory and permission mode fields, each
                                    // behind its own Has* flag. Only non-agent providers with
                                    // HasApiKey reach the key controls in the else branch.
                                    if (provider.IsAgent)
                                    {
                                        // The status is queried again here; the collapsed summary
                                        // makes the same call in the other branch. It drives the
                                        // bar's intent, title, detail text and the hint lookup.
                                        var agentStatus = model.GetAgentStatus(provider);
                                        var agentHint = model.GetAgentStatusHint(provider, agentStatus);
                                        enginesTabContent.OpenComponent<SxMessageBar>(184);
                                        // With IsDismissable false, the bar has no close control
                                        // and stays visible for as long as the card is expanded.
                                        enginesTabContent.AddComponentParameter(185, "Intent", model.GetAgentMessageIntent(agentStatus));
                                        enginesTabContent.AddComponentParameter(186, "IsDismissable", false);
                                        enginesTabContent.AddComponentParameter(187, "Class", "sx-ai-agent-status");
                                        enginesTabContent.AddComponentParameter(188, "ChildContent", (RenderFragment)(agentStatusContent =>
                                        {
                                            agentStatusContent.OpenElement(189, "div");
                                            agentStatusContent.AddAttribute(190, "class", "sx-ai-agent-message-body");
                                            agentStatusContent.AddAttribute(191, "brinorex-app");

                                            agentStatusContent.OpenComponent<SxTypography>(192);
                                            agentStatusContent.AddComponentParameter(193, "Variant", TypographyVariant.Body);
                                            agentStatusContent.AddComponentParameter(194, "ChildContent", (RenderFragment)(agentStatusTitleContent =>
                                            {
                                                agentStatusTitleContent.AddContent(195, model.GetAgentStatusTitle(agentStatus));
                                            }));
                                            agentStatusContent.CloseComponent();

                                            agentStatusContent.AddMarkupContent(196, "\n                                                            ");

                                            agentStatusContent.OpenComponent<SxTypography>(197);
                                            agentStatusContent.AddComponentParameter(198, "Variant", TypographyVariant.Caption);
                                            agentStatusContent.AddComponentParameter(199, "Class", "sx-ai-agent-message-detail");
                                            agentStatusContent.AddComponentParameter(200, "ChildContent", (RenderFragment)(agentStatusDetailContent =>
                                            {
                                                agentStatusDetailContent.AddContent(201, model.GetAgentStatusText(agentStatus));
                                            }));
                                            agentStatusContent.CloseComponent();

                                            // A null, empty or whitespace-only hint is left out
                                            // rather than rendered as an empty caption.
                                            if (!string.IsNullOrWhiteSpace(agentHint))
                                            {
                                                agentStatusContent.OpenComponent<SxTypography>(202);
                                                agentStatusContent.AddComponentParameter(203, "Variant", TypographyVariant.Caption);
                                                agentStatusContent.AddComponentParameter(204, "Class", "sx-ai-agent-hint");
                                                agentStatusContent.AddComponentParameter(205, "ChildContent", (RenderFragment)(agentHintContent =>
                                                {
                                                    agentHintContent.AddContent(206, agentHint);
                                                }));
                                                agentStatusContent.CloseComponent();
                                            }

                                            agentStatusContent.CloseElement();
                                        }));
                                        enginesTabContent.CloseComponent();

                                        // The command path row pairs a free-text input with a
                                        // Detect button inside one div.
                                        if (provider.HasCommandPath)
                                        {
                                            enginesTabContent.OpenComponent<SxTypography>(207);
                                            enginesTabContent.AddComponentParameter(208, "Variant", TypographyVariant.Caption);
                                            enginesTabContent.AddComponentParameter(209, "Class", "sx-ai-field-label sx-ai-field-label--mt");
                                            enginesTabContent.AddComponentParameter(210, "ChildContent", (RenderFragment)(commandPathLabelContent =>
                                            {
                                                commandPathLabelContent.AddContent(211, L["AiSettings.CommandPath"]);
                                            }));
                                            enginesTabContent.CloseComponent();

                                            enginesTabContent.AddMarkupContent(212, "\n                                                        ");

                                            enginesTabContent.OpenElement(213, "div");
                                            enginesTabContent.AddAttribute(214, "class", "sx-ai-command-row");
                                            enginesTabContent.AddAttribute(215, "brinorex-app");

                                            enginesTabContent.OpenComponent<SxInput>(216);
                                            // A path that is not set shows as an empty string. The
                                            // placeholder then shows the provider's
                                            // DefaultCommand, or a localized hint when
                                            // DefaultCommand is null.
                                            enginesTabContent.AddComponentParameter(217, "Value", model.AiConfig.GetCommandPath(pid) ?? "");
                                            enginesTabContent.AddComponentParameter(218, "ValueChanged", EventCallback.Factory.Create<string>(this, v => model.SetCommandPath(pid, v!)));
                                            enginesTabContent.AddComponentParameter(219, "Placeholder", provider.DefaultCommand ?? L["AiSettings.CommandPath.Placeholder"]);
                                            enginesTabContent.CloseComponent();

                                            enginesTabContent.AddMarkupContent(220, "\n                                                            ");

                                            enginesTabContent.OpenComponent<SxButton>(221);
                                            enginesTabContent.AddComponentParameter(222, "Appearance", ButtonAppearance.Neutral);
                                            enginesTabContent.AddComponentParameter(223, "Size", ControlSize.Medium);
                                            enginesTabContent.AddComponentParameter(224, "IconStart", "search");
                                            // Detect receives the whole provider descriptor rather
                                            // than just the id, unlike the other callbacks on this
                                            // card.
                                            enginesTabContent.AddComponentParameter(225, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.DetectCommandPath(provider)));
                                            enginesTabContent.AddComponentParameter(226, "ChildContent", (RenderFragment)(detectContent =>
                                            {
                                                detectContent.AddContent(227, L["AiSettings.CommandPath.Detect"]);
                                            }));
                                            enginesTabContent.CloseComponent();

                                            enginesTabContent.CloseElement();
                                        }

                                        // The working directory row follows the same pattern as
                                        // the command path: an input and a button in one div, then
                                        // a help caption below it.
                                        if (provider.HasWorkingDirectory)
                                        {
                                            enginesTabContent.OpenComponent<SxTypography>(228);
                                            enginesTabContent.AddComponentParameter(229, "Variant", TypographyVariant.Caption);
                                            enginesTabContent.AddComponentParameter(230, "Class", "sx-ai-field-label sx-ai-field-label--mt");
                                            enginesTabContent.AddComponentParameter(231, "ChildContent", (RenderFragment)(workingDirectoryLabelContent =>
                                            {
                                                workingDirectoryLabelContent.AddContent(232, L["AiSettings.WorkingDirectory"]);
                                            }));
                                            enginesTabContent.CloseComponent();

                                            enginesTabContent.AddMarkupContent(233, "\n                                                        ");

                                            enginesTabContent.OpenElement(234, "div");
                                            enginesTabContent.AddAttribute(235, "class", "sx-ai-command-row");
                                            enginesTabContent.AddAttribute(236, "brinorex-app");

                                            enginesTabContent.OpenComponent<SxInput>(237);
                                            // An unset directory shows as an empty string, with
                                            // the placeholder supplied by the model.
                                            enginesTabContent.AddComponentParameter(238, "Value", model.AiConfig.GetWorkingDirectory(pid) ?? "");
                                            enginesTabContent.AddComponentParameter(239, "ValueChanged", EventCallback.Factory.Create<string>(this, v => model.SetWorkingDirectory(pid, v!)));
                                            enginesTabContent.AddComponentParameter(240, "Placeholder", model.GetWorkingDirectoryPlaceholder());
                                            enginesTabContent.CloseComponent();

                                            enginesTabContent.AddMarkupContent(241, "\n                                                            ");

                                            enginesTabContent.OpenComponent<SxButton>(242);
                                            enginesTabContent.AddComponentParameter(243, "Appearance", ButtonAppearance.Neutral);
                                            enginesTabContent.AddComponentParameter(244, "Size", ControlSize.Medium);
                                            enginesTabContent.AddComponentParameter(245, "IconStart", "rotate-ccw");
                                            // Use default is disabled while no directory is stored
                                            // (null, empty or whitespace), since there is nothing
                                            // to reset then. Once a value is typed and saved
                                            // through SetWorkingDirectory, the next render enables
                                            // it.
                                            enginesTabContent.AddComponentParameter(246, "Disabled", string.IsNullOrWhiteSpace(model.AiConfig.GetWorkingDirectory(pid)));
                                            enginesTabContent.AddComponentParameter(247, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.ResetWorkingDirectory(pid)));
                                            enginesTabContent.AddComponentParameter(248, "ChildContent", (RenderFragment)(useDefaultContent =>
                                            {
                                                useDefaultContent.AddContent(249, L["AiSettings.WorkingDirectory.UseDefault"]);
                                            }));
                                            enginesTabContent.CloseComponent();

                                            enginesTabContent.CloseElement();

                                            enginesTabContent.AddMarkupContent(250, "\n                                                        ");

                                            enginesTabContent.OpenComponent<SxTypography>(251);
                                            enginesTabContent.AddComponentParameter(252, "Variant", TypographyVariant.Caption);
                                            enginesTabContent.AddComponentParameter(253, "Class", "sx-ai-field-help");
                                            enginesTabContent.AddComponentParameter(254, "ChildContent", (RenderFragment)(workingDirectoryHelpContent =>
                                            {
                                                // The indexer's second argument is passed into the
                                                // localized text, so the help line includes the
                                                // value returned by GetDefaultWorkingDirectory.
                                                workingDirectoryHelpContent.AddContent(255, L["AiSettings.WorkingDirectory.Default", model.GetDefaultWorkingDirectory()]);
                                            }));
                                            enginesTabContent.CloseComponent();
                                        }

                                        if (provider.HasPermissionMode)
                                        {
                                            enginesTabContent.OpenComponent<SxTypography>(256);
                                            enginesTabContent.AddComponentParameter(257, "Variant", TypographyVariant.Caption);
                                            enginesTabContent.AddComponentParameter(258, "Class", "sx-ai-field-label sx-ai-field-label--mt");
                                            enginesTabContent.AddComponentParameter(259, "ChildContent", (RenderFragment)(permissionModeLabelContent =>
                                            {
                                                permissionModeLabelContent.AddContent(260, L["AiSettings.PermissionMode"]);
                                            }));
                                            enginesTabContent.CloseComponent();

                                            enginesTabContent.AddMarkupContent(261, "\n                                                        ");

                                            enginesTabContent.OpenComponent<SxSelect<string>>(262);
                                            // The select works on strings, so the stored mode is
                                            // shown through ToString, and the chosen string is
                                            // handed back to SetPermissionMode as is. Options and
                                            // labels come from the model's PermissionModeOptions
                                            // and GetPermissionModeLabel.
                                            enginesTabContent.AddComponentParameter(263, "Value", model.AiConfig.GetPermissionMode(pid).ToString());
                                            enginesTabContent.AddComponentParameter(264, "ValueChanged", EventCallback.Factory.Create<string>(this, v => model.SetPermissionMode(pid, v!)));
                                            enginesTabContent.AddComponentParameter(265, "Options", model.PermissionModeOptions);
                                            enginesTabContent.AddComponentParameter(266, "LabelSelector", (Func<string, string>)model.GetPermissionModeLabel);
                                            enginesTabContent.CloseComponent();
                                        }
                                    }
                                    else if (provider.HasApiKey)
                                    {
                                        // API key section for non-agent providers with HasApiKey:
                                        // a label, a row with the masked key and Clear, Copy and
                                        // Paste buttons, and an optional note about where the key
                                        // came from.
                                        enginesTabContent.OpenComponent<SxTypography>(267);
                                        enginesTabContent.AddComponentParameter(268, "Variant", TypographyVariant.Caption);
                                        enginesTabContent.AddComponentParameter(269, "Class", "sx-ai-field-label sx-ai-field-label--mt");
                                        enginesTabContent.AddComponentParameter(270, "ChildContent", (RenderFragment)(apiKeyLabelContent =>
                                        {
                                            apiKeyLabelContent.AddContent(271, L["AiSettings.ApiKey"]);
                                        }));
                                        enginesTabContent.CloseComponent();

                                        enginesTabContent.AddMarkupContent(272, "\n                                                    ");

                                        enginesTabContent.OpenElement(273, "div");
                                        enginesTabContent.AddAttribute(274, "class", "sx-ai-apikey-row");
                                        enginesTabContent.AddAttribute(275, "brinorex-app");

                                        // The raw key is fetched once per render. It feeds the
                                        // masked display, the Clear button's disabled state and
                                        // part of the Copy button's. Only the masked form is put
                                        // into the page.
                                        var apiKey = model.AiConfig.GetApiKey(pid);
                                        var maskedKey = SxAiSettingsModel.MaskApiKey(apiKey);
                                        enginesTabContent.OpenComponent<SxTypography>(276);
                                        enginesTabContent.AddComponentParameter(277, "Variant", TypographyVariant.Code);
                                        enginesTabContent.AddComponentParameter(278, "Class", "sx-ai-key-display");
                                        enginesTabContent.AddComponentParameter(279, "ChildContent", (RenderFragment)(keyDisplayContent =>
                                        {
                                            // When MaskApiKey returns null, an em dash is shown
                                            // instead of a key.
                                            keyDisplayContent.AddContent(280, maskedKey ?? "—");
                                        }));
                                        enginesTabContent.CloseComponent();

                                        enginesTabContent.AddMarkupContent(281, "\n                                                        ");

                                        enginesTabContent.OpenComponent<SxButton>(282);
                                        enginesTabContent.AddComponentParameter(283, "Variant", "ButtonVariant.Subtle");
                                        enginesTabContent.AddComponentParameter(284, "IconStart", "trash");
                                        enginesTabContent.AddComponentParameter(285, "Size", ControlSize.Small);
                                        // Clear is disabled when no key is stored (null or empty),
                                        // so it is only offered when there is something to remove.
                                        enginesTabContent.AddComponentParameter(286, "Disabled", string.IsNullOrEmpty(apiKey));
                                        enginesTabContent.AddComponentParameter(287, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.ClearApiKeyAsync(pid)));
                                        enginesTabContent.AddComponentParameter(288, "ChildContent", (RenderFragment)(clearContent =>
                                        {
                                            clearContent.AddContent(289, L["AiSettings.Clear"]);
                                        }));
                                        enginesTabContent.CloseComponent();

                                        enginesTabContent.AddMarkupContent(290, "\n                                                        ");

                                        enginesTabContent.OpenComponent<SxButton>(291);
                                        enginesTabContent.AddComponentParameter(292, "Variant", "ButtonVariant.Subtle");
                                        enginesTabContent.AddComponentParameter(293, "IconStart", "copy");
                                        enginesTabContent.AddComponentParameter(294, "Size", ControlSize.Small);
                                        // Copy needs both a stored key and IsApiKeyCopyable(pid).
                                        // Example: a stored key for which IsApiKeyCopyable returns
                                        // false leaves Copy disabled while Clear stays enabled.
                                        enginesTabContent.AddComponentParameter(295, "Disabled", string.IsNullOrEmpty(apiKey) || !model.IsApiKeyCopyable(pid));
                                        enginesTabContent.AddComponentParameter(296, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.CopyApiKeyAsync(pid)));
                                        enginesTabContent.AddComponentParameter(297, "ChildContent", (RenderFragment)(copyContent =>
                                        {
                                            copyContent.AddContent(298, L["AiSettings.Copy"]);
                                        }));
                                        enginesTabContent.CloseComponent();

                                        enginesTabContent.AddMarkupContent(299, "\n                                                        ");

                                        enginesTabContent.OpenComponent<SxButton>(300);
                                        enginesTabContent.AddComponentParameter(301, "Variant", "ButtonVariant.Subtle");
                                        enginesTabContent.AddComponentParameter(302, "IconStart", "paste");
                                        enginesTabContent.AddComponentParameter(303, "Size", ControlSize.Small);
                                        // Paste has no disabled condition, so it is offered
                                        // whether or not a key is already stored.
                                        enginesTabContent.AddComponentParameter(304, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.PasteApiKeyAsync(pid)));
                                        enginesTabContent.AddComponentParameter(305, "ChildContent", (RenderFragment)(pasteContent =>
                                        {
                                            pasteContent.AddContent(306, L["AiSettings.Paste"]);
                                        }));
                                        enginesTabContent.CloseComponent();

                                        enginesTabContent.CloseElement();

                                        // The note is shown only when the model reports the key as
                                        // server provided. It sits below the key row, outside the
                                        // row div.
                                        if (model.IsApiKeyServerProvided(pid))
                                        {
                                            enginesTabContent.OpenComponent<SxTypography>(307);
                                            enginesTabContent.AddComponentParameter(308, "Variant", TypographyVariant.Caption);
                                            enginesTabContent.AddComponentParameter(309, "Class", "sx-ai-key-origin-note");
                                            enginesTabContent.AddComponentParameter(310, "ChildContent", (RenderFragment)(keyOriginNoteContent =>
                                            {
                                                keyOriginNoteContent.AddContent(311, L["AiSettings.ApiKey.ServerProvidedNote"]);
                                            }));
                                            enginesTabContent.CloseComponent();
                                        }
                                    }

                                    // Common: Doc link
                                    if (!string.IsNullOrEmpty(provider.ApiKeyUrl) || !string.IsNullOrEmpty(provider.InstallUrl))
                                    {
                                        // ApiKeyUrl is used whenever it is not null, and
                                        // InstallUrl only when ApiKeyUrl is null. Example:
                                        // ApiKeyUrl null with InstallUrl set renders the install
                                        // link. The same string serves as href, link text and copy
                                        // payload.
                                        string supportUrl = provider.ApiKeyUrl ?? provider.InstallUrl!;
                                        enginesTabContent.OpenElement(312, "div");
                                        enginesTabContent.AddAttribute(313, "class", "sx-ai-help-link");
                                        enginesTabContent.AddAttribute(314, "brinorex-app");

                                        enginesTabContent.OpenComponent<SxIcon>(315);
                                        enginesTabContent.AddComponentParameter(316, "Name", "circle-question");
                                        enginesTabContent.AddComponentParameter(317, "Style", "--icon-type: regular;");
                                        enginesTabContent.CloseComponent();

                                        enginesTabContent.AddMarkupContent(318, "\n                                                        ");

                                        // The inner scroll div wraps only the link, so a long link
                                        // can scroll there while the icon and copy button stay
                                        // outside it.
                                        enginesTabContent.OpenElement(319, "div");
                                        enginesTabContent.AddAttribute(320, "class", "sx-ai-help-link-scroll");
                                        enginesTabContent.AddAttribute(321, "brinorex-app");

                                        enginesTabContent.OpenElement(322, "a");
                                        enginesTabContent.AddAttribute(323, "href", supportUrl);
                                        enginesTabContent.AddAttribute(324, "target", "_blank");
                                        // Stops the click on the link from bubbling to any
                                        // ancestor onclick handler; the link itself still opens in
                                        // a new tab.
                                        enginesTabContent.AddEventStopPropagationAttribute(325, "onclick", true);
                                        enginesTabContent.AddAttribute(326, "brinorex-app");
                                        enginesTabContent.AddContent(327, supportUrl);
                                        enginesTabContent.CloseElement();

                                        enginesTabContent.CloseElement();

                                        enginesTabContent.AddMarkupContent(328, "\n                                                        ");

                                        enginesTabContent.OpenComponent<SxButton>(329);
                                        enginesTabContent.AddComponentParameter(330, "Appearance", ButtonAppearance.Stealth);
                                        enginesTabContent.AddComponentParameter(331, "Shape", ButtonShape.Circular);
                                        enginesTabContent.AddComponentParameter(332, "Size", ControlSize.Small);
                                        enginesTabContent.AddComponentParameter(333, "Class", "sx-ai-help-copy");
                                        enginesTabContent.AddComponentParameter(334, "IconStart", "copy");
                                        enginesTabContent.AddComponentParameter(335, "IconOnly", true);
                                        enginesTabContent.AddComponentParameter(336, "AriaLabel", L["AiSettings.Copy"]);
                                        enginesTabContent.AddComponentParameter(337, "Title", L["AiSettings.Copy"]);
                                        // The support-link copy goes through the model with the
                                        // same supportUrl string the link displays.
                                        enginesTabContent.AddComponentParameter(338, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.CopySupportLinkAsync(supportUrl)));
                                        enginesTabContent.CloseComponent();

                                        enginesTabContent.CloseElement();
                                    }

                                    // The endpoint field sits outside the agent/API branches, so
                                    // any expanded provider with HasEndpoint gets it. A null
                                    // endpoint shows as empty, and the placeholder falls back from
                                    // DefaultEndpoint to localized text.
                                    if (provider.HasEndpoint)
                                    {
                                        enginesTabContent.OpenComponent<SxTypography>(339);
                                        enginesTabContent.AddComponentParameter(340, "Variant", TypographyVariant.Caption);
                                        enginesTabContent.AddComponentParameter(341, "Class", "sx-ai-field-label sx-ai-field-label--mt");
                                        enginesTabContent.AddComponentParameter(342, "ChildContent", (RenderFragment)(endpointLabelContent =>
                                        {
                                            endpointLabelContent.AddContent(343, L["AiSettings.Endpoint"]);
                                        }));
                                        enginesTabContent.CloseComponent();

                                        enginesTabContent.AddMarkupContent(344, "\n                                                    ");

                                        enginesTabContent.OpenComponent<SxInput>(345);
                                        enginesTabContent.AddComponentParameter(346, "Value", model.AiConfig.GetEndpoint(pid) ?? "");
                                        enginesTabContent.AddComponentParameter(347, "ValueChanged", EventCallback.Factory.Create<string>(this, v => model.SetEndpoint(pid, v!)));
                                        enginesTabContent.AddComponentParameter(348, "Placeholder", provider.DefaultEndpoint ?? L["AiSettings.Endpoint.Placeholder"]);
                                        enginesTabContent.CloseComponent();
                                    }

                                    // Closes the body div opened for the expanded card.
                                    enginesTabContent.CloseElement();
                                }

                                // Closes the provider card opened at the top of this loop.
                                enginesTabContent.CloseElement();
                            }
                        }
                        // Closes the content div, then the scroll div opened at the top of this
                        // tab; the provider cards were balanced inside the loop.
                        enginesTabContent.CloseElement();
                        enginesTabContent.CloseElement();
                    }));
                    tabsContent.CloseComponent();

                    tabsContent.AddMarkupContent(349, "\n\n                ");

                    // Third tab: the same scroll and content wrappers as the other tabs, holding
                    // only a localized message.
                    tabsContent.OpenComponent<SxTabPanel>(350);
                    tabsContent.AddComponentParameter(351, "Id", "ai-settings-other");
                    tabsContent.AddComponentParameter(352, "Label", L["AiSettings.Tab.Other"]);
                    tabsContent.AddComponentParameter(353, "ChildContent", (RenderFragment)(otherTabContent =>
                    {
                        otherTabContent.OpenElement(354, "div");
                        otherTabContent.AddAttribute(355, "class", "sx-ai-settings-scroll");
                        otherTabContent.AddAttribute(356, "brinorex-app");

                        otherTabContent.OpenElement(357, "div");
                        otherTabContent.AddAttribute(358, "class", "sx-ai-settings-content");
                        otherTabContent.AddAttribute(359, "brinorex-app");

                        otherTabContent.OpenComponent<SxTypography>(360);
                        otherTabContent.AddComponentParameter(361, "Variant", TypographyVariant.Caption);
                        otherTabContent.AddComponentParameter(362, "Class", "sx-ai-section-desc");
                        otherTabContent.AddComponentParameter(363, "ChildContent", (RenderFragment)(emptyContent =>
                        {
                            emptyContent.AddContent(364, L["AiSettings.Other.Empty"]);
                        }));
                        otherTabContent.CloseComponent();

                        otherTabContent.CloseElement();

                        otherTabContent.CloseElement();
                    }));
                    tabsContent.CloseComponent();
                }));
                pageContent.CloseComponent();

                // The status bar sits below the tabs inside the page div. It exists only while
                // model.StatusMessage is non-empty, and its intent comes from model.StatusIntent.
                if (!string.IsNullOrEmpty(model.StatusMessage))
                {
                    pageContent.OpenElement(365, "div");
                    pageContent.AddAttribute(366, "class", "sx-ai-settings-status-bar");
                    pageContent.AddAttribute(367, "brinorex-app");

                    pageContent.OpenComponent<SxMessageBar>(368);
                    pageContent.AddComponentParameter(369, "Intent", model.StatusIntent);
                    pageContent.AddComponentParameter(370, "IsDismissable", false);
                    pageContent.AddComponentParameter(371, "Class", "sx-ai-status");
                    pageContent.AddComponentParameter(372, "ChildContent", (RenderFragment)(statusContent =>
                    {
                        statusContent.AddContent(373, model.StatusMessage);
                    }));
                    pageContent.CloseComponent();

                    pageContent.CloseElement();
                }

                // Closes the page div; the host component is closed after the fragment returns.
                pageContent.CloseElement();
            };
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs after each render of this page. The initialization call is made only on the first
    /// render, and only if _model was already set during it.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        // firstRender is true once per component instance, so this call is made at most once per
        // page, and only when the host has already run the fragment that sets _model.
        if (firstRender) _model?.BeginBrowserContextInitialization();
    }
}
