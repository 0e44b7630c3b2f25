using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Sections;
using Microsoft.AspNetCore.Components.Web;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Sets the document title and the title the shell shows in its header.
/// </summary>
public sealed class SxPageTitle : ComponentBase
{
    /// <summary>The name of the section outlet in the shell that shows the page title.</summary>
    public const string ShellTitleSection = "sx-shell-title";

    [Parameter]
    public string? Title { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(b => b.AddContent(0, Title)));
        builder.CloseComponent();

        builder.OpenComponent<SectionContent>(2);
        builder.AddComponentParameter(3, "SectionName", ShellTitleSection);
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(b => b.AddContent(0, Title)));
        builder.CloseComponent();
    }
}
