using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Components;

namespace BrinoRex.App.Components;

/// <summary>
/// 个人资料编辑组件 —— 编辑 Identity 扩展资料（显示名称/头像/简介）。
/// 通过 Parameters 绑定外部状态
/// </summary>
public class SxProfileEditor : SxComponentBase
{
    private bool _saving;
    private string? _message;
    private string _messageClass = "";

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Sequence numbers in this tree are fixed per source position so Blazor can diff renders.
        // Keep each one unique and unchanged when editing, or siblings get rebuilt or mismatched.
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "sx-profile-editor " + Class);
        __builder.AddAttribute(2, "style", Style);
        // Added as a valueless marker attribute. It can be matched by selectors that do not depend
        // on the class list.
        __builder.AddAttribute(3, "brinorex-app");
        __builder.OpenComponent<SxStack>(4);
        __builder.AddComponentParameter(5, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.StackOrientation>(StackOrientation.Vertical));
        __builder.AddComponentParameter(6, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ControlSize>(ControlSize.Large));
        __builder.AddAttribute(7, "ChildContent", (RenderFragment)(__builder2 =>
        {
            // ── 头像行 ──
            __builder2.OpenComponent<SxStack>(8);
            __builder2.AddComponentParameter(9, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.StackOrientation>(StackOrientation.Horizontal));
            __builder2.AddComponentParameter(10, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ControlSize>(ControlSize.Medium));
            __builder2.AddComponentParameter(11, "Align", (object)"AlignItems.Center");
            __builder2.AddAttribute(12, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<SxAvatar>(13);
                // The avatar and the heading both read the current DisplayName. Edits typed into
                // the name field therefore show up in the preview on the next render.
                __builder3.AddComponentParameter(14, "Name", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(DisplayName));
                __builder3.AddComponentParameter(15, "Src", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(AvatarUrl));
                __builder3.AddComponentParameter(16, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ControlSize>(ControlSize.Large));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(17, "\n            ");
                __builder3.OpenComponent<SxStack>(18);
                __builder3.AddComponentParameter(19, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.StackOrientation>(StackOrientation.Vertical));
                __builder3.AddComponentParameter(20, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ControlSize>(ControlSize.Small));
                __builder3.AddAttribute(21, "ChildContent", (RenderFragment)(__builder4 =>
                {
                    __builder4.OpenComponent<SxTypography>(22);
                    __builder4.AddComponentParameter(23, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.TypographyVariant>(TypographyVariant.Subtitle1));
                    __builder4.AddAttribute(24, "ChildContent", (RenderFragment)(__builder5 =>
                    {
                        // A null name shows the placeholder text. An empty string is not null, so
                        // it renders as a blank heading.
                        __builder5.AddContent(25, DisplayName ?? "未设置");
                    }
                    ));
                    __builder4.CloseComponent();
                    // The caption appears only for a non-empty e-mail. A whitespace-only value
                    // still passes this check and renders.
                    if (!string.IsNullOrEmpty(Email))
                    {
                        __builder4.OpenComponent<SxTypography>(26);
                        __builder4.AddComponentParameter(27, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.TypographyVariant>(TypographyVariant.Caption));
                        __builder4.AddComponentParameter(28, "Class", (object)"sx-text-muted");
                        __builder4.AddAttribute(29, "ChildContent", (RenderFragment)(__builder5 =>
                        {
                            __builder5.AddContent(30, Email);
                        }
                        ));
                        __builder4.CloseComponent();
                    }
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(31, "\n\n        ");
            // ── 表单字段 ──
            __builder2.OpenComponent<SxStack>(32);
            __builder2.AddComponentParameter(33, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.StackOrientation>(StackOrientation.Vertical));
            __builder2.AddComponentParameter(34, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ControlSize>(ControlSize.Medium));
            __builder2.AddAttribute(35, "ChildContent", (RenderFragment)(__builder3 =>
            {
                __builder3.OpenComponent<SxInput>(36);
                __builder3.AddComponentParameter(37, "Label", (object)"显示名称");
                __builder3.AddComponentParameter(38, "Placeholder", (object)"输入显示名称");
                // Only the name field sets Immediate, so only the preview name is meant to follow
                // each keystroke. The other fields rely on SxInput's default update timing.
                __builder3.AddComponentParameter(39, "Immediate", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                __builder3.AddComponentParameter(40, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(DisplayName));
                // The binding assigns the component's own DisplayName property. DisplayNameChanged
                // is not raised here, so the host's value is not updated by typing.
                __builder3.AddComponentParameter(41, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>((object)this, __value => { DisplayName = __value; return DisplayNameChanged.InvokeAsync(__value); }, DisplayName))));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(42, "\n\n            ");
                __builder3.OpenComponent<SxInput>(43);
                __builder3.AddComponentParameter(44, "Label", (object)"邮箱");
                __builder3.AddComponentParameter(45, "Placeholder", (object)"输入邮箱地址（可选）");
                __builder3.AddComponentParameter(46, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Email));
                __builder3.AddComponentParameter(47, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>((object)this, __value => { Email = __value; return EmailChanged.InvokeAsync(__value); }, Email))));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(48, "\n\n            ");
                __builder3.OpenComponent<SxInput>(49);
                __builder3.AddComponentParameter(50, "Label", (object)"头像 URL");
                __builder3.AddComponentParameter(51, "Placeholder", (object)"输入头像图片地址（可选）");
                __builder3.AddComponentParameter(52, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(AvatarUrl));
                __builder3.AddComponentParameter(53, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>((object)this, __value => { AvatarUrl = __value; return AvatarUrlChanged.InvokeAsync(__value); }, AvatarUrl))));
                __builder3.CloseComponent();
                __builder3.AddMarkupContent(54, "\n\n            ");
                __builder3.OpenComponent<SxInput>(55);
                __builder3.AddComponentParameter(56, "Label", (object)"个人简介");
                __builder3.AddComponentParameter(57, "Placeholder", (object)"简单介绍自己（可选）");
                __builder3.AddComponentParameter(58, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Bio));
                __builder3.AddComponentParameter(59, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>((object)this, __value => { Bio = __value; return BioChanged.InvokeAsync(__value); }, Bio))));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(60, "\n\n        ");
            // ── 操作按钮 ──
            __builder2.OpenComponent<SxStack>(61);
            __builder2.AddComponentParameter(62, "Orientation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.StackOrientation>(StackOrientation.Horizontal));
            __builder2.AddComponentParameter(63, "Gap", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ControlSize>(ControlSize.Small));
            __builder2.AddComponentParameter(64, "Justify", (object)"JustifyContent.End");
            __builder2.AddAttribute(65, "ChildContent", (RenderFragment)(__builder3 =>
            {
                if (ShowCancel)
                {
                    __builder3.OpenComponent<SxButton>(66);
                    __builder3.AddComponentParameter(67, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ButtonAppearance>(ButtonAppearance.Default));
                    __builder3.AddComponentParameter(68, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, OnCancelClicked)));
                    __builder3.AddAttribute(69, "ChildContent", (RenderFragment)(__builder4 =>
                    {
                        __builder4.AddMarkupContent(70, "取消");
                    }
                    ));
                    __builder3.CloseComponent();
                }

                __builder3.OpenComponent<SxButton>(71);
                __builder3.AddComponentParameter(72, "Appearance", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ButtonAppearance>(ButtonAppearance.Primary));
                // Bound to _saving so the primary button reflects an in-progress save while the
                // host's OnSave handler runs.
                __builder3.AddComponentParameter(73, "Loading", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_saving));
                __builder3.AddComponentParameter(74, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, SaveAsync)));
                __builder3.AddAttribute(75, "ChildContent", (RenderFragment)(__builder4 =>
                {
                    __builder4.AddMarkupContent(76, "\n                保存\n            ");
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();

            // Empty or null means no status line. SaveAsync clears the message at the start of a
            // valid save, so a previous result does not linger beside a new attempt.
            if (!string.IsNullOrEmpty(_message))
            {
                __builder2.OpenComponent<SxTypography>(77);
                __builder2.AddComponentParameter(78, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.TypographyVariant>(TypographyVariant.Caption));
                // The class switches between the success and error styles set in SaveAsync.
                __builder2.AddComponentParameter(79, "Class", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_messageClass));
                __builder2.AddAttribute(80, "ChildContent", (RenderFragment)(__builder3 =>
                {
                    __builder3.AddContent(81, _message);
                }
                ));
                __builder2.CloseComponent();
            }
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    /// <summary>显示名称</summary>
    [Parameter] public string? DisplayName { get; set; }
    [Parameter] public EventCallback<string?> DisplayNameChanged { get; set; }

    /// <summary>邮箱</summary>
    [Parameter] public string? Email { get; set; }
    [Parameter] public EventCallback<string?> EmailChanged { get; set; }

    /// <summary>头像 URL</summary>
    [Parameter] public string? AvatarUrl { get; set; }
    [Parameter] public EventCallback<string?> AvatarUrlChanged { get; set; }

    /// <summary>个人简介</summary>
    [Parameter] public string? Bio { get; set; }
    [Parameter] public EventCallback<string?> BioChanged { get; set; }

    /// <summary>保存回调</summary>
    [Parameter] public EventCallback<ProfileEditorResult> OnSave { get; set; }

    /// <summary>取消回调</summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>是否显示取消按钮</summary>
    [Parameter] public bool ShowCancel { get; set; }

    /// <summary>
    /// Validates the name, then hands trimmed values to the host through OnSave. Whatever the host
    /// throws becomes the error message. The host decides what saving means. This method only
    /// normalizes input and reports the outcome.
    /// </summary>
    private async Task SaveAsync()
    {
        // A null, empty or whitespace-only name is rejected before _saving is set. The button
        // therefore never enters its loading state for this case and OnSave is not called.
        if (string.IsNullOrWhiteSpace(DisplayName))
        {
            _message = "显示名称不能为空";
            _messageClass = "sx-profile-error";
            return;
        }

        // Set before awaiting the host so the loading state covers the whole callback.
        _saving = true;
        _message = null;

        try
        {
            // The name is trimmed but kept. The optional fields become null when blank, so the
            // host can tell "not given" from a value. Example: DisplayName "  Ann  " gives "Ann",
            // Email "   " gives null, and Bio " hi " gives "hi". The '?.' on DisplayName never
            // sees null, because the check above already returned.
            await OnSave.InvokeAsync(new ProfileEditorResult
            {
                DisplayName = DisplayName?.Trim(),
                Email = string.IsNullOrWhiteSpace(Email) ? null : Email.Trim(),
                AvatarUrl = string.IsNullOrWhiteSpace(AvatarUrl) ? null : AvatarUrl.Trim(),
                Bio = string.IsNullOrWhiteSpace(Bio) ? null : Bio.Trim(),
            });
            // Reached only if the awaited host callback completed without throwing.
            _message = "保存成功";
            _messageClass = "sx-profile-success";
        }
        catch (Exception ex)
        {
            // The exception text goes straight into the visible status line. Whatever message the
            // host's exception carries is shown to the user.
            _message = $"保存失败: {ex.Message}";
            _messageClass = "sx-profile-error";
        }
        finally
        {
            // In finally so a failing host callback still clears the loading state and the button
            // can be used again.
            _saving = false;
        }
    }

    /// <summary>
    /// Forwards to the host without touching the fields or the status message. Reverting any edits
    /// is left to the host.
    /// </summary>
    private async Task OnCancelClicked()
    {
        await OnCancel.InvokeAsync();
    }
}
