/*
 * Backs the advanced diagnostics panel with state and actions for four tools: the automation
 * recorder and invoker, the JSON scenario runner, screenshot and recording capture, and synthetic
 * virtual input. The view writes edits through the Set methods and starts work through the async
 * action methods. Each method updates the public properties and then calls NotifyChanged so the
 * view re-renders. Visual and virtual-input work goes through shared wrappers that set a busy
 * flag, clear old messages and turn exceptions into error text. Capability data is loaded at
 * initialization and can be refreshed later; it decides which capture modes, formats and frame
 * rates are accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.App.Views.Diagnostics;

/// <summary>
/// Presentation-Model for the implementation-only advanced diagnostics.
/// Owns reactive state for the Automation recorder/invoker and the declarative
/// scenario runner; the Razor view binds and calls the action methods.
/// </summary>
[SxAgentObject("Diagnostics Advanced", Name = "diagnosticsAdvanced", Description = "Live advanced diagnostics object.")]
[SxAgentOwner(typeof(SxDiagnosticsPageModel))]
public sealed class SxDiagAdvancedModel : SxComponentModel
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching when reading.
    /// Indentation makes the serialized results readable in the view. The same options parse
    /// user-typed JSON and format service results.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly IAutomationService _automation;
    private readonly IScenarioRunnerService _scenarioRunner;
    private readonly IBrinoRexLocalizer _localizer;
    /// <summary>
    /// Optional; when it is absent or not running, BuildArtifactUrl returns empty strings, so
    /// artifacts have no view or download links.
    /// </summary>
    private readonly IDiagnosticsEndpointService? _diagnosticsEndpoint;
    private readonly IVisualDiagnosticsService _visualDiagnostics;
    private readonly IVirtualInputService _virtualInput;
    /// <summary>
    /// Fallback lists used while capabilities are unknown or when they report no formats or modes.
    /// </summary>
    private static readonly IReadOnlyList<string> DefaultVisualRecordingFormats = new[] { "mp4", "apng" };
    private static readonly IReadOnlyList<string> DefaultVisualCaptureModes = new[] { "webView", "appWindow" };
    /// <summary>
    /// Null until the first capability refresh finishes, so VisualSupported and
    /// VirtualInputSupported read false until then.
    /// </summary>
    private VisualDiagnosticsCapabilities? _visualCapabilities;
    private VirtualInputCapabilities? _virtualInputCapabilities;

    public SxDiagAdvancedModel(
        IAutomationService automationService,
        IScenarioRunnerService scenarioRunner,
        IBrinoRexLocalizer localizer,
        IVisualDiagnosticsService? visualDiagnostics = null,
        IVirtualInputService? virtualInput = null,
        IDiagnosticsEndpointService? diagnosticsEndpoint = null)
    {
        _automation = automationService;
        _scenarioRunner = scenarioRunner;
        _localizer = localizer;
        _diagnosticsEndpoint = diagnosticsEndpoint;
        // Missing optional services are replaced with null-object implementations, so later calls
        // never need null checks on these two fields.
        _visualDiagnostics = visualDiagnostics ?? new NullVisualDiagnosticsService();
        _virtualInput = virtualInput ?? new NullVirtualInputService();
        InvokeName = "";
        InvokeArgs = "";
        InvokeResult = "";
        InvokeError = "";
        ScenarioJson = "";
        // Starts at "15", the same value ParseFrameRate falls back to when the text is not an
        // integer.
        VisualFrameRateText = "15";
        // Only a starting choice; SyncVisualCaptureModeWithCapabilities replaces it if the loaded
        // capabilities do not list it.
        VisualCaptureMode = "appWindow";
        VisualPlaybackFormat = "mp4";
        VisualStatus = "";
        VisualError = "";
        LastScreenshotPath = "";
        LastRecordingPlaybackPath = "";
        LastRecordingSummary = "";
        // Starter request for ExecuteVirtualInputActionAsync: a single action object, not a
        // sequence.
        VirtualInputJson = """
            {
              "type": "click",
              "target": {
                "kind": "role",
                "role": "button",
                "name": "Refresh"
              },
              "visual": true,
              "visualDurationMs": 420
            }
            """;
        VirtualInputResult = "";
        VirtualInputTargetsJson = "";
        VirtualInputError = "";
        // Feeds DefaultVirtualInputVisual, which fills the visual flag of any request that leaves
        // it unset.
        VirtualInputVisualEnabled = true;
    }

    /// <summary>
    /// Each read calls the automation service again; nothing is cached here.
    /// </summary>
    [SxAgentState("Current diagnostics automation action count", Name = "automation-action-count", Domain = "diagnostics")]
    public int AutomationActionCount => _automation.GetActions().Count;
    [SxAgentState("Whether the diagnostics automation recorder is active", Name = "automation-recording", Domain = "diagnostics")]
    public bool IsAutomationRecording => _automation.IsRecording;

    public IReadOnlyList<AutomationActionInfo> AutomationActions => _automation.GetActions();
    public IReadOnlyList<WindowPreset> WindowPresets => _scenarioRunner.GetWindowPresets();

    public string InvokeName { get; private set; }
    public string InvokeArgs { get; private set; }
    [SxAgentState("Last manual automation invoke result", Name = "automation-result", Domain = "diagnostics")]
    public string InvokeResult { get; private set; }
    [SxAgentState("Last manual automation invoke error", Name = "automation-error", Domain = "diagnostics")]
    public string InvokeError { get; private set; }

    public ScenarioResult? ScenarioResult { get; private set; }
    public WindowPreset SelectedPreset { get; private set; }
    public string ScenarioJson { get; private set; }
    [SxAgentState("Whether visual diagnostics can capture an app-owned visual surface", Name = "visual-supported", Domain = "diagnostics")]
    public bool VisualSupported => _visualCapabilities?.IsSupported == true;
    /// <summary>
    /// Derived from ActiveRecordingId, not queried from the service. StartRecordingAsync sets the
    /// id, and StopRecordingAsync clears it once the service call returns.
    /// </summary>
    [SxAgentState("Whether visual diagnostics are currently recording", Name = "visual-recording", Domain = "diagnostics")]
    public bool IsVisualRecording => !string.IsNullOrWhiteSpace(ActiveRecordingId);
    public VisualDiagnosticsCapabilities? VisualCapabilities => _visualCapabilities;
    /// <summary>
    /// With reported modes, only the ids of supported modes are listed. The list can be empty if
    /// every reported mode is unsupported, and the sync and setter code must cope with that.
    /// Without reported modes, the defaults are used.
    /// </summary>
    public IReadOnlyList<string> VisualCaptureModeOptions
    {
        get
        {
            var modes = _visualCapabilities?.Modes;
            if (modes is { Count: > 0 })
            {
                return modes
                    .Where(static mode => mode.IsSupported)
                    .Select(static mode => mode.Id)
                    .ToArray();
            }
            return DefaultVisualCaptureModes;
        }
    }
    public IReadOnlyList<string> VisualRecordingFormatOptions
    {
        get
        {
            var formats = _visualCapabilities?.SupportedRecordingFormats;
            // An empty or missing format list from the capabilities falls back to the mp4/apng
            // defaults.
            return formats is { Count: > 0 } ? formats : DefaultVisualRecordingFormats;
        }
    }
    public string VisualFrameRateText { get; private set; }
    public string VisualCaptureMode { get; private set; }
    public string VisualPlaybackFormat { get; private set; }
    public string? ActiveRecordingId { get; private set; }
    [SxAgentState("Most recent visual diagnostics status message", Name = "visual-status", Domain = "diagnostics")]
    public string VisualStatus { get; private set; }
    [SxAgentState("Most recent visual diagnostics error message", Name = "visual-error", Domain = "diagnostics")]
    public string VisualError { get; private set; }
    [SxAgentState("Most recent screenshot file path", Name = "visual-screenshot-path", Domain = "diagnostics")]
    public string LastScreenshotPath { get; private set; }
    public VisualArtifactInfo? LastScreenshotArtifact { get; private set; }
    [SxAgentState("Most recent recording playback file path", Name = "visual-playback-path", Domain = "diagnostics")]
    public string LastRecordingPlaybackPath { get; private set; }
    public string LastRecordingSummary { get; private set; }
    public VisualArtifactInfo? LastRecordingArtifact { get; private set; }
    public bool IsVisualBusy { get; private set; }
    [SxAgentState("Whether virtual input diagnostics are available", Name = "virtual-input-supported", Domain = "diagnostics")]
    public bool VirtualInputSupported => _virtualInputCapabilities?.IsSupported == true;
    public VirtualInputCapabilities? VirtualInputCapabilities => _virtualInputCapabilities;
    public string VirtualInputJson { get; private set; }
    [SxAgentState("Most recent virtual input result JSON", Name = "virtual-input-result", Domain = "diagnostics")]
    public string VirtualInputResult { get; private set; }
    [SxAgentState("Most recent virtual input target list JSON", Name = "virtual-input-targets", Domain = "diagnostics")]
    public string VirtualInputTargetsJson { get; private set; }
    [SxAgentState("Most recent virtual input error", Name = "virtual-input-error", Domain = "diagnostics")]
    public string VirtualInputError { get; private set; }
    [SxAgentState("Whether virtual input draws the synthetic pointer overlay", Name = "virtual-input-visual-pointer", Domain = "diagnostics")]
    public bool VirtualInputVisualEnabled { get; private set; }
    public bool IsVirtualInputBusy { get; private set; }

    protected override async ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
    {
        // Loads capabilities before first render so the mode and format choices already match what
        // the services report.
        await RefreshDiagnosticsCapabilitiesCoreAsync(cancellationToken);
    }

    public void ToggleAutomationRecording()
    {
        // Reads the service's current state rather than a local flag, so the toggle stays correct
        // even if recording was changed elsewhere.
        if (_automation.IsRecording) _automation.StopRecording(); else _automation.StartRecording();
        NotifyChanged();
    }

    /// <summary>
    /// Invokes a listed action without arguments. Unlike InvokeNowAsync, an error shows only the
    /// exception message, without its type name.
    /// </summary>
    public async Task InvokeActionAsync(string actionId)
    {
        InvokeError = "";
        InvokeResult = "";
        try { await _automation.InvokeAsync(actionId, null); InvokeResult = _localizer["Diagnostics.Automation.Invoked", actionId]; }
        catch (Exception ex) { InvokeError = ex.Message; }
        NotifyChanged();
    }

    public void SetInvokeName(string value) { InvokeName = value ?? ""; NotifyChanged(); }
    public void SetInvokeArgs(string value) { InvokeArgs = value ?? ""; NotifyChanged(); }

    /// <summary>
    /// Both outputs are cleared first, so after the call exactly one of InvokeResult or InvokeError
    /// is set. A blank name or bad JSON stops before the service is called.
    /// </summary>
    public async Task InvokeNowAsync()
    {
        InvokeError = "";
        InvokeResult = "";
        var name = InvokeName.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            InvokeError = _localizer["Diagnostics.Automation.ActionNameRequired"];
            NotifyChanged();
            return;
        }
        // Blank argument text leaves args null. Otherwise the text must be a JSON object; for
        // example {"count":3} becomes one entry whose value is a JsonElement, because the value
        // type is object.
        Dictionary<string, object?>? args = null;
        var raw = InvokeArgs.Trim();
        if (!string.IsNullOrWhiteSpace(raw))
        {
            try { args = JsonSerializer.Deserialize<Dictionary<string, object?>>(raw, JsonOptions); }
            catch (Exception ex) { InvokeError = _localizer["Diagnostics.Automation.InvalidJsonArgs", ex.Message]; NotifyChanged(); return; }
        }
        try
        {
            await _automation.InvokeAsync(name, args);
            InvokeResult = _localizer["Diagnostics.Automation.Invoked", name];
        }
        catch (Exception ex) { InvokeError = ex.GetType().Name + ": " + ex.Message; }
        NotifyChanged();
    }

    public void SelectPreset(WindowPreset preset) { SelectedPreset = preset; NotifyChanged(); }
    public void SetScenarioJson(string value) { ScenarioJson = value ?? ""; NotifyChanged(); }

    /// <summary>
    /// The previous result is cleared first, so blank input leaves ScenarioResult null.
    /// </summary>
    public async Task RunScenarioAsync()
    {
        ScenarioResult = null;
        var raw = ScenarioJson.Trim();
        if (string.IsNullOrWhiteSpace(raw)) { NotifyChanged(); return; }
        try
        {
            // Parsing and running share one try block.
            var scenario = _scenarioRunner.ParseJson(raw);
            ScenarioResult = await _scenarioRunner.RunAsync(scenario, SelectedPreset);
        }
        catch (Exception ex)
        {
            // Any exception from parsing or running is shown as a failed result with one step at
            // index 0 labelled "parse" and zero duration, so the view always has a ScenarioResult
            // to render after an error.
            ScenarioResult = new ScenarioResult("parse-error", false,
                new[] { new StepResult(0, "parse", false, ex.Message) }, TimeSpan.Zero);
        }
        NotifyChanged();
    }

    [SxAgentAction("Refresh visual and virtual input diagnostics capabilities", Name = "refresh-diagnostics-capabilities", Domain = "diagnostics", ReadOnly = true)]
    public Task RefreshDiagnosticsCapabilitiesAsync()
    {
        return RefreshDiagnosticsCapabilitiesCoreAsync(CancellationToken.None);
    }

    /// <summary>
    /// The two capability queries run one after the other. The sync steps must follow them, because
    /// they read the option lists built from the new capabilities.
    /// </summary>
    private async Task RefreshDiagnosticsCapabilitiesCoreAsync(CancellationToken cancellationToken)
    {
        _visualCapabilities = await _visualDiagnostics.GetCapabilitiesAsync(cancellationToken);
        _virtualInputCapabilities = await _virtualInput.GetCapabilitiesAsync(cancellationToken);
        SyncVisualCaptureModeWithCapabilities();
        SyncVisualPlaybackFormatWithCapabilities();
        NotifyChanged();
    }

    public void SetVisualFrameRateText(string value)
    {
        VisualFrameRateText = value ?? "";
        NotifyChanged();
    }

    public void SetVisualCaptureMode(string value)
    {
        // A blank value picks the first allowed mode, or "webView" if the list is empty. Matching
        // is ordinal and case-sensitive, so "AppWindow" does not match "appWindow".
        var mode = string.IsNullOrWhiteSpace(value) ? VisualCaptureModeOptions.FirstOrDefault() ?? "webView" : value.Trim();
        // An unlisted value is ignored without an error or notification, so the property keeps its
        // last valid mode.
        if (VisualCaptureModeOptions.Contains(mode, StringComparer.Ordinal))
        {
            VisualCaptureMode = mode;
            NotifyChanged();
        }
    }

    public void SetVisualPlaybackFormat(string value)
    {
        // Unlike capture modes, formats are lowercased first, so "MP4" is accepted when "mp4" is
        // listed. A blank value picks the first option, or "apng" if none exist.
        var format = string.IsNullOrWhiteSpace(value) ? VisualRecordingFormatOptions.FirstOrDefault() ?? "apng" : value.Trim().ToLowerInvariant();
        if (VisualRecordingFormatOptions.Contains(format, StringComparer.Ordinal))
        {
            VisualPlaybackFormat = format;
            NotifyChanged();
        }
    }

    [SxAgentAction("Capture a screenshot through the selected visual diagnostics mode", Name = "capture-visual-screenshot", Domain = "diagnostics", Risk = BrinoRexToolRiskLevel.DesktopWrite)]
    public async Task CaptureScreenshotAsync()
    {
        await RunVisualOperationAsync(async () =>
        {
            var result = await _visualDiagnostics.CaptureScreenshotAsync(new VisualScreenshotRequest(
                CaptureMode: VisualCaptureMode));
            // A failed result returns early after setting VisualError; the wrapper's finally block
            // still clears the busy flag and notifies.
            if (!result.Succeeded)
            {
                VisualError = result.Error ?? _localizer["Diagnostics.Visual.OperationFailed"];
                return;
            }
            LastScreenshotPath = result.FilePath ?? "";
            // The view and download URLs are empty strings when the diagnostics endpoint is not
            // running.
            LastScreenshotArtifact = VisualArtifactInfo.FromScreenshot(
                result,
                BuildArtifactUrl(result.FilePath),
                BuildArtifactUrl(result.FilePath, download: true));
            VisualStatus = _localizer["Diagnostics.Visual.ScreenshotCaptured", LastScreenshotPath];
        });
    }

    [SxAgentAction("Start low-FPS recording through the selected visual diagnostics mode", Name = "start-visual-recording", Domain = "diagnostics", Risk = BrinoRexToolRiskLevel.DesktopWrite)]
    public async Task StartRecordingAsync()
    {
        await RunVisualOperationAsync(async () =>
        {
            // The frame rate is clamped to the capability range before the request is built.
            var framesPerSecond = ParseFrameRate();
            var result = await _visualDiagnostics.StartRecordingAsync(new VisualRecordingStartRequest(
                CaptureMode: VisualCaptureMode,
                FramesPerSecond: framesPerSecond,
                PlaybackFormat: VisualPlaybackFormat));
            // A result that reports success but has no recording id counts as a failure, because
            // StopRecordingAsync needs the id.
            if (!result.Succeeded || string.IsNullOrWhiteSpace(result.RecordingId))
            {
                VisualError = result.Error ?? _localizer["Diagnostics.Visual.OperationFailed"];
                return;
            }
            ActiveRecordingId = result.RecordingId;
            // The service may report a different playback format than the one requested; its value
            // replaces the selection.
            VisualPlaybackFormat = result.PlaybackFormat ?? VisualPlaybackFormat;
            VisualStatus = _localizer["Diagnostics.Visual.RecordingStarted", result.RecordingId];
        });
    }

    [SxAgentAction("Stop the active visual diagnostics recording and return playback metadata", Name = "stop-visual-recording", Domain = "diagnostics", Risk = BrinoRexToolRiskLevel.DesktopWrite)]
    public async Task StopRecordingAsync()
    {
        // The id is captured before the wrapper runs. The early return skips the wrapper, so the
        // busy flag is not set and VisualStatus is not cleared here.
        var recordingId = ActiveRecordingId;
        if (string.IsNullOrWhiteSpace(recordingId))
        {
            VisualError = _localizer["Diagnostics.Visual.NoActiveRecording"];
            NotifyChanged();
            return;
        }
        await RunVisualOperationAsync(async () =>
        {
            var result = await _visualDiagnostics.StopRecordingAsync(new VisualRecordingStopRequest(recordingId));
            // The id is cleared before the success check, so a failed stop still ends the
            // recording in this model. If the service throws instead, this line is not reached and
            // the id stays set.
            ActiveRecordingId = null;
            if (!result.Succeeded)
            {
                VisualError = result.Error ?? _localizer["Diagnostics.Visual.OperationFailed"];
                return;
            }
            LastRecordingPlaybackPath = result.PlaybackFilePath ?? "";
            LastRecordingArtifact = VisualArtifactInfo.FromRecording(
                result,
                CalculateEffectiveFrameRate(result),
                BuildArtifactUrl(result.PlaybackFilePath),
                BuildArtifactUrl(result.PlaybackFilePath, download: true));
            // The effective rate is formatted with invariant culture to one decimal. For example,
            // 30 frames over 4 seconds shows as "7.5" whatever the UI culture is.
            LastRecordingSummary = _localizer["Diagnostics.Visual.RecordingStopped", result.Frames.Count, CalculateEffectiveFrameRate(result).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture), LastRecordingPlaybackPath];
            VisualStatus = LastRecordingSummary;
        });
    }

    public void SetVirtualInputJson(string value)
    {
        VirtualInputJson = value ?? "";
        NotifyChanged();
    }

    public void SetVirtualInputVisualEnabled(bool value)
    {
        VirtualInputVisualEnabled = value;
        NotifyChanged();
    }

    public void LoadVirtualPointerDemo()
    {
        // Replaces the editor text with the demo sequence. Its top-level "actions" array makes it
        // input for ExecuteVirtualInputSequenceAsync rather than the single-action method.
        VirtualInputJson = VirtualPointerDemoJson;
        NotifyChanged();
    }

    private const string VirtualPointerDemoJson = """
        {
          "visual": true,
          "visualDurationMs": 420,
          "defaultDelayMs": 140,
          "actions": [
            {
              "type": "pointer",
              "target": {
                "kind": "point",
                "x": 96,
                "y": 160
              },
              "visualDurationMs": 320
            },
            {
              "type": "click",
              "target": {
                "kind": "point",
                "x": 152,
                "y": 160
              }
            },
            {
              "type": "scroll",
              "target": {
                "kind": "active"
              },
              "deltaY": 260
            },
            {
              "type": "drag",
              "from": {
                "kind": "point",
                "x": 120,
                "y": 260
              },
              "to": {
                "kind": "point",
                "x": 320,
                "y": 340
              },
              "steps": 12,
              "visualDurationMs": 520
            },
            {
              "type": "scroll",
              "target": {
                "kind": "active"
              },
              "deltaY": -180
            }
          ]
        }
        """;

    public async Task ExecuteVirtualInputActionAsync(string? json = null)
    {
        await RunVirtualInputOperationAsync(async () =>
        {
            // Malformed JSON throws here, and RunVirtualInputOperationAsync reports it as
            // "TypeName: message" in VirtualInputError.
            var request = JsonSerializer.Deserialize<VirtualInputActionRequest>(ResolveVirtualInputJson(json), JsonOptions);
            if (request is null || string.IsNullOrWhiteSpace(request.Type))
            {
                VirtualInputError = _localizer["Diagnostics.VirtualInput.TypeRequired"];
                return;
            }
            // Visual defaults are applied after validation, so only requests that have a type
            // reach the service.
            request = ApplyVirtualInputVisualDefaults(request);
            var result = await _virtualInput.ExecuteAsync(request);
            // The result is serialized even when it failed, so the view can show the service's
            // full reply next to the error text.
            VirtualInputResult = JsonSerializer.Serialize(result, JsonOptions);
            if (!result.Succeeded)
            {
                VirtualInputError = result.Error ?? _localizer["Diagnostics.VirtualInput.OperationFailed"];
            }
        });
    }

    public async Task ExecuteVirtualInputSequenceAsync(string? json = null)
    {
        await RunVirtualInputOperationAsync(async () =>
        {
            var request = JsonSerializer.Deserialize<VirtualInputSequenceRequest>(ResolveVirtualInputJson(json), JsonOptions);
            // Null or empty Actions is rejected here. ApplyVirtualInputVisualDefaults for
            // sequences enumerates Actions and depends on this check.
            if (request is null || request.Actions is null || request.Actions.Count == 0)
            {
                VirtualInputError = _localizer["Diagnostics.VirtualInput.ActionsRequired"];
                return;
            }
            request = ApplyVirtualInputVisualDefaults(request);
            var result = await _virtualInput.ExecuteSequenceAsync(request);
            VirtualInputResult = JsonSerializer.Serialize(result, JsonOptions);
            if (!result.Succeeded)
            {
                VirtualInputError = result.Error ?? _localizer["Diagnostics.VirtualInput.OperationFailed"];
            }
        });
    }

    public async Task ListVirtualInputTargetsAsync(string? query = null)
    {
        await RunVirtualInputOperationAsync(async () =>
        {
            // A null query is passed through as is; how it is treated is up to the service.
            var result = await _virtualInput.ListTargetsAsync(new VirtualInputTargetsRequest(Query: query));
            VirtualInputTargetsJson = JsonSerializer.Serialize(result, JsonOptions);
            // The target list is also copied into VirtualInputResult, so the general result panel
            // shows the latest reply from any virtual-input call.
            VirtualInputResult = VirtualInputTargetsJson;
            if (!result.Succeeded)
            {
                VirtualInputError = result.Error ?? _localizer["Diagnostics.VirtualInput.OperationFailed"];
            }
        });
    }

    /// <summary>
    /// Non-numeric text falls back to 15. The lower bound is never below 1, and the upper bound is
    /// never below the lower one. With no capabilities, "45" gives 30. With Min 2 and Max 10, "0"
    /// gives 2 and "60" gives 10.
    /// </summary>
    private int ParseFrameRate()
    {
        if (!int.TryParse(VisualFrameRateText, out var value))
        {
            value = 15;
        }
        var min = Math.Max(1, _visualCapabilities?.MinFrameRate ?? 1);
        var max = Math.Max(min, _visualCapabilities?.MaxFrameRate ?? 30);
        return Math.Clamp(value, min, max);
    }

    /// <summary>
    /// Only null fields are filled, so values given in the JSON always win. The default duration
    /// depends on the request's own Mode.
    /// </summary>
    private VirtualInputActionRequest ApplyVirtualInputVisualDefaults(VirtualInputActionRequest request)
    {
        return request with
        {
            Visual = request.Visual ?? DefaultVirtualInputVisual(),
            VisualDurationMs = request.VisualDurationMs ?? DefaultVirtualInputDuration(request.Mode)
        };
    }

    /// <summary>
    /// Sequence-level values are settled first and then passed to each action that leaves its own
    /// value null. In the demo JSON, the top level sets 420 ms, so the first action keeps its own
    /// 320 and the others get 420. An action's inherited duration comes from the sequence's mode,
    /// not from the action's own mode.
    /// </summary>
    private VirtualInputSequenceRequest ApplyVirtualInputVisualDefaults(VirtualInputSequenceRequest request)
    {
        var visual = request.Visual ?? DefaultVirtualInputVisual();
        var visualDurationMs = request.VisualDurationMs ?? DefaultVirtualInputDuration(request.Mode);
        return request with
        {
            Visual = visual,
            VisualDurationMs = visualDurationMs,
            Actions = request.Actions.Select(action => action with
            {
                Mode = action.Mode ?? request.Mode,
                Visual = action.Visual ?? visual,
                VisualDurationMs = action.VisualDurationMs ?? visualDurationMs
            }).ToArray()
        };
    }

    /// <summary>
    /// Follows the pointer-overlay toggle in the view, so the checkbox controls every request that
    /// leaves "visual" unset.
    /// </summary>
    private bool DefaultVirtualInputVisual()
    {
        return VirtualInputVisualEnabled;
    }

    /// <summary>
    /// "demo", "presentation" and "walkthrough" (in any letter case) give 640 ms; any other mode,
    /// including null, gives 320 ms.
    /// </summary>
    private static int DefaultVirtualInputDuration(string? mode)
    {
        return IsDemoVirtualInputMode(mode) ? 640 : 320;
    }

    private static bool IsSemanticVirtualInputMode(string? mode)
    {
        return string.Equals(mode, "semantic", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(mode, "direct", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(mode, "silent", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDemoVirtualInputMode(string? mode)
    {
        return string.Equals(mode, "demo", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(mode, "presentation", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(mode, "walkthrough", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Frames divided by elapsed wall-clock seconds. It returns 0 when there are no frames or
    /// either timestamp is missing, and the 0.001 s floor avoids division by zero when both
    /// timestamps are equal.
    /// </summary>
    private static double CalculateEffectiveFrameRate(VisualRecordingResult result)
    {
        if (result.Frames.Count == 0 || !result.StartedAt.HasValue || !result.StoppedAt.HasValue)
        {
            return 0;
        }
        var seconds = Math.Max(0.001, (result.StoppedAt.Value - result.StartedAt.Value).TotalSeconds);
        return result.Frames.Count / seconds;
    }

    private string BuildArtifactUrl(string? path, bool download = false)
    {
        // It returns empty when the path is blank, the endpoint is missing or stopped, or the port
        // is not positive.
        if (string.IsNullOrWhiteSpace(path) || _diagnosticsEndpoint?.IsRunning != true || _diagnosticsEndpoint.CurrentPort is not > 0)
        {
            return "";
        }
        var escaped = Uri.EscapeDataString(path);
        var url = $"http://localhost:{_diagnosticsEndpoint.CurrentPort}/api/diag/artifacts?path={escaped}";
        return download ? url + "&download=1" : url;
    }

    private void SyncVisualCaptureModeWithCapabilities()
    {
        var supported = VisualCaptureModeOptions;
        // An empty option list means capabilities reported modes but none were supported; the mode
        // falls back to "webView".
        if (supported.Count == 0)
        {
            VisualCaptureMode = "webView";
            return;
        }
        if (supported.Contains(VisualCaptureMode, StringComparer.Ordinal))
        {
            return;
        }

        // An unsupported current mode is replaced with "appWindow" when it is available, otherwise
        // with the first supported mode.
        VisualCaptureMode = supported.Contains("appWindow", StringComparer.Ordinal)
            ? "appWindow"
            : supported[0];
    }

    private void SyncVisualPlaybackFormatWithCapabilities()
    {
        var supported = VisualRecordingFormatOptions;
        if (supported.Count == 0)
        {
            VisualPlaybackFormat = "apng";
            return;
        }

        // The current format is kept when it is still listed; otherwise the first listed format is
        // used. Matching is ordinal, and formats set through SetVisualPlaybackFormat are already
        // lowercase.
        if (!supported.Contains(VisualPlaybackFormat, StringComparer.Ordinal))
        {
            VisualPlaybackFormat = supported[0];
        }
    }

    /// <summary>
    /// A non-blank argument wins and is written back into VirtualInputJson, so the editor shows
    /// what was run. No notification is sent here; the wrapper's finally block sends it.
    /// </summary>
    private string ResolveVirtualInputJson(string? json)
    {
        var value = string.IsNullOrWhiteSpace(json) ? VirtualInputJson : json;
        if (!string.IsNullOrWhiteSpace(json))
        {
            VirtualInputJson = json;
        }
        return value;
    }

    /// <summary>
    /// Busy is set and old messages are cleared, with a notification before the await, so the view
    /// shows progress at once. Operations report expected failures by setting VisualError and
    /// returning; unexpected exceptions become "TypeName: message". The finally block always clears
    /// busy and notifies again.
    /// </summary>
    private async Task RunVisualOperationAsync(Func<Task> operation)
    {
        IsVisualBusy = true;
        VisualError = "";
        VisualStatus = "";
        NotifyChanged();

        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            VisualError = ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            IsVisualBusy = false;
            NotifyChanged();
        }
    }

    /// <summary>
    /// Works like RunVisualOperationAsync, but it also clears VirtualInputResult. Stale output from
    /// an earlier call is therefore never shown next to a new error.
    /// </summary>
    private async Task RunVirtualInputOperationAsync(Func<Task> operation)
    {
        IsVirtualInputBusy = true;
        VirtualInputError = "";
        VirtualInputResult = "";
        NotifyChanged();

        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            VirtualInputError = ex.GetType().Name + ": " + ex.Message;
        }
        finally
        {
            IsVirtualInputBusy = false;
            NotifyChanged();
        }
    }
}
