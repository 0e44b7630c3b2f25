/*
 * Builds a diagnostics panel in code through RenderTreeBuilder. The panel has five titled
 * sections: automation recording and actions, invoking a named action with JSON arguments,
 * screenshots and screen recordings, virtual input, and scenario runs. Its state and operations
 * all come from an SxDiagAdvancedModel that SxModelHost hands to the child content under the key
 * "diagnostics-advanced". This component only reads that model's properties and wires its setters
 * and async methods to controls. Small private helpers wrap the library components with fixed
 * sequence numbers, and every event callback is created with this component as receiver, so it
 * re-renders after a handler runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Services.Diagnostics;

namespace BrinoRex.App.Views.Diagnostics;

public class SxDiagAdvanced : ComponentBase
{
    /// <summary>
    /// Localizer used for most visible text. The plain indexer returns a string, and the indexer
    /// with extra arguments (see the frame-rate lines) formats them into the entry. A few strings
    /// in the scenario section are hard-coded instead.
    /// </summary>
    [Parameter] public required IBrinoRexLocalizer L { get; set; }

    /// <summary>
    /// Matches the mode with a case-sensitive string switch. "appWindow" and "systemWindow" get
    /// their own labels, and any other value falls through to the WebView label, so "AppWindow" or
    /// "foo" both read as WebView. Serves as the label selector of the mode dropdown and inside the
    /// artifact summary.
    /// </summary>
    private string GetVisualCaptureModeLabel(string mode) =>
        mode switch
        {
            "appWindow" => L["Diagnostics.Visual.ModeAppWindow"],
            "systemWindow" => L["Diagnostics.Visual.ModeSystemWindow"],
            _ => L["Diagnostics.Visual.ModeWebView"]
        };

    /// <summary>
    /// Only the exact ordinal string "mp4" gets the MP4 label. "MP4", null or any other format is
    /// shown with the APNG label.
    /// </summary>
    private string GetVisualPlaybackFormatLabel(string format) =>
        string.Equals(format, "mp4", StringComparison.Ordinal)
            ? L["Diagnostics.Visual.FormatMp4"]
            : L["Diagnostics.Visual.FormatApng"];

    /// <summary>
    /// Lazy iterator yielding zero, one or two artifacts: the recording first, then the screenshot.
    /// A recording therefore always renders above a screenshot in the results list.
    /// </summary>
    private static IEnumerable<VisualArtifactInfo> EnumerateVisualArtifacts(SxDiagAdvancedModel model)
    {
        if (model.LastRecordingArtifact is not null)
            yield return model.LastRecordingArtifact;
        if (model.LastScreenshotArtifact is not null)
            yield return model.LastScreenshotArtifact;
    }

    /// <summary>
    /// An exact "recording" kind gives the recording heading, and every other kind is treated as a
    /// screenshot. The result is also used as the img alt text.
    /// </summary>
    private string GetVisualArtifactKindLabel(VisualArtifactInfo artifact) =>
        string.Equals(artifact.Kind, "recording", StringComparison.Ordinal)
            ? L["Diagnostics.Visual.RecordingResult"]
            : L["Diagnostics.Visual.ScreenshotResult"];

    /// <summary>
    /// Collects only the facts the artifact actually carries, each through its own localized
    /// template, and joins them with " · ". With nothing set the result is an empty string.
    /// Example: Mode "appWindow", Format "png", SizeBytes 2048, Width 800, Height 600 gives four
    /// parts: the App Window mode label, "PNG", "2 KiB" and the 800/600 dimensions.
    /// </summary>
    private string BuildVisualArtifactSummary(VisualArtifactInfo artifact)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(artifact.Mode))
            parts.Add(string.Format(L["Diagnostics.Visual.ResultMode"], GetVisualCaptureModeLabel(artifact.Mode)));
        if (!string.IsNullOrWhiteSpace(artifact.Format))
            parts.Add(string.Format(L["Diagnostics.Visual.ResultFormat"], artifact.Format.ToUpperInvariant()));
        if (artifact.SizeBytes is { } sizeBytes)
            parts.Add(string.Format(L["Diagnostics.Visual.ResultSize"], FormatBytes(sizeBytes)));
        // Dimensions appear only when both width and height are present; one alone is dropped.
        if (artifact.Width is { } width && artifact.Height is { } height)
            parts.Add(string.Format(L["Diagnostics.Visual.ResultDimensions"], width, height));
        // A frame count of zero is still shown, since only a missing value is skipped.
        if (artifact.FrameCount is { } frames)
            parts.Add(string.Format(L["Diagnostics.Visual.ResultFrames"], frames));
        // Non-positive rates are skipped. The rate is rounded to one decimal with invariant
        // formatting, so 29.97 prints as "30.0" in every culture.
        if (artifact.EffectiveFrameRate is { } fps && fps > 0)
            parts.Add(string.Format(L["Diagnostics.Visual.ResultEffectiveFps"], fps.ToString("0.0", CultureInfo.InvariantCulture)));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Binary units with at most one decimal, formatted in the current culture. For example, 1000
    /// gives "1000 B", 1536 gives 1.5 KiB, and 5,000,000 gives 4882.8 KiB, which is 4.768 MiB and
    /// prints "4.8 MiB". Values of a gibibyte or more still print in MiB.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        var kb = bytes / 1024.0;
        if (kb < 1024) return $"{kb:0.#} KiB";
        return $"{kb / 1024.0:0.#} MiB";
    }

    /// <summary>
    /// Supplies the download file name for the download link. It takes the last segment of Path
    /// when one is set; otherwise it uses a fixed fallback name.
    /// </summary>
    private static string GetArtifactFileName(VisualArtifactInfo artifact) =>
        !string.IsNullOrWhiteSpace(artifact.Path)
            ? Path.GetFileName(artifact.Path)
            : "diagnostics-artifact";

    /// <summary>
    /// The model arrives through the RenderFragment&lt;T&gt; child content, so the whole panel is
    /// rebuilt whenever the host renders it with its model. Sequence numbers inside the lambda
    /// restart at 0 because that fragment is rendered into the host's own frames. The "\n" markup
    /// between sections only adds whitespace.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxModelHost<SxDiagAdvancedModel>>(0);
        builder.AddComponentParameter(1, "ModelKey", "diagnostics-advanced");
        builder.AddAttribute(2, "ChildContent", (RenderFragment<SxDiagAdvancedModel>)(model => content =>
        {
            content.OpenElement(0, "div");
            content.AddAttribute(1, "class", "sx-diag-advanced");
            // The name-only AddAttribute overload emits the attribute with no value. Every raw
            // element this component opens carries this marker.
            content.AddAttribute(2, "brinorex-app");
            AddSection(content, 3, L["Diagnostics.Automation.Title"], section => RenderAutomation(section, model));
            content.AddMarkupContent(4, "\n");
            AddSection(content, 5, L["Diagnostics.Automation.Invoke"], section => RenderInvoke(section, model));
            content.AddMarkupContent(6, "\n");
            AddSection(content, 7, L["Diagnostics.Visual.Title"], section => RenderVisual(section, model));
            content.AddMarkupContent(8, "\n");
            AddSection(content, 9, L["Diagnostics.VirtualInput.Title"], section => RenderVirtualInput(section, model));
            content.AddMarkupContent(10, "\n");
            AddSection(content, 11, L["Diagnostics.Scenario.Title"], section => RenderScenario(section, model));
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// The toggle button swaps appearance, icon and text on IsAutomationRecording. Since the same
    /// callback is passed in both states, the model decides whether to start or stop.
    /// </summary>
    private void RenderAutomation(RenderTreeBuilder builder, SxDiagAdvancedModel model)
    {
        AddText(builder, 0, TypographyVariant.Caption, "sx-diag-muted", L["Diagnostics.Automation.Desc"]);
        builder.AddMarkupContent(1, "\n");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "brinorex-app");
        // Passing null for disabled leaves SxButton's Disabled parameter unset, so the toggle is
        // never disabled from here.
        AddButton(builder, 4,
            model.IsAutomationRecording ? ButtonAppearance.Primary : ButtonAppearance.Outline,
            model.IsAutomationRecording ? "stop" : "circle",
            Click(model.ToggleAutomationRecording),
            null,
            model.IsAutomationRecording
                ? L["Diagnostics.Automation.StopRecord"]
                : L["Diagnostics.Automation.StartRecord"]);
        builder.CloseElement();

        // With no registered actions, a "no actions" caption replaces the list.
        if (model.AutomationActions.Count > 0)
        {
            AddStack(builder, 5, StackOrientation.Vertical, ControlSize.Small, list =>
            {
                // All rows use sequence 0 and no key, so rows are diffed by position when the
                // action list changes.
                foreach (var action in model.AutomationActions)
                {
                    AddStack(list, 0, StackOrientation.Horizontal, null, row =>
                    {
                        AddStack(row, 0, StackOrientation.Vertical, ControlSize.None, info =>
                        {
                            AddText(info, 0, TypographyVariant.Body2, "sx-diag-mono", action.Name);
                            if (!string.IsNullOrEmpty(action.Description))
                                AddText(info, 1, TypographyVariant.Caption, "sx-diag-muted", action.Description);
                        });
                        row.AddMarkupContent(1, "\n");
                        // The foreach variable is a fresh variable on each iteration, so each
                        // row's Run button invokes the Id of its own action.
                        AddButton(row, 2, ButtonAppearance.Outline, "play",
                            Click(() => model.InvokeActionAsync(action.Id)),
                            null,
                            L["Diagnostics.Automation.Run"]);
                    },
                    horizontalAlignment: HorizontalAlignment.Stretch,
                    verticalAlignment: VerticalAlignment.Center,
                    cssClass: "sx-diag-info-row");
                }
            });
        }
        else
        {
            AddText(builder, 6, TypographyVariant.Caption, "sx-diag-muted", L["Diagnostics.Automation.NoActions"]);
        }
    }

    /// <summary>
    /// Free-form invocation. The Invoke button stays disabled while the name is empty or
    /// whitespace, and arguments are typed as JSON text. An error and a result can both show; the
    /// error comes first.
    /// </summary>
    private void RenderInvoke(RenderTreeBuilder builder, SxDiagAdvancedModel model)
    {
        AddText(builder, 0, TypographyVariant.Caption, "sx-diag-muted", L["Diagnostics.Automation.InvokeDesc"]);
        builder.AddMarkupContent(1, "\n");

        AddStack(builder, 2, StackOrientation.Horizontal, ControlSize.Small, row =>
        {
            AddInput(row, 0, model.InvokeName, model.SetInvokeName, L["Diagnostics.Automation.ActionName"], "sx-diag-invoke-input");
            row.AddMarkupContent(1, "\n");
            AddButton(row, 2, ButtonAppearance.Primary, "play",
                Click(model.InvokeNowAsync),
                string.IsNullOrWhiteSpace(model.InvokeName),
                L["Diagnostics.Automation.Invoke"]);
        }, verticalAlignment: VerticalAlignment.Center);
        builder.AddMarkupContent(3, "\n");

        AddText(builder, 4, TypographyVariant.Caption, "sx-diag-muted", L["Diagnostics.Automation.ArgsHint"]);
        builder.AddMarkupContent(5, "\n");
        // The placeholder only hints at the expected JSON object shape. Nothing here parses or
        // validates the text.
        AddTextArea(builder, 6, model.InvokeArgs, model.SetInvokeArgs, 3, placeholder: "{\"path\":\"/settings\"}");

        if (!string.IsNullOrWhiteSpace(model.InvokeError))
        {
            AddText(builder, 7, TypographyVariant.Caption, "sx-diag-error-text", model.InvokeError);
        }

        if (!string.IsNullOrWhiteSpace(model.InvokeResult))
        {
            // The caption is built from the localized word plus a colon as two content frames
            // rather than one formatted string.
            AddText(builder, 8, TypographyVariant.Caption, "sx-diag-muted", label =>
            {
                label.AddContent(0, L["Diagnostics.Automation.Result"]);
                label.AddContent(1, ":");
            });
            builder.AddMarkupContent(9, "\n");
            // A null valueChanged makes this box read-only, so the result can be selected and
            // copied but not edited.
            AddTextArea(builder, 10, model.InvokeResult, null, 5);
        }
    }

    /// <summary>
    /// Capture toolbar, capability list, status and error lines, and a results block for the last
    /// screenshot and recording. The Refresh button is always enabled. Screenshot and record are
    /// disabled when capture is unsupported or the model reports busy. Both dropdowns are locked
    /// while a recording is running.
    /// </summary>
    private void RenderVisual(RenderTreeBuilder builder, SxDiagAdvancedModel model)
    {
        AddText(builder, 0, TypographyVariant.Caption, "sx-diag-muted", L["Diagnostics.Visual.Desc"]);
        builder.AddMarkupContent(1, "\n");

        AddStack(builder, 2, StackOrientation.Horizontal, ControlSize.Small, toolbar =>
        {
            AddButton(toolbar, 0, ButtonAppearance.Outline, "rotate",
                Click(() => model.RefreshDiagnosticsCapabilitiesAsync()),
                null,
                L["Diagnostics.Refresh"]);
            toolbar.AddMarkupContent(1, "\n");
            AddButton(toolbar, 2, ButtonAppearance.Primary, "camera",
                Click(model.CaptureScreenshotAsync),
                !model.VisualSupported || model.IsVisualBusy,
                L["Diagnostics.Visual.CaptureScreenshot"]);
            toolbar.AddMarkupContent(3, "\n");
            AddSelect(toolbar, 4, model.VisualCaptureMode, model.SetVisualCaptureMode,
                model.VisualCaptureModeOptions, GetVisualCaptureModeLabel,
                model.IsVisualRecording, L["Diagnostics.Visual.Mode"]);
            toolbar.AddMarkupContent(5, "\n");
            // The frame rate is kept as text and rendered as a number field. Any parsing of this
            // text belongs to the model's setter.
            AddInput(toolbar, 6, model.VisualFrameRateText, model.SetVisualFrameRateText,
                L["Diagnostics.Visual.FrameRate"], "sx-diag-frame-rate-input", TextFieldType.Number);
            toolbar.AddMarkupContent(7, "\n");
            AddSelect(toolbar, 8, model.VisualPlaybackFormat, model.SetVisualPlaybackFormat,
                model.VisualRecordingFormatOptions, GetVisualPlaybackFormatLabel,
                model.IsVisualRecording, L["Diagnostics.Visual.Format"]);
            toolbar.AddMarkupContent(9, "\n");
            // One button serves both start and stop. The explicit Func<Task> gives the conditional
            // a single delegate type, which makes Click pick its async overload. The method bound
            // is fixed at render time, so the button only switches to Stop after the component
            // re-renders.
            AddButton(toolbar, 10,
                model.IsVisualRecording ? ButtonAppearance.Primary : ButtonAppearance.Outline,
                model.IsVisualRecording ? "stop" : "video",
                Click(model.IsVisualRecording ? new Func<Task>(model.StopRecordingAsync) : model.StartRecordingAsync),
                !model.VisualSupported || model.IsVisualBusy,
                model.IsVisualRecording
                    ? L["Diagnostics.Visual.StopRecording"]
                    : L["Diagnostics.Visual.StartRecording"]);
        }, wrap: true, verticalAlignment: VerticalAlignment.Center);

        // The capability block appears only once the model has capabilities, which the Refresh
        // button asks it to fetch.
        if (model.VisualCapabilities is { } visual)
        {
            AddStack(builder, 3, StackOrientation.Vertical, ControlSize.None, list =>
            {
                AddText(list, 0, TypographyVariant.Caption, "sx-diag-muted",
                    L["Diagnostics.Visual.FrameRateRange", visual.MinFrameRate, visual.MaxFrameRate]);
                if (visual.RecommendedFrameRate is { } recommendedFrameRate)
                {
                    AddText(list, 1, TypographyVariant.Caption, "sx-diag-muted",
                        L["Diagnostics.Visual.RecommendedFrameRate", recommendedFrameRate]);
                }
                AddText(list, 2, TypographyVariant.Caption, "sx-diag-muted",
                    L["Diagnostics.Visual.Formats", string.Join(", ", visual.SupportedRecordingFormats ?? [])]);
                if (!string.IsNullOrWhiteSpace(visual.PerformanceNote))
                {
                    AddText(list, 3, TypographyVariant.Caption, "sx-diag-muted", visual.PerformanceNote);
                }
                // One caption per mode. Unsupported modes use the warning style and read "name:
                // Unsupported — description".
                foreach (var mode in visual.Modes)
                {
                    AddText(list, 4, TypographyVariant.Caption,
                        mode.IsSupported ? "sx-diag-muted" : "sx-diag-warning-text",
                        line =>
                        {
                            line.AddContent(0, mode.Name);
                            line.AddContent(1, ": ");
                            line.AddContent(2, mode.IsSupported ? L["Diagnostics.Visual.Supported"] : L["Diagnostics.Visual.Unsupported"]);
                            line.AddMarkupContent(3, " — ");
                            line.AddContent(4, mode.Description);
                        });
                }
            }, cssClass: "sx-diag-capability-list");
        }

        if (!string.IsNullOrWhiteSpace(model.VisualStatus))
        {
            AddText(builder, 4, TypographyVariant.Caption, "sx-diag-muted", model.VisualStatus);
        }

        if (!string.IsNullOrWhiteSpace(model.VisualError))
        {
            AddText(builder, 5, TypographyVariant.Caption, "sx-diag-error-text", model.VisualError);
        }

        // This condition matches exactly when EnumerateVisualArtifacts yields at least one item,
        // so the results heading never appears over an empty list.
        if (model.LastScreenshotArtifact is not null || model.LastRecordingArtifact is not null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "sx-diag-artifacts");
            builder.AddAttribute(8, "aria-label", L["Diagnostics.Visual.Results.Title"]);
            builder.AddAttribute(9, "brinorex-app");
            AddText(builder, 10, TypographyVariant.Subtitle2, null, L["Diagnostics.Visual.Results.Title"]);

            foreach (var artifact in EnumerateVisualArtifacts(model))
            {
                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "class", "sx-diag-artifact");
                builder.AddAttribute(13, "brinorex-app");

                AddStack(builder, 14, StackOrientation.Horizontal, ControlSize.Small, header =>
                {
                    AddStack(header, 0, StackOrientation.Vertical, ControlSize.None, title =>
                    {
                        AddText(title, 0, TypographyVariant.Subtitle2, null, GetVisualArtifactKindLabel(artifact));
                        title.AddMarkupContent(1, "\n");
                        AddText(title, 2, TypographyVariant.Caption, "sx-diag-muted", BuildVisualArtifactSummary(artifact));
                    });
                    header.AddMarkupContent(1, "\n");
                    // Each link appears only if the artifact reports the matching URL. An artifact
                    // with neither gets an empty link row.
                    AddStack(header, 2, StackOrientation.Horizontal, ControlSize.Small, links =>
                    {
                        if (artifact.HasPreviewUrl)
                        {
                            AddAnchor(links, 0, ButtonAppearance.Outline, "external-link",
                                artifact.PreviewUrl, null, L["Diagnostics.Visual.Open"]);
                        }
                        if (artifact.HasDownloadUrl)
                        {
                            // The download link carries the artifact's file name so the browser
                            // saves it under that name rather than the URL's.
                            AddAnchor(links, 1, ButtonAppearance.Primary, "download",
                                artifact.DownloadUrl, GetArtifactFileName(artifact), L["Diagnostics.Visual.Download"]);
                        }
                    }, wrap: true);
                },
                wrap: true,
                horizontalAlignment: HorizontalAlignment.Stretch,
                verticalAlignment: VerticalAlignment.Center);

                // The preview is chosen in order: a video player when the artifact is a video with
                // a preview URL, an image when it is an image with one, otherwise a warning
                // caption. An artifact whose preview URL exists but which is neither type still
                // gets the warning.
                if (artifact.HasPreviewUrl && artifact.IsVideo)
                {
                    builder.OpenElement(15, "video");
                    builder.AddAttribute(16, "class", "sx-diag-artifact-preview");
                    builder.AddAttribute(17, "src", artifact.PreviewUrl);
                    // The valueless controls attribute shows the browser's player controls, and
                    // preload "metadata" fetches only duration and size before playback.
                    builder.AddAttribute(18, "controls");
                    builder.AddAttribute(19, "preload", "metadata");
                    builder.AddAttribute(20, "brinorex-app");
                    // Text inside a video element is only displayed by browsers that cannot play
                    // video at all.
                    builder.AddContent(21, L["Diagnostics.Visual.PreviewUnavailable"]);
                    builder.CloseElement();
                }
                else if (artifact.HasPreviewUrl && artifact.IsImage)
                {
                    builder.OpenElement(22, "img");
                    builder.AddAttribute(23, "class", "sx-diag-artifact-preview");
                    builder.AddAttribute(24, "src", artifact.PreviewUrl);
                    builder.AddAttribute(25, "alt", GetVisualArtifactKindLabel(artifact));
                    builder.AddAttribute(26, "brinorex-app");
                    builder.CloseElement();
                }
                else
                {
                    AddText(builder, 27, TypographyVariant.Caption, "sx-diag-warning-text", L["Diagnostics.Visual.PreviewUnavailable"]);
                }

                // The full path is always printed below the preview in monospace. A null path
                // renders as empty text.
                AddText(builder, 28, TypographyVariant.Caption, "sx-diag-mono sx-diag-artifact-path", artifact.Path);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }

    /// <summary>
    /// Shows availability with an optional reason, a pointer-overlay checkbox, a demo loader, a
    /// JSON editor and three run buttons. Results and errors come back from the model as text.
    /// </summary>
    private void RenderVirtualInput(RenderTreeBuilder builder, SxDiagAdvancedModel model)
    {
        AddText(builder, 0, TypographyVariant.Caption, "sx-diag-muted", L["Diagnostics.VirtualInput.Desc"]);
        builder.AddMarkupContent(1, "\n");

        AddText(builder, 2, TypographyVariant.Caption,
            model.VirtualInputSupported ? "sx-diag-muted" : "sx-diag-warning-text",
            status =>
            {
                status.AddContent(0, model.VirtualInputSupported
                    ? L["Diagnostics.VirtualInput.Available"]
                    : L["Diagnostics.VirtualInput.Unavailable"]);
                // The null-conditional check makes Reason known non-null inside the block, which
                // is why the null-forgiving operator below is sound.
                if (!string.IsNullOrWhiteSpace(model.VirtualInputCapabilities?.Reason))
                {
                    status.OpenElement(1, "span");
                    status.AddAttribute(2, "brinorex-app");
                    status.AddMarkupContent(3, " — ");
                    status.AddContent(4, model.VirtualInputCapabilities!.Reason);
                    status.CloseElement();
                }
            });
        builder.AddMarkupContent(3, "\n");

        AddStack(builder, 4, StackOrientation.Horizontal, ControlSize.Small, row =>
        {
            row.OpenComponent<SxCheckbox>(0);
            row.AddComponentParameter(1, "Value", model.VirtualInputVisualEnabled);
            // The checkbox writes straight through the model setter. The receiver makes this
            // component re-render after each toggle.
            row.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<bool>(this, model.SetVirtualInputVisualEnabled));
            row.AddComponentParameter(3, "Label", L["Diagnostics.VirtualInput.VisualPointer"]);
            row.AddComponentParameter(4, "AriaLabel", L["Diagnostics.VirtualInput.VisualPointer"]);
            row.CloseComponent();
            row.AddMarkupContent(5, "\n");
            // Fills the JSON editor through the model. The button is never disabled, even when
            // virtual input is unavailable.
            AddButton(row, 6, ButtonAppearance.Outline, "sparkles",
                Click(model.LoadVirtualPointerDemo),
                null,
                L["Diagnostics.VirtualInput.LoadPointerDemo"]);
        }, wrap: true, verticalAlignment: VerticalAlignment.Center);
        builder.AddMarkupContent(5, "\n");

        AddTextArea(builder, 6, model.VirtualInputJson, model.SetVirtualInputJson, 9,
            ariaLabel: L["Diagnostics.VirtualInput.JsonLabel"]);
        builder.AddMarkupContent(7, "\n");

        AddStack(builder, 8, StackOrientation.Horizontal, ControlSize.Small, row =>
        {
            // All three buttons share one disabled condition, unsupported or busy, so only one
            // virtual-input operation can be started from here at a time. Each passes null to the
            // model method.
            AddButton(row, 0, ButtonAppearance.Primary, "bolt",
                Click(() => model.ExecuteVirtualInputActionAsync(null)),
                !model.VirtualInputSupported || model.IsVirtualInputBusy,
                L["Diagnostics.VirtualInput.RunAction"]);
            row.AddMarkupContent(1, "\n");
            AddButton(row, 2, ButtonAppearance.Outline, "list-check",
                Click(() => model.ExecuteVirtualInputSequenceAsync(null)),
                !model.VirtualInputSupported || model.IsVirtualInputBusy,
                L["Diagnostics.VirtualInput.RunSequence"]);
            row.AddMarkupContent(3, "\n");
            AddButton(row, 4, ButtonAppearance.Outline, "mouse-pointer",
                Click(() => model.ListVirtualInputTargetsAsync(null)),
                !model.VirtualInputSupported || model.IsVirtualInputBusy,
                L["Diagnostics.VirtualInput.ListTargets"]);
        }, wrap: true);

        if (!string.IsNullOrWhiteSpace(model.VirtualInputError))
        {
            AddText(builder, 9, TypographyVariant.Caption, "sx-diag-error-text", model.VirtualInputError);
        }

        if (!string.IsNullOrWhiteSpace(model.VirtualInputResult))
        {
            // The read-only result box appears only when there is non-blank output.
            AddTextArea(builder, 10, model.VirtualInputResult, null, 8);
        }
    }

    /// <summary>
    /// Window size presets, a scenario JSON field with a Run button, and a result card listing each
    /// step.
    /// </summary>
    private void RenderScenario(RenderTreeBuilder builder, SxDiagAdvancedModel model)
    {
        AddText(builder, 0, TypographyVariant.Caption, "sx-diag-muted", L["Diagnostics.Scenario.Desc"]);
        builder.AddMarkupContent(1, "\n");

        AddStack(builder, 2, StackOrientation.Horizontal, ControlSize.Small, presets =>
        {
            foreach (var preset in model.WindowPresets)
            {
                // Selection is compared by Name, not by reference. Every preset sharing the
                // selected name is highlighted, and a null selection highlights none. Labels read
                // like "Name (1280x720)".
                AddButton(presets, 0,
                    model.SelectedPreset?.Name == preset.Name ? ButtonAppearance.Primary : ButtonAppearance.Outline,
                    null,
                    Click(() => model.SelectPreset(preset)),
                    null,
                    $"{preset.Name} ({preset.Width}x{preset.Height})");
            }
        }, wrap: true);
        builder.AddMarkupContent(3, "\n");

        AddStack(builder, 4, StackOrientation.Horizontal, ControlSize.Small, row =>
        {
            // This placeholder is a hard-coded English string rather than a localizer entry.
            AddInput(row, 0, model.ScenarioJson, model.SetScenarioJson, "Scenario JSON", "sx-diag-invoke-input");
            row.AddMarkupContent(1, "\n");
            AddButton(row, 2, ButtonAppearance.Primary, "play",
                Click(model.RunScenarioAsync),
                string.IsNullOrWhiteSpace(model.ScenarioJson),
                L["Diagnostics.Scenario.Run"]);
        }, verticalAlignment: VerticalAlignment.Center);

        // The card appears only once a result exists. Its fragment reads ScenarioResult again when
        // it renders rather than keeping a captured copy.
        if (model.ScenarioResult is not null)
        {
            builder.OpenComponent<SxCard>(5);
            builder.AddComponentParameter(6, "Flat", true);
            builder.AddAttribute(7, "ChildContent", (RenderFragment)(card =>
            {
                AddText(card, 0, TypographyVariant.Subtitle2, null, summary =>
                {
                    summary.AddContent(0, model.ScenarioResult.Success ? "PASS" : "FAIL");
                    summary.AddMarkupContent(1, " — ");
                    summary.AddContent(2, model.ScenarioResult.ScenarioName);
                    summary.AddContent(3, " (");
                    // The duration is rounded to whole milliseconds in the current culture, so
                    // 1234.56 ms prints "1235ms".
                    summary.AddContent(4, $"{model.ScenarioResult.Duration.TotalMilliseconds:F0}ms");
                    summary.AddMarkupContent(5, ")");
                });
                foreach (var step in model.ScenarioResult.Steps)
                {
                    // Failed steps get the error style. Passing steps send an empty string, which
                    // still sets the Class parameter, just to an empty value.
                    AddText(card, 1, TypographyVariant.Caption, step.Success ? "" : "sx-diag-error-text", line =>
                    {
                        line.AddMarkupContent(0, "Step ");
                        line.AddContent(1, step.Index);
                        line.AddContent(2, ": ");
                        line.AddContent(3, step.Type);
                        line.AddMarkupContent(4, " — ");
                        // A failed step shows its Error text in place of "OK". A failed step with
                        // a null error shows nothing there.
                        line.AddContent(5, step.Success ? "OK" : step.Error);
                        line.AddContent(6, " (");
                        line.AddContent(7, $"{step.DurationMs:F0}ms");
                        line.AddMarkupContent(8, ")");
                    });
                }
            }));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// For an Action, the receiver component re-renders after the handler returns.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Action callback) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, callback);

    /// <summary>
    /// For a Func&lt;Task&gt;, ComponentBase re-renders when the synchronous part returns and again
    /// when the task completes, so busy flags set inside the model method are shown while it runs.
    /// </summary>
    private EventCallback<MouseEventArgs> Click(Func<Task> callback) =>
        EventCallback.Factory.Create<MouseEventArgs>(this, callback);

    /// <summary>
    /// Each section body is wrapped in a vertical stack with a small gap. Callers therefore only
    /// emit their items, using sequence numbers from 0.
    /// </summary>
    private static void AddSection(RenderTreeBuilder builder, int sequence, string title, RenderFragment content)
    {
        builder.OpenComponent<SxSection>(sequence);
        builder.AddComponentParameter(1, "TitleText", title);
        builder.AddComponentParameter(2, "GutterSize", ControlSize.Small);
        builder.AddAttribute(3, "ChildContent", (RenderFragment)(section =>
            AddStack(section, 0, StackOrientation.Vertical, ControlSize.Small, content)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Optional settings are sent only when given, leaving SxStack's defaults otherwise; wrap false
    /// sends no Wrap parameter at all. Each parameter keeps a fixed sequence number, so diffing
    /// stays stable whether or not an optional is present.
    /// </summary>
    private static void AddStack(
        RenderTreeBuilder builder,
        int sequence,
        StackOrientation orientation,
        ControlSize? gap,
        RenderFragment content,
        bool wrap = false,
        HorizontalAlignment? horizontalAlignment = null,
        VerticalAlignment? verticalAlignment = null,
        string? cssClass = null)
    {
        builder.OpenComponent<SxStack>(sequence);
        builder.AddComponentParameter(1, "Orientation", orientation);
        if (horizontalAlignment is { } horizontal)
            builder.AddComponentParameter(2, "HorizontalAlignment", horizontal);
        if (verticalAlignment is { } vertical)
            builder.AddComponentParameter(3, "VerticalAlignment", vertical);
        if (gap is { } gapSize)
            builder.AddComponentParameter(4, "Gap", gapSize);
        if (wrap)
            builder.AddComponentParameter(5, "Wrap", true);
        if (cssClass is not null)
            builder.AddComponentParameter(6, "Class", cssClass);
        builder.AddAttribute(7, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Wraps plain text in a one-frame fragment so both AddText forms share the typography setup.
    /// Null text renders as empty content.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, TypographyVariant variant, string? cssClass, string? text) =>
        AddText(builder, sequence, variant, cssClass, content => content.AddContent(0, text));

    private static void AddText(RenderTreeBuilder builder, int sequence, TypographyVariant variant, string? cssClass, RenderFragment content)
    {
        builder.OpenComponent<SxTypography>(sequence);
        builder.AddComponentParameter(1, "Variant", variant);
        if (cssClass is not null)
            builder.AddComponentParameter(2, "Class", cssClass);
        builder.AddAttribute(3, "ChildContent", content);
        builder.CloseComponent();
    }

    /// <summary>
    /// Every button is rendered Small. A null icon or null disabled leaves that parameter unset so
    /// SxButton's own default applies. The text is placed as escaped content, not markup.
    /// </summary>
    private static void AddButton(
        RenderTreeBuilder builder,
        int sequence,
        ButtonAppearance appearance,
        string? icon,
        EventCallback<MouseEventArgs> onClick,
        bool? disabled,
        string text)
    {
        builder.OpenComponent<SxButton>(sequence);
        builder.AddComponentParameter(1, "Appearance", appearance);
        builder.AddComponentParameter(2, "Size", ControlSize.Small);
        if (icon is not null)
            builder.AddComponentParameter(3, "IconStart", icon);
        builder.AddComponentParameter(4, "OnClick", onClick);
        if (disabled is { } isDisabled)
            builder.AddComponentParameter(5, "Disabled", isDisabled);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Links always open in a new tab with rel "noopener". The label doubles as visible text and
    /// aria-label. A null download leaves the parameter unset, which makes the anchor a plain link.
    /// </summary>
    private static void AddAnchor(
        RenderTreeBuilder builder,
        int sequence,
        ButtonAppearance appearance,
        string icon,
        string? href,
        string? download,
        string label)
    {
        builder.OpenComponent<SxAnchor>(sequence);
        builder.AddComponentParameter(1, "Appearance", appearance);
        builder.AddComponentParameter(2, "IconStart", icon);
        builder.AddComponentParameter(3, "Href", href);
        builder.AddComponentParameter(4, "Target", "_blank");
        builder.AddComponentParameter(5, "Rel", "noopener");
        if (download is not null)
            builder.AddComponentParameter(6, "Download", download);
        builder.AddComponentParameter(7, "AriaLabel", label);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(content => content.AddContent(0, label)));
        builder.CloseComponent();
    }

    /// <summary>
    /// The change callback is wrapped with this component as receiver, so every value the field
    /// reports triggers a re-render after the model setter runs. Immediate is always true, and Type
    /// is sent only when given.
    /// </summary>
    private void AddInput(
        RenderTreeBuilder builder,
        int sequence,
        string? value,
        Action<string> valueChanged,
        string placeholder,
        string cssClass,
        TextFieldType? type = null)
    {
        builder.OpenComponent<SxInput>(sequence);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, valueChanged));
        if (type is { } fieldType)
            builder.AddComponentParameter(3, "Type", fieldType);
        builder.AddComponentParameter(4, "Immediate", true);
        builder.AddComponentParameter(5, "Placeholder", placeholder);
        builder.AddComponentParameter(6, "Class", cssClass);
        builder.CloseComponent();
    }

    /// <summary>
    /// The dropdown is compact with auto width and no clear option, so it cannot be set back to an
    /// empty value. The label selector maps each raw option to its displayed label.
    /// </summary>
    private void AddSelect(
        RenderTreeBuilder builder,
        int sequence,
        string? value,
        Action<string> valueChanged,
        IEnumerable<string> options,
        Func<string, string> labelSelector,
        bool disabled,
        string ariaLabel)
    {
        builder.OpenComponent<SxSelect<string>>(sequence);
        builder.AddComponentParameter(1, "Value", value);
        builder.AddComponentParameter(2, "ValueChanged", EventCallback.Factory.Create<string>(this, valueChanged));
        builder.AddComponentParameter(3, "Options", options);
        builder.AddComponentParameter(4, "LabelSelector", labelSelector);
        builder.AddComponentParameter(5, "Compact", true);
        builder.AddComponentParameter(6, "AllowClear", false);
        builder.AddComponentParameter(7, "Width", "auto");
        builder.AddComponentParameter(8, "Disabled", disabled);
        builder.AddComponentParameter(9, "AriaLabel", ariaLabel);
        builder.CloseComponent();
    }

    /// <summary>
    /// A missing valueChanged makes the area read-only, and no change callback is wired.
    /// </summary>
    private void AddTextArea(
        RenderTreeBuilder builder,
        int sequence,
        string? value,
        Action<string>? valueChanged,
        int rows,
        string? placeholder = null,
        string? ariaLabel = null)
    {
        // ReadOnly and the ValueChanged/Immediate pair are mutually exclusive, both keyed on the
        // same null check. Rows, value and vertical-only resizing are always sent.
        builder.OpenComponent<SxTextArea>(sequence);
        if (valueChanged is null)
            builder.AddComponentParameter(1, "ReadOnly", true);
        builder.AddComponentParameter(2, "Value", value);
        if (valueChanged is not null)
        {
            builder.AddComponentParameter(3, "ValueChanged", EventCallback.Factory.Create<string>(this, valueChanged));
            builder.AddComponentParameter(4, "Immediate", true);
        }
        builder.AddComponentParameter(5, "Rows", rows);
        if (placeholder is not null)
            builder.AddComponentParameter(6, "Placeholder", placeholder);
        builder.AddComponentParameter(7, "Resize", TextAreaResize.Vertical);
        if (ariaLabel is not null)
            builder.AddComponentParameter(8, "AriaLabel", ariaLabel);
        builder.CloseComponent();
    }
}
