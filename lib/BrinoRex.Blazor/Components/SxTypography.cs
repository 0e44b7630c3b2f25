using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.Blazor.Components;

/// <summary>The text styles of <see cref="SxTypography"/>.</summary>
public enum TypographyVariant
{
    Body,
    Body1 = Body,
    Body2,
    BodyLarge,
    BodyMedium,
    BodySmall,
    BodyStrong,
    BodyMonospace,
    BaseStrong,
    Caption,
    Caption2,
    Caption2Strong,
    Code,
    Display,
    Title,
    TitleSmall,
    H3,
    Heading3 = H3,
    H4,
    H5,
    H6,
    Heading6 = H6,
    Subtitle,
    Subtitle1,
    Subtitle2,
    SubtitleSmall,
    LabelMd,
    Muted,
    Small,
    SmallMuted,
    SmallStrong,
}

/// <summary>
/// Text in one of the library's styles; the variant picks the element (a heading, a paragraph,
/// a code span or a plain span) and its class.
/// </summary>
public sealed class SxTypography : SxComponentBase
{
    [Parameter]
    public TypographyVariant Variant { get; set; } = TypographyVariant.Body;

    /// <summary>Cuts the text to one line with an ellipsis.</summary>
    [Parameter]
    public bool Truncate { get; set; }

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    public override Task SetParametersAsync(ParameterView parameters)
    {
        // Some callers pass Truncate as the text "true"; it is read as the flag it stands for.
        if (parameters.TryGetValue(nameof(Truncate), out object? truncate) && truncate is string)
        {
            var values = parameters.ToDictionary().ToDictionary(pair => pair.Key, pair => pair.Value);
            values[nameof(Truncate)] = SxCss.IsTrue(truncate);
            parameters = ParameterView.FromDictionary(values!);
        }

        return base.SetParametersAsync(parameters);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, ElementFor(Variant));
        builder.AddMultipleAttributes(1, AdditionalAttributes);
        builder.AddAttribute(2, "class", CombineClass("sx-typography", "sx-typography--" + Variant.ToString().ToLowerInvariant(), Truncate ? "sx-typography--truncate" : null));
        builder.AddAttribute(3, "style", Style);
        builder.AddAttribute(4, "title", Title);
        builder.AddAttribute(5, ScopeAttribute);
        builder.AddContent(6, ChildContent);
        builder.CloseElement();
    }

    private static string ElementFor(TypographyVariant variant) => variant switch
    {
        TypographyVariant.Display => "h1",
        TypographyVariant.Title => "h2",
        TypographyVariant.TitleSmall or TypographyVariant.H3 => "h3",
        TypographyVariant.H4 => "h4",
        TypographyVariant.H5 or TypographyVariant.Subtitle or TypographyVariant.Subtitle1 => "h5",
        TypographyVariant.H6 or TypographyVariant.Subtitle2 or TypographyVariant.SubtitleSmall => "h6",
        TypographyVariant.Code or TypographyVariant.BodyMonospace => "code",
        TypographyVariant.Body or TypographyVariant.Body2 or TypographyVariant.BodyLarge or TypographyVariant.BodyMedium => "p",
        _ => "span",
    };
}
