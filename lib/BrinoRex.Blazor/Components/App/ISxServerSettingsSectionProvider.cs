using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components.App;

/// <summary>
/// Adds a section to the server settings page (below the data server section), in
/// <see cref="Order"/>.
/// </summary>
public interface ISxServerSettingsSectionProvider
{
    /// <summary>Gets the sort key; lower comes first.</summary>
    int Order { get; }

    /// <summary>Renders the section.</summary>
    RenderFragment Render();
}
