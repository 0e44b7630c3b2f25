/*
 * Exercises the Sx component library in isolation with bUnit. Each test renders one component
 * through a shared AppTestContext, drives it with DOM events, and checks both the callbacks it
 * raised and the markup it produced. Covered are: change versus debounced immediate reporting on
 * an input, clearing, select options and clearing to default, a three-state switch, dismissable
 * message bars, select-bar items, a button that ignores clicks while loading or disabled, and
 * parameters passed as text where typed values are declared.
 */
using BrinoRex.Blazor.Components;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BrinoRex.App.Tests.Components;

public sealed class ComponentLibraryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each fact, so each test gets its own context, and Dispose
    /// releases it.
    /// </summary>
    private readonly AppTestContext _context = new();

    [Fact]
    public void InputReportsOnChangeAndImmediateInputAfterTheTypingPause()
    {
        var reported = new List<string>();
        var input = _context.Render<SxInput>(p => p
            .Add(c => c.Value, "a")
            .Add(c => c.ValueChanged, (string value) => reported.Add(value)));

        // While Immediate is off, an input event alone must not report; only the change event
        // commits the value.
        input.Find("input").Input("ab");
        Assert.Empty(reported);
        input.Find("input").Change("abc");
        Assert.Equal(["abc"], reported);

        reported.Clear();
        // Re-rendering with Immediate and an 80 ms delay switches the input to reporting while
        // typing, once the pause has passed.
        input.Render(p => p.Add(c => c.Immediate, true).Add(c => c.ImmediateDelay, 80));
        input.Find("input").Input("x");
        input.Find("input").Input("xy");
        input.Find("input").Input("xyz");
        // Three quick input events inside the delay report nothing yet. After the pause only the
        // last text, xyz, is reported, once, within the two-second wait.
        Assert.Empty(reported);
        input.WaitForAssertion(() => Assert.Equal(["xyz"], reported), TimeSpan.FromSeconds(2));
        Assert.Equal("xyz", input.Find("input").GetAttribute("value"));
    }

    [Fact]
    public void ClearableInputEmptiesTheValue()
    {
        string? reported = null;
        var input = _context.Render<SxInput>(p => p
            .Add(c => c.Value, "query")
            .Add(c => c.Clearable, true)
            .Add(c => c.ValueChanged, (string value) => reported = value));

        // Clicking the clear button reports an empty string, and with the value now empty the
        // clear button itself is no longer rendered.
        input.Find(".sx-input__clear").Click();

        Assert.Equal(string.Empty, reported);
        Assert.Empty(input.FindAll(".sx-input__clear"));
    }

    [Fact]
    public void SelectPicksFromOptionsOrItemsAndClearsToDefault()
    {
        string? picked = "unset";
        var select = _context.Render<SxSelect<string>>(p => p
            .Add(c => c.Value, "en")
            .Add(c => c.Options, new[] { "en", "de", "fr" })
            .Add(c => c.LabelSelector, code => code.ToUpperInvariant())
            .Add(c => c.ValueChanged, (string value) => picked = value));

        // AllowClear is left at its default here, so a blank first option precedes the labels made
        // by LabelSelector. The current value, en, is therefore option index 1, not 0.
        Assert.Equal(["", "EN", "DE", "FR"], select.FindAll("option").Select(o => o.TextContent));
        Assert.True(select.FindAll("option")[1].HasAttribute("selected"));

        // Change values are indexes into Options, not the values themselves. "2" picks fr, and the
        // empty string picks the blank option, reporting default, which is null for string.
        select.Find("select").Change("2");
        Assert.Equal("fr", picked);
        select.Find("select").Change("");
        Assert.Null(picked);

        var fromItems = _context.Render<SxSelect<string>>(p => p
            .Add(c => c.Items, new[] { "Info", "Error" })
            .Add(c => c.AllowClear, false)
            .Add(c => c.Value, "Error")
            .Add(c => c.ValueChanged, (string value) => picked = value));
        // With Items and AllowClear false there is no blank option, so index 0 maps straight to
        // Info.
        Assert.Equal(["Info", "Error"], fromItems.FindAll("option").Select(o => o.TextContent));
        fromItems.Find("select").Change("0");
        Assert.Equal("Info", picked);
    }

    [Fact]
    public void TriStateSwitchCyclesOffOnIndeterminate()
    {
        var states = new List<SxSwitchState>();
        var toggle = _context.Render<SxSwitch>(p => p
            .Add(c => c.TriState, true)
            .Add(c => c.ShowOnOffLabels, true)
            .Add(c => c.State, SxSwitchState.Off)
            .Add(c => c.StateChanged, (SxSwitchState state) => states.Add(state)));

        // Starting from Off, three clicks walk On, Indeterminate, then back to Off, each reported
        // through StateChanged.
        for (int i = 0; i < 3; i++)
        {
            toggle.Find("button").Click();
        }

        Assert.Equal([SxSwitchState.On, SxSwitchState.Indeterminate, SxSwitchState.Off], states);

        toggle.Render(p => p.Add(c => c.State, SxSwitchState.Indeterminate));
        // The indeterminate state is exposed as aria-checked mixed.
        Assert.Equal("mixed", toggle.Find("button").GetAttribute("aria-checked"));

        bool? value = null;
        var plain = _context.Render<SxSwitch>(p => p
            .Add(c => c.Value, true)
            .Add(c => c.ValueChanged, (bool on) => value = on));
        // Without TriState the switch binds a plain bool, so one click flips true to false.
        plain.Find("button").Click();
        Assert.False(value);
    }

    [Fact]
    public void MessageBarHidesWhenDismissedAndOnlyWhenDismissable()
    {
        var bar = _context.Render<SxMessageBar>(p => p
            .Add(c => c.Intent, MessageIntent.Error)
            .AddChildContent("Failed"));

        Assert.Equal("alert", bar.Find(".sx-message-bar").GetAttribute("role"));
        bar.Find(".sx-message-bar__dismiss").Click();
        // Dismissing removes the whole bar from the markup rather than only hiding it.
        Assert.Empty(bar.FindAll(".sx-message-bar"));

        var fixedBar = _context.Render<SxMessageBar>(p => p
            .Add(c => c.IsDismissable, false)
            .AddChildContent("Saved"));
        // With IsDismissable false no dismiss control is rendered at all.
        Assert.Empty(fixedBar.FindAll(".sx-message-bar__dismiss"));
    }

    [Fact]
    public void SelectBarItemPickSetsTheValue()
    {
        var picks = new List<DayOfWeek>();
        var bar = _context.Render<SxSelectBar<DayOfWeek>>(p => p
            .Add(c => c.Value, DayOfWeek.Monday)
            .Add(c => c.ValueChanged, (DayOfWeek day) => picks.Add(day))
            .AddChildContent<SxSelectBarItem<DayOfWeek>>(item => item.Add(c => c.Value, DayOfWeek.Monday).Add(c => c.Label, "Mon"))
            .AddChildContent<SxSelectBarItem<DayOfWeek>>(item => item.Add(c => c.Value, DayOfWeek.Tuesday).Add(c => c.Label, "Tue").Add(c => c.Icon, "calendar")));

        Assert.Equal(["true", "false"], bar.FindAll("[role=radio]").Select(b => b.GetAttribute("aria-checked")));

        bar.FindAll("[role=radio]")[1].Click();

        Assert.Equal([DayOfWeek.Tuesday], picks);
        Assert.Equal(["false", "true"], bar.FindAll("[role=radio]").Select(b => b.GetAttribute("aria-checked")));
        Assert.Contains("fa-calendar", bar.Find(".sx-select-bar__item--selected i").ClassName);
    }

    [Fact]
    public void ButtonTakesNoClickWhileLoadingOrDisabled()
    {
        int clicks = 0;
        var button = _context.Render<SxButton>(p => p
            .Add(c => c.OnClick, () => clicks++)
            .Add(c => c.LoadingText, "Saving")
            .AddChildContent("Save"));

        button.Find("button").Click();
        Assert.Equal(1, clicks);

        // While Loading, the button carries the disabled attribute and shows LoadingText in place
        // of its content, and the click below is not counted.
        button.Render(p => p.Add(c => c.Loading, true));
        Assert.True(button.Find("button").HasAttribute("disabled"));
        Assert.Equal("Saving", button.Find(".sx-button__label").TextContent);
        button.Find("button").Click();

        button.Render(p => p.Add(c => c.Loading, false).Add(c => c.IsDisabled, true));
        button.Find("button").Click();
        // IsDisabled and Disabled are checked one at a time. Either alone must block the click,
        // leaving the count at the single click made before loading.
        button.Render(p => p.Add(c => c.IsDisabled, false).Add(c => c.Disabled, true));
        button.Find("button").Click();

        Assert.Equal(1, clicks);
    }

    [Fact]
    public void TextPassedWhereAnEnumOrFlagWouldBeTypedStillRenders()
    {
        // The shapes the screens' generated code passes: strings for Truncate, Justify, Align,
        // Fluid, Variant and SxProgressRing's Size.
        RenderFragment fragment = builder =>
        {
            // Building the tree by hand lets plain strings reach parameters declared with other
            // types. The components must convert them rather than fail to render.
            builder.OpenComponent<SxStack>(0);
            builder.AddComponentParameter(1, "Justify", "JustifyContent.SpaceBetween");
            // The cast to object checks that a string boxed as object is handled the same way.
            builder.AddComponentParameter(2, "Align", (object)"AlignItems.Center");
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(inner =>
            {
                inner.OpenComponent<SxTypography>(0);
                inner.AddComponentParameter(1, "Truncate", "true");
                inner.AddComponentParameter(2, "aria-label", "name");
                inner.CloseComponent();
                inner.OpenComponent<SxProgressRing>(3);
                inner.AddComponentParameter(4, "Size", "ControlSize.Small");
                inner.CloseComponent();
                inner.OpenComponent<SxTextArea>(5);
                inner.AddComponentParameter(6, "Fluid", "true");
                inner.CloseComponent();
                inner.OpenComponent<SxButton>(7);
                inner.AddComponentParameter(8, "Variant", "ButtonVariant.Subtle");
                inner.AddComponentParameter(9, "IconStart", "trash-can");
                inner.CloseComponent();
            }));
            builder.CloseComponent();
        };

        var rendered = _context.Render(fragment);

        string? style = rendered.Find(".sx-stack").GetAttribute("style");
        Assert.Contains("justify-content:space-between", style);
        Assert.Contains("align-items:center", style);
        Assert.Contains("sx-typography--truncate", rendered.Find("[aria-label=name]").ClassName);
        // Size is not turned into a class: the ring keeps the raw text ControlSize.Small as its
        // size attribute.
        Assert.Equal("ControlSize.Small", rendered.Find(".sx-progress-ring").GetAttribute("size"));
        Assert.Contains("sx-textarea--fluid", rendered.Find(".sx-textarea").ClassName);
        // IconStart trash-can becomes the full icon class list, including the solid style prefix
        // and the button's icon class.
        Assert.Equal("sx-icon fa-solid fa-trash-can sx-button__icon", rendered.Find(".sx-button i").ClassName);
    }

    public void Dispose() => _context.Dispose();
}
