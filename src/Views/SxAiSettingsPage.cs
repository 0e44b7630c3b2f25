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
/// Settings page for the AI assistant, with tabs for general permissions, engine configuration and
/// other settings, plus a status bar. All state and actions live in the SxAiSettingsModel handed
/// out by SxModelHost; this component only lays it out and wires events back to the model.
/// </summary>
public class SxAiSettingsPage : SxComponentBase
{
    /// <summary>
    /// Set on every render of the host's child content. It stays null until the host first renders
    /// that content, so anything reading it outside rendering has to tolerate null.
    /// </summary>
    private SxAiSettingsModel _model = null!;

    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    [Parameter]
    public EventCallback OnBack { get; set; }

    /// <summary>
    /// Every sequence number below belongs to a fixed place in the source, and the renderer diffs
    /// by those numbers. Keep each one constant and unique per location. Never compute them or
    /// shift them when a branch is added, or the diff will pair up unrelated frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The host resolves the model under the key "ai-settings" and renders ChildContent with
        // it. Another page that uses the same key gets the same model state.
        __builder.OpenComponent<SxModelHost<SxAiSettingsModel>>(0);
        __builder.AddComponentParameter(1, "ModelKey", "ai-settings");
        __builder.AddComponentParameter(2, "ChildContent", (RenderFragment<SxAiSettingsModel>)(model =>
        {
            return __builder2 =>
            {
                // The model is kept here so that OnAfterRender, which runs outside this fragment,
                // can reach the instance that was actually rendered.
                _model = model;

                __builder2.OpenElement(3, "div");
                __builder2.AddAttribute(4, "class", "sx-ai-settings-page");
                __builder2.AddAttribute(5, "brinorex-app");

                __builder2.OpenComponent<SxTabs>(6);
                __builder2.AddComponentParameter(7, "Class", "sx-ai-settings-tabs");
                __builder2.AddComponentParameter(8, "ContentClass", "sx-ai-settings-tabs-content");
                // The page always opens on the engines tab, whatever tab was viewed last.
                __builder2.AddComponentParameter(9, "ActiveTabId", "ai-settings-engines");
                __builder2.AddComponentParameter(10, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.OpenComponent<SxTabPanel>(11);
                    __builder3.AddComponentParameter(12, "Id", "ai-settings-general");
                    __builder3.AddComponentParameter(13, "Label", L["AiSettings.Tab.General"]);
                    __builder3.AddComponentParameter(14, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenElement(15, "div");
                        __builder4.AddAttribute(16, "class", "sx-ai-settings-scroll");
                        __builder4.AddAttribute(17, "brinorex-app");

                        __builder4.OpenElement(18, "div");
                        __builder4.AddAttribute(19, "class", "sx-ai-settings-content");
                        __builder4.AddAttribute(20, "brinorex-app");

                        __builder4.OpenElement(21, "div");
                        __builder4.AddAttribute(22, "class", "sx-ai-permission-section");
                        __builder4.AddAttribute(23, "brinorex-app");

                        __builder4.OpenComponent<SxTypography>(24);
                        __builder4.AddComponentParameter(25, "Variant", TypographyVariant.Body);
                        __builder4.AddComponentParameter(26, "Class", "sx-ai-section-title");
                        __builder4.AddComponentParameter(27, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.AddContent(28, L["AiSettings.Permission.Section"]);
                        }));
                        __builder4.CloseComponent();

                        // These whitespace runs keep the same spacing between inline elements that
                        // the markup layout would have produced. Dropping them can change how
                        // adjacent text runs together.
                        __builder4.AddMarkupContent(29, "\n                                ");

                        __builder4.OpenComponent<SxTypography>(30);
                        __builder4.AddComponentParameter(31, "Variant", TypographyVariant.Caption);
                        __builder4.AddComponentParameter(32, "Class", "sx-ai-section-desc");
                        __builder4.AddComponentParameter(33, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.AddContent(34, L["AiSettings.Permission.Section.Description"]);
                        }));
                        __builder4.CloseComponent();

                        __builder4.CloseElement();

                        __builder4.AddMarkupContent(35, "\n\n                            ");

                        __builder4.OpenElement(36, "div");
                        __builder4.AddAttribute(37, "class", "sx-ai-permission-field");
                        __builder4.AddAttribute(38, "data-testid", "sx-ai-settings-confirm-writes");
                        __builder4.AddAttribute(39, "brinorex-app");

                        __builder4.OpenElement(40, "div");
                        __builder4.AddAttribute(41, "class", "sx-ai-permission-field-head");
                        __builder4.AddAttribute(42, "brinorex-app");

                        __builder4.OpenComponent<SxSwitch>(43);
                        // This is two-way binding by hand. Value is read from the model each
                        // render, and ValueChanged writes straight back to the model property.
                        __builder4.AddComponentParameter(44, "Value", model.ConfirmWrites);
                        __builder4.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<bool>(this, v => model.ConfirmWrites = v));
                        __builder4.AddComponentParameter(46, "Label", L["AiSettings.Permission.ConfirmWrites"]);
                        __builder4.AddComponentParameter(47, "AriaLabel", L["AiSettings.Permission.ConfirmWrites"]);
                        __builder4.CloseComponent();

                        __builder4.CloseElement();

                        __builder4.AddMarkupContent(48, "\n                                ");

                        __builder4.OpenComponent<SxTypography>(49);
                        __builder4.AddComponentParameter(50, "Variant", TypographyVariant.Caption);
                        __builder4.AddComponentParameter(51, "Class", "sx-ai-field-help");
                        __builder4.AddComponentParameter(52, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.AddContent(53, L["AiSettings.Permission.ConfirmWrites.Caption"]);
                        }));
                        __builder4.CloseComponent();

                        __builder4.CloseElement();

                        __builder4.AddMarkupContent(54, "\n\n                            ");

                        __builder4.OpenElement(55, "div");
                        __builder4.AddAttribute(56, "class", "sx-ai-permission-field");
                        __builder4.AddAttribute(57, "data-testid", "sx-ai-settings-sensitive-level");
                        __builder4.AddAttribute(58, "brinorex-app");

                        __builder4.OpenComponent<SxTypography>(59);
                        __builder4.AddComponentParameter(60, "Variant", TypographyVariant.Caption);
                        __builder4.AddComponentParameter(61, "Class", "sx-ai-field-label");
                        __builder4.AddComponentParameter(62, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.AddContent(63, L["AiSettings.Permission.SensitiveLevel"]);
                        }));
                        __builder4.CloseComponent();

                        __builder4.AddMarkupContent(64, "\n                                ");

                        __builder4.OpenComponent<SxSelect<BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSensitiveConfirmLevel>>(65);
                        __builder4.AddComponentParameter(66, "Value", model.SensitiveLevel);
                        // EventCallback.Factory.Create with this as receiver makes the page
                        // re-render after the callback, so the select shows the new level.
                        __builder4.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSensitiveConfirmLevel>(this, v => model.SensitiveLevel = v));
                        __builder4.AddComponentParameter(68, "Options", model.SensitiveLevelOptions);
                        __builder4.AddComponentParameter(69, "LabelSelector", (Func<BrinoRex.AI.Abstractions.Capabilities.BrinoRexAgentSensitiveConfirmLevel, string>)model.GetSensitiveLevelLabel);
                        // Clearing is turned off, so the select always holds one of the enum
                        // options and never an empty value.
                        __builder4.AddComponentParameter(70, "AllowClear", false);
                        __builder4.AddComponentParameter(71, "Class", "sx-ai-sensitive-level-select");
                        __builder4.CloseComponent();

                        __builder4.AddMarkupContent(72, "\n                                ");

                        __builder4.OpenComponent<SxTypography>(73);
                        __builder4.AddComponentParameter(74, "Variant", TypographyVariant.Caption);
                        __builder4.AddComponentParameter(75, "Class", "sx-ai-field-help");
                        __builder4.AddComponentParameter(76, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.AddContent(77, L["AiSettings.Permission.SensitiveLevel.Caption"]);
                        }));
                        __builder4.CloseComponent();

                        __builder4.CloseElement();

                        __builder4.CloseElement();

                        __builder4.CloseElement();
                    }));
                    __builder3.CloseComponent();

                    __builder3.AddMarkupContent(78, "\n\n                ");

                    __builder3.OpenComponent<SxTabPanel>(79);
                    __builder3.AddComponentParameter(80, "Id", "ai-settings-engines");
                    __builder3.AddComponentParameter(81, "Label", L["AiSettings.Tab.Engines"]);
                    __builder3.AddComponentParameter(82, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenElement(83, "div");
                        __builder4.AddAttribute(84, "class", "sx-ai-settings-scroll");
                        __builder4.AddAttribute(85, "brinorex-app");

                        __builder4.OpenElement(86, "div");
                        __builder4.AddAttribute(87, "class", "sx-ai-settings-content");
                        __builder4.AddAttribute(88, "brinorex-app");
                        // Engine groups render in the model's order. Within the loop the same
                        // sequence numbers repeat for every provider, so cards are matched to
                        // earlier ones by position, not by id. Inserting or reordering providers
                        // reuses the existing elements in place.
                        foreach (var group in model.EngineGroups)
                        {
                            // When a group has no header, its providers still render; they just
                            // flow directly after the previous group's cards.
                            if (group.ShowHeader)
                            {
                                __builder4.OpenElement(89, "div");
                                __builder4.AddAttribute(90, "class", "sx-ai-engine-section");
                                __builder4.AddAttribute(91, "brinorex-app");

                                __builder4.OpenComponent<SxTypography>(92);
                                __builder4.AddComponentParameter(93, "Variant", TypographyVariant.Body);
                                __builder4.AddComponentParameter(94, "Class", "sx-ai-section-title");
                                __builder4.AddComponentParameter(95, "ChildContent", (RenderFragment)(__builder5 =>
                                {
                                    __builder5.AddContent(96, group.Title);
                                }));
                                __builder4.CloseComponent();

                                __builder4.AddMarkupContent(97, "\n                                        ");

                                __builder4.OpenComponent<SxTypography>(98);
                                __builder4.AddComponentParameter(99, "Variant", TypographyVariant.Caption);
                                __builder4.AddComponentParameter(100, "Class", "sx-ai-section-desc");
                                __builder4.AddComponentParameter(101, "ChildContent", (RenderFragment)(__builder5 =>
                                {
                                    __builder5.AddContent(102, group.Description);
                                }));
                                __builder4.CloseComponent();

                                __builder4.CloseElement();
                            }

                            foreach (var provider in group.Providers)
                            {
                                // The id is copied into a local so that every lambda below
                                // captures this provider's id rather than a shared loop value.
                                string pid = provider.Id;
                                // A provider counts as the default only on an exact,
                                // case-sensitive match with the config's DefaultProviderId. If
                                // that id matches no provider, no card is highlighted.
                                bool isDefault = pid == model.AiConfig.DefaultProviderId;
                                bool isExpanded = model.IsExpanded(pid);

                                __builder4.OpenElement(103, "div");
                                // When a flag is false its slot becomes an empty string, which
                                // leaves extra spaces in the class list. Browsers ignore those.
                                __builder4.AddAttribute(104, "class", $"sx-ai-provider-card {(isDefault ? "sx-ai-provider-selected" : "")} {(isExpanded ? "expanded" : "")}");
                                __builder4.AddAttribute(105, "data-testid", $"sx-ai-settings-page-provider-{pid}");
                                __builder4.AddAttribute(106, "brinorex-app");

                                __builder4.OpenElement(107, "div");
                                __builder4.AddAttribute(108, "class", $"sx-ai-provider-header {(isDefault ? "sx-ai-provider-header--default" : "")}");
                                // Clicking anywhere in the header toggles expansion. Interactive
                                // children inside the header stop propagation so they do not
                                // toggle the card as well.
                                __builder4.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.ToggleExpand(pid)));
                                __builder4.AddAttribute(110, "brinorex-app");

                                __builder4.OpenElement(111, "div");
                                __builder4.AddAttribute(112, "class", "sx-ai-provider-name");
                                __builder4.AddAttribute(113, "brinorex-app");

                                __builder4.OpenElement(114, "span");
                                __builder4.AddAttribute(115, "class", $"sx-ai-caret {(isExpanded ? "sx-ai-caret--expanded" : "")}");
                                __builder4.AddAttribute(116, "brinorex-app");

                                __builder4.OpenComponent<SxIcon>(117);
                                __builder4.AddComponentParameter(118, "Name", "caret-down");
                                __builder4.AddComponentParameter(119, "Size", IconSize.Small);
                                __builder4.AddComponentParameter(120, "IconStyle", IconStyle.Regular);
                                __builder4.CloseComponent();

                                __builder4.CloseElement();

                                __builder4.AddMarkupContent(121, "\n                                                ");

                                __builder4.OpenComponent<SxTypography>(122);
                                __builder4.AddComponentParameter(123, "Variant", TypographyVariant.Body);
                                __builder4.AddComponentParameter(124, "ChildContent", (RenderFragment)(__builder5 =>
                                {
                                    __builder5.AddContent(125, provider.Name);
                                }));
                                __builder4.CloseComponent();

                                __builder4.AddMarkupContent(126, "\n                                                ");

                                __builder4.OpenComponent<SxTypography>(127);
                                __builder4.AddComponentParameter(128, "Variant", TypographyVariant.Caption);
                                __builder4.AddComponentParameter(129, "Class", "sx-ai-kind-badge");
                                __builder4.AddComponentParameter(130, "ChildContent", (RenderFragment)(__builder5 =>
                                {
                                    __builder5.AddContent(131, provider.IsAgent ? L["AiSettings.AgentEngine"] : L["AiSettings.ApiEngine"]);
                                }));
                                __builder4.CloseComponent();

                                __builder4.CloseElement();

                                // In the header, an expanded card shows its default state (a
                                // button or a badge), while a collapsed card shows a compact
                                // summary instead. The two never appear together.
                                if (isExpanded)
                                {
                                    if (!isDefault)
                                    {
                                        __builder4.OpenElement(132, "span");
                                        // Propagation stops at this wrapper so that pressing "set
                                        // as default" does not also collapse the card through the
                                        // header's onclick.
                                        __builder4.AddEventStopPropagationAttribute(133, "onclick", true);
                                        __builder4.AddAttribute(134, "brinorex-app");
                                        __builder4.OpenComponent<SxButton>(135);
                                        __builder4.AddComponentParameter(136, "Variant", "ButtonVariant.Subtle");
                                        __builder4.AddComponentParameter(137, "Size", ControlSize.Small);
                                        // Making a provider the default happens only from the
                                        // expanded header, and only for a provider that is not
                                        // already the default.
                                        __builder4.AddComponentParameter(138, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.SetDefaultProvider(pid)));
                                        __builder4.AddComponentParameter(139, "ChildContent", (RenderFragment)(__builder5 =>
                                        {
                                            __builder5.AddContent(140, L["AiSettings.SetAsDefault"]);
                                        }));
                                        __builder4.CloseComponent();

                                        __builder4.CloseElement();
                                    }
                                    else
                                    {
                                        __builder4.OpenComponent<SxTypography>(141);
                                        __builder4.AddComponentParameter(142, "Variant", TypographyVariant.Caption);
                                        __builder4.AddComponentParameter(143, "Class", "sx-ai-default-badge");
                                        __builder4.AddComponentParameter(144, "ChildContent", (RenderFragment)(__builder5 =>
                                        {
                                            __builder5.AddContent(145, L["AiSettings.Default"]);
                                        }));
                                        __builder4.CloseComponent();
                                    }
                                }
                                else
                                {
                                    __builder4.OpenElement(146, "div");
                                    __builder4.AddAttribute(147, "class", "sx-ai-summary");
                                    // Stops propagation so that using the compact model select or
                                    // hovering its icons does not toggle the card.
                                    __builder4.AddEventStopPropagationAttribute(148, "onclick", true);
                                    __builder4.AddAttribute(149, "brinorex-app");

                                    // The current model is looked up once here and reused for both
                                    // the select and the read-only text.
                                    string CurrentModel = model.GetCurrentModel(provider);
                                    // The compact select appears only when the provider offers a
                                    // fixed model list. With no list but a chosen model, the model
                                    // name is shown as plain text. With neither, nothing is shown.
                                    if (provider.HasModel && provider.Models.Count > 0)
                                    {
                                        __builder4.OpenComponent<SxSelect<string>>(150);
                                        __builder4.AddComponentParameter(151, "Value", CurrentModel);
                                        // The select's clearing is disabled, so the value passed
                                        // back is treated as non-null.
                                        __builder4.AddComponentParameter(152, "ValueChanged", EventCallback.Factory.Create<string>(this, v => model.SetModel(pid, v!)));
                                        __builder4.AddComponentParameter(153, "Options", provider.Models);
                                        __builder4.AddComponentParameter(154, "Compact", true);
                                        __builder4.AddComponentParameter(155, "Borderless", true);
                                        __builder4.AddComponentParameter(156, "AllowClear", false);
                                        __builder4.AddComponentParameter(157, "Class", "sx-ai-summary-select");
                                        __builder4.CloseComponent();
                                    }
                                    else if (provider.HasModel && !string.IsNullOrEmpty(CurrentModel))
                                    {
                                        __builder4.OpenComponent<SxTypography>(158);
                                        __builder4.AddComponentParameter(159, "Variant", TypographyVariant.Caption);
                                        __builder4.AddComponentParameter(160, "Class", "sx-ai-summary-model");
                                        __builder4.AddComponentParameter(161, "ChildContent", (RenderFragment)(__builder5 =>
                                        {
                                            __builder5.AddContent(162, CurrentModel);
                                        }));
                                        __builder4.CloseComponent();
                                    }

                                    if (provider.IsAgent)
                                    {
                                        // The agent status is fetched on each render of a
                                        // collapsed agent card, and its availability alone decides
                                        // the icon style.
                                        var status = model.GetAgentStatus(provider);
                                        __builder4.OpenComponent<SxIcon>(163);
                                        __builder4.AddComponentParameter(164, "Name", "terminal");
                                        __builder4.AddComponentParameter(165, "Title", model.GetAgentStatusText(status));
                                        __builder4.AddComponentParameter(166, "Class", status.IsAvailable ? "sx-ai-agent-icon--active" : "sx-ai-agent-icon--inactive");
                                        __builder4.CloseComponent();
                                    }
                                    else if (provider.HasApiKey)
                                    {
                                        // The key icon reflects only whether a non-empty key is
                                        // stored for this provider. It does not check whether the
                                        // key is valid.
                                        bool hasKey = !string.IsNullOrEmpty(model.AiConfig.GetApiKey(pid));
                                        __builder4.OpenComponent<SxIcon>(167);
                                        __builder4.AddComponentParameter(168, "Name", "key");
                                        __builder4.AddComponentParameter(169, "Class", hasKey ? "sx-ai-key-icon--active" : "sx-ai-key-icon--inactive");
                                        __builder4.CloseComponent();
                                    }

                                    __builder4.CloseElement();
                                }

                                __builder4.CloseElement();

                                // The body renders only for expanded cards. A collapsed card's
                                // fields are not in the tree at all, so their inputs keep no local
                                // state between toggles.
                                if (isExpanded)
                                {
                                    __builder4.OpenElement(170, "div");
                                    __builder4.AddAttribute(171, "class", "sx-ai-provider-body");
                                    __builder4.AddAttribute(172, "brinorex-app");

                                    // Agents and API engines share one model field. The label
                                    // switches to "agent profile" for agents, and the combobox
                                    // also accepts free text beyond the listed models.
                                    if (provider.HasModel)
                                    {
                                        __builder4.OpenComponent<SxTypography>(173);
                                        __builder4.AddComponentParameter(174, "Variant", TypographyVariant.Caption);
                                        __builder4.AddComponentParameter(175, "Class", "sx-ai-field-label");
                                        __builder4.AddComponentParameter(176, "ChildContent", (RenderFragment)(__builder5 =>
                                        {
                                            __builder5.AddContent(177, provider.IsAgent ? L["AiSettings.AgentProfile"] : L["AiSettings.Model"]);
                                        }));
                                        __builder4.CloseComponent();

                                        __builder4.AddMarkupContent(178, "\n                                                    ");

                                        __builder4.OpenComponent<SxCombobox<string>>(179);
                                        // The combobox receives an empty string rather than null
                                        // when no model is set.
                                        __builder4.AddComponentParameter(180, "Value", model.GetCurrentModel(provider) ?? "");
                                        __builder4.AddComponentParameter(181, "ValueChanged", EventCallback.Factory.Create<string>(this, v => model.SetModel(pid, v!)));
                                        __builder4.AddComponentParameter(182, "Items", provider.Models);
                                        __builder4.AddComponentParameter(183, "Placeholder", L["AiSettings.Model.Placeholder"]);
                                        __builder4.CloseComponent();
                                    }

                                    // Agent settings and API-key settings are exclusive. If a
                                    // provider is an agent, its API-key section is never shown,
                                    // even when HasApiKey is also set.
                                    if (provider.IsAgent)
                                    {
                                        var agentStatus = model.GetAgentStatus(provider);
                                        // The hint is derived from both the provider and its
                                        // status, and it is shown only when it contains
                                        // non-whitespace text.
                                        var agentHint = model.GetAgentStatusHint(provider, agentStatus);
                                        __builder4.OpenComponent<SxMessageBar>(184);
                                        __builder4.AddComponentParameter(185, "Intent", model.GetAgentMessageIntent(agentStatus));
                                        // The status bar cannot be dismissed, because it always
                                        // mirrors the current agent status and would come back on
                                        // the next render anyway.
                                        __builder4.AddComponentParameter(186, "IsDismissable", false);
                                        __builder4.AddComponentParameter(187, "Class", "sx-ai-agent-status");
                                        __builder4.AddComponentParameter(188, "ChildContent", (RenderFragment)(__builder5 =>
                                        {
                                            __builder5.OpenElement(189, "div");
                                            __builder5.AddAttribute(190, "class", "sx-ai-agent-message-body");
                                            __builder5.AddAttribute(191, "brinorex-app");

                                            __builder5.OpenComponent<SxTypography>(192);
                                            __builder5.AddComponentParameter(193, "Variant", TypographyVariant.Body);
                                            __builder5.AddComponentParameter(194, "ChildContent", (RenderFragment)(__builder6 =>
                                            {
                                                __builder6.AddContent(195, model.GetAgentStatusTitle(agentStatus));
                                            }));
                                            __builder5.CloseComponent();

                                            __builder5.AddMarkupContent(196, "\n                                                            ");

                                            __builder5.OpenComponent<SxTypography>(197);
                                            __builder5.AddComponentParameter(198, "Variant", TypographyVariant.Caption);
                                            __builder5.AddComponentParameter(199, "Class", "sx-ai-agent-message-detail");
                                            __builder5.AddComponentParameter(200, "ChildContent", (RenderFragment)(__builder6 =>
                                            {
                                                __builder6.AddContent(201, model.GetAgentStatusText(agentStatus));
                                            }));
                                            __builder5.CloseComponent();

                                            if (!string.IsNullOrWhiteSpace(agentHint))
                                            {
                                                __builder5.OpenComponent<SxTypography>(202);
                                                __builder5.AddComponentParameter(203, "Variant", TypographyVariant.Caption);
                                                __builder5.AddComponentParameter(204, "Class", "sx-ai-agent-hint");
                                                __builder5.AddComponentParameter(205, "ChildContent", (RenderFragment)(__builder6 =>
                                                {
                                                    __builder6.AddContent(206, agentHint);
                                                }));
                                                __builder5.CloseComponent();
                                            }

                                            __builder5.CloseElement();
                                        }));
                                        __builder4.CloseComponent();

                                        if (provider.HasCommandPath)
                                        {
                                            __builder4.OpenComponent<SxTypography>(207);
                                            __builder4.AddComponentParameter(208, "Variant", TypographyVariant.Caption);
                                            __builder4.AddComponentParameter(209, "Class", "sx-ai-field-label sx-ai-field-label--mt");
                                            __builder4.AddComponentParameter(210, "ChildContent", (RenderFragment)(__builder5 =>
                                            {
                                                __builder5.AddContent(211, L["AiSettings.CommandPath"]);
                                            }));
                                            __builder4.CloseComponent();

                                            __builder4.AddMarkupContent(212, "\n                                                        ");

                                            __builder4.OpenElement(213, "div");
                                            __builder4.AddAttribute(214, "class", "sx-ai-command-row");
                                            __builder4.AddAttribute(215, "brinorex-app");

                                            __builder4.OpenComponent<SxInput>(216);
                                            // A stored null command path is shown as an empty
                                            // input, and the provider's default command appears as
                                            // a placeholder. An empty field therefore displays the
                                            // default without storing it.
                                            __builder4.AddComponentParameter(217, "Value", model.AiConfig.GetCommandPath(pid) ?? "");
                                            __builder4.AddComponentParameter(218, "ValueChanged", EventCallback.Factory.Create<string>(this, v => model.SetCommandPath(pid, v!)));
                                            __builder4.AddComponentParameter(219, "Placeholder", provider.DefaultCommand ?? L["AiSettings.CommandPath.Placeholder"]);
                                            __builder4.CloseComponent();

                                            __builder4.AddMarkupContent(220, "\n                                                            ");

                                            __builder4.OpenComponent<SxButton>(221);
                                            __builder4.AddComponentParameter(222, "Appearance", ButtonAppearance.Neutral);
                                            __builder4.AddComponentParameter(223, "Size", ControlSize.Medium);
                                            __builder4.AddComponentParameter(224, "IconStart", "search");
                                            // Detection is handed to the model with the whole
                                            // provider, since it may need details such as the
                                            // default command beyond the id.
                                            __builder4.AddComponentParameter(225, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.DetectCommandPath(provider)));
                                            __builder4.AddComponentParameter(226, "ChildContent", (RenderFragment)(__builder5 =>
                                            {
                                                __builder5.AddContent(227, L["AiSettings.CommandPath.Detect"]);
                                            }));
                                            __builder4.CloseComponent();

                                            __builder4.CloseElement();
                                        }

                                        if (provider.HasWorkingDirectory)
                                        {
                                            __builder4.OpenComponent<SxTypography>(228);
                                            __builder4.AddComponentParameter(229, "Variant", TypographyVariant.Caption);
                                            __builder4.AddComponentParameter(230, "Class", "sx-ai-field-label sx-ai-field-label--mt");
                                            __builder4.AddComponentParameter(231, "ChildContent", (RenderFragment)(__builder5 =>
                                            {
                                                __builder5.AddContent(232, L["AiSettings.WorkingDirectory"]);
                                            }));
                                            __builder4.CloseComponent();

                                            __builder4.AddMarkupContent(233, "\n                                                        ");

                                            __builder4.OpenElement(234, "div");
                                            __builder4.AddAttribute(235, "class", "sx-ai-command-row");
                                            __builder4.AddAttribute(236, "brinorex-app");

                                            __builder4.OpenComponent<SxInput>(237);
                                            // The field is empty when no override is stored, and
                                            // the placeholder and caption below show the default
                                            // working directory that applies in that case.
                                            __builder4.AddComponentParameter(238, "Value", model.AiConfig.GetWorkingDirectory(pid) ?? "");
                                            __builder4.AddComponentParameter(239, "ValueChanged", EventCallback.Factory.Create<string>(this, v => model.SetWorkingDirectory(pid, v!)));
                                            __builder4.AddComponentParameter(240, "Placeholder", model.GetWorkingDirectoryPlaceholder());
                                            __builder4.CloseComponent();

                                            __builder4.AddMarkupContent(241, "\n                                                            ");

                                            __builder4.OpenComponent<SxButton>(242);
                                            __builder4.AddComponentParameter(243, "Appearance", ButtonAppearance.Neutral);
                                            __builder4.AddComponentParameter(244, "Size", ControlSize.Medium);
                                            __builder4.AddComponentParameter(245, "IconStart", "rotate-ccw");
                                            // "Use default" is only enabled when a non-blank
                                            // override exists. If there is nothing to reset, the
                                            // button is disabled.
                                            __builder4.AddComponentParameter(246, "Disabled", string.IsNullOrWhiteSpace(model.AiConfig.GetWorkingDirectory(pid)));
                                            __builder4.AddComponentParameter(247, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.ResetWorkingDirectory(pid)));
                                            __builder4.AddComponentParameter(248, "ChildContent", (RenderFragment)(__builder5 =>
                                            {
                                                __builder5.AddContent(249, L["AiSettings.WorkingDirectory.UseDefault"]);
                                            }));
                                            __builder4.CloseComponent();

                                            __builder4.CloseElement();

                                            __builder4.AddMarkupContent(250, "\n                                                        ");

                                            __builder4.OpenComponent<SxTypography>(251);
                                            __builder4.AddComponentParameter(252, "Variant", TypographyVariant.Caption);
                                            __builder4.AddComponentParameter(253, "Class", "sx-ai-field-help");
                                            __builder4.AddComponentParameter(254, "ChildContent", (RenderFragment)(__builder5 =>
                                            {
                                                // The localized caption takes the default directory
                                                // as a format argument, so the text string must
                                                // contain a placeholder for it.
                                                __builder5.AddContent(255, L["AiSettings.WorkingDirectory.Default", model.GetDefaultWorkingDirectory()]);
                                            }));
                                            __builder4.CloseComponent();
                                        }

                                        if (provider.HasPermissionMode)
                                        {
                                            __builder4.OpenComponent<SxTypography>(256);
                                            __builder4.AddComponentParameter(257, "Variant", TypographyVariant.Caption);
                                            __builder4.AddComponentParameter(258, "Class", "sx-ai-field-label sx-ai-field-label--mt");
                                            __builder4.AddComponentParameter(259, "ChildContent", (RenderFragment)(__builder5 =>
                                            {
                                                __builder5.AddContent(260, L["AiSettings.PermissionMode"]);
                                            }));
                                            __builder4.CloseComponent();

                                            __builder4.AddMarkupContent(261, "\n                                                        ");

                                            __builder4.OpenComponent<SxSelect<string>>(262);
                                            // Permission modes are exchanged as strings. The
                                            // stored mode is turned into a string with ToString,
                                            // so PermissionModeOptions has to use the same
                                            // spellings for the current value to match an option.
                                            __builder4.AddComponentParameter(263, "Value", model.AiConfig.GetPermissionMode(pid).ToString());
                                            __builder4.AddComponentParameter(264, "ValueChanged", EventCallback.Factory.Create<string>(this, v => model.SetPermissionMode(pid, v!)));
                                            __builder4.AddComponentParameter(265, "Options", model.PermissionModeOptions);
                                            __builder4.AddComponentParameter(266, "LabelSelector", (Func<string, string>)model.GetPermissionModeLabel);
                                            __builder4.CloseComponent();
                                        }
                                    }
                                    else if (provider.HasApiKey)
                                    {
                                        __builder4.OpenComponent<SxTypography>(267);
                                        __builder4.AddComponentParameter(268, "Variant", TypographyVariant.Caption);
                                        __builder4.AddComponentParameter(269, "Class", "sx-ai-field-label sx-ai-field-label--mt");
                                        __builder4.AddComponentParameter(270, "ChildContent", (RenderFragment)(__builder5 =>
                                        {
                                            __builder5.AddContent(271, L["AiSettings.ApiKey"]);
                                        }));
                                        __builder4.CloseComponent();

                                        __builder4.AddMarkupContent(272, "\n                                                    ");

                                        __builder4.OpenElement(273, "div");
                                        __builder4.AddAttribute(274, "class", "sx-ai-apikey-row");
                                        __builder4.AddAttribute(275, "brinorex-app");

                                        // The raw key is read once per render. Only its masked
                                        // form is displayed, while the raw value is used just to
                                        // enable or disable Clear and Copy.
                                        var _key = model.AiConfig.GetApiKey(pid);
                                        var _masked = SxAiSettingsModel.MaskApiKey(_key);
                                        __builder4.OpenComponent<SxTypography>(276);
                                        __builder4.AddComponentParameter(277, "Variant", TypographyVariant.Code);
                                        __builder4.AddComponentParameter(278, "Class", "sx-ai-key-display");
                                        __builder4.AddComponentParameter(279, "ChildContent", (RenderFragment)(__builder5 =>
                                        {
                                            // If masking returns null, for example when no key is
                                            // stored, a dash is shown instead of blank space.
                                            __builder5.AddContent(280, _masked ?? "—");
                                        }));
                                        __builder4.CloseComponent();

                                        __builder4.AddMarkupContent(281, "\n                                                        ");

                                        __builder4.OpenComponent<SxButton>(282);
                                        __builder4.AddComponentParameter(283, "Variant", "ButtonVariant.Subtle");
                                        __builder4.AddComponentParameter(284, "IconStart", "trash");
                                        __builder4.AddComponentParameter(285, "Size", ControlSize.Small);
                                        // Clear is disabled when there is no key to remove.
                                        __builder4.AddComponentParameter(286, "Disabled", string.IsNullOrEmpty(_key));
                                        __builder4.AddComponentParameter(287, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.ClearApiKeyAsync(pid)));
                                        __builder4.AddComponentParameter(288, "ChildContent", (RenderFragment)(__builder5 =>
                                        {
                                            __builder5.AddContent(289, L["AiSettings.Clear"]);
                                        }));
                                        __builder4.CloseComponent();

                                        __builder4.AddMarkupContent(290, "\n                                                        ");

                                        __builder4.OpenComponent<SxButton>(291);
                                        __builder4.AddComponentParameter(292, "Variant", "ButtonVariant.Subtle");
                                        __builder4.AddComponentParameter(293, "IconStart", "copy");
                                        __builder4.AddComponentParameter(294, "Size", ControlSize.Small);
                                        // Copy needs both a stored key and the model's permission
                                        // to copy it. A key that exists but is not copyable stays
                                        // visible only in masked form.
                                        __builder4.AddComponentParameter(295, "Disabled", string.IsNullOrEmpty(_key) || !model.IsApiKeyCopyable(pid));
                                        __builder4.AddComponentParameter(296, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.CopyApiKeyAsync(pid)));
                                        __builder4.AddComponentParameter(297, "ChildContent", (RenderFragment)(__builder5 =>
                                        {
                                            __builder5.AddContent(298, L["AiSettings.Copy"]);
                                        }));
                                        __builder4.CloseComponent();

                                        __builder4.AddMarkupContent(299, "\n                                                        ");

                                        __builder4.OpenComponent<SxButton>(300);
                                        __builder4.AddComponentParameter(301, "Variant", "ButtonVariant.Subtle");
                                        __builder4.AddComponentParameter(302, "IconStart", "paste");
                                        __builder4.AddComponentParameter(303, "Size", ControlSize.Small);
                                        // Paste is always enabled, so the user can supply a key
                                        // even when none is stored.
                                        __builder4.AddComponentParameter(304, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.PasteApiKeyAsync(pid)));
                                        __builder4.AddComponentParameter(305, "ChildContent", (RenderFragment)(__builder5 =>
                                        {
                                            __builder5.AddContent(306, L["AiSettings.Paste"]);
                                        }));
                                        __builder4.CloseComponent();

                                        __builder4.CloseElement();

                                        // This note tells the user that the key shown was supplied
                                        // by the server and not entered locally.
                                        if (model.IsApiKeyServerProvided(pid))
                                        {
                                            __builder4.OpenComponent<SxTypography>(307);
                                            __builder4.AddComponentParameter(308, "Variant", TypographyVariant.Caption);
                                            __builder4.AddComponentParameter(309, "Class", "sx-ai-key-origin-note");
                                            __builder4.AddComponentParameter(310, "ChildContent", (RenderFragment)(__builder5 =>
                                            {
                                                __builder5.AddContent(311, L["AiSettings.ApiKey.ServerProvidedNote"]);
                                            }));
                                            __builder4.CloseComponent();
                                        }
                                    }

                                    // Common: Doc link
                                    if (!string.IsNullOrEmpty(provider.ApiKeyUrl) || !string.IsNullOrEmpty(provider.InstallUrl))
                                    {
                                        // The API key page is preferred over the install page
                                        // whenever ApiKeyUrl is non-null, and the install URL is
                                        // used only when ApiKeyUrl is null.
                                        string supportUrl = provider.ApiKeyUrl ?? provider.InstallUrl!;
                                        __builder4.OpenElement(312, "div");
                                        __builder4.AddAttribute(313, "class", "sx-ai-help-link");
                                        __builder4.AddAttribute(314, "brinorex-app");

                                        __builder4.OpenComponent<SxIcon>(315);
                                        __builder4.AddComponentParameter(316, "Name", "circle-question");
                                        __builder4.AddComponentParameter(317, "Style", "--icon-type: regular;");
                                        __builder4.CloseComponent();

                                        __builder4.AddMarkupContent(318, "\n                                                        ");

                                        __builder4.OpenElement(319, "div");
                                        __builder4.AddAttribute(320, "class", "sx-ai-help-link-scroll");
                                        __builder4.AddAttribute(321, "brinorex-app");

                                        __builder4.OpenElement(322, "a");
                                        __builder4.AddAttribute(323, "href", supportUrl);
                                        // The link opens in a new browsing context, so the
                                        // settings page stays put. Propagation is stopped so the
                                        // click does not toggle the card.
                                        __builder4.AddAttribute(324, "target", "_blank");
                                        __builder4.AddEventStopPropagationAttribute(325, "onclick", true);
                                        __builder4.AddAttribute(326, "brinorex-app");
                                        __builder4.AddContent(327, supportUrl);
                                        __builder4.CloseElement();

                                        __builder4.CloseElement();

                                        __builder4.AddMarkupContent(328, "\n                                                        ");

                                        __builder4.OpenComponent<SxButton>(329);
                                        __builder4.AddComponentParameter(330, "Appearance", ButtonAppearance.Stealth);
                                        __builder4.AddComponentParameter(331, "Shape", ButtonShape.Circular);
                                        __builder4.AddComponentParameter(332, "Size", ControlSize.Small);
                                        __builder4.AddComponentParameter(333, "Class", "sx-ai-help-copy");
                                        __builder4.AddComponentParameter(334, "IconStart", "copy");
                                        __builder4.AddComponentParameter(335, "IconOnly", true);
                                        __builder4.AddComponentParameter(336, "AriaLabel", L["AiSettings.Copy"]);
                                        __builder4.AddComponentParameter(337, "Title", L["AiSettings.Copy"]);
                                        // The URL is captured per card, so each copy button copies
                                        // its own provider's link.
                                        __builder4.AddComponentParameter(338, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.CopySupportLinkAsync(supportUrl)));
                                        __builder4.CloseComponent();

                                        __builder4.CloseElement();
                                    }

                                    if (provider.HasEndpoint)
                                    {
                                        __builder4.OpenComponent<SxTypography>(339);
                                        __builder4.AddComponentParameter(340, "Variant", TypographyVariant.Caption);
                                        __builder4.AddComponentParameter(341, "Class", "sx-ai-field-label sx-ai-field-label--mt");
                                        __builder4.AddComponentParameter(342, "ChildContent", (RenderFragment)(__builder5 =>
                                        {
                                            __builder5.AddContent(343, L["AiSettings.Endpoint"]);
                                        }));
                                        __builder4.CloseComponent();

                                        __builder4.AddMarkupContent(344, "\n                                                    ");

                                        __builder4.OpenComponent<SxInput>(345);
                                        // As with the command path, an unset endpoint is shown
                                        // empty, with the provider's default endpoint appearing as
                                        // the placeholder.
                                        __builder4.AddComponentParameter(346, "Value", model.AiConfig.GetEndpoint(pid) ?? "");
                                        __builder4.AddComponentParameter(347, "ValueChanged", EventCallback.Factory.Create<string>(this, v => model.SetEndpoint(pid, v!)));
                                        __builder4.AddComponentParameter(348, "Placeholder", provider.DefaultEndpoint ?? L["AiSettings.Endpoint.Placeholder"]);
                                        __builder4.CloseComponent();
                                    }

                                    // Closes the provider body opened for expanded cards. It must
                                    // stay inside the isExpanded branch, matching its OpenElement.
                                    __builder4.CloseElement();
                                }

                                // Closes the provider card opened at the top of this loop.
                                __builder4.CloseElement();
                            }
                        }
                        __builder4.CloseElement();
                        __builder4.CloseElement();
                    }));
                    __builder3.CloseComponent();

                    __builder3.AddMarkupContent(349, "\n\n                ");

                    // This tab only shows an "empty" caption and holds no settings.
                    __builder3.OpenComponent<SxTabPanel>(350);
                    __builder3.AddComponentParameter(351, "Id", "ai-settings-other");
                    __builder3.AddComponentParameter(352, "Label", L["AiSettings.Tab.Other"]);
                    __builder3.AddComponentParameter(353, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.OpenElement(354, "div");
                        __builder4.AddAttribute(355, "class", "sx-ai-settings-scroll");
                        __builder4.AddAttribute(356, "brinorex-app");

                        __builder4.OpenElement(357, "div");
                        __builder4.AddAttribute(358, "class", "sx-ai-settings-content");
                        __builder4.AddAttribute(359, "brinorex-app");

                        __builder4.OpenComponent<SxTypography>(360);
                        __builder4.AddComponentParameter(361, "Variant", TypographyVariant.Caption);
                        __builder4.AddComponentParameter(362, "Class", "sx-ai-section-desc");
                        __builder4.AddComponentParameter(363, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.AddContent(364, L["AiSettings.Other.Empty"]);
                        }));
                        __builder4.CloseComponent();

                        __builder4.CloseElement();

                        __builder4.CloseElement();
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();

                // The status bar exists only while the model has a non-empty message. Clearing the
                // message removes the bar on the next render, with no dismiss control.
                if (!string.IsNullOrEmpty(model.StatusMessage))
                {
                    __builder2.OpenElement(365, "div");
                    __builder2.AddAttribute(366, "class", "sx-ai-settings-status-bar");
                    __builder2.AddAttribute(367, "brinorex-app");

                    __builder2.OpenComponent<SxMessageBar>(368);
                    // The intent comes from the model alongside the message, so both must be set
                    // together to avoid showing a stale color.
                    __builder2.AddComponentParameter(369, "Intent", model.StatusIntent);
                    __builder2.AddComponentParameter(370, "IsDismissable", false);
                    __builder2.AddComponentParameter(371, "Class", "sx-ai-status");
                    __builder2.AddComponentParameter(372, "ChildContent", (RenderFragment)(__builder3 =>
                    {
                        __builder3.AddContent(373, model.StatusMessage);
                    }));
                    __builder2.CloseComponent();

                    __builder2.CloseElement();
                }

                __builder2.CloseElement();
            };
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Browser-dependent setup runs once, after the first render, when JavaScript interop is
    /// available. If the host has not rendered its content by then, _model is still null and this
    /// call is skipped for good, because it only happens on the first render.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender) _model?.BeginBrowserContextInitialization();
    }
}
