using Microsoft.AspNetCore.Components;

namespace BrinoRex.Blazor.Components;

/// <summary>
/// Base of the Sx components: a CSS class, an inline style, a tooltip and every attribute the
/// caller passes that matches no parameter, all for the component's root element.
/// </summary>
public abstract class SxComponentBase : ComponentBase
{
    /// <summary>The valueless attribute every element of the library carries as its style scope.</summary>
    protected const string ScopeAttribute = "brinorex-app";

    /// <summary>Extra CSS classes for the root element.</summary>
    [Parameter]
    public string? Class { get; set; }

    /// <summary>Inline style for the root element.</summary>
    [Parameter]
    public string? Style { get; set; }

    /// <summary>Tooltip of the root element.</summary>
    [Parameter]
    public string? Title { get; set; }

    /// <summary>Attributes that match no parameter; they go to the root element.</summary>
    [Parameter(CaptureUnmatchedValues = true)]
    public IReadOnlyDictionary<string, object>? AdditionalAttributes { get; set; }

    /// <summary>
    /// Joins the given classes and <see cref="Class"/> (once) into one class attribute value.
    /// </summary>
    protected string CombineClass(params string?[] classes)
    {
        var parts = new List<string>();
        foreach (string? value in classes.Append(Class))
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            foreach (string part in value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!parts.Contains(part, StringComparer.Ordinal))
                {
                    parts.Add(part);
                }
            }
        }

        return string.Join(' ', parts);
    }
}
