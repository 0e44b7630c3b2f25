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
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::BrinoRex.Blazor.Components.SxModelHost<SxServerManagementModel>>(0);
        __builder.AddComponentParameter(1, "ModelKey", "server-management");
        // The host supplies the model to this content. All page state is read from it on each
        // render, and the page itself keeps no fields besides the localizer.
        __builder.AddAttribute(2, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment<SxServerManagementModel>)((SxServerManagementModel model) => (__builder2) => {
            __builder2.OpenElement(3, "div");
            __builder2.AddAttribute(4, "class", "sx-server-management-page");
            __builder2.AddAttribute(5, "brinorex-app");
            __builder2.OpenElement(6, "div");
            __builder2.AddAttribute(7, "class", "sx-server-management-scroll");
            __builder2.AddAttribute(8, "brinorex-app");
            __builder2.OpenElement(9, "div");
            __builder2.AddAttribute(10, "class", "sx-server-management-content");
            __builder2.AddAttribute(11, "brinorex-app");

            // === Data API Servers ===
            __builder2.OpenElement(12, "div");
            __builder2.AddAttribute(13, "class", "sx-server-settings-section");
            __builder2.AddAttribute(14, "data-section", "brinorex-data");
            __builder2.AddAttribute(15, "brinorex-app");

            // Header
            __builder2.OpenElement(16, "div");
            __builder2.AddAttribute(17, "class", "sx-server-settings-section__header");
            __builder2.AddAttribute(18, "brinorex-app");

            __builder2.OpenElement(19, "div");
            __builder2.AddAttribute(20, "class", "sx-server-settings-section__heading");
            __builder2.AddAttribute(21, "brinorex-app");
            __builder2.OpenElement(22, "div");
            __builder2.AddAttribute(23, "class", "sx-server-settings-section__title-row");
            __builder2.AddAttribute(24, "brinorex-app");
            __builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxIcon>(25);
            __builder2.AddComponentParameter(26, "Name", "database");
            __builder2.AddComponentParameter(27, "Class", "sx-server-settings-section__icon");
            __builder2.CloseComponent();
            __builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(29);
            __builder2.AddComponentParameter(30, "Variant", global::BrinoRex.Blazor.Components.TypographyVariant.BodyLarge);
            __builder2.AddComponentParameter(31, "Truncate", "true");
            __builder2.AddComponentParameter(32, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.AddContent(33, L["Servers.Data.Title"]);
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement(); // title-row
            __builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(35);
            __builder2.AddComponentParameter(36, "Variant", global::BrinoRex.Blazor.Components.TypographyVariant.BodySmall);
            __builder2.AddComponentParameter(37, "Class", "sx-text-muted");
            __builder2.AddComponentParameter(38, "Truncate", "true");
            __builder2.AddComponentParameter(39, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.AddContent(40, L["Servers.Data.Description"]);
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement(); // heading

            __builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxButton>(42);
            __builder2.AddComponentParameter(43, "Appearance", global::BrinoRex.Blazor.Components.ButtonAppearance.Outline);
            __builder2.AddComponentParameter(44, "Size", global::BrinoRex.Blazor.Components.ControlSize.Small);
            __builder2.AddComponentParameter(45, "IconStart", "plus");
            // The add button starts a new profile edit through the model. The dialog below shows
            // the result once IsEditingDataServer becomes true.
            __builder2.AddComponentParameter(46, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, model.AddProfile));
            __builder2.AddComponentParameter(47, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.AddContent(48, L["Servers.Data.AddServer"]);
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement(); // header

            // Server list
            __builder2.OpenElement(50, "div");
            __builder2.AddAttribute(51, "class", "sx-server-settings-section__body");
            __builder2.AddAttribute(52, "brinorex-app");

            foreach (var item in model.PresetItems)
            {
                // Each card reuses sequence number 53, and no key is set. Blazor therefore matches
                // cards between renders by position in the list, not by server identity.
                __builder2.AddContent(53, RenderServerCard(model, item));
            }

            // The divider between preset and custom servers appears only when there is at least
            // one custom server. With no custom servers there are no back-to-back dividers.
            if (model.CustomItems.Count > 0)
            {
                __builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxDivider>(54);
                __builder2.CloseComponent();

                foreach (var item in model.CustomItems)
                {
                    // Custom cards use their own sequence number, separate from preset cards, but
                    // are also matched by position.
                    __builder2.AddContent(55, RenderServerCard(model, item));
                }
            }

            // This divider is always rendered and separates the server list from the Local Mode
            // entry.
            __builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxDivider>(56);
            __builder2.CloseComponent();

            // Local Mode entry
            var isLocalMode = model.ActiveProfile == null;
            __builder2.OpenElement(58, "div");
            // While local mode is current, the card drops the interactive class, but the onclick
            // below stays attached. Clicking it again still calls SwitchToLocalModeAsync.
            __builder2.AddAttribute(59, "class", $"sx-server-profile-card {(isLocalMode ? "sx-server-profile-card--active sx-server-profile-card--current" : "sx-server-profile-card--interactive")}");
            // This is the only place a user can leave every server profile inactive.
            __builder2.AddAttribute(60, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, model.SwitchToLocalModeAsync));
            __builder2.AddAttribute(61, "brinorex-app");

            __builder2.OpenElement(62, "div");
            __builder2.AddAttribute(63, "class", "sx-server-profile-card-header");
            __builder2.AddAttribute(64, "brinorex-app");
            __builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxStack>(65);
            __builder2.AddComponentParameter(66, "Orientation", global::BrinoRex.Blazor.Components.StackOrientation.Horizontal);
            __builder2.AddComponentParameter(67, "Gap", global::BrinoRex.Blazor.Components.ControlSize.Small);
            __builder2.AddComponentParameter(68, "VerticalAlignment", global::BrinoRex.Blazor.Components.VerticalAlignment.Center);
            __builder2.AddComponentParameter(69, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<global::BrinoRex.Blazor.Components.SxIcon>(70);
                __builder3.AddComponentParameter(71, "Name", $"{(isLocalMode ? "circle-check" : "circle")}");
                __builder3.AddComponentParameter(72, "Class", $"{(isLocalMode ? "sx-server-icon--active" : "sx-server-icon--inactive")}");
                __builder3.CloseComponent();
                __builder3.OpenComponent<global::BrinoRex.Blazor.Components.SxStack>(74);
                __builder3.AddComponentParameter(75, "Orientation", global::BrinoRex.Blazor.Components.StackOrientation.Vertical);
                __builder3.AddComponentParameter(76, "Gap", global::BrinoRex.Blazor.Components.ControlSize.ExtraSmall);
                __builder3.AddComponentParameter(77, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                {
                    __builder4.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(78);
                    __builder4.AddComponentParameter(79, "Variant", global::BrinoRex.Blazor.Components.TypographyVariant.BodyLarge);
                    __builder4.AddComponentParameter(80, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                    {
                        __builder5.AddContent(81, L["Servers.LocalMode"]);
                    }));
                    __builder4.CloseComponent();
                    __builder4.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(83);
                    __builder4.AddComponentParameter(84, "Variant", global::BrinoRex.Blazor.Components.TypographyVariant.BodySmall);
                    __builder4.AddComponentParameter(85, "Class", "sx-text-muted");
                    __builder4.AddComponentParameter(86, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                    {
                        __builder5.AddContent(87, L["Servers.LocalMode.Desc"]);
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement(); // sx-server-profile-card-header

            __builder2.CloseElement(); // sx-server-profile-card

            __builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxDialog>(89);
            // Visible and VisibleChanged together give two-way binding. The model's
            // IsEditingDataServer is the source of truth, and the dialog reports close requests
            // back through the callback.
            __builder2.AddComponentParameter(90, "Visible", model.IsEditingDataServer);
            __builder2.AddComponentParameter(91, "VisibleChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, model.OnDataServerDialogVisibleChanged));
            __builder2.AddComponentParameter(92, "Title", model.GetDataServerEditorTitle());
            __builder2.AddComponentParameter(93, "Hidden", true);
            // The width is the smaller of 42rem and the viewport minus 2rem. For example, a
            // 30rem-wide viewport gives a 28rem dialog, leaving a 1rem margin on each side.
            __builder2.AddComponentParameter(94, "Width", "min(42rem, calc(100vw - 2rem))");
            __builder2.AddComponentParameter(95, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<SxServerProfileEditor>(96);
                __builder3.AddComponentParameter(97, "L", L);
                // Profile and InitialPreset come from the model's current edit target and are read
                // at each render of the dialog content.
                __builder3.AddComponentParameter(98, "Profile", model.EditingProfile);
                __builder3.AddComponentParameter(99, "InitialPreset", model.EditingPreset);
                // The editor runs embedded in the dialog, so going back closes the dialog through
                // CloseDataServerEditor instead of navigating.
                __builder3.AddComponentParameter(100, "Embedded", true);
                __builder3.AddComponentParameter(101, "OnBack", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, model.CloseDataServerEditor));
                // Saving, deleting and activating all go to the same completion handler, so the
                // page reacts the same way to each outcome.
                __builder3.AddComponentParameter(102, "OnSaved", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, model.OnDataServerEditorCompletedAsync));
                __builder3.AddComponentParameter(103, "OnDeleted", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, model.OnDataServerEditorCompletedAsync));
                __builder3.AddComponentParameter(104, "OnActivated", Microsoft.AspNetCore.Components.EventCallback.Factory.Create(this, model.OnDataServerEditorCompletedAsync));
                // The key rebuilds the editor whenever DataEditorKey changes. Blazor then drops
                // the old SxServerProfileEditor instance and its internal form state instead of
                // reusing it with new Profile/InitialPreset parameters.
                __builder3.SetKey(model.DataEditorKey);
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
            __builder2.CloseElement(); // sx-server-settings-section__body

            __builder2.CloseElement(); // sx-server-settings-section

            // Extra sections from providers render after the data server section and outside it,
            // in the order SectionProviders yields them. An empty sequence adds nothing.
            foreach (var provider in model.SectionProviders)
            {
                __builder2.AddContent(105, provider.Render());
            }

            __builder2.CloseElement(); // sx-server-management-content
            __builder2.CloseElement(); // sx-server-management-scroll

            __builder2.CloseElement(); // sx-server-management-page
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Gets or sets the localizer.
    /// </summary>
    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    /// <summary>
    /// Builds one clickable server card. The body opens the editor, the left indicator activates
    /// the server, and the right side shows connection status and a chevron.
    /// </summary>
    private RenderFragment RenderServerCard(SxServerManagementModel model, SxServerItem item)
    {
        return __builder =>
        {
            // An inactive item gets an empty modifier. The interactive class is always applied,
            // unlike on the Local Mode card.
            var activeClass = item.IsActive ? "sx-server-profile-card--active" : "";
            __builder.OpenElement(106, "div");
            __builder.AddAttribute(107, "class", $"sx-server-profile-card {activeClass} sx-server-profile-card--interactive");
            // Clicking anywhere else on the card opens the editor for this item. The lambda
            // captures the foreach variable, which C# creates fresh for each iteration, so every
            // card edits its own item.
            __builder.AddAttribute(108, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => model.EditItem(item)));
            __builder.AddAttribute(109, "brinorex-app");

            // Header
            __builder.OpenElement(110, "div");
            __builder.AddAttribute(111, "class", "sx-server-profile-card-header");
            __builder.AddAttribute(112, "brinorex-app");
            __builder.OpenComponent<global::BrinoRex.Blazor.Components.SxStack>(113);
            __builder.AddComponentParameter(114, "Orientation", global::BrinoRex.Blazor.Components.StackOrientation.Horizontal);
            __builder.AddComponentParameter(115, "Gap", global::BrinoRex.Blazor.Components.ControlSize.Small);
            __builder.AddComponentParameter(116, "VerticalAlignment", global::BrinoRex.Blazor.Components.VerticalAlignment.Center);
            // min-width 0 lets this flex child shrink below its content width. Without it, long
            // names and URLs would push the nav area off the card instead of truncating.
            __builder.AddComponentParameter(117, "Style", "flex: 1; min-width: 0;");
            __builder.AddComponentParameter(118, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                // Active indicator / click zone
                __builder2.OpenElement(119, "div");
                __builder2.AddAttribute(120, "class", "sx-server-activate-area");
                __builder2.AddAttribute(121, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<MouseEventArgs>(this, () => model.ActivateItemAsync(item)));
                // Without stopping propagation, a click here would also reach the card's own
                // onclick and open the editor. With it, clicking the indicator only activates the
                // server.
                __builder2.AddEventStopPropagationAttribute(122, "onclick", true);
                __builder2.AddAttribute(123, "brinorex-app");
                __builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxIcon>(124);
                // The icon mirrors item.IsActive. It uses the same icon and class pair as the
                // Local Mode card, so only one entry should look checked when the model keeps a
                // single active state.
                __builder2.AddComponentParameter(125, "Name", $"{(item.IsActive ? "circle-check" : "circle")}");
                __builder2.AddComponentParameter(126, "Class", $"{(item.IsActive ? "sx-server-icon--active" : "sx-server-icon--inactive")}");
                __builder2.CloseComponent();
                __builder2.CloseElement();

                // Info
                __builder2.OpenElement(128, "div");
                __builder2.AddAttribute(129, "class", "sx-server-card-body");
                __builder2.AddAttribute(130, "brinorex-app");
                __builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxStack>(131);
                __builder2.AddComponentParameter(132, "Orientation", global::BrinoRex.Blazor.Components.StackOrientation.Vertical);
                __builder2.AddComponentParameter(133, "Gap", global::BrinoRex.Blazor.Components.ControlSize.ExtraSmall);
                // The same shrink allowance is needed on the inner stack so Truncate can take
                // effect on name and URL.
                __builder2.AddComponentParameter(134, "Style", "min-width: 0;");
                __builder2.AddComponentParameter(135, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
                {
                    __builder3.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(136);
                    __builder3.AddComponentParameter(137, "Variant", global::BrinoRex.Blazor.Components.TypographyVariant.BodyLarge);
                    __builder3.AddComponentParameter(138, "Truncate", "true");
                    __builder3.AddComponentParameter(139, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        __builder4.AddContent(140, item.Name);
                    }));
                    __builder3.CloseComponent();
                    __builder3.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(142);
                    __builder3.AddComponentParameter(143, "Variant", global::BrinoRex.Blazor.Components.TypographyVariant.BodySmall);
                    __builder3.AddComponentParameter(144, "Class", "sx-text-muted");
                    __builder3.AddComponentParameter(145, "Truncate", "true");
                    __builder3.AddComponentParameter(146, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                    {
                        __builder4.AddContent(147, item.Url);
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();

            // Navigation area
            __builder.OpenElement(149, "div");
            __builder.AddAttribute(150, "class", "sx-server-card-nav");
            __builder.AddAttribute(151, "brinorex-app");

            // Status indicator
            if (item.Status != ConnectionStatus.NotConnected)
            {
                __builder.OpenComponent<global::BrinoRex.Blazor.Components.SxTypography>(152);
                __builder.AddComponentParameter(153, "Variant", global::BrinoRex.Blazor.Components.TypographyVariant.BodySmall);
                // The status CSS class comes from the model, keeping the status-to-style mapping
                // in one place alongside GetStatusText.
                __builder.AddComponentParameter(154, "Class", $"{model.GetStatusClass(item.Status)}");
                __builder.AddComponentParameter(155, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
                {
                    __builder2.AddContent(156, model.GetStatusText(item.Status));
                }));
                __builder.CloseComponent();
            }

            // Navigation chevron
            __builder.OpenComponent<global::BrinoRex.Blazor.Components.SxIcon>(157);
            __builder.AddComponentParameter(158, "Name", "chevron-right");
            __builder.AddComponentParameter(159, "Class", "sx-text-muted");
            __builder.CloseComponent();

            __builder.CloseElement(); // nav

            // This closes the element opened as the card header, which wraps both the info stack
            // and the nav area.
            __builder.CloseElement(); // header

            __builder.CloseElement(); // card
        };
    }
}
