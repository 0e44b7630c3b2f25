/*
 * Renders /background-tasks as a title followed by the background tasks view, which receives the
 * localizer L. The title here comes from a localization key rather than a switch on the culture
 * name.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.App.Views;
using BrinoRex.Blazor.Components;

namespace BrinoRex.App.Pages;

[Route("/background-tasks")]
public class BackgroundTasksPage : LocalizedComponentBase
{
    private RenderFragment _RenderTitle()
        => builder =>
        {
            builder.OpenComponent<SxPageTitle>(0);
            builder.AddComponentParameter(1, "Title", L["BackgroundTasks.Title"]);
            builder.CloseComponent();
        };

    private RenderFragment _RenderPage()
        => builder =>
        {
            builder.OpenComponent<SxBackgroundTasksPage>(0);
            builder.AddComponentParameter(1, "L", L);
            builder.CloseComponent();
        };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, _RenderTitle());
        builder.AddMarkupContent(1, "\n\n");
        builder.AddContent(2, _RenderPage());
    }
}
