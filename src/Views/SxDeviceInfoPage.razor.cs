/*
 * Renders a device information page that lists directory entries from a page model, each with a
 * label, a path or a dash, and action buttons. BuildRenderTree hands SxModelHost a model key and a
 * template. The model the host passes in flows down through BuildPage, BuildDirectoryList,
 * BuildDirectoryRow and BuildActions. Each of these wraps the next level in a RenderFragment that
 * has its own builder, so sequence numbers restart at zero. Button clicks call CopyAsync or
 * OpenAsync on the model for the clicked item.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.App.Views;

public class SxDeviceInfoPage : ComponentBase
{
    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    [Parameter]
    public RenderFragment? AdditionalContent { get; set; }

    [Parameter]
    public EventCallback OnBack { get; set; }

    [Parameter]
    public string? ModelKey { get; set; }

    /// <summary>
    /// Only null falls back to "device-info". An empty string is passed through unchanged, because
    /// ?? tests for null alone.
    /// </summary>
    private string ResolvedModelKey => ModelKey ?? "device-info";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The outer lambda takes the model from the host and returns a fragment that builds the
        // page, so every nested builder below closes over that same model instance.
        RenderFragment<SxDeviceInfoModel> content = model => page => BuildPage(page, model);

        builder.OpenComponent<SxModelHost<SxDeviceInfoModel>>(0);
        builder.AddComponentParameter(1, "ModelKey", ResolvedModelKey);
        builder.AddAttribute(2, "ChildContent", content);
        builder.CloseComponent();
    }

    private void BuildPage(RenderTreeBuilder builder, SxDeviceInfoModel model)
    {
        RenderFragment sectionContent = section => BuildDirectoryList(section, model);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-device-info-page");
        // This overload takes no value, so the element gets a bare brinorex-app marker attribute,
        // the same marker the diagnostics page uses.
        builder.AddAttribute(2, "brinorex-app");

        builder.OpenComponent<SxSection>(3);
        builder.AddComponentParameter(4, "TitleText", L["DeviceInfo.Directories"]);
        builder.AddComponentParameter(5, "GutterSize", ControlSize.Small);
        builder.AddAttribute(6, "ChildContent", sectionContent);
        builder.CloseComponent();

        // Sequence 7 stays fixed whether or not extra content is supplied, so the diff can tell
        // this fragment appearing or disappearing apart from the other frames.
        if (AdditionalContent != null)
        {
            builder.AddContent(7, AdditionalContent);
        }

        builder.CloseElement();
    }

    private void BuildDirectoryList(RenderTreeBuilder builder, SxDeviceInfoModel model)
    {
        RenderFragment rows = list =>
        {
            // Each row opens its SxStack at sequence 0, so between renders the rows are paired by
            // their position in DirectoryItems. Because foreach gives each iteration its own item
            // variable, every row's lambdas see their own entry.
            foreach (var item in model.DirectoryItems)
            {
                BuildDirectoryRow(list, model, item);
            }
        };

        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.Large);
        builder.AddComponentParameter(3, "HorizontalAlignment", HorizontalAlignment.Stretch);
        builder.AddAttribute(4, "ChildContent", rows);
        builder.CloseComponent();
    }

    private void BuildDirectoryRow(RenderTreeBuilder builder, SxDeviceInfoModel model, SxDeviceInfoDirectoryItem item)
    {
        RenderFragment rowContent = row =>
        {
            RenderFragment label = text => text.AddContent(0, L[item.LabelKey]);
            // A null or empty path shows a dash; for example, Path "" renders "-". The same check
            // below then leaves out the action buttons.
            RenderFragment value = text => text.AddContent(0, string.IsNullOrEmpty(item.Path) ? "-" : item.Path);

            row.OpenComponent<SxTypography>(0);
            row.AddComponentParameter(1, "Variant", TypographyVariant.Body);
            row.AddComponentParameter(2, "Class", "sx-devinfo-label");
            row.AddAttribute(3, "ChildContent", label);
            row.CloseComponent();

            row.OpenComponent<SxTypography>(4);
            row.AddComponentParameter(5, "Variant", TypographyVariant.Body);
            row.AddComponentParameter(6, "Class", "sx-devinfo-value");
            row.AddAttribute(7, "ChildContent", value);
            row.CloseComponent();

            // Copy and Open are offered only for rows that have a path. Sequence 8 is fixed, so
            // the optional stack diffs cleanly.
            if (!string.IsNullOrEmpty(item.Path))
            {
                RenderFragment actions = buttons => BuildActions(buttons, model, item);

                row.OpenComponent<SxStack>(8);
                row.AddComponentParameter(9, "Orientation", StackOrientation.Horizontal);
                row.AddComponentParameter(10, "Gap", ControlSize.Small);
                row.AddComponentParameter(11, "Class", "sx-devinfo-actions");
                row.AddAttribute(12, "ChildContent", actions);
                row.CloseComponent();
            }
        };

        builder.OpenComponent<SxStack>(0);
        builder.AddComponentParameter(1, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(2, "Gap", ControlSize.XSmall);
        builder.AddComponentParameter(3, "Class", "sx-devinfo-row");
        builder.AddAttribute(4, "ChildContent", rowContent);
        builder.CloseComponent();
    }

    private void BuildActions(RenderTreeBuilder builder, SxDeviceInfoModel model, SxDeviceInfoDirectoryItem item)
    {
        RenderFragment copyText = text => text.AddContent(0, L["DeviceInfo.Copy"]);

        builder.OpenComponent<SxButton>(0);
        builder.AddComponentParameter(1, "Appearance", ButtonAppearance.Outline);
        builder.AddComponentParameter(2, "IconStart", "copy");
        // Creating the callback with this as the receiver makes the page re-render once CopyAsync
        // completes, so changes to the model show up.
        builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.CopyAsync(item)));
        builder.AddAttribute(4, "ChildContent", copyText);
        builder.CloseComponent();

        // Open needs both a non-empty path, which the caller checks, and CanOpen. An item with a
        // path but CanOpen false gets only the Copy button.
        if (item.CanOpen)
        {
            RenderFragment openText = text => text.AddContent(0, L["DeviceInfo.Open"]);

            builder.OpenComponent<SxButton>(5);
            builder.AddComponentParameter(6, "Appearance", ButtonAppearance.Secondary);
            builder.AddComponentParameter(7, "IconStart", "folder-open");
            builder.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.OpenAsync(item)));
            builder.AddAttribute(9, "ChildContent", openText);
            builder.CloseComponent();
        }
    }
}
