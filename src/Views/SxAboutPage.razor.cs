using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Components;
using BrinoRex.Blazor.Components.App;
using BrinoRex.Core;

namespace BrinoRex.App.Views;

public class SxAboutPage : ComponentBase
{
    private const string ScopeAttribute = "brinorex-app";

    /// <summary>
    /// Set only by `CreateAboutModel`, so it stays null until the host has run the factory.
    /// </summary>
    private SxAboutPageModel? _aboutModel;

    /// <summary>
    /// Used only to look up the label in front of the version.
    /// </summary>
    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    /// <summary>App name to display. Falls back to the host entry assembly title.</summary>
    [Parameter]
    public string? AppName { get; set; }

    /// <summary>App version string. Falls back to runtime assembly version.</summary>
    [Parameter]
    public string? AppVersion { get; set; }

    /// <summary>Logo image URL. If null, shows an initial-letter avatar.</summary>
    [Parameter]
    public string? LogoUrl { get; set; }

    /// <summary>Copyright text shown under version.</summary>
    [Parameter]
    public string? Copyright { get; set; }

    /// <summary>Assembly used to extract version and copyright from attributes.</summary>
    [Parameter]
    public Assembly? InfoAssembly { get; set; }

    /// <summary>Additional content rendered below the built-in info block.</summary>
    [Parameter]
    public RenderFragment? AdditionalContent { get; set; }

    /// <summary>Optional shared model key. Use it when other pages read this About identity.</summary>
    [Parameter]
    public string? ModelKey { get; set; }

    /// <summary>
    /// Without `ModelKey`, the key is built from this instance's hash code, for example
    /// "about-page:12345678". Separate instances then normally use separate keys, while a given
    /// `ModelKey` lets them share one.
    /// </summary>
    private string ResolvedModelKey => ModelKey ?? $"about-page:{GetHashCode()}";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxModelHost<SxAboutPageModel>>(0);
        builder.AddComponentParameter(1, "ModelKey", ResolvedModelKey);
        // The host gets `CreateAboutModel` as a delegate over `IServiceProvider`, so the host
        // decides when the model is created.
        builder.AddComponentParameter(2, "ModelFactory", new Func<IServiceProvider, SxAboutPageModel>(CreateAboutModel));
        // The outer lambda takes the host's model and the inner one draws into the host's builder.
        // The page therefore renders from the model it is given, not from `_aboutModel`.
        builder.AddAttribute(3, "ChildContent", (RenderFragment<SxAboutPageModel>)(model => content => RenderPage(content, model)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Sequence numbers are fixed literals at each call site, and the two logo branches use ranges
    /// that don't overlap (10–15 and 16–21), so render diffing can tell the branches apart.
    /// </summary>
    private void RenderPage(RenderTreeBuilder builder, SxAboutPageModel model)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-about-page");
        // Every element carries the same valueless "brinorex-app" attribute so that styles scoped to
        // it match; an element missing it would lose those styles.
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sx-about-content");
        builder.AddAttribute(5, ScopeAttribute);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "sx-about-logo-trigger");
        // The callback's receiver is this component, so the page re-renders after a logo click.
        // The handler is given null as its argument.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.HandleLogoClicked(null)));
        builder.AddAttribute(9, ScopeAttribute);
        // A null or empty `LogoUrl` shows the placeholder with `model.Initial` instead of an
        // image.
        if (!string.IsNullOrEmpty(model.LogoUrl))
        {
            builder.OpenElement(10, "img");
            builder.AddAttribute(11, "class", "sx-about-logo");
            builder.AddAttribute(12, "src", model.LogoUrl);
            builder.AddAttribute(13, "alt", model.DisplayName);
            builder.AddAttribute(14, "draggable", "false");
            builder.AddAttribute(15, ScopeAttribute);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "sx-about-logo-placeholder");
            builder.AddAttribute(18, ScopeAttribute);
            builder.OpenElement(19, "span");
            builder.AddAttribute(20, ScopeAttribute);
            builder.AddContent(21, model.Initial);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(22, "\n\n                ");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "sx-about-identity");
        builder.AddAttribute(25, ScopeAttribute);

        builder.OpenComponent<SxTypography>(26);
        builder.AddComponentParameter(27, "Variant", TypographyVariant.Title);
        builder.AddComponentParameter(28, "Class", "sx-about-selectable");
        builder.AddAttribute(29, "ChildContent", (RenderFragment)(content => content.AddContent(0, model.DisplayName)));
        builder.CloseComponent();

        builder.AddMarkupContent(30, "\n                    ");

        builder.OpenComponent<SxTypography>(31);
        builder.AddComponentParameter(32, "Variant", TypographyVariant.Caption);
        builder.AddComponentParameter(33, "Class", "sx-about-version sx-about-selectable");
        builder.AddAttribute(34, "ChildContent", (RenderFragment)(content =>
        {
            // With a label of "Version" and a `DisplayVersion` of "1.2.3", this line renders
            // "Version 1.2.3".
            content.AddContent(0, L["About.Version"]);
            content.AddContent(1, " ");
            content.AddContent(2, model.DisplayVersion);
        }));
        builder.CloseComponent();

        builder.CloseElement();

        if (!string.IsNullOrEmpty(model.Copyright))
        {
            builder.OpenComponent<SxTypography>(35);
            builder.AddComponentParameter(36, "Variant", TypographyVariant.Body);
            builder.AddComponentParameter(37, "Class", "sx-about-copyright sx-about-selectable");
            builder.AddAttribute(38, "ChildContent", (RenderFragment)(content => content.AddContent(0, model.Copyright)));
            builder.CloseComponent();
        }

        if (!string.IsNullOrEmpty(model.BuildInfo))
        {
            builder.OpenComponent<SxTypography>(39);
            builder.AddComponentParameter(40, "Variant", TypographyVariant.Caption);
            builder.AddComponentParameter(41, "Class", "sx-about-build sx-about-selectable");
            builder.AddAttribute(42, "ChildContent", (RenderFragment)(content => content.AddContent(0, model.BuildInfo)));
            builder.CloseComponent();
        }

        // `AdditionalContent` comes straight from the parameter and does not go through the model.
        if (AdditionalContent != null)
        {
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "sx-about-additional sx-about-selectable");
            builder.AddAttribute(45, ScopeAttribute);
            builder.AddContent(46, AdditionalContent);
            builder.CloseElement();
        }

        // Closes the content column, so the startup preview becomes a sibling of that column
        // inside the outer page div.
        builder.CloseElement();

        if (model.ShowStartupPreview)
        {
            builder.OpenComponent<SxAppStartupSplash>(47);
            builder.AddComponentParameter(48, "DisplayName", model.DisplayName);
            builder.AddComponentParameter(49, "IconUrl", model.StartupPreviewIconUrl);
            builder.AddComponentParameter(50, "Initial", model.Initial);
            // Clicking the preview asks the model to hide it. The page re-renders and leaves it
            // out once `ShowStartupPreview` is false.
            builder.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, _ => model.HideStartupPreview()));
            builder.AddComponentParameter(52, "Class", "sx-about-startup-preview");
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// On the first pass `_aboutModel` is still null, because rendering has not yet reached the
    /// host's factory, so this call does nothing. Later passes push changed parameters into the
    /// model that already exists.
    /// </summary>
    protected override void OnParametersSet()
    {
        ConfigureAboutModel(_aboutModel);
    }

    private SxAboutPageModel CreateAboutModel(IServiceProvider services)
    {
        // `ActivatorUtilities` fills the model's constructor dependencies from the given provider.
        var model = ActivatorUtilities.CreateInstance<SxAboutPageModel>(services);
        // The model is configured before it is returned, so the host's first render already sees
        // the parameter values.
        ConfigureAboutModel(model);
        _aboutModel = model;
        return model;
    }

    private void ConfigureAboutModel(SxAboutPageModel? model)
    {
        // The null-conditional call turns this into a no-op before any model exists. The
        // positional order of the five options must match the options constructor.
        model?.Configure(new SxAboutPageModelOptions(
            AppName,
            AppVersion,
            LogoUrl,
            Copyright,
            InfoAssembly));
    }
}
