/*
 * Renders a page that hosts the avatar editor for the signed-in user. It seeds the editor's first
 * slot with the user's current avatar, and on save it stores the cropped image as the shared
 * profile's AvatarUrl field, then navigates away. OnInitialized fills the slot arrays once,
 * BuildRenderTree hands them to the editor on every render, and OnAvatarSaved is wired as the
 * editor's save callback.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Identity;
using BrinoRex.Identity;

namespace BrinoRex.App.Pages;

/// <summary>
/// 头像编辑器页面 - 用于编辑用户头像
/// </summary>
[Route("/avatar-editor")]
public class AvatarEditorPage : LocalizedComponentBase
{
    [CascadingParameter]
    private SxAppShellNavigationContext? ShellNav { get; set; }

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private ISharedProfileService SharedProfileService { get; set; } = null!;
    [Inject] private ICurrentUser CurrentUser { get; set; } = null!;
    [Inject] private ILocaleState Locale { get; set; } = null!;

    /// <summary>
    /// The culture name must match exactly, so any other name, such as "ar-SA" or "zh-HK", shows
    /// "Edit Avatar".
    /// </summary>
    private string PageTitle => Locale.CultureName switch
    {
        "zh-CN" => "编辑头像",
        "zh-TW" => "編輯頭像",
        "ja-JP" => "アバター編集",
        "ar" => "تعديل الصورة",
        _ => "Edit Avatar"
    };

    /// <summary>
    /// 头像编辑器各槽位的初始图像
    /// </summary>
    private string[]? _avatarSlotSources;
    /// <summary>
    /// Both slot arrays stay null when the user has no avatar, so the editor then gets null instead
    /// of empty arrays.
    /// </summary>
    private string[]? _avatarSlotThumbnails;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer arguments are sequence numbers that the renderer uses to diff frames, so
        // each call site must keep a fixed literal.
        builder.OpenComponent<SxPageTitle>(0);
        builder.AddComponentParameter(1, "Title", PageTitle);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n\n");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "avatar-editor-page");
        builder.AddAttribute(5, "brinorex-app");
        builder.OpenComponent<SxAvatarEditor>(6);
        builder.AddComponentParameter(7, "L", L);
        builder.AddComponentParameter(8, "Name", CurrentUser.DisplayName);
        builder.AddComponentParameter(9, "Initials", CurrentUser.GetInitials());
        builder.AddComponentParameter(10, "InitialSlotUrls", _avatarSlotSources);
        builder.AddComponentParameter(11, "InitialSlotThumbnails", _avatarSlotThumbnails);
        // The callback is bound to this component, so the page re-renders after OnAvatarSaved
        // completes.
        builder.AddComponentParameter(12, "OnSave", EventCallback.Factory.Create<AvatarEditorResult>(this, OnAvatarSaved));
        builder.CloseComponent();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();

        // 从当前用户加载已有头像作为槽位 0 的初始值
        var avatarUrl = CurrentUser.AvatarUrl;
        // Only index 0 is filled, and the other slots up to the editor's slot count stay null. The
        // same URL serves as both source and thumbnail.
        if (!string.IsNullOrEmpty(avatarUrl))
        {
            _avatarSlotSources = new string[SxAvatarEditor.SlotCount];
            _avatarSlotThumbnails = new string[SxAvatarEditor.SlotCount];
            _avatarSlotSources[0] = avatarUrl;
            _avatarSlotThumbnails[0] = avatarUrl;
        }
    }

    private async Task OnAvatarSaved(AvatarEditorResult result)
    {
        // A save with no cropped image is ignored: nothing is stored and the page stays open.
        if (string.IsNullOrEmpty(result.CroppedDataUrl))
            return;

        // 保存到共享档案
        await SharedProfileService.UpdateFieldAsync("AvatarUrl", result.CroppedDataUrl);

        // 返回上一页
        if (ShellNav != null)
        {
            // With a shell context the user returns to the previous page; without one the
            // destination is always /profile.
            await ShellNav.GoBackAsync();
        }
        else
        {
            Navigation.NavigateTo("/profile");
        }
    }
}
