/*
 * Hosts a component playground. A vertical splitter separates an upper area from a lower tab
 * strip. The upper area holds a Showcase tab and an interactive Lab, which places a preview canvas
 * beside a property inspector. The lower strip shows documentation, the API schema and source
 * code. Property edits come from the inspector or from an applied JSON config, go into
 * _currentValues, are compared with the _defaultValues captured from InspectorGroups, and are
 * forwarded to the parent through OnPropertyUpdate. Layout state (splitter positions and active
 * tabs) is serialized to JSON per component name, cached in a static dictionary, written to
 * browser localStorage, and read back once per component name from the cache or from storage.
 * Splitter drags save after a 500 ms debounce, while tab and panel-button changes save at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Models;
using BrinoRex.Core;

namespace BrinoRex.App.Components;

/// <summary>
/// Implements IDisposable so that disposal removes the locale subscription made on first render and
/// starts one last layout save.
/// </summary>
public class SxComponentPlayground : SxComponentBase, IDisposable
{
    /// <summary>
    /// Localizer for every visible label; its Changed event is subscribed after the first render
    /// and triggers a re-render through OnLocaleChanged.
    /// </summary>
    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

    [Parameter] public string ComponentName { get; set; } = "";
    [Parameter] public SxRuntimeMode CurrentMode { get; set; }
    [Parameter] public string HtmlPreview { get; set; } = "";
    [Parameter] public string ConfigPreview { get; set; } = "";
    [Parameter] public RenderFragment? BlazorPreview { get; set; }
    /// <summary>
    /// Groups of inspectable properties. Their Id and Value pairs become the default and current
    /// values when they are first captured, and their Id, Label and Type fill the API schema table.
    /// </summary>
    [Parameter] public List<SxPropertyInspector.PropertyResultGroup> InspectorGroups { get; set; } = new();
    /// <summary>
    /// Receives each recorded property change, whether it comes from the inspector or from applying
    /// the JSON config, so the parent can update its preview.
    /// </summary>
    [Parameter] public EventCallback<SxPropertyInspector.PropertyUpdateArgs> OnPropertyUpdate { get; set; }
    [Parameter] public RenderFragment? Showcase { get; set; }
    [Parameter] public RenderFragment? InternalData { get; set; }
    /// <summary>
    /// Source shown in the Code bottom tab while the Blazor preview is active; CodeLanguage selects
    /// how it is highlighted.
    /// </summary>
    [Parameter] public string CurrentCode { get; set; } = "";
    [Parameter] public string CodeLanguage { get; set; } = "razor";
    [Inject] private IJSRuntime JSRuntime { get; set; } = default!;
    [Inject] private ISxDocService DocService { get; set; } = default!;

    /// <summary>
    /// Tab Ids are plain strings that must match the SxTabPanel Ids set in the render methods;
    /// these initial values are also the fallbacks ApplyStateJson uses for a null stored tab.
    /// </summary>
    private string _activeTopTab = "Showcase";
    private string _activePreviewTab = "Blazor";
    private string _activeBottomTab = "Doc";
    /// <summary>
    /// Bottom tab remembered separately for each top tab; after NormalizeBottomTabState,
    /// _activeBottomTab holds the value for the current top tab.
    /// </summary>
    private string _showcaseBottomTab = "Doc";
    private string _labBottomTab = "Doc";
    /// <summary>
    /// Set once layout state has been looked for under the current ComponentName;
    /// OnParametersSetAsync clears it when the name changes so the new component's state loads.
    /// </summary>
    private bool _stateLoaded;
    private string? _lastComponentName;
    /// <summary>
    /// Vertical split that OnRestorePanel returns to; it lives only in memory and is not part of
    /// the saved JSON.
    /// </summary>
    private double _lastVSplitterPos = 65.0;
    /// <summary>
    /// Property values captured from InspectorGroups, keyed by property Id; the config diff, the
    /// status count and the schema table all compare against or read these.
    /// </summary>
    private Dictionary<string, object?> _defaultValues = new();
    private Dictionary<string, object?> _currentValues = new();
    /// <summary>
    /// Text of the config box: the indented JSON diff from the defaults, or the user's unapplied
    /// text while editing.
    /// </summary>
    private string _configJson = "{}";
    /// <summary>
    /// Message from the last failed ApplyConfigJson, shown beside the editor buttons; any edit or
    /// inspector update clears it.
    /// </summary>
    private string _configError = "";
    /// <summary>
    /// Last key computed from a non-blank ComponentName, kept so that saves and loads still have a
    /// key if ComponentName later becomes blank.
    /// </summary>
    private string? _resolvedStorageKey;
    /// <summary>
    /// Static, so one cache of serialized layout JSON per storage key is shared by every instance
    /// in the process; it lets state be reapplied synchronously without a JavaScript interop call.
    /// </summary>
    private static readonly Dictionary<string, string> _memoryState = new();

    /// <summary>
    /// Modes of the right inspector pane; their names double as the inspector tab Ids and as the
    /// saved inspectorTab value, so renaming a member changes both.
    /// </summary>
    private enum RightPaneMode { Properties, Config, Status }
    private RightPaneMode _rightPaneMode = RightPaneMode.Properties;

    /// <summary>
    /// Switches the config box between the read-only JSON snippet and the editable text area with
    /// Apply and Cancel buttons.
    /// </summary>
    private bool _isEditingConfig = false;

    /// <summary>
    /// Splitter positions in percent; loaded values are clamped to 0–95 for the vertical splitter
    /// and 5–95 for the horizontal one.
    /// </summary>
    private double _vSplitterPos = 65.0;
    private double _hSplitterPos = 70.0;
    /// <summary>
    /// One-shot debounce timer for splitter saves; each splitter change disposes and replaces it.
    /// </summary>
    private System.Threading.Timer? _saveTimer;

    /// <summary>
    /// Per-component key for browser storage and the memory cache, e.g. ComponentName "Button"
    /// gives "sx-playground-state-Button".
    /// </summary>
    private string StorageKey => $"sx-playground-state-{ComponentName}";

    /// <summary>
    /// Root layout: a host div carrying the caller's Class and Style, then a vertical splitter
    /// whose Panel1 is the top half and whose Panel2 is the bottom half. The splitter Id embeds
    /// ComponentName so splitters of different components get distinct Ids.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-playground-host " + Class);
        builder.AddAttribute(2, "style", Style);
        builder.OpenComponent<SxSplitter>(3);
        builder.AddComponentParameter(4, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(5, "Position", _vSplitterPos);
        builder.AddComponentParameter(6, "PositionChanged", EventCallback.Factory.Create<double>(this, OnVSplitterChanged));
        builder.AddComponentParameter(7, "Id", "pg-v-" + ComponentName);
        builder.AddAttribute(8, "Panel1", new RenderFragment(RenderTopHalf));
        builder.AddAttribute(9, "Panel2", new RenderFragment(RenderBottomHalf));
        builder.CloseComponent();
        builder.CloseElement();
        // The stylesheet is emitted as markup after the host div on every render.
        builder.AddMarkupContent(10, PlaygroundStyles);
    }

    /// <summary>
    /// Top half: centred underline tabs that switch between Showcase and Lab. The active Id comes
    /// from _activeTopTab, and changes go through OnTopTabChanged, which also swaps in the bottom
    /// tab remembered for that top tab.
    /// </summary>
    private void RenderTopHalf(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-playground-top-half");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sx-playground-body");
        builder.OpenComponent<SxTabs>(4);
        builder.AddComponentParameter(5, "Class", "sx-playground-top-tabs");
        builder.AddComponentParameter(6, "Appearance", TabsAppearance.Underline);
        builder.AddComponentParameter(7, "Alignment", TabsAlignment.Center);
        builder.AddComponentParameter(8, "ActiveTabId", _activeTopTab);
        builder.AddComponentParameter(9, "ActiveTabIdChanged", EventCallback.Factory.Create<string>(this, OnTopTabChanged));
        builder.AddAttribute(10, "ChildContent", new RenderFragment(tabs =>
        {
            tabs.OpenComponent<SxTabPanel>(0);
            tabs.AddComponentParameter(1, "Id", "Showcase");
            tabs.AddComponentParameter(2, "Label", L["Playground.EffectShowcase"]);
            tabs.AddComponentParameter(3, "Icon", "sparkles");
            tabs.AddAttribute(4, "ChildContent", new RenderFragment(RenderShowcaseTab));
            tabs.CloseComponent();

            tabs.OpenComponent<SxTabPanel>(5);
            tabs.AddComponentParameter(6, "Id", "Lab");
            tabs.AddComponentParameter(7, "Label", L["Playground.InteractiveLab"]);
            tabs.AddComponentParameter(8, "Icon", "sliders");
            tabs.AddAttribute(9, "ChildContent", new RenderFragment(RenderLabTab));
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the caller's Showcase fragment inside a scrollable wrapper, or a localized caption
    /// when the parameter is null.
    /// </summary>
    private void RenderShowcaseTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-top-tab-scroll");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sx-playground-panel-wrapper sx-playground-panel-wrapper--showcase");
        if (Showcase != null)
        {
            builder.AddContent(4, Showcase);
        }
        else
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "sx-empty-hint");
            builder.OpenComponent<SxTypography>(7);
            builder.AddComponentParameter(8, "Variant", TypographyVariant.Caption);
            builder.AddAttribute(9, "ChildContent", new RenderFragment(text => text.AddContent(0, L["Playground.NoEffectShowcase"])));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Lab tab: a horizontal splitter with the preview workspace in Panel1 and the inspector pane
    /// in Panel2; its position is bound to _hSplitterPos and saved with the same debounce as the
    /// vertical splitter.
    /// </summary>
    private void RenderLabTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-playground-panel-wrapper sx-flex-fill");
        builder.OpenComponent<SxSplitter>(2);
        builder.AddComponentParameter(3, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(4, "Position", _hSplitterPos);
        builder.AddComponentParameter(5, "PositionChanged", EventCallback.Factory.Create<double>(this, OnHSplitterChanged));
        builder.AddComponentParameter(6, "Id", "pg-h-" + ComponentName);
        builder.AddAttribute(7, "Panel1", new RenderFragment(RenderPreviewWorkspace));
        builder.AddAttribute(8, "Panel2", new RenderFragment(RenderInspectorPane));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Preview area with a Blazor/WebComponent switch on top. The tab panels carry no content and
    /// only drive _activePreviewTab, which decides which canvas below is visible.
    /// </summary>
    private void RenderPreviewWorkspace(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-preview-workspace");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sx-playground-top-bar");
        builder.OpenComponent<SxTabs>(4);
        builder.AddComponentParameter(5, "Appearance", TabsAppearance.Default);
        builder.AddComponentParameter(6, "Alignment", TabsAlignment.Center);
        builder.AddComponentParameter(7, "ActiveTabId", _activePreviewTab);
        builder.AddComponentParameter(8, "ActiveTabIdChanged", EventCallback.Factory.Create<string>(this, OnPreviewTabChanged));
        builder.AddAttribute(9, "ChildContent", new RenderFragment(tabs =>
        {
            tabs.OpenComponent<SxTabPanel>(0);
            tabs.AddComponentParameter(1, "Id", "Blazor");
            tabs.AddComponentParameter(2, "Label", "Blazor");
            tabs.CloseComponent();

            tabs.OpenComponent<SxTabPanel>(3);
            tabs.AddComponentParameter(4, "Id", "WebComponent");
            tabs.AddComponentParameter(5, "Label", "HTML(WebComponent)");
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();

        // Both canvases are always rendered, and the inactive one is only hidden with display:
        // none. The Blazor preview therefore stays in the render tree and keeps its component
        // state while the HTML view is shown.
        var isBlazor = _activePreviewTab == "Blazor";
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "sx-preview-content");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "sx-playground-canvas");
        builder.AddAttribute(14, "style", isBlazor ? "" : "display: none");
        builder.AddContent(15, BlazorPreview);
        builder.CloseElement();
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "sx-playground-canvas " + (isBlazor ? "sx-hidden" : ""));
        builder.AddAttribute(18, "style", isBlazor ? "display: none" : "");
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "sx-html-sandbox");
        // HtmlPreview is inserted as raw markup rather than as encoded text.
        builder.AddContent(21, new MarkupString(HtmlPreview));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Right pane: a fixed header with an icon and the Properties/Config/Status switch, followed by
    /// a scroll area whose content depends on _rightPaneMode.
    /// </summary>
    private void RenderInspectorPane(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "aside");
        builder.AddAttribute(1, "class", "sx-inspector-pane-host");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sx-inspector-header-fixed sx-inspector-header-fixed--with-tools");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "sx-inspector-title");
        builder.OpenComponent<SxIcon>(6);
        builder.AddComponentParameter(7, "Name", "sliders");
        builder.AddComponentParameter(8, "IconStyle", IconStyle.Regular);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "sx-inspector-primary-switch");
        builder.OpenComponent<SxTabs>(11);
        builder.AddComponentParameter(12, "Class", "sx-inspector-primary-switch__tabs");
        builder.AddComponentParameter(13, "Appearance", TabsAppearance.Default);
        // The active tab Id is the enum member name, which matches the panel Ids below;
        // OnInspectorModeChanged maps the chosen Id back to the enum.
        builder.AddComponentParameter(14, "ActiveTabId", _rightPaneMode.ToString());
        builder.AddComponentParameter(15, "ActiveTabIdChanged", EventCallback.Factory.Create<string>(this, OnInspectorModeChanged));
        builder.AddAttribute(16, "ChildContent", new RenderFragment(tabs =>
        {
            tabs.OpenComponent<SxTabPanel>(0);
            tabs.AddComponentParameter(1, "Id", "Properties");
            tabs.AddComponentParameter(2, "Label", L["Playground.Properties"]);
            tabs.CloseComponent();

            tabs.OpenComponent<SxTabPanel>(3);
            tabs.AddComponentParameter(4, "Id", "Config");
            tabs.AddComponentParameter(5, "Label", L["Playground.Configuration"]);
            tabs.AddComponentParameter(6, "Title", L["Playground.Configuration"]);
            tabs.CloseComponent();

            tabs.OpenComponent<SxTabPanel>(7);
            tabs.AddComponentParameter(8, "Id", "Status");
            tabs.AddComponentParameter(9, "Label", L["Playground.Status"]);
            tabs.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        // Empty placeholder with the same 2.5rem width as the icon box on the left, so the switch
        // stays centred between the two.
        builder.AddMarkupContent(17, "<div class=\"sx-inspector-header-placeholder\"></div>");
        builder.CloseElement();

        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "sx-inspector-scroll-area");
        if (_rightPaneMode == RightPaneMode.Status)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "sx-inspector-code-box");
            builder.OpenComponent<SxCodeSnippet>(22);
            // The status text is rebuilt from the current fields each time this pane renders.
            builder.AddComponentParameter(23, "Code", BuildRuntimeStatus());
            builder.AddComponentParameter(24, "Language", "text");
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (_rightPaneMode == RightPaneMode.Config)
        {
            // The config box is rendered as a region at sequence 25, so its own numbering starts
            // again from 0 inside it.
            RenderConfigBox(builder, 25);
        }
        else
        {
            // Default Properties mode: the inspector edits InspectorGroups, and each change passes
            // through OnInspectorUpdate before it reaches the parent.
            builder.OpenComponent<SxPropertyInspector>(26);
            builder.AddComponentParameter(27, "Id", "sx-prop-" + ComponentName);
            builder.AddComponentParameter(28, "Groups", InspectorGroups);
            builder.AddComponentParameter(29, "OnUpdate", EventCallback.Factory.Create<SxPropertyInspector.PropertyUpdateArgs>(this, OnInspectorUpdate));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Renders the config box inside its own region so that its sequence numbers, starting at 0,
    /// cannot clash with the caller's. In edit mode it shows a text area bound to _configJson,
    /// Apply and Cancel buttons, and any parse error. Otherwise it shows the JSON read-only with an
    /// edit button placed in its corner by CSS.
    /// </summary>
    private void RenderConfigBox(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-inspector-code-box");
        if (_isEditingConfig)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "sx-config-editor");
            builder.OpenComponent<SxTextArea>(4);
            // Text area edits only update _configJson through OnConfigJsonChanged; nothing reaches
            // the properties until Apply is clicked.
            builder.AddComponentParameter(5, "Value", _configJson);
            builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<string>(this, OnConfigJsonChanged));
            builder.AddComponentParameter(7, "Placeholder", "{ \"propId\": \"value\" }");
            builder.AddComponentParameter(8, "Class", "sx-config-editor-textarea");
            builder.AddComponentParameter(9, "Fluid", "true");
            builder.CloseComponent();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "sx-config-editor__actions");
            builder.OpenComponent<SxButton>(12);
            builder.AddComponentParameter(13, "Appearance", ButtonAppearance.Primary);
            builder.AddComponentParameter(14, "Size", ControlSize.Small);
            builder.AddComponentParameter(15, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyConfigJson));
            builder.AddAttribute(16, "ChildContent", new RenderFragment(text => text.AddContent(0, L["Playground.ApplyAndSave"])));
            builder.CloseComponent();
            builder.OpenComponent<SxButton>(17);
            builder.AddComponentParameter(18, "Appearance", ButtonAppearance.Subtle);
            builder.AddComponentParameter(19, "Size", ControlSize.Small);
            // Cancel only leaves edit mode; it does not touch _configJson or any property value.
            builder.AddComponentParameter(20, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isEditingConfig = false; }));
            builder.AddAttribute(21, "ChildContent", new RenderFragment(text => text.AddContent(0, L["Playground.Cancel"])));
            builder.CloseComponent();
            if (!string.IsNullOrEmpty(_configError))
            {
                builder.OpenElement(22, "span");
                builder.AddAttribute(23, "class", "sx-config-editor__error");
                builder.AddContent(24, _configError);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "sx-config-viewer");
            builder.OpenComponent<SxCodeSnippet>(27);
            builder.AddComponentParameter(28, "Code", _configJson);
            builder.AddComponentParameter(29, "Language", "json");
            builder.CloseComponent();
            builder.OpenComponent<SxButton>(30);
            builder.AddComponentParameter(31, "Appearance", ButtonAppearance.Subtle);
            builder.AddComponentParameter(32, "Size", ControlSize.Small);
            builder.AddComponentParameter(33, "Class", "sx-config-edit-btn");
            builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isEditingConfig = true; }));
            builder.AddAttribute(35, "ChildContent", new RenderFragment(content =>
            {
                content.OpenComponent<SxIcon>(0);
                content.AddComponentParameter(1, "Name", "pen-to-square");
                content.CloseComponent();
                content.OpenElement(2, "span");
                content.AddContent(3, L["Playground.EditJson"]);
                content.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Bottom half: minimize, restore and maximize buttons placed over the tab strip, which is
    /// bound to _activeBottomTab and saved through OnBottomTabChanged.
    /// </summary>
    private void RenderBottomHalf(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-playground-bottom-half");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "sx-bottom-panel-actions");
        // Each button gets its own region sequence (4, 5, 6), so the same helper can be called
        // three times without repeating sequence numbers.
        RenderPanelButton(builder, 4, OnMinimizePanel, L["Playground.Minimize"], "window-minimize");
        RenderPanelButton(builder, 5, OnRestorePanel, L["Playground.Restore"], "window-restore");
        RenderPanelButton(builder, 6, OnMaximizePanel, L["Playground.Maximize"], "window-maximize");
        builder.CloseElement();
        builder.OpenComponent<SxTabs>(7);
        builder.AddComponentParameter(8, "Class", "sx-playground-tabs");
        builder.AddComponentParameter(9, "Alignment", TabsAlignment.Start);
        builder.AddComponentParameter(10, "ActiveTabId", _activeBottomTab);
        builder.AddComponentParameter(11, "ActiveTabIdChanged", EventCallback.Factory.Create<string>(this, OnBottomTabChanged));
        builder.AddAttribute(12, "ChildContent", new RenderFragment(RenderBottomTabs));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Small subtle icon button. Wrapping it in a region lets the fixed sequence numbers 0–5 be
    /// reused on every call.
    /// </summary>
    private void RenderPanelButton(RenderTreeBuilder builder, int sequence, Func<Task> onClick, string title, string icon)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Subtle);
        builder.AddComponentParameter(2, "Size", ControlSize.Small);
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(4, "Title", title);
        builder.AddAttribute(5, "ChildContent", new RenderFragment(content =>
        {
            content.OpenComponent<SxIcon>(0);
            content.AddComponentParameter(1, "Name", icon);
            content.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Defines the Doc, Api and Code tabs. Doc fetches markdown from DocService for ComponentName
    /// on each render, Api shows the HTML built by RenderApiSchema, and Code shows the source
    /// matching the active preview.
    /// </summary>
    private void RenderBottomTabs(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxTabPanel>(0);
        builder.AddComponentParameter(1, "Id", "Doc");
        builder.AddComponentParameter(2, "Label", L["Playground.Documentation"]);
        builder.AddComponentParameter(3, "Icon", "file-lines");
        builder.AddAttribute(4, "ChildContent", new RenderFragment(doc =>
        {
            doc.OpenElement(0, "div");
            doc.AddAttribute(1, "class", "sx-panel-scroll-content");
            doc.OpenComponent<SxMarkdownViewer>(2);
            doc.AddComponentParameter(3, "Value", DocService.GetDoc(ComponentName));
            doc.AddComponentParameter(4, "Fill", true);
            doc.CloseComponent();
            doc.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxTabPanel>(5);
        builder.AddComponentParameter(6, "Id", "Api");
        builder.AddComponentParameter(7, "Label", L["Playground.ApiSchema"]);
        builder.AddComponentParameter(8, "Icon", "list");
        builder.AddAttribute(9, "ChildContent", new RenderFragment(api =>
        {
            api.OpenElement(0, "div");
            api.AddAttribute(1, "class", "sx-panel-scroll-content sx-markdown-view");
            api.AddContent(2, new MarkupString(RenderApiSchema()));
            api.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<SxTabPanel>(10);
        builder.AddComponentParameter(11, "Id", "Code");
        builder.AddComponentParameter(12, "Label", L["Playground.SourceCode"]);
        builder.AddComponentParameter(13, "Icon", "code");
        // Code is hidden under the Showcase top tab, and NormalizeShowcaseBottomTab keeps that top
        // tab from remembering "Code".
        builder.AddComponentParameter(14, "IsHidden", _activeTopTab == "Showcase");
        builder.AddAttribute(15, "ChildContent", new RenderFragment(code =>
        {
            code.OpenElement(0, "div");
            code.AddAttribute(1, "class", "sx-panel-scroll-content");
            code.OpenComponent<SxCodeSnippet>(2);
            code.AddComponentParameter(3, "Code", GetBottomSourceCode());
            code.AddComponentParameter(4, "Language", GetBottomSourceLanguage());
            code.CloseComponent();
            code.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Updates the position at once but defers saving. The previous timer is disposed and a new one
    /// fires once after 500 ms, so a drag that produces many updates saves only after it pauses.
    /// The timer callback runs on a thread-pool thread, so InvokeAsync moves SaveState onto the
    /// component's dispatcher.
    /// </summary>
    private async Task OnVSplitterChanged(double pos)
    {
        _vSplitterPos = pos;
        _saveTimer?.Dispose();
        _saveTimer = new System.Threading.Timer(_ => InvokeAsync(async () => await SaveState()), null, 500, Timeout.Infinite);
    }
    
    /// <summary>
    /// Same debounce as OnVSplitterChanged. Both splitters share one timer, so a change to either
    /// one restarts the wait for both.
    /// </summary>
    private async Task OnHSplitterChanged(double pos)
    {
        _hSplitterPos = pos;
        _saveTimer?.Dispose();
        _saveTimer = new System.Threading.Timer(_ => InvokeAsync(async () => await SaveState()), null, 500, Timeout.Infinite);
    }

    /// <summary>
    /// Serializes every piece of layout state to JSON and stores it first in the static memory
    /// cache, then in browser localStorage under the same key. Nothing happens when no key can be
    /// resolved, and any exception, including a failed interop call, is swallowed so it does not
    /// reach the caller.
    /// </summary>
    private async Task SaveState()
    {
        try
        {
            if (!EnsureStorageKey())
                return;

            var json = System.Text.Json.JsonSerializer.Serialize(new { 
                vPos = _vSplitterPos, 
                hPos = _hSplitterPos, 
                topTab = _activeTopTab,
                previewTab = _activePreviewTab,
                inspectorTab = _rightPaneMode.ToString(),
                bottomTab = _activeBottomTab,
                showcaseBottomTab = _showcaseBottomTab,
                labBottomTab = _labBottomTab
            });
            // The memory cache is written before the interop call, so the state stays available to
            // later instances in this process even if the localStorage write fails.
            _memoryState[_resolvedStorageKey!] = json;
            await JSRuntime.InvokeVoidAsync("localStorage.setItem", _resolvedStorageKey, json);
        }
        catch {}
    }

    /// <summary>
    /// Reads saved layout. Non-blank JSON in the memory cache takes priority; otherwise
    /// localStorage is queried through JavaScript interop. Any exception, such as interop not yet
    /// being available, is swallowed.
    /// </summary>
    private async Task LoadState()
    {
        try
        {
            if (!EnsureStorageKey())
                return;

            if (_memoryState.TryGetValue(_resolvedStorageKey!, out var memoryJson) && !string.IsNullOrWhiteSpace(memoryJson))
            {
                ApplyStateJson(memoryJson);
                return;
            }
            // A missing item comes back as null, which skips the block below and leaves the
            // current layout as it is.
            var json = await JSRuntime.InvokeAsync<string>("localStorage.getItem", _resolvedStorageKey);
            if (!string.IsNullOrEmpty(json))
            {
                // Cache what was read from browser storage once it applied (malformed JSON throws
                // first), so later loads for the same key skip the interop call.
                ApplyStateJson(json);
                _memoryState[_resolvedStorageKey!] = json;
            }
        }
        catch {}
    }

    private void ApplyStateJson(string json)
    {
        // Malformed JSON throws here. LoadState's catch absorbs it and does not cache it, so
        // TryApplyMemoryState only sees JSON that applied. Each property is optional, and a missing
        // one keeps the current field value.
        var doc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(json);
        if (doc.TryGetProperty("vPos", out var verticalPosition)) _vSplitterPos = verticalPosition.GetDouble();
        if (doc.TryGetProperty("hPos", out var horizontalPosition)) _hSplitterPos = horizontalPosition.GetDouble();
        // A JSON null gives a null string and falls back to the default tab; a non-string value
        // makes GetString throw, and LoadState's catch absorbs it.
        if (doc.TryGetProperty("topTab", out var topTab)) _activeTopTab = topTab.GetString() ?? "Showcase";
        if (doc.TryGetProperty("previewTab", out var previewTab)) _activePreviewTab = previewTab.GetString() ?? "Blazor";
        if (doc.TryGetProperty("bottomTab", out var bottomTab)) _activeBottomTab = bottomTab.GetString() ?? "Doc";
        if (doc.TryGetProperty("showcaseBottomTab", out var showcaseBottomTab)) _showcaseBottomTab = showcaseBottomTab.GetString() ?? "Doc";
        if (doc.TryGetProperty("labBottomTab", out var labBottomTab)) _labBottomTab = labBottomTab.GetString() ?? "Doc";
        // An unknown inspectorTab name fails Enum.TryParse and leaves the current pane mode in
        // place.
        if (doc.TryGetProperty("inspectorTab", out var inspectorTab) && Enum.TryParse<RightPaneMode>(inspectorTab.GetString(), out var mode)) _rightPaneMode = mode;
        
        // Clamping follows the reads, so an out-of-range stored value is corrected; for example,
        // vPos 120 becomes 95 and hPos 2 becomes 5.
        _vSplitterPos = Math.Clamp(_vSplitterPos, 0, 95);
        _hSplitterPos = Math.Clamp(_hSplitterPos, 5, 95);
        // Normalizing after the load replaces a stored bottom tab that the stored top tab does not
        // allow with "Doc".
        NormalizeBottomTabState();
        // The re-render is requested here because state can be applied from OnAfterRenderAsync,
        // after which no render happens by itself.
        StateHasChanged();
    }

    /// <summary>
    /// Moves the vertical split to 95, the largest value ApplyStateJson allows, and remembers the
    /// old position only when it was below 90. Example: at 65, minimizing stores 65; minimizing
    /// again from 95 keeps 65, so Restore still returns to 65.
    /// </summary>
    private async Task OnMinimizePanel()
    {
        if (_vSplitterPos < 90) _lastVSplitterPos = _vSplitterPos;
        _vSplitterPos = 95;
        await SaveState();
    }

    /// <summary>
    /// Moves the vertical split to 0 and remembers the old position only when it was above 5.
    /// Example: from the minimized 95, maximizing stores 95, so Restore then goes back to 95 rather
    /// than to the earlier 65.
    /// </summary>
    private async Task OnMaximizePanel()
    {
        if (_vSplitterPos > 5) _lastVSplitterPos = _vSplitterPos;
        _vSplitterPos = 0;
        await SaveState();
    }

    /// <summary>
    /// Returns to the remembered split, which is 65 if no minimize or maximize has happened since
    /// this instance was created.
    /// </summary>
    private async Task OnRestorePanel()
    {
        _vSplitterPos = _lastVSplitterPos;
        await SaveState();
    }

    /// <summary>
    /// Switching top tab restores the bottom tab last chosen under that top tab. Example: after
    /// choosing "Code" in Lab and "Api" in Showcase, going back to Lab shows "Code" again.
    /// </summary>
    private async Task OnTopTabChanged(string tabId)
    {
        _activeTopTab = tabId;
        _activeBottomTab = _activeTopTab == "Showcase" ? _showcaseBottomTab : _labBottomTab;
        NormalizeBottomTabState();
        await SaveState();
    }

    private async Task OnPreviewTabChanged(string tabId)
    {
        _activePreviewTab = tabId;
        await SaveState();
    }

    /// <summary>
    /// Records the choice as the active bottom tab and under the current top tab, then normalizes,
    /// so a tab that Showcase does not allow falls back to "Doc".
    /// </summary>
    private async Task OnBottomTabChanged(string tabId)
    {
        _activeBottomTab = tabId;
        if (_activeTopTab == "Showcase")
        {
            _showcaseBottomTab = tabId;
        }
        else
        {
            _labBottomTab = tabId;
        }
        NormalizeBottomTabState();
        await SaveState();
    }

    /// <summary>
    /// Subscribes to locale changes once, on the first render. It then loads layout state if
    /// OnParametersSetAsync has not already done so and a non-blank ComponentName is present.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            L.Changed += OnLocaleChanged;
        }

        if (_stateLoaded)
            return;

        if (string.IsNullOrWhiteSpace(ComponentName))
            return;

        await LoadState();
        _stateLoaded = true;
    }

    /// <summary>
    /// The re-render goes through InvokeAsync so it runs on the component's dispatcher whichever
    /// thread raises Changed.
    /// </summary>
    private void OnLocaleChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Runs before OnParametersSetAsync, where _lastComponentName is updated, so the comparison
    /// below still sees the previous name. Values are captured only while _defaultValues is empty,
    /// after which the config JSON is rebuilt. Later InspectorGroups values for the same component
    /// do not replace the captured defaults, and a duplicate Id across groups keeps the last value
    /// seen.
    /// </summary>
    protected override void OnParametersSet()
    {
        EnsureStorageKey();
        // A different component brings its own properties, so the captured values start over.
        if (!string.Equals(_lastComponentName, ComponentName, StringComparison.Ordinal))
        {
            _defaultValues.Clear();
            _currentValues.Clear();
        }
        // 初始化默认值和当前值
        if (_defaultValues.Count == 0 && InspectorGroups != null)
        {
            foreach (var grp in InspectorGroups)
            {
                if (grp?.Properties == null) continue;
                foreach (var prop in grp.Properties)
                {
                    if (string.IsNullOrEmpty(prop?.Id)) continue;
                    _defaultValues[prop.Id] = prop.Value;
                    _currentValues[prop.Id] = prop.Value;
                }
            }
            _configJson = SerializeConfigDiff();
        }
    }

    /// <summary>
    /// Detects a new ComponentName and clears _stateLoaded. Cached state is tried first because it
    /// needs no interop, and LoadState is awaited only when the cache has nothing for the key. Both
    /// paths mark the state as loaded, so OnAfterRenderAsync does not load it again.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (!string.Equals(_lastComponentName, ComponentName, StringComparison.Ordinal))
        {
            _lastComponentName = ComponentName;
            _stateLoaded = false;
        }

        if (!_stateLoaded && TryApplyMemoryState())
        {
            _stateLoaded = true;
            return;
        }

        if (!_stateLoaded && !string.IsNullOrWhiteSpace(ComponentName))
        {
            await LoadState();
            _stateLoaded = true;
        }
    }

    /// <summary>
    /// Keeps _currentValues in step with the inspector, rebuilds the JSON diff and clears any old
    /// parse error, then forwards the same args to the parent. Args without an Id are still
    /// forwarded but are not recorded.
    /// </summary>
    private async Task OnInspectorUpdate(SxPropertyInspector.PropertyUpdateArgs args)
    {
        if (!string.IsNullOrEmpty(args.Id))
        {
            _currentValues[args.Id] = args.Value;
            _configJson = SerializeConfigDiff();
            _configError = "";
        }

        if (OnPropertyUpdate.HasDelegate)
            await OnPropertyUpdate.InvokeAsync(args);
    }

    /// <summary>
    /// Maps a tab Id back to a pane mode; any Id other than Config or Status selects Properties.
    /// </summary>
    private async Task OnInspectorModeChanged(string id)
    {
        _rightPaneMode = id switch
        {
            "Config" => RightPaneMode.Config,
            "Status" => RightPaneMode.Status,
            _ => RightPaneMode.Properties
        };
        await SaveState();
    }

    /// <summary>
    /// Stores the edited text as typed, with null becoming an empty string; parsing waits for
    /// ApplyConfigJson.
    /// </summary>
    private Task OnConfigJsonChanged(string json)
    {
        _configJson = json ?? "";
        _configError = "";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Applies the edited JSON in two passes. The first resets each known property that is missing
    /// from the JSON to its captured default, and the second writes every JSON entry; each change
    /// is reported to the parent. Comments and trailing commas are accepted, and a literal null
    /// document counts as an empty object, which resets everything. Any exception, such as empty or
    /// invalid text, stores the message in _configError, and edit mode stays on either way.
    /// </summary>
    private async Task ApplyConfigJson()
    {
        try
        {
            _configError = "";
            var options = new System.Text.Json.JsonSerializerOptions
            {
                ReadCommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            };
            var dict = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, System.Text.Json.JsonElement>>(_configJson, options)
                       ?? new Dictionary<string, System.Text.Json.JsonElement>();

            // 先把普通配置模式里未出现的字段一律回落默认值
            foreach (var id in _currentValues.Keys.ToList())
            {
                if (dict.ContainsKey(id)) continue;
                // An Id absent from _defaultValues resets to null, because TryGetValue leaves
                // baseVal at its default value.
                _defaultValues.TryGetValue(id, out var baseVal);
                _currentValues[id] = baseVal;
                if (OnPropertyUpdate.HasDelegate)
                    await OnPropertyUpdate.InvokeAsync(new SxPropertyInspector.PropertyUpdateArgs { Id = id, Value = baseVal });
            }

            // 再按当前 JSON diff 聚合后的结果回写
            foreach (var (id, val) in dict)
            {
                // Converts each JSON value to a plain CLR value: integral numbers become long (42
                // becomes 42L), other numbers become double (4.2), and objects or arrays are kept
                // as their JSON text.
                object? obj = val.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.String => val.GetString(),
                    System.Text.Json.JsonValueKind.True => true,
                    System.Text.Json.JsonValueKind.False => false,
                    System.Text.Json.JsonValueKind.Number => val.TryGetInt64(out var integerValue) ? integerValue : val.GetDouble(),
                    System.Text.Json.JsonValueKind.Null => null,
                    _ => val.ToString()
                };
                // An Id not yet present in _currentValues is added here and is later diffed
                // against a null default.
                _currentValues[id] = obj;
                if (OnPropertyUpdate.HasDelegate)
                    await OnPropertyUpdate.InvokeAsync(new SxPropertyInspector.PropertyUpdateArgs { Id = id, Value = obj });
            }
            
            // 格式化回显
            _configJson = SerializeConfigDiff();
            StateHasChanged();
        }
        catch (Exception ex)
        {
            // The localized prefix is joined with the exception text, so the user sees why the
            // parse or update failed.
            _configError = L["Playground.ParseFailed"] + ": " + ex.Message;
        }
    }

    /// <summary>
    /// Builds the config JSON from only those properties whose current value differs from the
    /// captured default after NormalizeValue; for example, default int 3 and applied long 3 count
    /// as equal and are left out. Output is indented, and WhenWritingNull drops entries whose value
    /// is null.
    /// </summary>
    private string SerializeConfigDiff()
    {
        var diff = new Dictionary<string, object?>();
        foreach (var kv in _currentValues)
        {
            var id = kv.Key;
            var cur = kv.Value;
            _defaultValues.TryGetValue(id, out var baseVal);
            var same = Object.Equals(NormalizeValue(baseVal), NormalizeValue(cur));
            if (!same)
            {
                diff[id] = cur;
            }
        }

        var options = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
        };
        return System.Text.Json.JsonSerializer.Serialize(diff, options);
    }

    /// <summary>
    /// Widens numbers so that values of different CLR types can compare equal: int and short become
    /// long, and float becomes double. Example: int 3 from the inspector and long 3 from
    /// ApplyConfigJson both become 3L.
    /// </summary>
    private static object? NormalizeValue(object? value)
    {
        if (value is double d) return d;
        if (value is float f) return (double)f;
        if (value is int i) return (long)i;
        if (value is short s) return (long)s;
        return value;
    }

    /// <summary>
    /// Plain-text snapshot for the Status pane. The diff count uses the same comparison as
    /// SerializeConfigDiff but also counts keys whose differing current value is null, which that
    /// JSON leaves out.
    /// </summary>
    private string BuildRuntimeStatus()
    {
        // 统计当前配置相对默认值的差异数量
        var diffCount = 0;
        foreach (var kv in _currentValues)
        {
            var id = kv.Key;
            var cur = kv.Value;
            _defaultValues.TryGetValue(id, out var baseVal);
            var same = Object.Equals(NormalizeValue(baseVal), NormalizeValue(cur));
            if (!same) diffCount++;
        }

        return $"Component: {ComponentName}\n" +
               $"TopTab: {_activeTopTab}\n" +
               $"PreviewTab: {_activePreviewTab}\n" +
               $"RightPane: {_rightPaneMode}\n" +
               $"Split(Vertical): {_vSplitterPos:0.##}%\n" +
               $"Split(Horizontal): {_hSplitterPos:0.##}%\n" +
               $"InspectorGroups: {(InspectorGroups?.Count ?? 0)}\n" +
               $"ConfigDiffKeys: {diffCount}\n";
    }

    /// <summary>
    /// The language follows the preview tab: html for the WebComponent preview, otherwise
    /// CodeLanguage, or razor when CodeLanguage is null.
    /// </summary>
    private string GetBottomSourceLanguage()
    {
        return _activePreviewTab == "WebComponent" ? "html" : CodeLanguage ?? "razor";
    }

    /// <summary>
    /// Shows HtmlPreview while the WebComponent preview is active and CurrentCode otherwise, using
    /// an empty string for null.
    /// </summary>
    private string GetBottomSourceCode()
    {
        return _activePreviewTab == "WebComponent" ? (HtmlPreview ?? "") : (CurrentCode ?? "");
    }

    /// <summary>
    /// Validates the remembered bottom tab of the current top tab and copies it into
    /// _activeBottomTab; the other top tab's remembered value is left unchanged.
    /// </summary>
    private void NormalizeBottomTabState()
    {
        if (_activeTopTab == "Showcase")
        {
            _showcaseBottomTab = NormalizeShowcaseBottomTab(_showcaseBottomTab);
            _activeBottomTab = _showcaseBottomTab;
            return;
        }

        _labBottomTab = NormalizeLabBottomTab(_labBottomTab);
        _activeBottomTab = _labBottomTab;
    }

    /// <summary>
    /// Showcase allows only Doc and Api, matching the Code tab being hidden there; anything else,
    /// including "Code", becomes "Doc".
    /// </summary>
    private static string NormalizeShowcaseBottomTab(string value)
    {
        return value switch
        {
            "Doc" => "Doc",
            "Api" => "Api",
            _ => "Doc"
        };
    }

    /// <summary>
    /// Lab allows Doc, Api and Code; any other value, including null, becomes "Doc".
    /// </summary>
    private static string NormalizeLabBottomTab(string value)
    {
        return value switch
        {
            "Doc" => "Doc",
            "Api" => "Api",
            "Code" => "Code",
            _ => "Doc"
        };
    }

    /// <summary>
    /// Returns whether a key is available. A non-blank ComponentName refreshes _resolvedStorageKey,
    /// while a blank one falls back to the key resolved earlier, so the result is false only until
    /// a non-blank name has been seen.
    /// </summary>
    private bool EnsureStorageKey()
    {
        if (!string.IsNullOrWhiteSpace(ComponentName))
        {
            _resolvedStorageKey = StorageKey;
            return true;
        }

        return !string.IsNullOrWhiteSpace(_resolvedStorageKey);
    }

    /// <summary>
    /// Synchronous load path that applies cached JSON for the current key without interop. It
    /// returns false when there is no key or no non-blank entry, so the caller can fall back to
    /// LoadState.
    /// </summary>
    private bool TryApplyMemoryState()
    {
        if (!EnsureStorageKey())
            return false;

        if (!_memoryState.TryGetValue(_resolvedStorageKey!, out var json) || string.IsNullOrWhiteSpace(json))
            return false;

        ApplyStateJson(json);
        return true;
    }

    /// <summary>
    /// Builds the API reference as an HTML string: a heading, then one table per non-null group
    /// listing each property's Id, Label, Type and captured default. An empty or null
    /// InspectorGroups gives a short localized notice instead. Any exception, such as a group whose
    /// Properties is null, returns an error box containing the exception message.
    /// </summary>
    private string RenderApiSchema()
    {
        try
        {
            if (InspectorGroups == null || InspectorGroups.Count == 0)
                return $"<div class='sx-home-muted'>{L["Playground.NoSchemaData"]}</div>";

            var html = "<div class='sx-schema-view'>";
            html += $"<h3 style='margin-bottom: 1.5rem;'>{L["Playground.ApiReference"]}</h3>";

            foreach (var group in InspectorGroups)
            {
                if (group == null) continue;
                html += "<div class='sx-schema-group' style='margin-bottom: 2.5rem;'>";
                html += $"<h4 style='border-left: 4px solid var(--sx-colorBrandBackground1); padding-left: 0.75rem; margin-bottom: 1rem;'>" + group.Title + "</h4>";
                // 表格：属性类型和标签直接展示
                html += "<table class='table table-hover table-sm' style='font-size: 0.875rem;'>";
                html += $"<thead style='background: var(--sx-colorNeutralBackground2);'><tr><th>{L["Playground.PropertyId"]}</th><th>{L["Playground.DisplayName"]}</th><th>{L["Playground.DataType"]}</th><th>{L["Playground.DefaultValue"]}</th></tr></thead><tbody>";
                foreach (var item in group.Properties)
                {
                    if (item == null) continue;
                    // The default shown comes from the captured values rather than item.Value, so
                    // it is the value first seen for this component, or "null" when nothing was
                    // captured.
                    _defaultValues.TryGetValue(item.Id, out var def);
                    var type = item.Type;
                    html += "<tr>";
                    html += "<td style='width: 25%'><code style='color: var(--sx-colorPaletteBerryForeground1)'>" + item.Id + "</code></td>";
                    html += "<td style='width: 25%'>" + item.Label + "</td>";
                    html += $"<td style='width: 25%'><code class='text-muted'>{type}</code></td>";
                    html += "<td style='width: 25%'><code>" + (def?.ToString() ?? "null") + "</code></td>";
                    html += "</tr>";
                }
                html += "</tbody></table>";
                html += "</div>";
            }
            html += "</div>";
            return html;
        }
        catch (Exception ex)
        {
            return $"<div class='alert alert-danger'>{L["Playground.CannotGenerateSchema"]}: {ex.Message}</div>";
        }
    }

    /// <summary>
    /// Unsubscribes from locale changes, starts a final SaveState without awaiting it, and disposes
    /// any pending debounce timer.
    /// </summary>
    public void Dispose() {
        L.Changed -= OnLocaleChanged;
        SaveState();
        _saveTimer?.Dispose();
    }

    /// <summary>
    /// Inline stylesheet for the playground classes, written after the host element by
    /// BuildRenderTree. Its !important rules override the inner tab and code snippet styles so the
    /// bottom panels fill their height. The nth-child(3) rule adds space before the Status tab to
    /// set it apart from the first two inspector tabs.
    /// </summary>
    private const string PlaygroundStyles = """
<style>
    .sx-playground-host {
        flex: 1;
        display: flex;
        flex-direction: column;
        height: 100%;
        overflow: hidden;
        background: var(--sx-colorNeutralBackground3);
    }

    .sx-playground-top-half, .sx-playground-body {
        flex: 1;
        display: flex;
        flex-direction: column;
        min-height: 0;
        overflow: hidden;
    }

    .sx-playground-top-tabs {
        flex: 1;
        display: flex;
        flex-direction: column;
        overflow: hidden;
        min-height: 0;
        background: var(--sx-colorNeutralBackground1);
        padding-top: 0.25rem;
    }

    .sx-playground-panel-wrapper {
        flex: 1;
        display: flex;
        flex-direction: column;
        min-height: 0;
        background: var(--sx-colorNeutralBackground1);
        margin-top: 0.25rem;
        padding-top: 0 !important;
    }

    .sx-top-tab-scroll {
        flex: 1;
        min-height: 0;
        overflow: auto;
        padding: 0;
    }

    .sx-playground-panel-wrapper--showcase {
        padding: 1.5rem;
        box-sizing: border-box;
    }

    .sx-empty-hint {
        padding: 1rem;
        color: var(--sx-colorNeutralForeground3);
    }

    .sx-playground-top-bar {
        height: 3.5rem !important; 
        display: flex;
        align-items: center;
        justify-content: center;
        background: var(--sx-colorNeutralBackground1);
        border-bottom: 1px solid var(--sx-colorNeutralStroke1);
        flex-shrink: 0;
        box-sizing: border-box;
        padding: 0 1rem;
    }

    .sx-preview-workspace {
        flex: 1;
        display: flex;
        flex-direction: column;
        overflow: hidden;
        background: var(--sx-colorNeutralBackground1);
        min-height: 0;
    }

    .sx-flex-fill {
        flex: 1;
        display: flex;
        flex-direction: column;
        height: 100%;
        width: 100%;
    }

    .sx-preview-content {
        flex: 1;
        display: flex;
        flex-direction: column;
        padding: 0;
        overflow: hidden;
        width: 100%;
        min-height: 0;
        position: relative;
    }

    /* Debug border removed */

    .sx-playground-canvas {
        flex: 1;
        display: flex;
        align-items: var(--sx-playground-canvas-align, center);
        justify-content: var(--sx-playground-canvas-justify, center);
        padding: var(--sx-playground-canvas-padding, 2rem);
        padding-top: var(--sx-playground-canvas-padding-top, var(--sx-playground-canvas-padding, 2rem));
        min-height: 100%;
        width: 100%;
        box-sizing: border-box;
        background-color: var(--sx-colorNeutralBackground1);
        background-image: radial-gradient(var(--sx-colorNeutralStroke2) 1px, transparent 1px);
        background-size: 1rem 1rem;
        background-position: center center;
        overflow: auto;
        position: relative;
    }

    .sx-inspector-pane-host {
        flex: 1;
        background: var(--sx-colorNeutralBackground1);
        display: flex;
        flex-direction: column;
        box-sizing: border-box;
        overflow: hidden;
        width: 100%;
        min-height: 0;
        border-left: none;
    }

    .sx-inspector-header-fixed {
        height: 3.5rem !important; 
        padding: 0 1rem;
        display: flex;
        align-items: center;
        gap: 0.5rem;
        font-weight: 700;
        font-size: 0.85rem;
        background: var(--sx-colorNeutralBackground1);
        border-bottom: 1px solid var(--sx-colorNeutralStroke1);
        color: var(--sx-colorNeutralForeground1);
        flex-shrink: 0;
        box-sizing: border-box;
    }

    .sx-inspector-header-fixed--with-tools {
        display: flex;
        align-items: center;
        padding: 0 0.5rem;
    }

    .sx-inspector-title, .sx-inspector-header-placeholder {
        width: 2.5rem;
        height: 2.5rem;
        display: flex;
        align-items: center;
        justify-content: center;
        flex-shrink: 0;
        color: var(--sx-colorNeutralForeground2);
    }

    .sx-inspector-primary-switch {
        min-width: 0;
        display: flex;
        justify-content: center;
        flex: 1;
    }

    .sx-inspector-primary-switch__tabs {
        min-width: 0;
    }

    .sx-inspector-primary-switch .sx-tabs-list,
    .sx-preview-workspace > .sx-playground-top-bar .sx-tabs-list {
        background: transparent !important;
        border-bottom: none !important;
    }

    .sx-inspector-primary-switch .sx-tabs-item:nth-child(3) {
        margin-left: 1rem;
    }

    .sx-inspector-primary-switch .sx-tabs-item {
        padding: var(--sx-spacing-sm) var(--sx-spacing-md);
        font-size: var(--sx-font-size-xs, 0.8125rem);
    }

    .sx-config-editor {
        display: flex;
        flex-direction: column;
        gap: 0.75rem;
        width: 100%;
        min-height: 0;
    }

    .sx-config-editor__actions {
        display: flex;
        align-items: center;
        gap: 0.75rem;
        flex-wrap: wrap;
    }

    .sx-config-editor__error {
        color: var(--sx-colorPaletteRedForeground1);
        font-size: 0.85rem;
        overflow: hidden;
        text-overflow: ellipsis;
        white-space: nowrap;
        max-width: 100%;
    }

    .sx-inspector-scroll-area {
        flex: 1;
        overflow-y: auto;
        overflow-x: hidden;
        padding: 1rem;
        display: flex;
        flex-direction: column;
        gap: var(--sx-spacing-lg);
        background: var(--sx-colorNeutralBackground1);
        min-height: 0;
    }

    .sx-inspector-scroll-area .sx-property-inspector {
        height: auto !important;
    }

    .sx-inspector-code-box {
        flex: 1;
        display: flex;
        flex-direction: column;
        min-height: 0;
        position: relative;
    }

    .sx-config-viewer {
        position: relative;
        flex: 1;
        display: flex;
        flex-direction: column;
        min-height: 0;
    }

    .sx-config-edit-btn {
        position: absolute;
        top: 0.5rem;
        right: 0.5rem;
        z-index: 10;
        background: color-mix(in srgb, var(--sx-colorCodeForeground) 10%, transparent) !important;
        color: var(--sx-colorCodeTextHover) !important;
        border: 1px solid color-mix(in srgb, var(--sx-colorCodeForeground) 20%, transparent) !important;
    }

    .sx-config-edit-btn:hover {
        background: color-mix(in srgb, var(--sx-colorCodeForeground) 20%, transparent) !important;
    }

    .sx-playground-bottom-half {
        flex: 1;
        display: flex;
        flex-direction: column;
        overflow: hidden;
        position: relative;
    }

    .sx-bottom-panel-actions {
        position: absolute;
        right: 0.75rem;
        top: 0.35rem;
        z-index: 100;
        display: flex;
        gap: 0.25rem;
    }

    .sx-playground-tabs {
        flex: 1;
        display: flex;
        flex-direction: column;
        overflow: hidden;
        height: 100%;
    }

    .sx-playground-tabs > .sx-tabs-list {
        background: var(--sx-colorNeutralBackground2);
        border-bottom: var(--sx-border-width-thin) solid var(--sx-colorNeutralStroke2);
    }

    .sx-playground-tabs .sx-tabs-content,
    .sx-playground-tabs .sx-tab-panel {
        display: flex !important;
        flex-direction: column !important;
        flex: 1 1 auto !important;
        height: 100% !important;
        min-height: 0 !important;
    }

    .sx-panel-scroll-content {
        flex: 1 1 auto !important;
        display: flex !important;
        flex-direction: column !important;
        height: 100% !important;
        overflow: hidden !important;
        padding: 0.75rem !important;
        box-sizing: border-box !important;
        background: var(--sx-colorNeutralBackground1) !important;
    }

    .sx-panel-scroll-content .sx-code-snippet {
        flex: 1 1 auto !important;
        display: flex !important;
        flex-direction: column !important;
        height: 100% !important;
        min-height: 0 !important;
        background: var(--sx-colorCodeBackground) !important;
        color: var(--sx-colorCodeForeground) !important;
        border: var(--sx-border-width-thin) solid var(--sx-colorCodeBorder) !important;
        border-radius: var(--sx-borderRadiusMedium) !important;
        box-shadow: var(--sx-shadow2) !important;
    }

    .sx-panel-scroll-content .sx-code-pre {
        flex: 1 1 auto !important;
        overflow-y: auto !important;
        background: var(--sx-colorCodeBackground) !important;
        margin: 0 !important;
        height: 100% !important;
    }

    .sx-config-editor-textarea {
        min-height: 15rem;
        width: 100%;
        font-family: var(--sx-font-family-monospace, ui-monospace, SFMono-Regular, Menlo, Monaco, Consolas, "Liberation Mono", "Courier New", monospace);
        background: var(--sx-colorNeutralBackground1);
        color: var(--sx-colorNeutralForeground1);
        border: var(--sx-border-width-thin) solid var(--sx-colorNeutralStroke2);
        border-radius: var(--sx-borderRadiusMedium);
        box-sizing: border-box;
    }

    .sx-markdown-view {
        padding: 1.5rem;
        overflow-y: auto;
    }
</style>
""";
}
