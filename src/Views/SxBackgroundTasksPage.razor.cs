/*
 * Renders the background task monitor page entirely in code. It hosts an
 * SxBackgroundTasksPageModel under the key "background-tasks-page" and builds, from that model, a
 * header, four summary counts and three tabs for running, scheduled and history tasks. The active
 * tab is bound both ways to the model's ActiveView through SetActiveView. Every tab reuses
 * RenderTaskTable, whose flags choose between a next-run or runtime column and whether cancel
 * buttons appear. Cancel clicks call the model's CancelTaskAsync, and the helper methods turn
 * status, detail, times and durations into localized or invariant text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.BackgroundTasks;

namespace BrinoRex.App.Views;

public class SxBackgroundTasksPage : ComponentBase
{
    /// <summary>
    /// Every localized string on the page and in its nested fragments is read through this
    /// localizer.
    /// </summary>
    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The host supplies the model instance for this key, and RenderPage is passed as a
        // templated child content, so each render receives the current model.
        builder.OpenComponent<SxModelHost<SxBackgroundTasksPageModel>>(0);
        builder.AddComponentParameter(1, "ModelKey", "background-tasks-page");
        builder.AddAttribute(2, "ChildContent", (RenderFragment<SxBackgroundTasksPageModel>)RenderPage);
        builder.CloseComponent();
    }

    /// <summary>
    /// The returned fragment closes over the model, so the delegates inside it read the model's
    /// values afresh each time they render.
    /// </summary>
    private RenderFragment RenderPage(SxBackgroundTasksPageModel model)
    {
        return builder =>
        {
            builder.OpenComponent<SxPageHeader>(0);
            builder.AddComponentParameter(1, "Title", L["BackgroundTasks.Title"]);
            builder.AddComponentParameter(2, "Icon", "list-check");
            builder.CloseComponent();

            builder.OpenComponent<SxPageBox>(3);
            builder.AddComponentParameter(4, "Fill", true);
            builder.AddComponentParameter(5, "PaddingSize", ControlSize.Small);
            // Sequence numbers restart at 0 inside each child fragment, because each fragment
            // builds its own list of frames.
            builder.AddAttribute(6, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(0, "div");
                content.AddAttribute(1, "class", "sx-background-tasks-page");
                // This is a valueless marker attribute, and every HTML element this page emits
                // carries it.
                content.AddAttribute(2, "brinorex-app");

                content.OpenElement(3, "section");
                content.AddAttribute(4, "class", "sx-background-tasks-summary");
                content.AddAttribute(5, "aria-label", L["BackgroundTasks.Summary"]);
                content.AddAttribute(6, "brinorex-app");
                // Each metric gets its own sequence number and renders inside a region, so all
                // four calls can reuse the same inner numbers. The Active count covers only queued
                // and running tasks.
                RenderMetric(content, 7, L["BackgroundTasks.Total"], model.TaskCount);
                RenderMetric(content, 8, L["BackgroundTasks.Active"], model.ActiveTaskCount);
                RenderMetric(content, 9, L["BackgroundTasks.Scheduled"], model.ScheduledTaskCount);
                RenderMetric(content, 10, L["BackgroundTasks.Failed"], model.FailedTaskCount);
                content.CloseElement();

                content.OpenComponent<SxTabs>(11);
                content.AddComponentParameter(12, "ActiveTabId", model.ActiveView);
                // Tab switches go to SetActiveView, which normalizes the id and notifies only when
                // the view actually changes.
                content.AddComponentParameter(13, "ActiveTabIdChanged", EventCallback.Factory.Create<string>(this, model.SetActiveView));
                content.AddComponentParameter(14, "Appearance", default(TabsAppearance));
                content.AddComponentParameter(15, "Class", "sx-background-tasks-tabs");
                content.AddAttribute(16, "ChildContent", (RenderFragment)(tabs =>
                {
                    // The running tab shows runtime and a cancel button, the scheduled tab shows
                    // next run and cancel, and the history tab shows runtime with no cancel. The
                    // lists are re-filtered from the model on every render.
                    RenderTabPanel(tabs, 0, "running", L["BackgroundTasks.Running"], "play",
                        RenderTaskTable(model, model.RunningTasks, false, true, L["BackgroundTasks.EmptyRunning"]));
                    RenderTabPanel(tabs, 1, "scheduled", L["BackgroundTasks.Scheduled"], "calendar-clock",
                        RenderTaskTable(model, model.ScheduledTasks, true, true, L["BackgroundTasks.EmptyScheduled"]));
                    RenderTabPanel(tabs, 2, "history", L["BackgroundTasks.History"], "clock-rotate-left",
                        RenderTaskTable(model, model.HistoryTasks, false, false, L["BackgroundTasks.EmptyHistory"]));
                }));
                content.CloseComponent();

                content.CloseElement();
            }));
            builder.CloseComponent();
        };
    }

    private static void RenderMetric(RenderTreeBuilder builder, int sequence, string label, object value)
    {
        // The region gives this helper its own sequence space, so the fixed numbers 0 to 10 inside
        // can repeat across calls without clashing in the diff.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-background-tasks-metric");
        builder.AddAttribute(2, "brinorex-app");
        builder.OpenElement(3, "span");
        builder.AddAttribute(4, "class", "sx-background-tasks-metric__label");
        builder.AddAttribute(5, "brinorex-app");
        builder.AddContent(6, label);
        builder.CloseElement();
        builder.OpenElement(7, "span");
        builder.AddAttribute(8, "class", "sx-background-tasks-metric__value");
        builder.AddAttribute(9, "brinorex-app");
        builder.AddContent(10, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private static void RenderTabPanel(RenderTreeBuilder builder, int sequence, string id, string label, string icon, RenderFragment content)
    {
        // The panel ids "running", "scheduled" and "history" match what NormalizeViewId accepts;
        // any other id would resolve to "running" when selected.
        builder.OpenRegion(sequence);
        builder.OpenComponent<SxTabPanel>(0);
        builder.AddComponentParameter(1, "Id", id);
        builder.AddComponentParameter(2, "Label", label);
        builder.AddComponentParameter(3, "Icon", icon);
        builder.AddAttribute(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private static void RenderColumnHeader(RenderTreeBuilder builder, int sequence, string text, string? cssClass = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "role", "columnheader");
        // When cssClass is null, Blazor leaves the class attribute out entirely.
        builder.AddAttribute(2, "class", cssClass);
        builder.AddAttribute(3, "brinorex-app");
        builder.AddContent(4, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private RenderFragment RenderTaskTable(
        SxBackgroundTasksPageModel model,
        IReadOnlyList<BrinoRexBackgroundTaskSnapshot> tasks,
        bool showNextRun,
        bool showCancel,
        string emptyText)
    {
        return builder =>
        {
            // An empty list renders a message and returns early, so no table frames are emitted.
            if (tasks.Count == 0)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "sx-background-tasks-empty");
                builder.AddAttribute(2, "brinorex-app");
                builder.OpenComponent<SxIcon>(3);
                builder.AddComponentParameter(4, "Name", "circle-check");
                builder.CloseComponent();
                builder.OpenComponent<SxTypography>(5);
                builder.AddComponentParameter(6, "Variant", TypographyVariant.Body);
                builder.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(0, emptyText)));
                builder.CloseComponent();
                builder.CloseElement();
                return;
            }

            // The table starts its numbering at 10, apart from the empty-state numbers, so the
            // diff treats the table and the empty message as different content.
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "sx-background-tasks-table");
            builder.AddAttribute(12, "role", "table");
            builder.AddAttribute(13, "aria-label", L["BackgroundTasks.Title"]);
            builder.AddAttribute(14, "brinorex-app");

            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "sx-background-tasks-row sx-background-tasks-row--header");
            builder.AddAttribute(17, "role", "row");
            builder.AddAttribute(18, "brinorex-app");
            RenderColumnHeader(builder, 19, L["BackgroundTasks.Name"]);
            RenderColumnHeader(builder, 20, L["BackgroundTasks.Status"]);
            RenderColumnHeader(builder, 21, L["BackgroundTasks.Detail"]);
            // The fourth column depends on the tab: next run time for scheduled tasks, and elapsed
            // runtime otherwise.
            RenderColumnHeader(builder, 22, showNextRun ? L["BackgroundTasks.NextRun"] : L["BackgroundTasks.Runtime"]);
            RenderColumnHeader(builder, 23, L["BackgroundTasks.Progress"]);
            RenderColumnHeader(builder, 24, L["BackgroundTasks.Attempts"]);
            RenderColumnHeader(builder, 25, L["BackgroundTasks.Actions"], "sx-background-tasks-actions");
            builder.CloseElement();

            // Every row reuses sequence numbers 30 to 83, and no key is set, so when the list
            // changes Blazor matches rows by their position.
            foreach (BrinoRexBackgroundTaskSnapshot task in tasks)
            {
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "class", "sx-background-tasks-row");
                builder.AddAttribute(32, "role", "row");
                builder.AddAttribute(33, "brinorex-app");

                builder.OpenElement(34, "div");
                builder.AddAttribute(35, "class", "sx-background-tasks-name");
                builder.AddAttribute(36, "role", "cell");
                builder.AddAttribute(37, "brinorex-app");
                builder.OpenElement(38, "span");
                builder.AddAttribute(39, "class", "sx-background-tasks-title");
                builder.AddAttribute(40, "brinorex-app");
                builder.AddContent(41, task.Name);
                builder.CloseElement();
                builder.OpenElement(42, "span");
                builder.AddAttribute(43, "class", "sx-background-tasks-handler");
                builder.AddAttribute(44, "brinorex-app");
                builder.AddContent(45, task.HandlerKey);
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(46, "span");
                builder.AddAttribute(47, "role", "cell");
                builder.AddAttribute(48, "class", GetStatusClass(task.Status));
                builder.AddAttribute(49, "brinorex-app");
                builder.AddContent(50, GetStatusLabel(task.Status));
                builder.CloseElement();

                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "role", "cell");
                builder.AddAttribute(53, "class", "sx-background-tasks-detail");
                builder.AddAttribute(54, "brinorex-app");
                builder.AddContent(55, GetDetail(task));
                builder.CloseElement();

                builder.OpenElement(56, "span");
                builder.AddAttribute(57, "role", "cell");
                builder.AddAttribute(58, "brinorex-app");
                // The choice of value follows the same flag as the header, so the column heading
                // and its cells always agree.
                builder.AddContent(59, showNextRun ? FormatDateTime(task.NextRunAt) : FormatRuntime(task));
                builder.CloseElement();

                builder.OpenElement(60, "span");
                builder.AddAttribute(61, "role", "cell");
                builder.AddAttribute(62, "brinorex-app");
                builder.OpenComponent<SxProgress>(63);
                builder.AddComponentParameter(64, "Value", GetProgressValue(task));
                builder.AddComponentParameter(65, "Size", ControlSize.Small);
                builder.AddComponentParameter(66, "AriaLabel", task.Name + " " + L["BackgroundTasks.Progress"]);
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenElement(67, "span");
                builder.AddAttribute(68, "role", "cell");
                builder.AddAttribute(69, "brinorex-app");
                builder.AddContent(70, task.Attempt);
                builder.CloseElement();

                builder.OpenElement(71, "span");
                builder.AddAttribute(72, "role", "cell");
                builder.AddAttribute(73, "class", "sx-background-tasks-actions");
                builder.AddAttribute(74, "brinorex-app");
                // The actions cell is rendered even without a button, so every row keeps seven
                // cells in line with the header. When shown, the button is disabled for statuses
                // CanCancel rejects.
                if (showCancel)
                {
                    builder.OpenComponent<SxButton>(75);
                    builder.AddComponentParameter(76, "Appearance", ButtonAppearance.Tertiary);
                    builder.AddComponentParameter(77, "Size", ControlSize.Small);
                    builder.AddComponentParameter(78, "IconStart", "xmark");
                    builder.AddComponentParameter(79, "IconOnly", true);
                    builder.AddComponentParameter(80, "AriaLabel", L["BackgroundTasks.Cancel"]);
                    builder.AddComponentParameter(81, "AgentLabel", L["BackgroundTasks.Cancel"]);
                    builder.AddComponentParameter(82, "IsDisabled", !CanCancel(task));
                    // The lambda captures this row's task, so each button cancels its own id;
                    // CancelTaskAsync then refreshes the model's snapshot.
                    builder.AddComponentParameter(83, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => model.CancelTaskAsync(task.Id)));
                    builder.CloseComponent();
                }
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        };
    }

    private static bool CanCancel(BrinoRexBackgroundTaskSnapshot task)
    {
        // Only queued, running or waiting tasks enable the button, so rows in the scheduled tab
        // show it disabled.
        return task.Status is
            BrinoRexBackgroundTaskStatus.Queued or
            BrinoRexBackgroundTaskStatus.Running or
            BrinoRexBackgroundTaskStatus.Waiting;
    }

    private string GetStatusLabel(BrinoRexBackgroundTaskStatus status)
    {
        // Any status not listed here falls back to the Unknown label.
        return status switch
        {
            BrinoRexBackgroundTaskStatus.Queued => L["BackgroundTasks.Status.Queued"],
            BrinoRexBackgroundTaskStatus.Running => L["BackgroundTasks.Status.Running"],
            BrinoRexBackgroundTaskStatus.Waiting => L["BackgroundTasks.Status.Waiting"],
            BrinoRexBackgroundTaskStatus.Succeeded => L["BackgroundTasks.Status.Succeeded"],
            BrinoRexBackgroundTaskStatus.Failed => L["BackgroundTasks.Status.Failed"],
            BrinoRexBackgroundTaskStatus.Canceled => L["BackgroundTasks.Status.Canceled"],
            BrinoRexBackgroundTaskStatus.Interrupted => L["BackgroundTasks.Status.Interrupted"],
            _ => L["BackgroundTasks.Status.Unknown"]
        };
    }

    private static string GetStatusClass(BrinoRexBackgroundTaskStatus status)
    {
        // The enum name is lowercased to form a modifier; for example, Running gives
        // "sx-background-tasks-status sx-background-tasks-status--running".
        return "sx-background-tasks-status sx-background-tasks-status--" + status.ToString().ToLowerInvariant();
    }

    private string GetDetail(BrinoRexBackgroundTaskSnapshot task)
    {
        // The first non-null value wins, so a failed task that has both an error and a detail
        // shows only the error. Empty strings are not skipped, because only null falls through.
        return task.ErrorMessage
            ?? task.Detail
            ?? task.Description
            ?? L["BackgroundTasks.NoDetail"];
    }

    private double? GetProgressValue(BrinoRexBackgroundTaskSnapshot task)
    {
        return task.Status == BrinoRexBackgroundTaskStatus.Running
            ? task.Progress
            : task.Progress;
    }

    private string FormatRuntime(BrinoRexBackgroundTaskSnapshot task)
    {
        // Runtime is measured against the current UTC time, so it grows with each re-render. A
        // null runtime shows the not-started text.
        TimeSpan? runtime = task.GetRuntime(DateTimeOffset.UtcNow);
        return runtime is { } value
            ? FormatDuration(value)
            : L["BackgroundTasks.NotStarted"];
    }

    private string FormatDateTime(DateTimeOffset? value)
    {
        // The time is converted to the local time zone and formatted with the current culture's
        // short date and time pattern "g".
        return value is { } actual
            ? actual.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture)
            : L["BackgroundTasks.NotScheduled"];
    }

    private static string FormatDuration(TimeSpan value)
    {
        // Spans of one hour or more show whole hours and leftover minutes; for example, 5400
        // seconds gives "1h 30m", and 26 hours gives "26h 0m".
        if (value.TotalHours >= 1)
        {
            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{(int)value.TotalHours}h {value.Minutes}m");
        }

        // Spans of one minute or more show minutes and seconds; for example, 90 seconds gives "1m
        // 30s".
        if (value.TotalMinutes >= 1)
        {
            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{(int)value.TotalMinutes}m {value.Seconds}s");
        }

        // Anything shorter shows whole seconds, clamped at zero so that a negative span prints
        // "0s".
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Math.Max(0, (int)value.TotalSeconds)}s");
    }
}
