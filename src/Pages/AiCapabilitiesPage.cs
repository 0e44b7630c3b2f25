/*
 * Renders the /ai-capabilities route as a localized page title, a header with the "bolt" icon, and
 * a filled box with small padding around the capability explorer, which takes no parameters. Each
 * piece is a RenderFragment built when it is asked for. The pieces nest because one fragment is
 * passed as another's ChildContent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components;

namespace BrinoRex.App.Pages;

[Route("/ai-capabilities")]
public class AiCapabilitiesPage : LocalizedComponentBase
{
    private RenderFragment _RenderTitle()
        => builder =>
        {
            builder.OpenComponent<SxPageTitle>(0);
            builder.AddComponentParameter(1, "Title", L["Discovery.AiCapabilities"]);
            builder.CloseComponent();
        };

    private RenderFragment _RenderPageHeader()
        => builder =>
        {
            builder.OpenComponent<SxPageHeader>(0);
            // Uses the same localization key as the browser title, so both always show the same
            // text.
            builder.AddComponentParameter(1, "Title", L["Discovery.AiCapabilities"]);
            builder.AddComponentParameter(2, "Icon", "bolt");
            builder.CloseComponent();
        };

    private RenderFragment _RenderPageBox()
        => builder =>
        {
            builder.OpenComponent<SxPageBox>(0);
            builder.AddComponentParameter(1, "Fill", true);
            builder.AddComponentParameter(2, "PaddingSize", ControlSize.SM);
            builder.AddComponentParameter(3, "ChildContent", _RenderCapabilityExplorer());
            builder.CloseComponent();
        };

    private RenderFragment _RenderCapabilityExplorer()
        => builder =>
        {
            builder.OpenComponent<SxAgentCapabilityExplorer>(0);
            builder.CloseComponent();
        };

    /// <summary>
    /// Fixed sequence numbers 0 to 4 let the renderer match frames between renders. The newline
    /// markup only separates the parts in the output.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, _RenderTitle());
        builder.AddMarkupContent(1, "\n\n");
        builder.AddContent(2, _RenderPageHeader());
        builder.AddMarkupContent(3, "\n\n");
        builder.AddContent(4, _RenderPageBox());
    }
}
