/*
 * Renders a profile editor with a header row showing an avatar, the display name and, when there
 * is one, the email. Below it are four text inputs for display name, email, avatar URL and bio,
 * then a right-aligned row holding an optional cancel button and a save button. Each input writes
 * its new value into the matching parameter and raises the paired …Changed callback, so a parent
 * can two-way bind every field. Saving rejects a blank display name, hands trimmed values to
 * OnSave as a ProfileEditorResult, and reports the outcome through a caption driven by the private
 * message fields.
 */
using Microsoft.AspNetCore.Components;
using BrinoRex.Blazor.Components;

namespace BrinoRex.App.Components;

/// <summary>
/// 个人资料编辑组件 —— 编辑 Identity 扩展资料（显示名称/头像/简介）。
/// 通过 Parameters 绑定外部状态
/// </summary>
public class SxProfileEditor : SxComponentBase
{
    /// <summary>
    /// True only while SaveAsync is awaiting OnSave; it is passed to the save button's Loading
    /// parameter.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// Caption text shown under the buttons, where null or empty hides the caption. SaveAsync sets
    /// it on validation failure, success or exception, and clears it when a save starts.
    /// </summary>
    private string? _message;
    /// <summary>
    /// CSS class for the caption, either sx-profile-error or sx-profile-success; it is always set
    /// together with _message.
    /// </summary>
    private string _messageClass = "";

    /// <summary>
    /// Sequence numbers are fixed literals that rise through the source so the renderer's diff can
    /// match frames between renders. Conditional blocks such as the email caption keep their
    /// numbers whether or not they are emitted, so a new element needs its own constant number,
    /// never one computed at runtime.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // A null Class concatenates as empty, giving "sx-profile-editor " with a trailing space.
        builder.AddAttribute(1, "class", "sx-profile-editor " + Class);
        builder.AddAttribute(2, "style", Style);
        // The two-argument AddAttribute emits a valueless attribute, meaning a bool attribute set
        // to true.
        builder.AddAttribute(3, "brinorex-app");
        builder.OpenComponent<SxStack>(4);
        builder.AddComponentParameter(5, "Orientation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.StackOrientation>(StackOrientation.Vertical));
        builder.AddComponentParameter(6, "Gap", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ControlSize>(ControlSize.Large));
        // Child content fragments are lambdas that run when the child component renders, so they
        // read DisplayName, Email and the message fields at that moment rather than when
        // BuildRenderTree starts.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(stackContent =>
        {
            // ── 头像行 ──
            stackContent.OpenComponent<SxStack>(8);
            stackContent.AddComponentParameter(9, "Orientation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.StackOrientation>(StackOrientation.Horizontal));
            stackContent.AddComponentParameter(10, "Gap", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ControlSize>(ControlSize.Medium));
            stackContent.AddComponentParameter(11, "Align", "AlignItems.Center");
            stackContent.AddAttribute(12, "ChildContent", (RenderFragment)(avatarRowContent =>
            {
                avatarRowContent.OpenComponent<SxAvatar>(13);
                // Both Name and Src may be null here; the avatar gets whatever the parameters hold
                // right now.
                avatarRowContent.AddComponentParameter(14, "Name", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(DisplayName));
                avatarRowContent.AddComponentParameter(15, "Src", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(AvatarUrl));
                avatarRowContent.AddComponentParameter(16, "Size", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ControlSize>(ControlSize.Large));
                avatarRowContent.CloseComponent();
                avatarRowContent.AddMarkupContent(17, "\n            ");
                avatarRowContent.OpenComponent<SxStack>(18);
                avatarRowContent.AddComponentParameter(19, "Orientation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.StackOrientation>(StackOrientation.Vertical));
                avatarRowContent.AddComponentParameter(20, "Gap", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ControlSize>(ControlSize.Small));
                avatarRowContent.AddAttribute(21, "ChildContent", (RenderFragment)(identityContent =>
                {
                    identityContent.OpenComponent<SxTypography>(22);
                    identityContent.AddComponentParameter(23, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.TypographyVariant>(TypographyVariant.Subtitle1));
                    identityContent.AddAttribute(24, "ChildContent", (RenderFragment)(displayNameContent =>
                    {
                        // The fallback applies only to null, so an empty DisplayName renders as
                        // empty text, not as 未设置.
                        displayNameContent.AddContent(25, DisplayName ?? "未设置");
                    }
                    ));
                    identityContent.CloseComponent();
                    // A whitespace-only email passes this check and still renders its caption.
                    if (!string.IsNullOrEmpty(Email))
                    {
                        identityContent.OpenComponent<SxTypography>(26);
                        identityContent.AddComponentParameter(27, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.TypographyVariant>(TypographyVariant.Caption));
                        identityContent.AddComponentParameter(28, "Class", "sx-text-muted");
                        identityContent.AddAttribute(29, "ChildContent", (RenderFragment)(emailContent =>
                        {
                            emailContent.AddContent(30, Email);
                        }
                        ));
                        identityContent.CloseComponent();
                    }
                }
                ));
                avatarRowContent.CloseComponent();
            }
            ));
            stackContent.CloseComponent();
            stackContent.AddMarkupContent(31, "\n\n        ");
            // ── 表单字段 ──
            stackContent.OpenComponent<SxStack>(32);
            stackContent.AddComponentParameter(33, "Orientation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.StackOrientation>(StackOrientation.Vertical));
            stackContent.AddComponentParameter(34, "Gap", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ControlSize>(ControlSize.Medium));
            stackContent.AddAttribute(35, "ChildContent", (RenderFragment)(fieldsContent =>
            {
                fieldsContent.OpenComponent<SxInput>(36);
                fieldsContent.AddComponentParameter(37, "Label", "显示名称");
                fieldsContent.AddComponentParameter(38, "Placeholder", "输入显示名称");
                // Only the display-name input passes Immediate = true; the other three inputs
                // leave it unset.
                fieldsContent.AddComponentParameter(39, "Immediate", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                fieldsContent.AddComponentParameter(40, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(DisplayName));
                // The handler assigns DisplayName locally first, so this component shows the new
                // value even when no parent handles DisplayNameChanged, and then raises the
                // callback. If a parent passes DisplayName without updating its own copy, its next
                // render sets the parameter back to the old value.
                fieldsContent.AddComponentParameter(41, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>(this, value => { DisplayName = value; return DisplayNameChanged.InvokeAsync(value); }, DisplayName))));
                fieldsContent.CloseComponent();
                fieldsContent.AddMarkupContent(42, "\n\n            ");
                fieldsContent.OpenComponent<SxInput>(43);
                fieldsContent.AddComponentParameter(44, "Label", "邮箱");
                fieldsContent.AddComponentParameter(45, "Placeholder", "输入邮箱地址（可选）");
                fieldsContent.AddComponentParameter(46, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Email));
                // Same pattern as the display name: assign Email, then raise EmailChanged.
                fieldsContent.AddComponentParameter(47, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>(this, value => { Email = value; return EmailChanged.InvokeAsync(value); }, Email))));
                fieldsContent.CloseComponent();
                fieldsContent.AddMarkupContent(48, "\n\n            ");
                fieldsContent.OpenComponent<SxInput>(49);
                fieldsContent.AddComponentParameter(50, "Label", "头像 URL");
                fieldsContent.AddComponentParameter(51, "Placeholder", "输入头像图片地址（可选）");
                fieldsContent.AddComponentParameter(52, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(AvatarUrl));
                // Typing here also changes the avatar's Src above, because both read AvatarUrl.
                fieldsContent.AddComponentParameter(53, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>(this, value => { AvatarUrl = value; return AvatarUrlChanged.InvokeAsync(value); }, AvatarUrl))));
                fieldsContent.CloseComponent();
                fieldsContent.AddMarkupContent(54, "\n\n            ");
                fieldsContent.OpenComponent<SxInput>(55);
                fieldsContent.AddComponentParameter(56, "Label", "个人简介");
                fieldsContent.AddComponentParameter(57, "Placeholder", "简单介绍自己（可选）");
                fieldsContent.AddComponentParameter(58, "Value", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Bio));
                // Same assign-then-notify pattern for Bio.
                fieldsContent.AddComponentParameter(59, "ValueChanged", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<string>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>(this, value => { Bio = value; return BioChanged.InvokeAsync(value); }, Bio))));
                fieldsContent.CloseComponent();
            }
            ));
            stackContent.CloseComponent();
            stackContent.AddMarkupContent(60, "\n\n        ");
            // ── 操作按钮 ──
            stackContent.OpenComponent<SxStack>(61);
            stackContent.AddComponentParameter(62, "Orientation", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.StackOrientation>(StackOrientation.Horizontal));
            stackContent.AddComponentParameter(63, "Gap", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ControlSize>(ControlSize.Small));
            stackContent.AddComponentParameter(64, "Justify", "JustifyContent.End");
            stackContent.AddAttribute(65, "ChildContent", (RenderFragment)(actionsContent =>
            {
                // ShowCancel defaults to false, so the cancel button appears only when the parent
                // opts in.
                if (ShowCancel)
                {
                    actionsContent.OpenComponent<SxButton>(66);
                    actionsContent.AddComponentParameter(67, "Appearance", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ButtonAppearance>(ButtonAppearance.Default));
                    actionsContent.AddComponentParameter(68, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OnCancelClicked)));
                    actionsContent.AddAttribute(69, "ChildContent", (RenderFragment)(cancelContent =>
                    {
                        cancelContent.AddMarkupContent(70, "取消");
                    }
                    ));
                    actionsContent.CloseComponent();
                }

                actionsContent.OpenComponent<SxButton>(71);
                actionsContent.AddComponentParameter(72, "Appearance", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.ButtonAppearance>(ButtonAppearance.Primary));
                // Any render during the OnSave await passes Loading = true, and once the finally
                // block runs it passes false again.
                actionsContent.AddComponentParameter(73, "Loading", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_saving));
                // The factory is given this as the receiver, so the handler runs in the context of
                // this component.
                actionsContent.AddComponentParameter(74, "OnClick", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, SaveAsync)));
                actionsContent.AddAttribute(75, "ChildContent", (RenderFragment)(saveContent =>
                {
                    saveContent.AddMarkupContent(76, "\n                保存\n            ");
                }
                ));
                actionsContent.CloseComponent();
            }
            ));
            stackContent.CloseComponent();

            // The caption sits after the action row inside the outer vertical stack, so it appears
            // below the buttons.
            if (!string.IsNullOrEmpty(_message))
            {
                stackContent.OpenComponent<SxTypography>(77);
                stackContent.AddComponentParameter(78, "Variant", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<BrinoRex.Blazor.Components.TypographyVariant>(TypographyVariant.Caption));
                stackContent.AddComponentParameter(79, "Class", Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(_messageClass));
                stackContent.AddAttribute(80, "ChildContent", (RenderFragment)(messageContent =>
                {
                    messageContent.AddContent(81, _message);
                }
                ));
                stackContent.CloseComponent();
            }
        }
        ));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>显示名称</summary>
    [Parameter] public string? DisplayName { get; set; }
    /// <summary>
    /// Raised from the display-name input's ValueChanged handler after DisplayName has been
    /// assigned.
    /// </summary>
    [Parameter] public EventCallback<string?> DisplayNameChanged { get; set; }

    /// <summary>邮箱</summary>
    [Parameter] public string? Email { get; set; }
    /// <summary>
    /// Raised after Email is assigned by the email input.
    /// </summary>
    [Parameter] public EventCallback<string?> EmailChanged { get; set; }

    /// <summary>头像 URL</summary>
    [Parameter] public string? AvatarUrl { get; set; }
    /// <summary>
    /// Raised after AvatarUrl is assigned by the avatar URL input.
    /// </summary>
    [Parameter] public EventCallback<string?> AvatarUrlChanged { get; set; }

    /// <summary>个人简介</summary>
    [Parameter] public string? Bio { get; set; }
    /// <summary>
    /// Raised after Bio is assigned by the bio input.
    /// </summary>
    [Parameter] public EventCallback<string?> BioChanged { get; set; }

    /// <summary>保存回调</summary>
    [Parameter] public EventCallback<ProfileEditorResult> OnSave { get; set; }

    /// <summary>取消回调</summary>
    [Parameter] public EventCallback OnCancel { get; set; }

    /// <summary>是否显示取消按钮</summary>
    [Parameter] public bool ShowCancel { get; set; }

    /// <summary>
    /// Validates, then awaits OnSave with a snapshot of trimmed values and records success or
    /// failure in _message and _messageClass. Validation failure returns before _saving is set, so
    /// the button never enters its loading state and OnSave is not invoked.
    /// </summary>
    private async Task SaveAsync()
    {
        // Blank includes whitespace, so "   " fails here just as null or "" does.
        if (string.IsNullOrWhiteSpace(DisplayName))
        {
            _message = "显示名称不能为空";
            _messageClass = "sx-profile-error";
            return;
        }

        _saving = true;
        // Clearing the message hides any earlier caption while the save is in progress.
        _message = null;

        try
        {
            await OnSave.InvokeAsync(new ProfileEditorResult
            {
                DisplayName = DisplayName?.Trim(),
                Email = string.IsNullOrWhiteSpace(Email) ? null : Email.Trim(),
                AvatarUrl = string.IsNullOrWhiteSpace(AvatarUrl) ? null : AvatarUrl.Trim(),
                Bio = string.IsNullOrWhiteSpace(Bio) ? null : Bio.Trim(),
            });
            // Reached only if the task returned by the OnSave handler completes without throwing,
            // and also when no handler is set.
            _message = "保存成功";
            _messageClass = "sx-profile-success";
        }
        catch (Exception ex)
        {
            // An exception thrown by the OnSave handler is caught here and its Message is shown to
            // the user after a fixed prefix.
            _message = $"保存失败: {ex.Message}";
            _messageClass = "sx-profile-error";
        }
        finally
        {
            // Runs on both success and failure, so the save button always leaves its loading
            // state.
            _saving = false;
        }
    }

    /// <summary>
    /// Only forwards to OnCancel and leaves the fields and any existing caption unchanged.
    /// </summary>
    private async Task OnCancelClicked()
    {
        await OnCancel.InvokeAsync();
    }
}
