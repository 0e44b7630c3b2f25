/*
 * Renders the /about route as a page title followed by an about view whose fields come from an
 * ISettingsPageConfiguration. OnInitialized fills two fields, the configuration and an optional
 * info assembly, and the render fragments built afterwards read them. The title text is picked
 * from the current culture name.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.App.Views;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.App.Pages;

[Route("/about")]
public class AboutPage : LocalizedComponentBase
{
    private string PageTitle
    {
        get
        {
            // Matches the culture name exactly, so any culture not listed, such as "fr-FR" or
            // "zh-HK", gets the English title.
            return Locale.CultureName switch
            {
                "zh-CN" => "关于",
                "zh-TW" => "關於",
                "ja-JP" => "概要",
                "ar" => "حول",
                _ => "About"
            };
        }
    }

    [Inject]
    private IServiceProvider ServiceProvider { get; set; } = default!;
    
    [Inject]
    private ILocaleState Locale { get; set; } = default!;

    private ISettingsPageConfiguration _configuration = default!;
    private System.Reflection.Assembly? _aboutInfoAssembly;
    /// <summary>
    /// Created with the component and used only when the service provider has no configuration
    /// registered.
    /// </summary>
    private readonly ISettingsPageConfiguration _defaultConfiguration = new SettingsPageConfiguration();

    private RenderFragment _RenderTitle()
        => builder =>
        {
            builder.OpenComponent<SxPageTitle>(0);
            builder.AddComponentParameter(1, "Title", PageTitle);
            builder.CloseComponent();
        };

    private RenderFragment _RenderPage()
        => builder =>
        {
            builder.OpenComponent<SxAboutPage>(0);
            builder.AddComponentParameter(1, "L", L);
            builder.AddComponentParameter(2, "AppName", _configuration.AboutAppName);
            builder.AddComponentParameter(3, "AppVersion", _configuration.AboutAppVersion);
            builder.AddComponentParameter(4, "LogoUrl", _configuration.AboutLogoUrl);
            builder.AddComponentParameter(5, "Copyright", _configuration.AboutCopyright);
            builder.AddComponentParameter(6, "InfoAssembly", _aboutInfoAssembly);
            builder.AddComponentParameter(7, "AdditionalContent", _configuration.AboutAdditionalContent);
            builder.CloseComponent();
        };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddContent(0, _RenderTitle());
        builder.AddMarkupContent(1, "\n\n");
        builder.AddContent(2, _RenderPage());
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // GetService returns null when nothing is registered, and the as-cast also yields null, so
        // the view never receives a null configuration.
        _configuration = ServiceProvider.GetService(typeof(ISettingsPageConfiguration)) as ISettingsPageConfiguration
            ?? _defaultConfiguration;
        _aboutInfoAssembly = ResolveAboutInfoAssembly();
    }

    /// <summary>
    /// An explicit assembly from the configuration wins. If both name and version are non-blank, no
    /// assembly is passed. Otherwise the entry assembly is used, or this component's own assembly
    /// when there is no entry assembly. For example, name "X" with a blank version falls through to
    /// the entry assembly.
    /// </summary>
    private System.Reflection.Assembly? ResolveAboutInfoAssembly()
    {
        if (_configuration.AboutInfoAssembly is not null)
        {
            return _configuration.AboutInfoAssembly;
        }

        if (!string.IsNullOrWhiteSpace(_configuration.AboutAppName)
            && !string.IsNullOrWhiteSpace(_configuration.AboutAppVersion))
        {
            return null;
        }

        return System.Reflection.Assembly.GetEntryAssembly() ?? typeof(AboutPage).Assembly;
    }
}
