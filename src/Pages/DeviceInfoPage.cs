/*
 * Renders /device-info as a culture-dependent page title followed by the device info view, which
 * receives the localizer L.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.App.Views;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.App.Pages;

[Route("/device-info")]
public class DeviceInfoPage : LocalizedComponentBase
{
    private string PageTitle
    {
        get
        {
            // Exact culture-name match. Any unlisted culture, including regional variants like
            // "ja" without a region, gets "Device Info".
            return Locale.CultureName switch
            {
                "zh-CN" => "设备信息",
                "zh-TW" => "裝置資訊",
                "ja-JP" => "デバイス情報",
                "ar" => "معلومات الجهاز",
                _ => "Device Info"
            };
        }
    }

    [Inject]
    private ILocaleState Locale { get; set; } = default!;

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
            builder.OpenComponent<SxDeviceInfoPage>(0);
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
