/*
 * Renders the startup splash as one root div with a dialog role and the click callback: it shows
 * the icon image when IconUrl is set, else a block with the Initial text, and the display name
 * below either one.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components.App;

/// <summary>
/// The full-window splash the program shows while it starts: its icon (or initial) and name.
/// </summary>
public sealed class SxAppStartupSplash : SxComponentBase
{
    [Parameter]
    public string? DisplayName { get; set; }

    [Parameter]
    public string? IconUrl { get; set; }

    [Parameter]
    public string? Initial { get; set; }

    [Parameter]
    public EventCallback<MouseEventArgs> OnClick { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Caller attributes go first, so the class, style, role and click handler added after them
        // replace any caller value of the same name.
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        builder.AddAttribute(2, "class", CombineClass("sx-startup-splash"));
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "role", "dialog");
        builder.AddAttribute(5, "onclick", OnClick);
        builder.AddAttribute(6, ScopeAttribute);
        // A null or empty IconUrl shows the initial instead.
        if (!string.IsNullOrEmpty(IconUrl))
        {
            builder.OpenElement(7, "img");
            builder.AddAttribute(8, "class", "sx-startup-splash__icon");
            builder.AddAttribute(9, "src", IconUrl);
            // The alt text repeats DisplayName, so a reader hears the same name the splash shows.
            builder.AddAttribute(10, "alt", DisplayName);
            // Each child element also carries the scope attribute so that the library's scoped
            // styles reach it.
            builder.AddAttribute(11, ScopeAttribute);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "sx-startup-splash__initial");
            builder.AddAttribute(14, ScopeAttribute);
            builder.AddContent(15, Initial);
            builder.CloseElement();
        }

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "sx-startup-splash__name");
        builder.AddAttribute(18, ScopeAttribute);
        builder.AddContent(19, DisplayName);
        builder.CloseElement();
        // Closes the root div.
        builder.CloseElement();
    }
}
