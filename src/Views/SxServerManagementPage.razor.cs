/*
 * Builds the server management settings page with RenderTreeBuilder calls instead of markup. The
 * page hosts an SxServerManagementModel through SxModelHost and reads every list, flag and title
 * from that model on each render. Every click, dialog visibility change and editor outcome goes
 * back to a model method, with this page as the event receiver. The data server section shows
 * preset servers, then custom servers, then a fixed Local Mode card, followed by one editor dialog
 * whose visibility, profile and key come from the model. RenderServerCard produces the fragment
 * for one server entry, and extra sections from the model's section providers are appended after
 * the data section.
 */
namespace BrinoRex.App.Views;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Core;
using BrinoRex.Identity;
using BrinoRex.Identity.ServerProfile;
using BrinoRex.Sync;

/// <summary>
/// Server Management settings page.
/// </summary>
public class SxServerManagementPage : SxComponentBase
{
    /// <inheritdoc />
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // The host gets the fixed key "server-management" and renders the ChildContent template
        // with a model instance. Everything below runs inside that template and reaches the model
        // only through its parameter.
        builder.OpenComponent<global::BrinoRex.Blazor.Components.SxModelHost<SxServerManagementModel>>(0);
        builder.AddComponentParameter(1, "ModelKey", "server-management");
        builder.AddAttribute(2, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment<SxServerManagementModel>)((SxServerManagementModel model) => (pageContent) => {
            pageContent.OpenElement(3, "div");
            pageContent.AddAttribute(4, "class", "sx-server-management-page");
            // The two-argument AddAttribute adds a boolean attribute with value true. Every
            // element opened by this page and by RenderServerCard carries the same brinorex-app
            // marker.
            pageContent.AddAttribute(5, "brinorex-app");
            pageContent.OpenElement(6, "div");
            pageContent.AddAttribute(7, "class", "sx-server-management-scroll");
            pageContent.AddAttribute(8, "brinorex-app");
            pageContent.OpenElement(9, "div");
            pageContent.AddAttribute(10, "class", "sx-server-management-content");
            pageContent.AddAttribute(11, "brinorex-app");

            // === Data API Servers ===
            pageContent.OpenElement(12, "div");
            pageContent.AddAttribute(13, "class", "sx-server-settings-section");
            pageContent.AddAttribute(14, "data-section", "brinorex-data");
            pageContent.AddAttribute(15, "brinorex-app");

            // Header
            pageContent.OpenElement(16, "div");
            pageContent.AddAttribute(17, "class", "sx-server-settings-section__header");
            pageContent.AddAttribute(18, "brinorex-app");

            pageContent.OpenElement(19, "div");
            pageContent.AddAttribute(20, "class", "sx-server-settings-section__heading");
            pageContent.AddAttribute(21, "brinorex-app");
            pageContent.OpenElement(22, "div");
            pageContent.AddAttribute(23, "class", "sx-server-settings-section__title-row");
            pageContent.AddAttribute(24, "brinorex-app");
            pageContent.OpenComponent<global::BrinoRex.Blazor.Components.SxIcon>(25);
            pageContent.AddComponentParameter(26, "Name", "database");
            pageContent.AddComponentParameter(27, "Class", "sx-server-settings-section__icon");
            pageContent.CloseComponent();
            pageContent.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(29);
            pageContent.AddComponentParameter(30, "Variant", global::BrinoRex.Blazor.Components.TypographyVariant.BodyLarge);
            pageContent.AddComponentParameter(31, "Truncate", "true");
            pageContent.AddComponentParameter(32, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((titleContent) =>
            {
                // The text is looked up through the localizer indexer each time this fragment
                // renders, not stored once.
                titleContent.AddContent(33, L["Servers.Data.Title"]);
            }));
            pageContent.CloseComponent();
            pageContent.CloseElement(); // title-row
            pageContent.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(35);
            pageContent.AddComponentParameter(36, "Variant", global::BrinoRex.Blazor.Components.TypographyVariant.BodySmall);
            pageContent.AddComponentParameter(37, "Class", "sx-text-muted");
            pageContent.AddComponentParameter(38, "Truncate", "true");
            pageContent.AddComponentParameter(39, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((descriptionContent) =>
            {
                descriptionContent.AddContent(40, L["Servers.Data.Description"]);
            }));
            pageContent.CloseComponent();
            pageContent.CloseElement(); // heading

            pageContent.OpenComponent<global::BrinoRex.Blazor.Components.SxButton>(42);
            pageContent.AddComponentParameter(43, "Appearance", global::BrinoRex.Blazor.Components.ButtonAppearance.Outline);
            pageContent.AddComponentParameter(44, "Size", global::BrinoRex.Blazor.Components.ControlSize.Small);
            pageContent.AddComponentParameter(45, "IconStart", "plus");
            // The add button calls AddProfile on the model. Because this page is the callback
            // receiver, the framework dispatches the click through this component.
            pageContent.AddComponentParameter(46, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, model.AddProfile));
            pageContent.AddComponentParameter(47, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((addServerContent) =>
            {
                addServerContent.AddContent(48, L["Servers.Data.AddServer"]);
            }));
            pageContent.CloseComponent();
            pageContent.CloseElement(); // header

            // Server list
            pageContent.OpenElement(50, "div");
            pageContent.AddAttribute(51, "class", "sx-server-settings-section__body");
            pageContent.AddAttribute(52, "brinorex-app");

            // Preset items render first. Every card uses sequence number 53 and has no key, so
            // Blazor matches cards from one render to the next by their position in the list.
            foreach (var item in model.PresetItems)
            {
                pageContent.AddContent(53, RenderServerCard(model, item));
            }

            // The divider and the custom cards appear only when at least one custom item exists.
            // With zero custom items, the presets run straight into the divider that precedes
            // Local Mode.
            if (model.CustomItems.Count > 0)
            {
                pageContent.OpenComponent<global::BrinoRex.Blazor.Components.SxDivider>(54);
                pageContent.CloseComponent();

                foreach (var item in model.CustomItems)
                {
                    pageContent.AddContent(55, RenderServerCard(model, item));
                }
            }

            // This divider is always rendered and separates the server list from the Local Mode
            // entry, even when both lists are empty.
            pageContent.OpenComponent<global::BrinoRex.Blazor.Components.SxDivider>(56);
            pageContent.CloseComponent();

            // Local Mode entry
            var isLocalMode = model.ActiveProfile == null;
            // Local Mode is not a list item. It counts as active only when ActiveProfile is null,
            // and that flag is computed once above and reused for the card class, icon name and
            // icon class.
            pageContent.OpenElement(58, "div");
            // Example: with no active profile the class is "sx-server-profile-card
            // sx-server-profile-card--active sx-server-profile-card--current". With a profile
            // active it is "sx-server-profile-card sx-server-profile-card--interactive".
            pageContent.AddAttribute(59, "class", $"sx-server-profile-card {(isLocalMode ? "sx-server-profile-card--active sx-server-profile-card--current" : "sx-server-profile-card--interactive")}");
            // The handler is attached in both states, so clicking the already active Local Mode
            // card still calls SwitchToLocalModeAsync.
            pageContent.AddAttribute(60, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, model.SwitchToLocalModeAsync));
            pageContent.AddAttribute(61, "brinorex-app");

            pageContent.OpenElement(62, "div");
            pageContent.AddAttribute(63, "class", "sx-server-profile-card-header");
            pageContent.AddAttribute(64, "brinorex-app");
            pageContent.OpenComponent<global::BrinoRex.Blazor.Components.SxStack>(65);
            pageContent.AddComponentParameter(66, "Orientation", global::BrinoRex.Blazor.Components.StackOrientation.Horizontal);
            pageContent.AddComponentParameter(67, "Gap", global::BrinoRex.Blazor.Components.ControlSize.Small);
            pageContent.AddComponentParameter(68, "VerticalAlignment", global::BrinoRex.Blazor.Components.VerticalAlignment.Center);
            pageContent.AddComponentParameter(69, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((localModeContent) =>
            {
                localModeContent.OpenComponent<global::BrinoRex.Blazor.Components.SxIcon>(70);
                // The icon is "circle-check" with the active class when in Local Mode, and a plain
                // "circle" with the inactive class otherwise. This is the same rule the server
                // cards apply to item.IsActive.
                localModeContent.AddComponentParameter(71, "Name", $"{(isLocalMode ? "circle-check" : "circle")}");
                localModeContent.AddComponentParameter(72, "Class", $"{(isLocalMode ? "sx-server-icon--active" : "sx-server-icon--inactive")}");
                localModeContent.CloseComponent();
                localModeContent.OpenComponent<global::BrinoRex.Blazor.Components.SxStack>(74);
                localModeContent.AddComponentParameter(75, "Orientation", global::BrinoRex.Blazor.Components.StackOrientation.Vertical);
                localModeContent.AddComponentParameter(76, "Gap", global::BrinoRex.Blazor.Components.ControlSize.ExtraSmall);
                localModeContent.AddComponentParameter(77, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((localModeTextContent) =>
                {
                    localModeTextContent.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(78);
                    localModeTextContent.AddComponentParameter(79, "Variant", global::BrinoRex.Blazor.Components.TypographyVariant.BodyLarge);
                    localModeTextContent.AddComponentParameter(80, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((localModeTitleContent) =>
                    {
                        localModeTitleContent.AddContent(81, L["Servers.LocalMode"]);
                    }));
                    localModeTextContent.CloseComponent();
                    localModeTextContent.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(83);
                    localModeTextContent.AddComponentParameter(84, "Variant", global::BrinoRex.Blazor.Components.TypographyVariant.BodySmall);
                    localModeTextContent.AddComponentParameter(85, "Class", "sx-text-muted");
                    localModeTextContent.AddComponentParameter(86, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((localModeDescriptionContent) =>
                    {
                        localModeDescriptionContent.AddContent(87, L["Servers.LocalMode.Desc"]);
                    }));
                    localModeTextContent.CloseComponent();
                }));
                localModeContent.CloseComponent();
            }));
            pageContent.CloseComponent();
            pageContent.CloseElement(); // sx-server-profile-card-header

            pageContent.CloseElement(); // sx-server-profile-card

            pageContent.OpenComponent<global::BrinoRex.Blazor.Components.SxDialog>(89);
            // Visible follows the model's IsEditingDataServer flag. When the dialog itself changes
            // visibility, VisibleChanged reports it to the model through
            // OnDataServerDialogVisibleChanged.
            pageContent.AddComponentParameter(90, "Visible", model.IsEditingDataServer);
            pageContent.AddComponentParameter(91, "VisibleChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, model.OnDataServerDialogVisibleChanged));
            // The title is recomputed through GetDataServerEditorTitle on every render.
            pageContent.AddComponentParameter(92, "Title", model.GetDataServerEditorTitle());
            pageContent.AddComponentParameter(93, "Hidden", true);
            // The dialog takes the smaller of 42rem and the viewport minus 2rem. With a 16px rem
            // on a 600px-wide viewport, 600 - 32 = 568px beats 672px, so the dialog is 568px wide.
            pageContent.AddComponentParameter(94, "Width", "min(42rem, calc(100vw - 2rem))");
            pageContent.AddComponentParameter(95, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((dialogContent) =>
            {
                dialogContent.OpenComponent<SxServerProfileEditor>(96);
                dialogContent.AddComponentParameter(97, "L", L);
                // The editor receives the profile and preset currently set on the model, and
                // Embedded is passed as true.
                dialogContent.AddComponentParameter(98, "Profile", model.EditingProfile);
                dialogContent.AddComponentParameter(99, "InitialPreset", model.EditingPreset);
                dialogContent.AddComponentParameter(100, "Embedded", true);
                dialogContent.AddComponentParameter(101, "OnBack", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, model.CloseDataServerEditor));
                // Save, delete and activate all end in the same model handler,
                // OnDataServerEditorCompletedAsync, so the page treats all three outcomes alike.
                // OnBack goes to CloseDataServerEditor instead.
                dialogContent.AddComponentParameter(102, "OnSaved", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, model.OnDataServerEditorCompletedAsync));
                dialogContent.AddComponentParameter(103, "OnDeleted", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, model.OnDataServerEditorCompletedAsync));
                dialogContent.AddComponentParameter(104, "OnActivated", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, model.OnDataServerEditorCompletedAsync));
                // The key makes Blazor discard and recreate the editor component whenever
                // DataEditorKey changes, so state from a previous editing session does not carry
                // over. While the key stays the same, the existing instance is reused and only its
                // parameters are updated.
                dialogContent.SetKey(model.DataEditorKey);
                dialogContent.CloseComponent();
            }));
            pageContent.CloseComponent();
            // The dialog was rendered just before this close, which makes it the last child of the
            // section body.
            pageContent.CloseElement(); // sx-server-settings-section__body

            pageContent.CloseElement(); // sx-server-settings-section

            // Each provider adds its own fragment after the data section, in the order the model
            // lists them. They share sequence 105 in the same way as the card loops.
            foreach (var provider in model.SectionProviders)
            {
                pageContent.AddContent(105, provider.Render());
            }

            pageContent.CloseElement(); // sx-server-management-content
            pageContent.CloseElement(); // sx-server-management-scroll

            pageContent.CloseElement(); // sx-server-management-page
        }));
        // Closes the SxModelHost, so the whole page exists only as that host's template content.
        builder.CloseComponent();
    }

    /// <summary>
    /// Gets or sets the localizer.
    /// </summary>
    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    /// <summary>
    /// Returns a deferred fragment instead of writing into the caller's builder, so the loops can
    /// insert it with AddContent. The lambdas inside close over this call's item, so each card's
    /// click handlers act on the item it was built for.
    /// </summary>
    private RenderFragment RenderServerCard(SxServerManagementModel model, SxServerItem item)
    {
        return builder =>
        {
            // Example: an active item gets "sx-server-profile-card sx-server-profile-card--active
            // sx-server-profile-card--interactive". An inactive one gets an empty middle part,
            // which leaves a double space between the two classes.
            var activeClass = item.IsActive ? "sx-server-profile-card--active" : "";
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", $"sx-server-profile-card {activeClass} sx-server-profile-card--interactive");
            // Clicking anywhere on the card opens that item in the editor through EditItem.
            builder.AddAttribute(108, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => model.EditItem(item)));
            builder.AddAttribute(109, "brinorex-app");

            // Header
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "sx-server-profile-card-header");
            builder.AddAttribute(112, "brinorex-app");
            builder.OpenComponent<global::BrinoRex.Blazor.Components.SxStack>(113);
            builder.AddComponentParameter(114, "Orientation", global::BrinoRex.Blazor.Components.StackOrientation.Horizontal);
            builder.AddComponentParameter(115, "Gap", global::BrinoRex.Blazor.Components.ControlSize.Small);
            builder.AddComponentParameter(116, "VerticalAlignment", global::BrinoRex.Blazor.Components.VerticalAlignment.Center);
            // flex: 1 lets the stack take the free width of the header, and min-width: 0 lets it
            // shrink below its content width inside the flex layout.
            builder.AddComponentParameter(117, "Style", "flex: 1; min-width: 0;");
            builder.AddComponentParameter(118, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((headerContent) =>
            {
                // Active indicator / click zone
                headerContent.OpenElement(119, "div");
                headerContent.AddAttribute(120, "class", "sx-server-activate-area");
                // The activate area calls ActivateItemAsync instead of EditItem.
                headerContent.AddAttribute(121, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => model.ActivateItemAsync(item)));
                // Stopping propagation keeps the activation click from bubbling up to the card's
                // onclick, which would otherwise also open the editor for the same item.
                headerContent.AddEventStopPropagationAttribute(122, "onclick", true);
                headerContent.AddAttribute(123, "brinorex-app");
                headerContent.OpenComponent<global::BrinoRex.Blazor.Components.SxIcon>(124);
                // The icon is "circle-check" with the active class for the active item, and
                // "circle" with the inactive class otherwise.
                headerContent.AddComponentParameter(125, "Name", $"{(item.IsActive ? "circle-check" : "circle")}");
                headerContent.AddComponentParameter(126, "Class", $"{(item.IsActive ? "sx-server-icon--active" : "sx-server-icon--inactive")}");
                headerContent.CloseComponent();
                headerContent.CloseElement();

                // Info
                headerContent.OpenElement(128, "div");
                headerContent.AddAttribute(129, "class", "sx-server-card-body");
                headerContent.AddAttribute(130, "brinorex-app");
                headerContent.OpenComponent<global::BrinoRex.Blazor.Components.SxStack>(131);
                headerContent.AddComponentParameter(132, "Orientation", global::BrinoRex.Blazor.Components.StackOrientation.Vertical);
                headerContent.AddComponentParameter(133, "Gap", global::BrinoRex.Blazor.Components.ControlSize.ExtraSmall);
                headerContent.AddComponentParameter(134, "Style", "min-width: 0;");
                headerContent.AddComponentParameter(135, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((infoContent) =>
                {
                    infoContent.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(136);
                    infoContent.AddComponentParameter(137, "Variant", global::BrinoRex.Blazor.Components.TypographyVariant.BodyLarge);
                    infoContent.AddComponentParameter(138, "Truncate", "true");
                    infoContent.AddComponentParameter(139, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((nameContent) =>
                    {
                        // The name and URL are shown straight from the item and truncated by their
                        // typography components.
                        nameContent.AddContent(140, item.Name);
                    }));
                    infoContent.CloseComponent();
                    infoContent.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(142);
                    infoContent.AddComponentParameter(143, "Variant", global::BrinoRex.Blazor.Components.TypographyVariant.BodySmall);
                    infoContent.AddComponentParameter(144, "Class", "sx-text-muted");
                    infoContent.AddComponentParameter(145, "Truncate", "true");
                    infoContent.AddComponentParameter(146, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((urlContent) =>
                    {
                        urlContent.AddContent(147, item.Url);
                    }));
                    infoContent.CloseComponent();
                }));
                headerContent.CloseComponent();
                headerContent.CloseElement();
            }));
            builder.CloseComponent();

            // Navigation area
            builder.OpenElement(149, "div");
            builder.AddAttribute(150, "class", "sx-server-card-nav");
            builder.AddAttribute(151, "brinorex-app");

            // Status indicator
            if (item.Status != ConnectionStatus.NotConnected)
            {
                // Status text appears only for statuses other than NotConnected. A NotConnected
                // item shows just the chevron in its navigation area.
                builder.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(152);
                builder.AddComponentParameter(153, "Variant", global::BrinoRex.Blazor.Components.TypographyVariant.BodySmall);
                // Both the CSS class and the visible text come from the model's mapping of the
                // same status value, so they always describe one status.
                builder.AddComponentParameter(154, "Class", $"{model.GetStatusClass(item.Status)}");
                builder.AddComponentParameter(155, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((statusContent) =>
                {
                    statusContent.AddContent(156, model.GetStatusText(item.Status));
                }));
                builder.CloseComponent();
            }

            // Navigation chevron
            builder.OpenComponent<global::BrinoRex.Blazor.Components.SxIcon>(157);
            builder.AddComponentParameter(158, "Name", "chevron-right");
            builder.AddComponentParameter(159, "Class", "sx-text-muted");
            builder.CloseComponent();

            builder.CloseElement(); // nav

            // The navigation area sits inside the header element, which closes only here, followed
            // by the card itself. The opens and closes in this fragment must stay balanced, or the
            // builder's frame tree no longer nests correctly.
            builder.CloseElement(); // header

            builder.CloseElement(); // card
        };
    }
}
