/*
 * Drives a diagnostics capture view: the history loads once at init, a capture run refreshes the
 * history and selects the new capture, and viewing any capture selects it and fetches its JSON
 * export. Capture failures keep only the exception message for display.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.Core;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.App.Views.Diagnostics;

public partial class SxDiagCapture : ComponentBase
{
    private IReadOnlyList<DiagnosticsCapture> _history = Array.Empty<DiagnosticsCapture>();
    private bool _isCapturing;
    private DiagnosticsCapture? _selectedCapture;
    private string? _lastJson;
    private string? _captureError;

    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    [Inject]
    private IDiagnosticsCaptureService CaptureService { get; set; } = null!;

    protected override void OnInitialized()
    {
        _history = CaptureService.GetHistory();
    }

    private async Task OnCapture()
    {
        _isCapturing = true;
        _captureError = null;
        // Re-renders before the first await so the busy state shows while the capture runs.
        StateHasChanged();

        try
        {
            var capture = await CaptureService.CaptureAsync();
            // The history is read again from the service after capturing rather than appended to
            // locally.
            _history = CaptureService.GetHistory();
            _selectedCapture = capture;
            _lastJson = await CaptureService.ExportAsJsonAsync(capture);
        }
        catch (Exception ex)
        {
            _captureError = ex.Message;
        }
        finally
        {
            _isCapturing = false;
        }
    }

    private async Task OnView(DiagnosticsCapture capture)
    {
        _selectedCapture = capture;
        _lastJson = await CaptureService.ExportAsJsonAsync(capture);
    }
}
