/*
 * Renders the profile page at "/profile" by building its render tree in code, with nothing
 * declared in markup. An SxModelHost is given a factory that creates a ProfilePageModel. It hands
 * that model back to a child fragment, and every Build* method reads the model to produce the page
 * title, a save action in the navigation bar, and a boxed section. The section holds the avatar
 * header, the detail fields, a save message and an optional device list. CreateModel keeps the
 * created model in _model so that OnAfterRenderAsync can call CompleteInteractiveRefreshAsync
 * once, after the first render. Clicks and input changes are routed back to model methods and
 * setters, with this page as the event receiver.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.App.DeviceAuthorization;
using BrinoRex.Blazor.Components;

namespace BrinoRex.App.Pages;

[Route("/profile")]
public class ProfilePage : LocalizedComponentBase
{
    /// <summary>
    /// Valueless attribute added to nearly every plain element this page emits, so stylesheets can
    /// select this page's elements by its presence. The same name is also written by hand inside
    /// the raw span markup in the device list header.
    /// </summary>
    private const string CssScope = "brinorex-app";

    /// <summary>
    /// Null until the model host calls CreateModel. After that it holds the same instance the host
    /// passes to the child content, so render code and lifecycle code work on one model.
    /// </summary>
    private ProfilePageModel? _model;

    /// <summary>
    /// Optional shell navigation context. When no ancestor cascades one, it stays null and
    /// NavigateToAvatarEditor falls back to NavigationManager.
    /// </summary>
    [CascadingParameter]
    private SxAppShellNavigationContext? ShellNav { get; set; }

    [Inject]
    private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// The integer passed to each builder call is a sequence number that the render diff uses to
    /// match frames between renders. Each call site keeps its own fixed literal, so numbers must
    /// stay constant per site and must not be reused or generated at run time.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<SxModelHost<ProfilePageModel>>(0);
        // The model key and factory are passed to the host, which owns when the factory runs.
        // CreateModel is the only place this page gets a reference to the model.
        builder.AddComponentParameter(1, "ModelKey", "profile");
        builder.AddComponentParameter(2, "ModelFactory", new Func<IServiceProvider, ProfilePageModel>(CreateModel));
        // The host supplies the model as the template argument. The lambda returns a
        // RenderFragment that writes into whatever builder the host renders with, not into this
        // method's builder.
        builder.AddAttribute(3, "ChildContent", (RenderFragment<ProfilePageModel>)(model => content => BuildModelContent(content, model)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Looks up a localized string by resource key through the inherited L indexer. Every visible
    /// label on the page goes through here, except the literal "ID:", "-" and the device status
    /// text.
    /// </summary>
    private string Text(string key) => L[key];

    /// <summary>
    /// Emits three siblings in order: the page title, the navigation bar slot holding the save
    /// action, and the filled section that wraps all profile content in a page box.
    /// </summary>
    private void BuildModelContent(RenderTreeBuilder builder, ProfilePageModel model)
    {
        builder.OpenComponent<SxPageTitle>(4);
        builder.AddComponentParameter(5, "Title", Text("Profile.PageTitle"));
        builder.CloseComponent();
        // A literal space between sibling components, matching the whitespace text that Razor
        // markup would emit between tags.
        builder.AddMarkupContent(6, " ");

        builder.OpenComponent<SxNavBarSlot>(7);
        builder.AddComponentParameter(8, "Zone", NavBarSlotZone.End);
        // The slot's content key comes from the model, so the model decides which key identifies
        // the save action in the end zone of the navigation bar.
        builder.AddComponentParameter(9, "ContentKey", model.ProfileSaveActionKey);
        builder.AddAttribute(10, "ChildContent", (RenderFragment)(slot =>
        {
            slot.OpenComponent<SxNavActionGroup>(11);
            slot.AddComponentParameter(12, "Class", "profile-save-action");
            slot.AddComponentParameter(13, "Appearance", ButtonAppearance.Ghost);
            slot.AddComponentParameter(14, "Size", ControlSize.Small);
            slot.AddComponentParameter(15, "MinVisibleItems", 0);
            slot.AddAttribute(16, "ChildContent", (RenderFragment)(group =>
            {
                group.OpenComponent<SxNavAction>(17);
                group.AddComponentParameter(18, "Icon", "save");
                group.AddComponentParameter(19, "Label", Text("Profile.Save"));
                group.AddComponentParameter(20, "Appearance", ButtonAppearance.Primary);
                group.AddComponentParameter(21, "Disabled", model.IsSaveDisabled);
                // The page is passed as the receiver, so clicks are dispatched through this
                // component before SaveProfileAsync runs on the model. The button is disabled
                // whenever IsSaveDisabled is true.
                group.AddComponentParameter(22, "OnClick", EventCallback.Factory.Create(this, model.SaveProfileAsync));
                group.AddComponentParameter(23, "aria-label", "profile-page-save");
                group.CloseComponent();
            }));
            slot.CloseComponent();
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(24, " ");

        builder.OpenComponent<SxSection>(25);
        builder.AddComponentParameter(26, "GutterSize", ControlSize.Large);
        builder.AddComponentParameter(27, "Fill", true);
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(section =>
        {
            section.OpenComponent<SxPageBox>(29);
            section.AddAttribute(30, "ChildContent", (RenderFragment)(box => BuildProfileContent(box, model)));
            section.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the main profile column in order: the avatar section (avatar, name with optional
    /// guest tag, edit-avatar button), then the vertical details stack, then the save message. The
    /// save message appears only when SaveMessage is neither null nor empty.
    /// </summary>
    private void BuildProfileContent(RenderTreeBuilder builder, ProfilePageModel model)
    {
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "profile-page");
        // Every plain div gets the scope attribute right after its class, so scoped rules keyed on
        // it apply to it.
        builder.AddAttribute(33, CssScope);

        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "profile-avatar-section");
        builder.AddAttribute(36, CssScope);

        builder.OpenComponent<SxAvatar>(37);
        builder.AddComponentParameter(38, "Name", model.AccountDisplayName);
        builder.AddComponentParameter(39, "Initials", model.AccountInitials);
        builder.AddComponentParameter(40, "Src", model.AccountAvatarUrl);
        // Fixed avatar size of 96, while the name, initials, image source and status list all come
        // from the model.
        builder.AddComponentParameter(41, "CustomSize", 96);
        builder.AddComponentParameter(42, "Statuses", model.ProfileAvatarStatuses);
        builder.AddComponentParameter(43, "Class", "profile-main-avatar");
        builder.CloseComponent();
        builder.AddMarkupContent(44, " ");

        builder.OpenComponent<SxStack>(45);
        builder.AddComponentParameter(46, "Orientation", StackOrientation.Horizontal);
        builder.AddComponentParameter(47, "Gap", ControlSize.None);
        builder.AddComponentParameter(48, "Align", "AlignItems.Center");
        builder.AddAttribute(49, "ChildContent", (RenderFragment)(stack =>
        {
            stack.OpenComponent<SxTypography>(50);
            stack.AddComponentParameter(51, "Variant", TypographyVariant.H5);
            // The display name is shown twice: once as the avatar's Name parameter, and again here
            // as H5 heading text.
            stack.AddAttribute(52, "ChildContent", (RenderFragment)(title => title.AddContent(53, model.AccountDisplayName)));
            stack.CloseComponent();
            // The guest tag is added only for guest accounts. Non-guests get just the heading
            // inside the horizontal stack.
            if (model.IsGuest)
            {
                stack.OpenComponent<SxTag>(54);
                stack.AddAttribute(55, "ChildContent", (RenderFragment)(tag => tag.AddContent(56, Text("Profile.Guest"))));
                stack.CloseComponent();
            }
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(57, " ");

        builder.OpenComponent<SxButton>(58);
        builder.AddComponentParameter(59, "Appearance", ButtonAppearance.Secondary);
        builder.AddComponentParameter(60, "Size", ControlSize.Small);
        // Uses the same IsProfileEditingDisabled flag as the display name, email and bio fields,
        // so avatar editing locks together with field editing.
        builder.AddComponentParameter(61, "Disabled", model.IsProfileEditingDisabled);
        // Navigates instead of calling the model. The route choice between the shell and
        // NavigationManager is made in NavigateToAvatarEditor.
        builder.AddComponentParameter(62, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, NavigateToAvatarEditor));
        builder.AddAttribute(63, "ChildContent", (RenderFragment)(button =>
        {
            button.OpenComponent<SxIcon>(64);
            button.AddComponentParameter(65, "Name", "pen");
            button.CloseComponent();
            button.AddMarkupContent(66, " ");
            button.AddContent(67, Text("Profile.EditAvatar"));
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(68, " ");

        builder.OpenComponent<SxStack>(69);
        builder.AddComponentParameter(70, "Orientation", StackOrientation.Vertical);
        builder.AddComponentParameter(71, "Gap", ControlSize.Medium);
        builder.AddAttribute(72, "ChildContent", (RenderFragment)(details => BuildDetails(details, model)));
        builder.CloseComponent();

        // Whitespace-only text still passes this null-or-empty test and renders an empty-looking
        // message. The class string comes from SaveMessageClass so the model controls its styling.
        if (!string.IsNullOrEmpty(model.SaveMessage))
        {
            // The sequence numbers 363 to 368 sit after the device row numbers but belong to this
            // block. They only need to be unique and stable, not ordered across methods.
            builder.OpenComponent<SxTypography>(363);
            builder.AddComponentParameter(364, "Variant", TypographyVariant.Body2);
            builder.AddComponentParameter(365, "Class", model.SaveMessageClass);
            builder.AddComponentParameter(366, "aria-label", "profile-page-save-message");
            builder.AddAttribute(367, "ChildContent", (RenderFragment)(message => message.AddContent(368, model.SaveMessage)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Lays out the detail stack top to bottom: sync ID, binding actions, remote binding message,
    /// email verification warning, display name, email row, bio, and device authorizations. Each
    /// optional block has its own model flag or message test.
    /// </summary>
    private void BuildDetails(RenderTreeBuilder builder, ProfilePageModel model)
    {
        BuildSyncIdField(builder, model);

        // The bind-existing button sits inside two nested divs and a right-aligned vertical stack.
        // It stays disabled while BindingBusy is true and calls HandleBindExistingAsync on click.
        if (model.ShouldShowBindingActions)
        {
            builder.OpenElement(103, "div");
            builder.AddAttribute(104, "class", "profile-sync-bind-actions");
            builder.AddAttribute(105, CssScope);
            builder.OpenElement(106, "div");
            builder.AddAttribute(107, "class", "profile-button-row");
            builder.AddAttribute(108, CssScope);
            builder.OpenComponent<SxStack>(109);
            builder.AddComponentParameter(110, "Orientation", StackOrientation.Vertical);
            builder.AddComponentParameter(111, "Gap", ControlSize.Small);
            builder.AddComponentParameter(112, "HorizontalAlignment", HorizontalAlignment.End);
            builder.AddAttribute(113, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<SxButton>(114);
                stack.AddComponentParameter(115, "Appearance", ButtonAppearance.Primary);
                stack.AddComponentParameter(116, "Size", ControlSize.Small);
                stack.AddComponentParameter(117, "Disabled", model.BindingBusy);
                stack.AddComponentParameter(118, "AriaLabel", "profile-page-bind-existing");
                stack.AddComponentParameter(119, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.HandleBindExistingAsync));
                stack.AddAttribute(120, "ChildContent", (RenderFragment)(button => button.AddContent(121, Text("Profile.BindExisting"))));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The remote binding bar appears only for text that is not null, empty or whitespace. It
        // cannot be dismissed, so it stays until the model clears RemoteBindingMessage.
        if (!string.IsNullOrWhiteSpace(model.RemoteBindingMessage))
        {
            builder.OpenComponent<SxMessageBar>(122);
            builder.AddComponentParameter(123, "Intent", model.RemoteBindingIntent);
            builder.AddComponentParameter(124, "IsDismissable", false);
            builder.AddComponentParameter(125, "aria-label", "profile-page-bind-message");
            builder.AddAttribute(126, "ChildContent", (RenderFragment)(bar => bar.AddContent(127, model.RemoteBindingMessage)));
            builder.CloseComponent();
        }

        if (model.ShouldShowEmailVerificationWarning)
        {
            BuildEmailVerificationWarning(builder, model);
        }

        builder.OpenComponent<SxInput>(168);
        builder.AddComponentParameter(169, "Label", Text("Profile.DisplayName"));
        builder.AddComponentParameter(170, "Placeholder", Text("Profile.DisplayNamePlaceholder"));
        // ValueChanged assigns the new text straight into model.DisplayName. That value is passed
        // back as Value on the next render, which makes this a hand-written two-way binding.
        builder.AddComponentParameter(171, "Immediate", true);
        builder.AddComponentParameter(172, "Disabled", model.IsProfileEditingDisabled);
        builder.AddComponentParameter(173, "AriaLabel", "profile-page-display-name");
        builder.AddComponentParameter(174, "Value", model.DisplayName);
        builder.AddComponentParameter(175, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { model.DisplayName = value; }));
        builder.CloseComponent();
        builder.AddMarkupContent(176, " ");

        builder.OpenElement(177, "div");
        builder.AddAttribute(178, "class", "profile-email-field-row");
        builder.AddAttribute(179, CssScope);
        builder.OpenElement(180, "div");
        builder.AddAttribute(181, "class", "profile-email-input-slot");
        builder.AddAttribute(182, CssScope);
        // The email input is read-only and is bound one way from model.Email, so it has no
        // ValueChanged. Changing the address goes through the optional button beside it.
        builder.OpenComponent<SxInput>(183);
        builder.AddComponentParameter(184, "Value", model.Email);
        builder.AddComponentParameter(185, "Label", Text("Profile.Email"));
        builder.AddComponentParameter(186, "Placeholder", Text("Profile.EmailPlaceholder"));
        builder.AddComponentParameter(187, "ReadOnly", true);
        builder.AddComponentParameter(188, "Disabled", model.IsProfileEditingDisabled);
        builder.AddComponentParameter(189, "Class", "profile-readonly-field profile-email-input");
        builder.AddComponentParameter(190, "AriaLabel", "profile-page-email");
        builder.CloseComponent();
        builder.CloseElement();
        // The change-email slot is emitted only when ShouldShowRemoteEmailChangeAction is true.
        // Unlike the other edit controls, its button is not tied to IsProfileEditingDisabled.
        if (model.ShouldShowRemoteEmailChangeAction)
        {
            builder.OpenElement(191, "div");
            builder.AddAttribute(192, "class", "profile-email-action-slot");
            builder.AddAttribute(193, CssScope);
            builder.OpenComponent<SxButton>(194);
            builder.AddComponentParameter(195, "Appearance", ButtonAppearance.Secondary);
            builder.AddComponentParameter(196, "Size", ControlSize.Medium);
            builder.AddComponentParameter(197, "Class", "profile-email-action");
            builder.AddComponentParameter(198, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.HandleChangeEmailAsync));
            builder.AddComponentParameter(199, "AriaLabel", "profile-page-change-email");
            builder.AddAttribute(200, "ChildContent", (RenderFragment)(button => button.AddContent(201, Text("Profile.ChangeEmail"))));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(202, " ");

        builder.OpenComponent<SxTextArea>(203);
        builder.AddComponentParameter(204, "Label", Text("Profile.Bio"));
        builder.AddComponentParameter(205, "Placeholder", Text("Profile.BioPlaceholder"));
        builder.AddComponentParameter(206, "Immediate", true);
        builder.AddComponentParameter(207, "Disabled", model.IsProfileEditingDisabled);
        builder.AddComponentParameter(208, "Rows", 4);
        builder.AddComponentParameter(209, "AriaLabel", "profile-page-bio");
        builder.AddComponentParameter(210, "Value", model.Bio);
        // Same hand-written binding as the display name, writing into model.Bio. The four rows fix
        // the text area's visible height.
        builder.AddComponentParameter(211, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { model.Bio = value; }));
        builder.CloseComponent();

        // The device authorization block is last in the details stack and appears only when
        // ShouldShowDeviceAuthorizations is true.
        if (model.ShouldShowDeviceAuthorizations)
        {
            BuildDeviceAuthorizations(builder, model);
        }
    }

    /// <summary>
    /// Shows the literal "ID:" label, then either the sync user ID or, when that ID is null or
    /// whitespace, the model's muted status text in its place.
    /// </summary>
    private void BuildSyncIdField(RenderTreeBuilder builder, ProfilePageModel model)
    {
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "profile-sync-id-field");
        builder.AddAttribute(75, "aria-label", "profile-page-sync-id-field");
        builder.AddAttribute(76, CssScope);

        builder.OpenComponent<SxTypography>(77);
        builder.AddComponentParameter(78, "Variant", TypographyVariant.Body2);
        builder.AddComponentParameter(79, "Class", "profile-sync-id-label");
        builder.AddAttribute(80, "ChildContent", (RenderFragment)(label => label.AddContent(81, "ID:")));
        builder.CloseComponent();
        builder.AddMarkupContent(82, " ");

        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "profile-sync-id-content");
        builder.AddAttribute(85, CssScope);
        if (!string.IsNullOrWhiteSpace(model.SyncUserId))
        {
            builder.OpenComponent<SxTypography>(86);
            builder.AddComponentParameter(87, "Variant", TypographyVariant.Body2);
            builder.AddComponentParameter(88, "Class", "profile-sync-id-value");
            builder.AddAttribute(89, "ChildContent", (RenderFragment)(value => value.AddContent(90, model.SyncUserId)));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<SxTypography>(91);
            builder.AddComponentParameter(92, "Variant", TypographyVariant.Body2);
            builder.AddComponentParameter(93, "Class", "sx-text-muted");
            builder.AddAttribute(94, "ChildContent", (RenderFragment)(status => status.AddContent(95, model.SyncIdStatusText)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        // Uses the same test as the value branch above, so the copy button appears exactly when an
        // ID is displayed and is never offered with only status text shown.
        if (!string.IsNullOrWhiteSpace(model.SyncUserId))
        {
            builder.OpenComponent<SxButton>(96);
            builder.AddComponentParameter(97, "Appearance", ButtonAppearance.Secondary);
            builder.AddComponentParameter(98, "Size", ControlSize.Small);
            builder.AddComponentParameter(99, "AriaLabel", "profile-page-sync-id-copy");
            // CopySyncUserIdAsync is called with no argument. It takes the ID from the model, not
            // from the rendered text.
            builder.AddComponentParameter(100, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.CopySyncUserIdAsync));
            builder.AddAttribute(101, "ChildContent", (RenderFragment)(button => button.AddContent(102, Text("DeviceInfo.Copy"))));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds a non-dismissable warning bar with a header row (title plus optional verify button),
    /// a fixed explanatory line, and an optional result message.
    /// </summary>
    private void BuildEmailVerificationWarning(RenderTreeBuilder builder, ProfilePageModel model)
    {
        builder.OpenComponent<SxMessageBar>(128);
        builder.AddComponentParameter(129, "Intent", MessageIntent.Warning);
        builder.AddComponentParameter(130, "IsDismissable", false);
        builder.AddComponentParameter(131, "aria-label", "profile-page-email-verification-warning");
        builder.AddAttribute(132, "ChildContent", (RenderFragment)(bar =>
        {
            bar.OpenElement(133, "div");
            bar.AddAttribute(134, "class", "profile-email-verification-warning");
            bar.AddAttribute(135, CssScope);

            bar.OpenElement(136, "div");
            bar.AddAttribute(137, "class", "profile-email-verification-header");
            bar.AddAttribute(138, CssScope);
            bar.OpenComponent<SxTypography>(139);
            bar.AddComponentParameter(140, "Variant", TypographyVariant.H6);
            bar.AddAttribute(141, "ChildContent", (RenderFragment)(title => title.AddContent(142, Text("Profile.EmailUnverifiedTitle"))));
            bar.CloseComponent();
            bar.AddMarkupContent(143, " ");

            bar.OpenElement(144, "div");
            bar.AddAttribute(145, "class", "profile-email-verification-actions");
            bar.AddAttribute(146, CssScope);
            // With no email actions, the actions div is still emitted but stays empty, so the
            // header layout keeps its slot.
            if (model.HasEmailActions)
            {
                bar.OpenComponent<SxButton>(147);
                bar.AddComponentParameter(148, "Appearance", ButtonAppearance.Primary);
                bar.AddComponentParameter(149, "Size", ControlSize.Small);
                bar.AddComponentParameter(150, "IconStart", "arrows-rotate");
                // While EmailActionBusy is true, the button is disabled and its label switches to
                // the sending text. Both effects come from the same flag, so they change together
                // on the next render.
                bar.AddComponentParameter(151, "Disabled", model.EmailActionBusy);
                bar.AddComponentParameter(152, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.HandleVerifyEmailAsync));
                bar.AddComponentParameter(153, "AriaLabel", "profile-page-verify-email");
                bar.AddAttribute(154, "ChildContent", (RenderFragment)(button =>
                    button.AddContent(155, model.EmailActionBusy ? Text("Profile.VerifyEmailSending") : Text("Profile.VerifyEmail"))));
                bar.CloseComponent();
            }
            bar.CloseElement();
            bar.CloseElement();
            bar.AddMarkupContent(156, " ");

            bar.OpenComponent<SxTypography>(157);
            bar.AddComponentParameter(158, "Variant", TypographyVariant.Body2);
            bar.AddComponentParameter(159, "Class", "sx-text-muted");
            bar.AddAttribute(160, "ChildContent", (RenderFragment)(message => message.AddContent(161, Text("Profile.EmailUnverifiedMessage"))));
            bar.CloseComponent();

            // The action result message appears only for non-blank text. Its class comes from the
            // model so success and failure can be styled differently.
            if (!string.IsNullOrWhiteSpace(model.EmailActionMessage))
            {
                bar.OpenComponent<SxTypography>(162);
                bar.AddComponentParameter(163, "Variant", TypographyVariant.Body2);
                bar.AddComponentParameter(164, "Class", model.EmailActionMessageClass);
                bar.AddComponentParameter(165, "aria-label", "profile-page-email-action-message");
                bar.AddAttribute(166, "ChildContent", (RenderFragment)(message => message.AddContent(167, model.EmailActionMessage)));
                bar.CloseComponent();
            }

            bar.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Builds the device section as a header (title, usage text, refresh and sign-out buttons), an
    /// optional message bar, and then a loading indicator or the device list. With zero devices and
    /// no load in progress, only the header and message are shown.
    /// </summary>
    private void BuildDeviceAuthorizations(RenderTreeBuilder builder, ProfilePageModel model)
    {
        builder.OpenElement(212, "div");
        builder.AddAttribute(213, "class", "profile-device-authorizations");
        builder.AddAttribute(214, "aria-label", "profile-page-device-authorizations");
        builder.AddAttribute(215, CssScope);

        builder.OpenElement(216, "div");
        builder.AddAttribute(217, "class", "profile-device-authorizations__header");
        builder.AddAttribute(218, CssScope);

        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "class", "profile-device-authorizations__summary");
        builder.AddAttribute(221, CssScope);
        builder.OpenElement(222, "div");
        builder.AddAttribute(223, "class", "profile-device-authorizations__title");
        builder.AddAttribute(224, CssScope);
        builder.OpenComponent<SxIcon>(225);
        builder.AddComponentParameter(226, "Name", "desktop");
        builder.CloseComponent();
        builder.AddMarkupContent(227, " ");
        builder.OpenComponent<SxTypography>(228);
        builder.AddComponentParameter(229, "Variant", TypographyVariant.H6);
        builder.AddAttribute(230, "ChildContent", (RenderFragment)(title => title.AddContent(231, Text("Profile.Devices.Title"))));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(232, " ");
        builder.OpenComponent<SxTypography>(233);
        builder.AddComponentParameter(234, "Variant", TypographyVariant.Body2);
        builder.AddComponentParameter(235, "Class", "sx-text-muted");
        builder.AddAttribute(236, "ChildContent", (RenderFragment)(usage => usage.AddContent(237, model.DeviceAuthorizationUsageText)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(238, " ");

        builder.OpenElement(239, "div");
        builder.AddAttribute(240, "class", "profile-device-authorizations__actions");
        builder.AddAttribute(241, CssScope);
        builder.OpenComponent<SxButton>(242);
        builder.AddComponentParameter(243, "Appearance", ButtonAppearance.Secondary);
        builder.AddComponentParameter(244, "Size", ControlSize.Small);
        // Refresh is blocked both while a load runs and while another device action is busy, so
        // only one device request is started from this page at a time.
        builder.AddComponentParameter(245, "Disabled", model.DeviceAuthorizationLoading || model.DeviceAuthorizationBusy);
        builder.AddComponentParameter(246, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.RefreshDeviceAuthorizationsAsync));
        builder.AddAttribute(247, "ChildContent", (RenderFragment)(button =>
        {
            button.OpenComponent<SxIcon>(248);
            button.AddComponentParameter(249, "Name", "arrows-rotate");
            button.CloseComponent();
            button.AddMarkupContent(250, " ");
            button.AddContent(251, Text("Profile.Devices.Refresh"));
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(252, " ");
        builder.OpenComponent<SxButton>(253);
        builder.AddComponentParameter(254, "Appearance", ButtonAppearance.Secondary);
        builder.AddComponentParameter(255, "Size", ControlSize.Small);
        // Signing out the current device additionally needs DeviceAuthorizationSummary to be
        // non-null, so the button stays disabled until a summary has been loaded.
        builder.AddComponentParameter(256, "Disabled", model.DeviceAuthorizationLoading || model.DeviceAuthorizationBusy || model.DeviceAuthorizationSummary is null);
        builder.AddComponentParameter(257, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, model.SignOutAndDeactivateCurrentDeviceAsync));
        builder.AddComponentParameter(258, "AriaLabel", "profile-page-sign-out-disable-current-device");
        builder.AddAttribute(259, "ChildContent", (RenderFragment)(button =>
        {
            button.OpenComponent<SxIcon>(260);
            button.AddComponentParameter(261, "Name", "right-from-bracket");
            button.CloseComponent();
            button.AddMarkupContent(262, " ");
            button.AddContent(263, Text("Profile.Devices.SignOutCurrent"));
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();

        // The message bar's intent comes from the model. It is shown above both the loading
        // indicator and the list.
        if (!string.IsNullOrWhiteSpace(model.DeviceAuthorizationMessage))
        {
            builder.OpenComponent<SxMessageBar>(264);
            builder.AddComponentParameter(265, "Intent", model.DeviceAuthorizationIntent);
            builder.AddComponentParameter(266, "IsDismissable", false);
            builder.AddAttribute(267, "ChildContent", (RenderFragment)(bar => bar.AddContent(268, model.DeviceAuthorizationMessage)));
            builder.CloseComponent();
        }

        // Loading takes precedence. While DeviceAuthorizationLoading is true, the device list is
        // not rendered even if devices from an earlier load are still in the collection.
        if (model.DeviceAuthorizationLoading)
        {
            builder.OpenElement(269, "div");
            builder.AddAttribute(270, "class", "profile-device-authorizations__loading");
            builder.AddAttribute(271, CssScope);
            builder.OpenComponent<SxProgressRing>(272);
            builder.AddComponentParameter(273, "Size", "ControlSize.Small");
            builder.CloseComponent();
            builder.AddMarkupContent(274, " ");
            builder.OpenComponent<SxTypography>(275);
            builder.AddComponentParameter(276, "Variant", TypographyVariant.Body2);
            builder.AddAttribute(277, "ChildContent", (RenderFragment)(loading => loading.AddContent(278, Text("Profile.Devices.Loading"))));
            builder.CloseComponent();
            builder.CloseElement();
        }
        else if (model.DeviceAuthorizationDevices.Count > 0)
        {
            builder.OpenElement(279, "div");
            builder.AddAttribute(280, "class", "profile-device-authorizations__list");
            builder.AddAttribute(281, CssScope);

            builder.OpenElement(282, "div");
            builder.AddAttribute(283, "class", "profile-device-authorizations__list-header");
            // The column header row is hidden from assistive technology, and each row carries its
            // own visible text.
            builder.AddAttribute(284, "aria-hidden", "true");
            builder.AddAttribute(285, CssScope);
            builder.OpenComponent<SxTypography>(286);
            builder.AddComponentParameter(287, "Variant", TypographyVariant.Body2);
            builder.AddAttribute(288, "ChildContent", (RenderFragment)(header => header.AddContent(289, Text("Profile.Devices.Device"))));
            builder.CloseComponent();
            builder.AddMarkupContent(290, " ");
            builder.OpenComponent<SxTypography>(291);
            builder.AddComponentParameter(292, "Variant", TypographyVariant.Body2);
            builder.AddAttribute(293, "ChildContent", (RenderFragment)(header => header.AddContent(294, Text("Profile.Devices.Status"))));
            builder.CloseComponent();
            builder.AddMarkupContent(295, " ");
            builder.OpenComponent<SxTypography>(296);
            builder.AddComponentParameter(297, "Variant", TypographyVariant.Body2);
            builder.AddAttribute(298, "ChildContent", (RenderFragment)(header => header.AddContent(299, Text("Profile.Devices.Client"))));
            builder.CloseComponent();
            builder.AddMarkupContent(300, " ");
            builder.OpenComponent<SxTypography>(301);
            builder.AddComponentParameter(302, "Variant", TypographyVariant.Body2);
            builder.AddAttribute(303, "ChildContent", (RenderFragment)(header => header.AddContent(304, Text("Profile.Devices.LastSeenColumn"))));
            builder.CloseComponent();
            // Rows have five cells (device, status, client, last seen, actions) but only four
            // titled headers. This empty span fills the fifth header slot and carries the scope
            // attribute by hand because it is raw markup.
            builder.AddMarkupContent(305, " <span brinorex-app></span>");
            builder.CloseElement();

            // Every row is built from the same sequence numbers in BuildDeviceRow. The per-row key
            // set there is what tells the diff which row is which.
            foreach (var device in model.DeviceAuthorizationDevices)
            {
                BuildDeviceRow(builder, model, device);
            }

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Builds one grid row: the name with an optional "current" badge over the platform, the status
    /// badge, the client, the last-seen time, and an actions cell that may be empty.
    /// </summary>
    private void BuildDeviceRow(RenderTreeBuilder builder, ProfilePageModel model, AppDeviceAuthorizationDevice device)
    {
        builder.OpenElement(306, "div");
        builder.AddAttribute(307, "class", "profile-device-authorizations__row");
        builder.AddAttribute(308, CssScope);
        // Keys the row element by device ID, so the diff matches rows by ID when the list is
        // reordered or shrinks instead of by position. IDs must be unique within the list, because
        // duplicate sibling keys make rendering fail.
        builder.SetKey(device.Id);

        builder.OpenElement(309, "div");
        builder.AddAttribute(310, "class", "profile-device-authorizations__device");
        builder.AddAttribute(311, CssScope);
        builder.OpenElement(312, "div");
        builder.AddAttribute(313, "class", "profile-device-authorizations__name-line");
        builder.AddAttribute(314, CssScope);
        builder.OpenComponent<SxTypography>(315);
        builder.AddComponentParameter(316, "Variant", TypographyVariant.H6);
        // Only a null display name falls back to the unknown-device text. An empty or whitespace
        // name is shown as it is, unlike the platform, which falls back on whitespace too.
        builder.AddAttribute(317, "ChildContent", (RenderFragment)(name => name.AddContent(318, device.DisplayName ?? Text("Profile.Devices.UnknownDevice"))));
        builder.CloseComponent();
        if (device.IsCurrent)
        {
            builder.OpenComponent<SxBadge>(319);
            builder.AddComponentParameter(320, "Appearance", BadgeAppearance.Info);
            builder.AddAttribute(321, "ChildContent", (RenderFragment)(badge => badge.AddContent(322, Text("Profile.Devices.Current"))));
            builder.CloseComponent();
        }
        builder.CloseElement();
        builder.AddMarkupContent(323, " ");
        builder.OpenComponent<SxTypography>(324);
        builder.AddComponentParameter(325, "Variant", TypographyVariant.Body2);
        builder.AddComponentParameter(326, "Class", "sx-text-muted");
        builder.AddAttribute(327, "ChildContent", (RenderFragment)(platform => platform.AddContent(328, GetDevicePlatform(device))));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(329, " ");

        builder.OpenElement(330, "div");
        builder.AddAttribute(331, "class", "profile-device-authorizations__status");
        builder.AddAttribute(332, CssScope);
        builder.OpenComponent<SxBadge>(333);
        builder.AddComponentParameter(334, "Appearance", GetDeviceStatusAppearance(device.Status));
        // The raw status string is shown as the badge text without localization. Only its colour
        // is derived, through GetDeviceStatusAppearance.
        builder.AddAttribute(335, "ChildContent", (RenderFragment)(status => status.AddContent(336, device.Status)));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(337, " ");

        builder.OpenComponent<SxTypography>(338);
        builder.AddComponentParameter(339, "Variant", TypographyVariant.Body2);
        builder.AddComponentParameter(340, "Class", "profile-device-authorizations__client sx-text-muted");
        builder.AddAttribute(341, "ChildContent", (RenderFragment)(client => client.AddContent(342, GetDeviceClient(device))));
        builder.CloseComponent();
        builder.AddMarkupContent(343, " ");

        builder.OpenComponent<SxTypography>(344);
        builder.AddComponentParameter(345, "Variant", TypographyVariant.Body2);
        builder.AddComponentParameter(346, "Class", "profile-device-authorizations__last-seen sx-text-muted");
        builder.AddAttribute(347, "ChildContent", (RenderFragment)(lastSeen => lastSeen.AddContent(348, GetDeviceLastSeen(device))));
        builder.CloseComponent();
        builder.AddMarkupContent(349, " ");

        builder.OpenElement(350, "div");
        builder.AddAttribute(351, "class", "profile-device-authorizations__row-actions");
        builder.AddAttribute(352, CssScope);
        // Disable is offered only for another device whose status is exactly "Active" and which
        // the server marks as deactivatable. The current device is handled by the sign-out button
        // in the header instead.
        if (device.Status == "Active" && !device.IsCurrent && device.CanDeactivate)
        {
            builder.OpenComponent<SxButton>(353);
            builder.AddComponentParameter(354, "Appearance", ButtonAppearance.Ghost);
            builder.AddComponentParameter(355, "Size", ControlSize.Small);
            builder.AddComponentParameter(356, "Disabled", model.DeviceAuthorizationBusy);
            // Each row's lambda closes over that row's own foreach variable, so every button
            // deactivates its own device ID. While DeviceAuthorizationBusy is true, all row
            // buttons are disabled together.
            builder.AddComponentParameter(357, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => model.DeactivateAuthorizedDeviceAsync(device.Id)));
            builder.AddAttribute(358, "ChildContent", (RenderFragment)(button =>
            {
                button.OpenComponent<SxIcon>(359);
                button.AddComponentParameter(360, "Name", "ban");
                button.CloseComponent();
                button.AddMarkupContent(361, " ");
                button.AddContent(362, Text("Profile.Devices.Disable"));
            }));
            builder.CloseComponent();
        }
        // The actions div is emitted even when empty, so every row keeps five cells aligned with
        // the header.
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Called by the model host with its service provider. Constructor arguments of
    /// ProfilePageModel are resolved from that provider, and the instance is stored before being
    /// returned so that OnAfterRenderAsync can reach it.
    /// </summary>
    private ProfilePageModel CreateModel(IServiceProvider services)
    {
        var model = ActivatorUtilities.CreateInstance<ProfilePageModel>(services);
        _model = model;
        return model;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // firstRender is true only once per page instance. If the host has not created the model
        // by then, the interactive refresh is skipped, and later renders do not retry it.
        if (firstRender && _model is not null)
        {
            await _model.CompleteInteractiveRefreshAsync();
        }
    }

    private async Task NavigateToAvatarEditor()
    {
        // Prefers the shell's navigation when a context is cascaded, so the shell handles the move
        // to the avatar editor. Otherwise it navigates directly to the same path.
        if (ShellNav is not null)
        {
            await ShellNav.NavigateAsync(new SxAppShellNavigateRequest
            {
                Href = "/avatar-editor"
            });
        }
        else
        {
            Navigation.NavigateTo("/avatar-editor");
        }
    }

    /// <summary>
    /// Exact, case-sensitive match on the status text. For example, "Revoked" gives Danger, while
    /// "revoked" or any unlisted status gives Primary.
    /// </summary>
    private static BadgeAppearance GetDeviceStatusAppearance(string status)
        => status switch
        {
            "Active" => BadgeAppearance.Success,
            "Revoked" => BadgeAppearance.Danger,
            "Disabled" => BadgeAppearance.Warning,
            _ => BadgeAppearance.Primary,
        };

    /// <summary>
    /// A null, empty or whitespace platform is replaced by the localized unknown-platform text. Any
    /// other value is shown unchanged.
    /// </summary>
    private string GetDevicePlatform(AppDeviceAuthorizationDevice device)
        => string.IsNullOrWhiteSpace(device.Platform)
            ? L["Profile.Devices.UnknownPlatform"]
            : device.Platform;

    /// <summary>
    /// A blank client kind is shown as a plain dash rather than localized text, so the client
    /// column never appears empty.
    /// </summary>
    private string GetDeviceClient(AppDeviceAuthorizationDevice device)
        => string.IsNullOrWhiteSpace(device.ClientKind)
            ? "-"
            : device.ClientKind;

    /// <summary>
    /// Converts the stored offset time to the server process's local time zone, then formats it
    /// with the current culture's short date and short time pattern.
    /// </summary>
    private string GetDeviceLastSeen(AppDeviceAuthorizationDevice device)
        => device.LastSeenUtc.LocalDateTime.ToString("g");
}
