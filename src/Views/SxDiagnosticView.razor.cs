/*
 * Diagnostic view with injected theme, locale, navigation and error services; its helper collects
 * runtime, OS, architecture, managed memory and process start time into a label-to-value
 * dictionary.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Blazor.Services;
using System.Runtime.InteropServices;

namespace BrinoRex.App.Views;

public partial class SxDiagnosticView : SxComponentBase
{
    [Inject] private IThemeState ThemeState { get; set; } = default!;
    [Inject] private ILocaleState LocaleState { get; set; } = default!;
    [Inject] private INavStackService Navigator { get; set; } = default!;
    [Inject] private SxErrorService ErrorService { get; set; } = default!;

    private Dictionary<string, string> GetSystemInfo()
    {
        // Memory is GC.GetTotalMemory(false) divided twice by 1024 with integer division, so
        // 5,000,000 bytes shows as 4 MB; false avoids forcing a collection first.
        var dict = new Dictionary<string, string>
        {
            ["运行时版本"] = RuntimeInformation.FrameworkDescription,
            ["操作系统"] = RuntimeInformation.OSDescription,
            ["处理器架构"] = RuntimeInformation.ProcessArchitecture.ToString(),
            ["内存消耗"] = $"{GC.GetTotalMemory(false) / 1024 / 1024} MB",
        };

        // Reading the process start time can throw PlatformNotSupportedException, which is caught
        // so the dictionary still returns with fixed fallback text.
        try
        {
            dict["启动时间"] = System.Diagnostics.Process.GetCurrentProcess().StartTime.ToString("yyyy-MM-dd HH:mm:ss");
        }
        catch (PlatformNotSupportedException)
        {
            dict["启动时间"] = "N/A (WebAssembly)";
        }

        return dict;
    }
}
