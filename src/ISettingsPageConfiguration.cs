using System.Reflection;
using Microsoft.AspNetCore.Components;

namespace BrinoRex.App;

/// <summary>
/// Every member is nullable; a null value means the settings page shows no custom content for that
/// slot.
/// </summary>
public interface ISettingsPageConfiguration
{
    string? AboutAppName { get; }
    string? AboutAppVersion { get; }
    string? AboutLogoUrl { get; }
    string? AboutCopyright { get; }
    /// <summary>
    /// Assembly whose metadata can supply about-page details when the explicit strings are null.
    /// </summary>
    Assembly? AboutInfoAssembly { get; }
    RenderFragment? AboutAdditionalContent { get; }
    RenderFragment? AdditionalMoreItems { get; }
    RenderFragment? AdditionalAppearanceItems { get; }
    RenderFragment? AdditionalSupportItems { get; }
    RenderFragment? AdditionalGroups { get; }
}
