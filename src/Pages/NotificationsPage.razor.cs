/*
 * Renders a two-pane notifications screen whose list is read from the injected notification center
 * on every render. Each render filters, searches and sorts that list and picks one shown item,
 * then hands the same snapshot to the header actions, list pane, detail pane and properties
 * dialog. Clicks and key presses change private filter and selection fields or call the center.
 * Successful read, state and delete changes are then passed, without awaiting, to an optional
 * remote bridge. After a render, the shown unread item is marked read once it has stayed shown for
 * 1.8 seconds, except in checkbox selection mode. The center's Changed event re-renders the page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.App.Notifications;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using BrinoRex.Core.Notifications;
using System.Globalization;

namespace BrinoRex.App.Pages;

/// <summary>
/// The route string is repeated in ShouldShowOpenTarget, which hides the open-target button when a
/// notification points back to this page, so the two must change together.
/// </summary>
[Route("/notifications")]
public class NotificationsPage : LocalizedComponentBase
{
    /// <summary>
    /// How long, in milliseconds, the shown unread notification must stay shown before
    /// MarkReadAfterDwellAsync marks it read; 1800 ms is 1.8 seconds.
    /// </summary>
    private const int MarkReadDwellMilliseconds = 1800;
    /// <summary>
    /// Preference key for the filter panel's expanded state; it is read once in OnInitialized with
    /// a default of false and written on every toggle.
    /// </summary>
    private const string FiltersExpandedPreferenceKey = "brinorex.notifications.filters-expanded";
    /// <summary>
    /// Preference key for archived visibility; it is read once in OnInitialized with a default of
    /// false and written on every toggle.
    /// </summary>
    private const string ShowArchivedPreferenceKey = "brinorex.notifications.show-archived";
    /// <summary>
    /// A valueless attribute added to every element the page builds so that scoped styles match.
    /// The raw markup for the unread dot spells the same name literally, so both must change
    /// together.
    /// </summary>
    private const string CssScopeAttribute = "brinorex-app";

    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IBrinoRexNotificationCenter NotificationCenter { get; set; } = null!;

    private NotificationStatusFilter _statusFilter = NotificationStatusFilter.All;
    private NotificationKindFilter _kindFilter = NotificationKindFilter.All;
    private string? _searchText;
    /// <summary>
    /// Id of the notification the user picked. Null means the first filtered item is shown. An id
    /// that is no longer in the filtered list also falls back to the first item, but the stored id
    /// is not cleared.
    /// </summary>
    private Guid? _selectedNotificationId;
    /// <summary>
    /// Id for which a read dwell was last scheduled after a render. Setting it to null makes the
    /// next OnAfterRenderAsync schedule again, even if the shown item has not changed.
    /// </summary>
    private Guid? _lastScheduledReadId;
    /// <summary>
    /// Source for the single pending dwell. It is cancelled and replaced each time a dwell is
    /// scheduled, and cancelled again on dispose.
    /// </summary>
    private CancellationTokenSource? _markReadCts;
    /// <summary>
    /// Set when a list row is activated and cleared by ResetCurrentSelection. It only adds the
    /// detail-open page class, and only while some item is shown.
    /// </summary>
    private bool _detailOpen;
    private bool _filtersExpanded;
    private bool _showArchived;
    private bool _selectionMode;
    /// <summary>
    /// Ids checked in selection mode. It can keep ids that the current filters hide until
    /// ResetCurrentSelection prunes them; bulk actions use only the ids that are also in the
    /// filtered list.
    /// </summary>
    private readonly HashSet<Guid> _selectedNotificationIds = new();
    private bool _propertiesDialogOpen;
    /// <summary>
    /// Optional services resolved in OnInitialized. Either can be null when it is not registered,
    /// and every use goes through a null check.
    /// </summary>
    private IUserPreferences? _preferences;
    private IBrinoRexRemoteNotificationBridge? _remoteNotificationBridge;

    private string PageTitle => L["Notifications.PageTitle"];

    /// <summary>
    /// Filters the list and resolves the shown item once per render, then passes both into every
    /// nested fragment. The fragments are lambdas that child components run later, but they capture
    /// these locals instead of reading the center again, so header, list, detail and dialog agree.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var allNotifications = NotificationCenter.Notifications;
        var filteredNotifications = GetFilteredNotifications(allNotifications);
        var selectedNotification = GetSelectedNotification(filteredNotifications);

        builder.OpenComponent<SxPageTitle>(0);
        builder.AddComponentParameter(1, "Title", PageTitle);
        builder.CloseComponent();
        builder.AddMarkupContent(2, "\n");
        builder.OpenComponent<SxPageHeader>(3);
        builder.AddComponentParameter(4, "Title", PageTitle);
        builder.AddComponentParameter(5, "Subtitle", L["Notifications.Subtitle"]);
        // Sequence numbers jump from 6 to 24 because BuildHeaderActions uses 7 to 23. Each builder
        // method owns its own block, so every hand-written number in the page stays unique.
        builder.AddAttribute(6, "Actions", (RenderFragment)(actions => BuildHeaderActions(actions, filteredNotifications, selectedNotification)));
        builder.CloseComponent();
        builder.AddMarkupContent(24, "\n\n");
        builder.OpenComponent<SxPageBox>(25);
        builder.AddComponentParameter(26, "Fill", true);
        builder.AddComponentParameter(27, "PaddingSize", ControlSize.None);
        builder.AddAttribute(28, "ChildContent", (RenderFragment)(content => BuildWorkspace(content, allNotifications, filteredNotifications, selectedNotification)));
        builder.CloseComponent();

        // The dialog is built only while the flag is set and an item is shown. If the shown list
        // becomes empty, the dialog leaves the tree even though the flag may still be true.
        if (_propertiesDialogOpen && selectedNotification is not null)
        {
            builder.OpenComponent<SxDialog>(433);
            builder.AddComponentParameter(434, "Visible", _propertiesDialogOpen);
            // Keeps the flag in step when the dialog closes itself, so the next render does not
            // bring it back.
            builder.AddComponentParameter(435, "VisibleChanged", EventCallback.Factory.Create<bool>(this, HandlePropertiesDialogVisibleChanged));
            builder.AddComponentParameter(436, "Hidden", true);
            builder.AddComponentParameter(437, "Title", L["Notifications.Detail.PropertiesTitle"]);
            builder.AddComponentParameter(438, "Width", "min(32rem, calc(100vw - 2rem))");
            builder.AddAttribute(439, "ChildContent", (RenderFragment)(content => BuildPropertiesContent(content, selectedNotification)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Builds the selection-mode toggle and the Mark read button. Mark read uses the same targets
    /// as the list menu: the checked visible items in selection mode, otherwise the shown item. The
    /// button is disabled when none of those targets is unread.
    /// </summary>
    private void BuildHeaderActions(
        RenderTreeBuilder builder,
        IReadOnlyList<BrinoRexNotificationItem> filteredNotifications,
        BrinoRexNotificationItem? selectedNotification)
    {
        builder.OpenComponent<SxButton>(7);
        builder.AddComponentParameter(8, "Appearance", ButtonAppearance.Transparent);
        builder.AddComponentParameter(9, "Size", ControlSize.Small);
        builder.AddComponentParameter(10, "IconStart", "list-check");
        builder.AddComponentParameter(11, "Pressed", _selectionMode);
        builder.AddComponentParameter(12, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleSelectionMode));
        builder.AddAttribute(13, "ChildContent", (RenderFragment)(content =>
            content.AddContent(14, _selectionMode ? L["Notifications.Selection.Exit"] : L["Notifications.Selection.Enter"])));
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\n        ");
        builder.OpenComponent<SxButton>(16);
        builder.AddComponentParameter(17, "Appearance", ButtonAppearance.Transparent);
        builder.AddComponentParameter(18, "Size", ControlSize.Small);
        builder.AddComponentParameter(19, "IconStart", "envelope-open");
        builder.AddComponentParameter(20, "Disabled", !CanMarkContextRead(filteredNotifications, selectedNotification));
        // The lambda captures this render's list and shown item, so a click acts on what was on
        // screen when the button was built.
        builder.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkContextRead(filteredNotifications, selectedNotification)));
        builder.AddAttribute(22, "ChildContent", (RenderFragment)(content => content.AddContent(23, L["Notifications.Action.MarkRead"])));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lays out the list panel and the detail panel in a splitter. The list panel's CSS size is
    /// 26vw, clamped to between 12rem and 22rem. The detail panel needs at least 22rem.
    /// </summary>
    private void BuildWorkspace(
        RenderTreeBuilder builder,
        IReadOnlyList<BrinoRexNotificationItem> allNotifications,
        IReadOnlyList<BrinoRexNotificationItem> filteredNotifications,
        BrinoRexNotificationItem? selectedNotification)
    {
        builder.OpenElement(29, "section");
        // The class list reflects the detail, selection and filter-panel state; GetPageClass
        // builds it.
        builder.AddAttribute(30, "class", GetPageClass(selectedNotification));
        builder.AddAttribute(31, "aria-label", PageTitle);
        builder.AddAttribute(32, CssScopeAttribute);
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "sx-notifications-page__workspace");
        builder.AddAttribute(35, CssScopeAttribute);
        builder.OpenComponent<SxMultiSplitter>(36);
        builder.AddComponentParameter(37, "Class", "sx-notifications-page__splitter");
        builder.AddComponentParameter(38, "BarVisible", true);
        builder.AddAttribute(39, "ChildContent", (RenderFragment)(panels =>
        {
            panels.OpenComponent<SxMultiSplitterPanel>(40);
            panels.AddComponentParameter(41, "Size", "clamp(12rem, 26vw, 22rem)");
            panels.AddComponentParameter(42, "MinSize", "10.5rem");
            panels.AddComponentParameter(43, "Class", "sx-notifications-page__list-panel");
            panels.AddAttribute(44, "ChildContent", (RenderFragment)(listPanel =>
                BuildListPane(listPanel, allNotifications, filteredNotifications, selectedNotification)));
            panels.CloseComponent();
            panels.AddMarkupContent(298, "\n\n            ");
            panels.OpenComponent<SxMultiSplitterPanel>(299);
            panels.AddComponentParameter(300, "MinSize", "22rem");
            panels.AddComponentParameter(301, "Class", "sx-notifications-page__detail-panel");
            panels.AddAttribute(302, "ChildContent", (RenderFragment)(detailPanel => BuildDetailPane(detailPanel, selectedNotification)));
            panels.CloseComponent();
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the toolbar (search, list menu, filter toggle), then the optional filter bars and a
    /// result count. After that it shows either the empty state or one row per filtered
    /// notification. The count sits in a polite live region, so screen readers announce it as
    /// filters or search narrow the list.
    /// </summary>
    private void BuildListPane(
        RenderTreeBuilder builder,
        IReadOnlyList<BrinoRexNotificationItem> allNotifications,
        IReadOnlyList<BrinoRexNotificationItem> filteredNotifications,
        BrinoRexNotificationItem? selectedNotification)
    {
        builder.OpenElement(45, "aside");
        builder.AddAttribute(46, "class", "sx-notifications-page__list-pane");
        builder.AddAttribute(47, "aria-label", L["Notifications.List.Aria"]);
        builder.AddAttribute(48, CssScopeAttribute);

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "sx-notifications-page__toolbar");
        builder.AddAttribute(51, CssScopeAttribute);
        builder.OpenComponent<SxInput>(52);
        builder.AddComponentParameter(53, "Value", _searchText);
        // Each search change goes through HandleSearchChanged, which resets the shown item and
        // prunes checked ids against the new results.
        builder.AddComponentParameter(54, "ValueChanged", EventCallback.Factory.Create<string>(this, HandleSearchChanged));
        builder.AddComponentParameter(55, "Immediate", true);
        builder.AddComponentParameter(56, "ImmediateDelay", 120);
        builder.AddComponentParameter(57, "Type", TextFieldType.Search);
        builder.AddComponentParameter(58, "IconStart", "magnifying-glass");
        builder.AddComponentParameter(59, "Clearable", true);
        builder.AddComponentParameter(60, "Compact", true);
        builder.AddComponentParameter(61, "Class", "sx-notifications-page__search");
        builder.AddComponentParameter(62, "Placeholder", L["Notifications.Search.Placeholder"]);
        builder.AddComponentParameter(63, "AriaLabel", L["Notifications.Search.Aria"]);
        builder.CloseComponent();
        builder.AddMarkupContent(64, "\n\n                        ");
        builder.OpenComponent<SxMenuButton>(65);
        builder.AddComponentParameter(66, "TriggerIcon", "ellipsis-vertical");
        builder.AddComponentParameter(67, "TriggerIconOnly", true);
        builder.AddComponentParameter(68, "TriggerAppearance", ButtonAppearance.Transparent);
        builder.AddComponentParameter(69, "TriggerShape", ButtonShape.Circular);
        builder.AddComponentParameter(70, "TriggerSize", ControlSize.Small);
        builder.AddComponentParameter(71, "TriggerAriaLabel", L["Notifications.Menu.Aria"]);
        builder.AddComponentParameter(72, "Placement", MenuPlacement.Bottom);
        builder.AddComponentParameter(73, "Alignment", MenuAlignment.End);
        builder.AddComponentParameter(74, "LazyMenu", true);
        builder.AddAttribute(75, "ChildContent", (RenderFragment)(menu =>
            BuildListMenu(menu, allNotifications, filteredNotifications, selectedNotification)));
        builder.CloseComponent();
        builder.AddMarkupContent(144, "\n\n                        ");
        builder.OpenComponent<SxButton>(145);
        builder.AddComponentParameter(146, "Appearance", ButtonAppearance.Transparent);
        builder.AddComponentParameter(147, "Shape", ButtonShape.Circular);
        builder.AddComponentParameter(148, "Size", ControlSize.Small);
        builder.AddComponentParameter(149, "IconOnly", true);
        builder.AddComponentParameter(150, "IconStart", _filtersExpanded ? "chevron-up" : "sliders");
        builder.AddComponentParameter(151, "Pressed", _filtersExpanded);
        builder.AddComponentParameter(152, "AriaLabel", _filtersExpanded ? L["Notifications.Filter.Collapse"] : L["Notifications.Filter.Expand"]);
        builder.AddComponentParameter(153, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFiltersExpanded));
        builder.CloseComponent();
        builder.CloseElement();

        // The filter bars are built only while the panel is expanded. Their chosen values still
        // apply when it is collapsed, because GetFilteredNotifications reads the fields, not the
        // bars.
        if (_filtersExpanded)
        {
            builder.OpenElement(154, "div");
            builder.AddAttribute(155, "class", "sx-notifications-page__filters");
            builder.AddAttribute(156, CssScopeAttribute);
            builder.OpenComponent<SxSelectBar<NotificationStatusFilter>>(157);
            builder.AddComponentParameter(158, "Value", _statusFilter);
            builder.AddComponentParameter(159, "ValueChanged", EventCallback.Factory.Create<NotificationStatusFilter>(this, HandleStatusFilterChanged));
            builder.AddComponentParameter(160, "Size", ControlSize.Small);
            builder.AddComponentParameter(161, "Fluid", true);
            builder.AddComponentParameter(162, "LabelDisplay", SelectBarLabelDisplay.Auto);
            builder.AddComponentParameter(163, "AriaLabel", L["Notifications.Filter.Status.Aria"]);
            builder.AddAttribute(164, "ChildContent", (RenderFragment)BuildStatusFilterItems);
            builder.CloseComponent();
            builder.AddMarkupContent(189, "\n\n                            ");
            builder.OpenComponent<SxSelectBar<NotificationKindFilter>>(190);
            builder.AddComponentParameter(191, "Value", _kindFilter);
            builder.AddComponentParameter(192, "ValueChanged", EventCallback.Factory.Create<NotificationKindFilter>(this, HandleKindFilterChanged));
            builder.AddComponentParameter(193, "Size", ControlSize.Small);
            builder.AddComponentParameter(194, "Fluid", true);
            builder.AddComponentParameter(195, "LabelDisplay", SelectBarLabelDisplay.Auto);
            builder.AddComponentParameter(196, "AriaLabel", L["Notifications.Filter.Kind.Aria"]);
            builder.AddAttribute(197, "ChildContent", (RenderFragment)BuildKindFilterItems);
            builder.CloseComponent();
            builder.CloseElement();
        }

        builder.OpenElement(217, "div");
        builder.AddAttribute(218, "class", "sx-notifications-page__result-count");
        builder.AddAttribute(219, "aria-live", "polite");
        builder.AddAttribute(220, CssScopeAttribute);
        // Counts only the filtered list, so archived, filtered-out and searched-out items are not
        // included.
        builder.AddContent(221, L["Notifications.Filter.Count", filteredNotifications.Count]);
        // The checked count appears only in selection mode with at least one id checked. It counts
        // every checked id, including ids that the filters hide.
        if (_selectionMode && _selectedNotificationIds.Count > 0)
        {
            builder.OpenElement(222, "span");
            builder.AddAttribute(223, CssScopeAttribute);
            builder.AddContent(224, L["Notifications.Selection.Count", _selectedNotificationIds.Count]);
            builder.CloseElement();
        }
        builder.CloseElement();

        if (filteredNotifications.Count == 0)
        {
            builder.OpenElement(225, "div");
            builder.AddAttribute(226, "class", "sx-notifications-empty");
            builder.AddAttribute(227, CssScopeAttribute);
            builder.OpenElement(228, "div");
            builder.AddAttribute(229, "class", "sx-notifications-empty__icon");
            builder.AddAttribute(230, "aria-hidden", "true");
            builder.AddAttribute(231, CssScopeAttribute);
            builder.OpenComponent<SxIcon>(232);
            builder.AddComponentParameter(233, "Name", "bell-slash");
            builder.AddComponentParameter(234, "Size", IconSize.Large);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(235, "\n                            ");
            builder.OpenElement(236, "h2");
            builder.AddAttribute(237, CssScopeAttribute);
            builder.AddContent(238, L["Notifications.Empty.Title"]);
            builder.CloseElement();
            builder.AddMarkupContent(239, "\n                            ");
            builder.OpenElement(240, "p");
            builder.AddAttribute(241, CssScopeAttribute);
            builder.AddContent(242, L["Notifications.Empty.Body"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(243, "div");
            builder.AddAttribute(244, "class", "sx-notifications-list");
            builder.AddAttribute(245, CssScopeAttribute);
            foreach (var notification in filteredNotifications)
            {
                BuildListItem(builder, notification, selectedNotification);
            }
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders one row as a focusable, button-like div. A click, Enter or Space goes through
    /// ActivateListItem. In selection mode that checks or unchecks the row; otherwise it makes the
    /// row the shown item.
    /// </summary>
    private void BuildListItem(RenderTreeBuilder builder, BrinoRexNotificationItem notification, BrinoRexNotificationItem? selectedNotification)
    {
        builder.OpenElement(246, "div");
        builder.AddAttribute(247, "class", GetListItemClass(notification, selectedNotification));
        builder.AddAttribute(248, "role", "button");
        builder.AddAttribute(249, "tabindex", "0");
        // A null value drops the attribute, so only the shown row carries aria-current.
        builder.AddAttribute(250, "aria-current", selectedNotification?.Id == notification.Id ? "true" : null);
        // bool.ToString gives True or False, which are lower-cased to the ARIA values true and
        // false. Outside selection mode the attribute is left out.
        builder.AddAttribute(251, "aria-pressed", _selectionMode ? IsSelected(notification.Id).ToString().ToLowerInvariant() : null);
        builder.AddAttribute(252, "aria-label", BuildListItemLabel(notification));
        builder.AddAttribute(253, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ActivateListItem(notification.Id)));
        builder.AddAttribute(254, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, args => HandleListItemKeyDown(args, notification.Id)));
        builder.AddAttribute(255, CssScopeAttribute);

        if (_selectionMode)
        {
            builder.OpenElement(256, "input");
            builder.AddAttribute(257, "class", "sx-notifications-list__checkbox");
            builder.AddAttribute(258, "type", "checkbox");
            builder.AddAttribute(259, "checked", IsSelected(notification.Id));
            builder.AddAttribute(260, "aria-label", L["Notifications.Selection.ItemAria", notification.Title]);
            // Stops the checkbox click from reaching the row's onclick. Otherwise the row would
            // toggle the id right after onchange set it, flipping the user's choice back.
            builder.AddEventStopPropagationAttribute(261, "onclick", true);
            // Sets the state from the checkbox's reported value instead of toggling, so the result
            // matches the box. Any value that is not a bool counts as unchecked.
            builder.AddAttribute(262, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, args =>
                SetSelected(notification.Id, args.Value is bool isChecked && isChecked)));
            builder.AddAttribute(263, CssScopeAttribute);
            builder.CloseElement();
        }

        // Raw markup does not go through CssScopeAttribute, so the scope attribute name is written
        // out by hand here.
        builder.AddMarkupContent(264, "<span class=\"sx-notifications-list__unread-dot\" aria-hidden=\"true\" brinorex-app></span>\n                                    ");
        builder.OpenElement(265, "span");
        builder.AddAttribute(266, "class", GetListIconClass(notification));
        builder.AddAttribute(267, "aria-hidden", "true");
        builder.AddAttribute(268, CssScopeAttribute);
        builder.OpenComponent<SxIcon>(269);
        builder.AddComponentParameter(270, "Name", GetKindIcon(notification.Kind));
        builder.AddComponentParameter(271, "Size", IconSize.Medium);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(272, "\n                                    ");
        builder.OpenElement(273, "span");
        builder.AddAttribute(274, "class", "sx-notifications-list__content");
        builder.AddAttribute(275, CssScopeAttribute);
        builder.OpenElement(276, "span");
        builder.AddAttribute(277, "class", "sx-notifications-list__title-row");
        builder.AddAttribute(278, CssScopeAttribute);
        builder.OpenElement(279, "span");
        builder.AddAttribute(280, "class", "sx-notifications-list__title");
        builder.AddAttribute(281, CssScopeAttribute);
        builder.AddContent(282, notification.Title);
        builder.CloseElement();
        // The archive marker shows only for archived items, and those reach the list only while
        // show-archived is on.
        if (notification.Status == BrinoRexNotificationStatus.Archived)
        {
            builder.OpenElement(283, "span");
            builder.AddAttribute(284, "class", "sx-notifications-list__archive-marker");
            builder.AddAttribute(285, CssScopeAttribute);
            builder.OpenComponent<SxIcon>(286);
            builder.AddComponentParameter(287, "Name", "box-archive");
            builder.AddComponentParameter(288, "Size", IconSize.Small);
            builder.CloseComponent();
            builder.AddMarkupContent(289, "\n                                                    ");
            builder.OpenElement(290, "span");
            builder.AddAttribute(291, CssScopeAttribute);
            builder.AddContent(292, L["Notifications.Status.Archived"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(293, "\n                                        ");
        builder.OpenElement(294, "span");
        builder.AddAttribute(295, "class", "sx-notifications-list__message");
        builder.AddAttribute(296, CssScopeAttribute);
        builder.AddContent(297, notification.Message);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds the list's overflow menu: selection helpers, the archived toggle and bulk actions.
    /// Each bulk action's disabled state comes from GetActionTargets with the same arguments its
    /// click uses, so an enabled action has at least one target when the menu is built.
    /// </summary>
    private void BuildListMenu(
        RenderTreeBuilder builder,
        IReadOnlyList<BrinoRexNotificationItem> allNotifications,
        IReadOnlyList<BrinoRexNotificationItem> filteredNotifications,
        BrinoRexNotificationItem? selectedNotification)
    {
        builder.OpenComponent<SxMenuItem>(76);
        builder.AddComponentParameter(77, "Text", _selectionMode ? L["Notifications.Selection.Exit"] : L["Notifications.Selection.Enter"]);
        builder.AddComponentParameter(78, "Icon", "list-check");
        builder.AddComponentParameter(79, "Checked", _selectionMode);
        builder.AddComponentParameter(80, "CheckPlacement", SxMenuItemCheckPlacement.End);
        builder.AddComponentParameter(81, "CloseOnClick", false);
        builder.AddComponentParameter(82, "OnClick", EventCallback.Factory.Create(this, ToggleSelectionMode));
        builder.CloseComponent();
        builder.AddMarkupContent(83, "\n                            ");
        builder.OpenComponent<SxMenuItem>(84);
        builder.AddComponentParameter(85, "Text", L["Notifications.Selection.SelectAll"]);
        builder.AddComponentParameter(86, "Icon", "check-double");
        builder.AddComponentParameter(87, "Disabled", filteredNotifications.Count == 0);
        // Select all and Invert act only on the visible list, and both switch selection mode on,
        // so they also work from outside selection mode.
        builder.AddComponentParameter(88, "OnClick", EventCallback.Factory.Create(this, () => SelectAll(filteredNotifications)));
        builder.CloseComponent();
        builder.AddMarkupContent(89, "\n                            ");
        builder.OpenComponent<SxMenuItem>(90);
        builder.AddComponentParameter(91, "Text", L["Notifications.Selection.Invert"]);
        builder.AddComponentParameter(92, "Icon", "shuffle");
        builder.AddComponentParameter(93, "Disabled", filteredNotifications.Count == 0);
        builder.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create(this, () => InvertSelection(filteredNotifications)));
        builder.CloseComponent();
        builder.AddMarkupContent(95, "\n                            ");
        builder.OpenComponent<SxMenuItem>(96);
        builder.AddComponentParameter(97, "Text", L["Notifications.Selection.Clear"]);
        builder.AddComponentParameter(98, "Icon", "xmark");
        // Clear is enabled while any id is checked, even if the filters hide every checked item.
        builder.AddComponentParameter(99, "Disabled", _selectedNotificationIds.Count == 0);
        builder.AddComponentParameter(100, "OnClick", EventCallback.Factory.Create(this, ClearSelection));
        builder.CloseComponent();
        builder.AddMarkupContent(101, "\n                            ");
        builder.OpenComponent<SxMenuItem>(102);
        builder.AddComponentParameter(103, "Text", L["Notifications.Filter.ShowArchived"]);
        builder.AddComponentParameter(104, "Icon", "box-archive");
        builder.AddComponentParameter(105, "Checked", _showArchived);
        builder.AddComponentParameter(106, "CheckPlacement", SxMenuItemCheckPlacement.End);
        builder.AddComponentParameter(107, "CloseOnClick", false);
        builder.AddComponentParameter(108, "OnClick", EventCallback.Factory.Create(this, ToggleShowArchived));
        builder.CloseComponent();
        builder.AddMarkupContent(109, "\n                            ");
        builder.OpenComponent<SxDivider>(110);
        builder.CloseComponent();
        builder.AddMarkupContent(111, "\n                            ");
        builder.OpenComponent<SxMenuItem>(112);
        builder.AddComponentParameter(113, "Text", L["Notifications.Action.MarkRead"]);
        builder.AddComponentParameter(114, "Icon", "envelope-open");
        builder.AddComponentParameter(115, "Disabled", !CanMarkContextRead(filteredNotifications, selectedNotification));
        // Same targets and same unread-only rule as the header's Mark read button.
        builder.AddComponentParameter(116, "OnClick", EventCallback.Factory.Create(this, () => MarkTargetsRead(filteredNotifications, selectedNotification)));
        builder.CloseComponent();
        builder.AddMarkupContent(117, "\n                            ");
        builder.OpenComponent<SxMenuItem>(118);
        builder.AddComponentParameter(119, "Text", L["Notifications.Action.MarkUnread"]);
        builder.AddComponentParameter(120, "Icon", "envelope");
        // Mark unread is enabled only if at least one target is already read.
        builder.AddComponentParameter(121, "Disabled", !GetActionTargets(filteredNotifications, selectedNotification).Any(notification => notification.IsRead));
        builder.AddComponentParameter(122, "OnClick", EventCallback.Factory.Create(this, () => MarkTargetsUnread(filteredNotifications, selectedNotification)));
        builder.CloseComponent();
        builder.AddMarkupContent(123, "\n                            ");
        builder.OpenComponent<SxMenuItem>(124);
        builder.AddComponentParameter(125, "Text", L["Notifications.Action.Archive"]);
        builder.AddComponentParameter(126, "Icon", "box-archive");
        builder.AddComponentParameter(127, "Disabled", !GetActionTargets(filteredNotifications, selectedNotification).Any(notification => notification.Status is not BrinoRexNotificationStatus.Archived));
        builder.AddComponentParameter(128, "OnClick", EventCallback.Factory.Create(this, () => ArchiveTargets(filteredNotifications, selectedNotification)));
        builder.CloseComponent();
        builder.AddMarkupContent(129, "\n                            ");
        builder.OpenComponent<SxDivider>(130);
        builder.CloseComponent();
        builder.AddMarkupContent(131, "\n                            ");
        builder.OpenComponent<SxMenuItem>(132);
        builder.AddComponentParameter(133, "Text", L["Notifications.Action.ClearHistory"]);
        builder.AddComponentParameter(134, "Icon", "clock-rotate-left");
        // Clear history is judged on the whole center list, not the filtered one. It is enabled
        // when any notification is not Active, such as a completed or archived one, even if the
        // filters hide it.
        builder.AddComponentParameter(135, "Disabled", !allNotifications.Any(notification => notification.Status is not BrinoRexNotificationStatus.Active));
        builder.AddComponentParameter(136, "OnClick", EventCallback.Factory.Create(this, ClearHistory));
        builder.CloseComponent();
        builder.AddMarkupContent(137, "\n                            ");
        builder.OpenComponent<SxMenuItem>(138);
        builder.AddComponentParameter(139, "Text", L["Notifications.Action.Delete"]);
        builder.AddComponentParameter(140, "Icon", "trash-can");
        builder.AddComponentParameter(141, "Class", "sx-menu-item--danger");
        // Delete only needs at least one target, whatever its read or archive state.
        builder.AddComponentParameter(142, "Disabled", GetActionTargets(filteredNotifications, selectedNotification).Count == 0);
        builder.AddComponentParameter(143, "OnClick", EventCallback.Factory.Create(this, () => DeleteTargets(filteredNotifications, selectedNotification)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Each item uses four sequence numbers from its base, so the bases are five apart and the
    /// separator markup takes the gap. For example, 165 uses 165 to 168 and the markup takes 169.
    /// </summary>
    private void BuildStatusFilterItems(RenderTreeBuilder builder)
    {
        AddStatusFilterItem(builder, 165, NotificationStatusFilter.All, "layer-group", L["Notifications.Filter.All"]);
        builder.AddMarkupContent(169, "\n                                ");
        AddStatusFilterItem(builder, 170, NotificationStatusFilter.Unread, "envelope", L["Notifications.Filter.Unread"]);
        builder.AddMarkupContent(174, "\n                                ");
        AddStatusFilterItem(builder, 175, NotificationStatusFilter.Active, "bolt", L["Notifications.Filter.Active"]);
        builder.AddMarkupContent(179, "\n                                ");
        AddStatusFilterItem(builder, 180, NotificationStatusFilter.History, "clock-rotate-left", L["Notifications.Filter.History"]);
        builder.AddMarkupContent(184, "\n                                ");
        AddStatusFilterItem(builder, 185, NotificationStatusFilter.Remote, "cloud-arrow-down", L["Notifications.Filter.Remote"]);
    }

    /// <summary>
    /// Uses sequence through sequence + 3, so callers must leave that range free.
    /// </summary>
    private static void AddStatusFilterItem(RenderTreeBuilder builder, int sequence, NotificationStatusFilter value, string icon, string label)
    {
        builder.OpenComponent<SxSelectBarItem<NotificationStatusFilter>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddComponentParameter(sequence + 2, "Icon", icon);
        builder.AddComponentParameter(sequence + 3, "Label", label);
        builder.CloseComponent();
    }

    /// <summary>
    /// Each kind item uses three sequence numbers, so the bases are four apart. For example, 198
    /// uses 198 to 200 and the markup takes 201.
    /// </summary>
    private void BuildKindFilterItems(RenderTreeBuilder builder)
    {
        AddKindFilterItem(builder, 198, NotificationKindFilter.All, L["Notifications.Kind.All"]);
        builder.AddMarkupContent(201, "\n                                ");
        AddKindFilterItem(builder, 202, NotificationKindFilter.Notification, L["Notifications.Kind.Notification"]);
        builder.AddMarkupContent(205, "\n                                ");
        AddKindFilterItem(builder, 206, NotificationKindFilter.Reminder, L["Notifications.Kind.Reminder"]);
        builder.AddMarkupContent(209, "\n                                ");
        AddKindFilterItem(builder, 210, NotificationKindFilter.Message, L["Notifications.Kind.Message"]);
        builder.AddMarkupContent(213, "\n                                ");
        AddKindFilterItem(builder, 214, NotificationKindFilter.Alert, L["Notifications.Kind.Alert"]);
    }

    /// <summary>
    /// Uses sequence through sequence + 2, so callers must leave that range free.
    /// </summary>
    private static void AddKindFilterItem(RenderTreeBuilder builder, int sequence, NotificationKindFilter value, string label)
    {
        builder.OpenComponent<SxSelectBarItem<NotificationKindFilter>>(sequence);
        builder.AddComponentParameter(sequence + 1, "Value", value);
        builder.AddComponentParameter(sequence + 2, "Label", label);
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows a placeholder when nothing is shown. Otherwise it builds a header with kind, status
    /// and read state, then an action row and the message body. Snooze and Complete appear only for
    /// Active items. The open-target button appears only when ShouldShowOpenTarget allows it.
    /// </summary>
    private void BuildDetailPane(RenderTreeBuilder builder, BrinoRexNotificationItem? selectedNotification)
    {
        builder.OpenElement(303, "main");
        builder.AddAttribute(304, "class", "sx-notifications-page__detail-pane");
        builder.AddAttribute(305, "aria-label", L["Notifications.Detail.Aria"]);
        builder.AddAttribute(306, CssScopeAttribute);

        if (selectedNotification is null)
        {
            builder.OpenElement(307, "div");
            builder.AddAttribute(308, "class", "sx-notifications-detail-empty");
            builder.AddAttribute(309, CssScopeAttribute);
            builder.OpenElement(310, "div");
            builder.AddAttribute(311, "class", "sx-notifications-detail-empty__icon");
            builder.AddAttribute(312, "aria-hidden", "true");
            builder.AddAttribute(313, CssScopeAttribute);
            builder.OpenComponent<SxIcon>(314);
            builder.AddComponentParameter(315, "Name", "inbox");
            builder.AddComponentParameter(316, "Size", IconSize.Large);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(317, "\n                            ");
            builder.OpenElement(318, "h2");
            builder.AddAttribute(319, CssScopeAttribute);
            builder.AddContent(320, L["Notifications.Detail.EmptyTitle"]);
            builder.CloseElement();
            builder.AddMarkupContent(321, "\n                            ");
            builder.OpenElement(322, "p");
            builder.AddAttribute(323, CssScopeAttribute);
            builder.AddContent(324, L["Notifications.Detail.EmptyBody"]);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(325, "article");
            builder.AddAttribute(326, "class", "sx-notifications-detail");
            builder.AddAttribute(327, "data-notification-id", selectedNotification.Id);
            builder.AddAttribute(328, CssScopeAttribute);

            builder.OpenElement(329, "header");
            builder.AddAttribute(330, "class", "sx-notifications-detail__header");
            builder.AddAttribute(331, CssScopeAttribute);
            builder.OpenElement(332, "div");
            builder.AddAttribute(333, "class", GetDetailIconClass(selectedNotification));
            builder.AddAttribute(334, "aria-hidden", "true");
            builder.AddAttribute(335, CssScopeAttribute);
            builder.OpenComponent<SxIcon>(336);
            builder.AddComponentParameter(337, "Name", GetKindIcon(selectedNotification.Kind));
            builder.AddComponentParameter(338, "Size", IconSize.Large);
            builder.CloseComponent();
            builder.CloseElement();
            builder.AddMarkupContent(339, "\n                                ");
            builder.OpenElement(340, "div");
            builder.AddAttribute(341, "class", "sx-notifications-detail__title-block");
            builder.AddAttribute(342, CssScopeAttribute);
            builder.OpenElement(343, "div");
            builder.AddAttribute(344, "class", "sx-notifications-detail__eyebrow");
            builder.AddAttribute(345, CssScopeAttribute);
            builder.OpenElement(346, "span");
            builder.AddAttribute(347, CssScopeAttribute);
            builder.AddContent(348, GetKindLabel(selectedNotification.Kind));
            builder.CloseElement();
            builder.AddMarkupContent(349, "\n                                        ");
            builder.OpenElement(350, "span");
            builder.AddAttribute(351, CssScopeAttribute);
            builder.AddContent(352, GetStatusLabel(selectedNotification));
            builder.CloseElement();
            builder.AddMarkupContent(353, "\n                                        ");
            builder.OpenElement(354, "span");
            builder.AddAttribute(355, CssScopeAttribute);
            builder.AddContent(356, selectedNotification.IsRead ? L["Notifications.ReadState.Read"] : L["Notifications.ReadState.Unread"]);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(357, "\n                                    ");
            builder.OpenElement(358, "h2");
            builder.AddAttribute(359, CssScopeAttribute);
            builder.AddContent(360, selectedNotification.Title);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(361, "\n\n                            ");
            builder.OpenElement(362, "div");
            builder.AddAttribute(363, "class", "sx-notifications-detail__actions");
            builder.AddAttribute(364, "aria-label", L["Notifications.Detail.Actions"]);
            builder.AddAttribute(365, CssScopeAttribute);

            if (ShouldShowOpenTarget(selectedNotification))
            {
                builder.OpenComponent<SxButton>(366);
                builder.AddComponentParameter(367, "Appearance", ButtonAppearance.Primary);
                builder.AddComponentParameter(368, "Size", ControlSize.Small);
                builder.AddComponentParameter(369, "IconStart", "arrow-up-right-from-square");
                builder.AddComponentParameter(370, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenTarget(selectedNotification)));
                builder.AddAttribute(371, "ChildContent", (RenderFragment)(content => content.AddContent(372, GetOpenTargetLabel(selectedNotification))));
                builder.CloseComponent();
            }

            builder.OpenComponent<SxButton>(373);
            builder.AddComponentParameter(374, "Appearance", ButtonAppearance.Transparent);
            builder.AddComponentParameter(375, "Size", ControlSize.Small);
            // Icon and label name the action, not the current state. A read item offers Mark
            // unread with the closed envelope, and an unread one offers Mark read with the open
            // envelope.
            builder.AddComponentParameter(376, "IconStart", selectedNotification.IsRead ? "envelope" : "envelope-open");
            builder.AddComponentParameter(377, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleReadState(selectedNotification)));
            builder.AddAttribute(378, "ChildContent", (RenderFragment)(content =>
                content.AddContent(379, selectedNotification.IsRead ? L["Notifications.Action.MarkUnread"] : L["Notifications.Action.MarkRead"])));
            builder.CloseComponent();

            // Snooze and Complete are offered only for Active items. Completed, dismissed, expired
            // or archived items show no such buttons.
            if (selectedNotification.Status == BrinoRexNotificationStatus.Active)
            {
                builder.OpenComponent<SxButton>(380);
                builder.AddComponentParameter(381, "Appearance", ButtonAppearance.Transparent);
                builder.AddComponentParameter(382, "Size", ControlSize.Small);
                builder.AddComponentParameter(383, "IconStart", "clock");
                builder.AddComponentParameter(384, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Snooze(selectedNotification)));
                builder.AddAttribute(385, "ChildContent", (RenderFragment)(content => content.AddContent(386, L["Notifications.Action.Snooze"])));
                builder.CloseComponent();
                builder.AddMarkupContent(387, "\n                                    ");
                builder.OpenComponent<SxButton>(388);
                builder.AddComponentParameter(389, "Appearance", ButtonAppearance.Transparent);
                builder.AddComponentParameter(390, "Size", ControlSize.Small);
                builder.AddComponentParameter(391, "IconStart", "circle-check");
                builder.AddComponentParameter(392, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Complete(selectedNotification)));
                builder.AddAttribute(393, "ChildContent", (RenderFragment)(content => content.AddContent(394, L["Notifications.Action.Complete"])));
                builder.CloseComponent();
            }

            builder.OpenElement(395, "div");
            builder.AddAttribute(396, "class", "sx-notifications-detail__more-menu");
            builder.AddAttribute(397, CssScopeAttribute);
            builder.OpenComponent<SxMenuButton>(398);
            builder.AddComponentParameter(399, "TriggerIcon", "ellipsis-vertical");
            builder.AddComponentParameter(400, "TriggerIconOnly", true);
            builder.AddComponentParameter(401, "TriggerAppearance", ButtonAppearance.Transparent);
            builder.AddComponentParameter(402, "TriggerShape", ButtonShape.Circular);
            builder.AddComponentParameter(403, "TriggerSize", ControlSize.Small);
            builder.AddComponentParameter(404, "TriggerAriaLabel", L["Notifications.Detail.Menu.Aria"]);
            builder.AddComponentParameter(405, "Placement", MenuPlacement.Bottom);
            builder.AddComponentParameter(406, "Alignment", MenuAlignment.End);
            builder.AddComponentParameter(407, "LazyMenu", true);
            builder.AddAttribute(408, "ChildContent", (RenderFragment)(menu => BuildDetailMenu(menu, selectedNotification)));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(427, "\n\n                            ");
            builder.OpenElement(428, "section");
            builder.AddAttribute(429, "class", "sx-notifications-detail__message");
            builder.AddAttribute(430, "aria-label", L["Notifications.Detail.Message"]);
            builder.AddAttribute(431, CssScopeAttribute);
            builder.AddContent(432, selectedNotification.Message);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// The per-item menu always acts on the shown item, even in selection mode, unlike the list
    /// menu's bulk actions. Archive is disabled for items already archived, and Delete has no
    /// disabled state.
    /// </summary>
    private void BuildDetailMenu(RenderTreeBuilder builder, BrinoRexNotificationItem selectedNotification)
    {
        builder.OpenComponent<SxMenuItem>(409);
        builder.AddComponentParameter(410, "Text", L["Notifications.Action.Properties"]);
        builder.AddComponentParameter(411, "Icon", "circle-info");
        builder.AddComponentParameter(412, "OnClick", EventCallback.Factory.Create(this, OpenPropertiesDialog));
        builder.CloseComponent();
        builder.AddMarkupContent(413, "\n                                        ");
        builder.OpenComponent<SxDivider>(414);
        builder.CloseComponent();
        builder.AddMarkupContent(415, "\n                                        ");
        builder.OpenComponent<SxMenuItem>(416);
        builder.AddComponentParameter(417, "Text", L["Notifications.Action.Archive"]);
        builder.AddComponentParameter(418, "Icon", "box-archive");
        builder.AddComponentParameter(419, "Disabled", selectedNotification.Status == BrinoRexNotificationStatus.Archived);
        builder.AddComponentParameter(420, "OnClick", EventCallback.Factory.Create(this, () => Archive(selectedNotification)));
        builder.CloseComponent();
        builder.AddMarkupContent(421, "\n                                        ");
        builder.OpenComponent<SxMenuItem>(422);
        builder.AddComponentParameter(423, "Text", L["Notifications.Action.Delete"]);
        builder.AddComponentParameter(424, "Icon", "trash-can");
        builder.AddComponentParameter(425, "Class", "sx-menu-item--danger");
        builder.AddComponentParameter(426, "OnClick", EventCallback.Factory.Create(this, () => Delete(selectedNotification)));
        builder.CloseComponent();
    }

    /// <summary>
    /// Lists metadata rows. Each row takes ten sequence numbers, so bases step by eleven and the
    /// separator markup takes the eleventh. For example, 444 uses 444 to 453 and the markup takes
    /// 454, and the next base is 455.
    /// </summary>
    private void BuildPropertiesContent(RenderTreeBuilder builder, BrinoRexNotificationItem notification)
    {
        builder.OpenElement(440, "section");
        builder.AddAttribute(441, "class", "sx-notifications-properties");
        builder.AddAttribute(442, "aria-label", L["Notifications.Detail.Metadata"]);
        builder.AddAttribute(443, CssScopeAttribute);
        AddPropertyRow(builder, 444, L["Notifications.Meta.Source"], notification.Source);
        builder.AddMarkupContent(454, "\n            ");
        AddPropertyRow(builder, 455, L["Notifications.Meta.Delivery"], GetDeliveryLabel(notification));
        builder.AddMarkupContent(465, "\n            ");
        AddPropertyRow(builder, 466, L["Notifications.Meta.Audience"], GetAudienceLabel(notification.Audience));
        builder.AddMarkupContent(476, "\n            ");
        AddPropertyRow(builder, 477, L["Notifications.Meta.Origin"], GetOriginLabel(notification.Origin));
        builder.AddMarkupContent(487, "\n            ");
        AddPropertyRow(builder, 488, L["Notifications.Meta.Created"], FormatDateTime(notification.CreatedAt));
        builder.AddMarkupContent(498, "\n            ");
        AddPropertyRow(builder, 499, L["Notifications.Meta.Updated"], FormatDateTime(notification.UpdatedAt));
        builder.AddMarkupContent(509, "\n            ");
        AddPropertyRow(builder, 510, L["Notifications.Meta.Due"], FormatOptionalDateTime(notification.DueAt));
        builder.AddMarkupContent(520, "\n            ");
        AddPropertyRow(builder, 521, L["Notifications.Meta.Expires"], FormatOptionalDateTime(notification.ExpiresAt));
        builder.AddMarkupContent(531, "\n            ");
        // A null channel or user id is replaced with a localized placeholder, so every row shows a
        // value.
        AddPropertyRow(builder, 532, L["Notifications.Meta.Channel"], notification.Channel ?? L["Notifications.Meta.None"]);
        builder.AddMarkupContent(542, "\n            ");
        AddPropertyRow(builder, 543, L["Notifications.Meta.User"], notification.UserId ?? L["Notifications.Meta.DeviceOnly"]);
        builder.AddMarkupContent(553, "\n            ");
        AddPropertyRow(builder, 554, L["Notifications.Meta.Occurrences"], notification.OccurrenceCount);
        builder.CloseElement();
    }

    /// <summary>
    /// The value is object so that strings and numbers such as the occurrence count share one
    /// helper; AddContent renders it as text.
    /// </summary>
    private static void AddPropertyRow(RenderTreeBuilder builder, int sequence, string label, object? value)
    {
        builder.OpenElement(sequence, "div");
        builder.AddAttribute(sequence + 1, "class", "sx-notifications-properties__row");
        builder.AddAttribute(sequence + 2, CssScopeAttribute);
        builder.OpenElement(sequence + 3, "span");
        builder.AddAttribute(sequence + 4, CssScopeAttribute);
        builder.AddContent(sequence + 5, label);
        builder.CloseElement();
        builder.AddMarkupContent(sequence + 6, "\n                ");
        builder.OpenElement(sequence + 7, "strong");
        builder.AddAttribute(sequence + 8, CssScopeAttribute);
        builder.AddContent(sequence + 9, value);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Resolves the optional services with GetService, which returns null instead of throwing when
    /// a service is not registered. Both stored preferences default to false when missing. The
    /// remote refresh starts without awaiting, so the first render shows the local list and a later
    /// render shows what the refresh brought in.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();
        _preferences = Services.GetService<IUserPreferences>();
        _remoteNotificationBridge = Services.GetService<IBrinoRexRemoteNotificationBridge>();
        _filtersExpanded = _preferences?.Get(FiltersExpandedPreferenceKey, false) ?? false;
        _showArchived = _preferences?.Get(ShowArchivedPreferenceKey, false) ?? false;
        // Subscribed here and removed in Dispose. Each change re-renders the page, and the
        // after-render dwell check then runs again.
        NotificationCenter.Changed += HandleNotificationChanged;
        _ = RefreshRemoteNotificationsAsync();
    }

    /// <summary>
    /// Dwell scheduling happens after render so it follows the item actually shown. The selection
    /// can fall back to the first item without any click; that item is then kept selected.
    /// </summary>
    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        var selectedNotification = GetSelectedNotification(GetFilteredNotifications(NotificationCenter.Notifications));
        // The dwell is rescheduled only when the shown item changes. Setting _lastScheduledReadId
        // to null elsewhere forces a new dwell on the next render. No auto-read happens in
        // selection mode. Only the selected item is read: once read it sorts lower, and the item
        // the list then falls back to is not read in turn.
        if (!_selectionMode && _lastScheduledReadId != selectedNotification?.Id)
        {
            _lastScheduledReadId = selectedNotification?.Id;
            // The first time the list falls back to its top item, ??= records that item as the
            // chosen one, so it stays shown after it is read and sorts lower. Trace: list [A
            // unread, B read], no choice yet. A is shown and recorded, and a dwell starts. After
            // 1.8 s A is read and drops below B, but the stored id still finds A.
            _selectedNotificationId ??= selectedNotification?.Id;
            // When a stored id is no longer in the list, the fallback item differs from it, so
            // null is passed. That cancels any pending dwell and leaves the fallback item unread.
            ScheduleMarkSelectedRead(_selectedNotificationId == selectedNotification?.Id ? selectedNotification : null);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Unsubscribes so the center stops calling into a disposed page, and cancels the pending dwell
    /// so it cannot mark an item read after the page is gone.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            NotificationCenter.Changed -= HandleNotificationChanged;
            _markReadCts?.Cancel();
            _markReadCts?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Applies, in order, archived visibility, the status filter, the kind filter and the search,
    /// then sorts and materializes the result. Returning an array lets callers index it and
    /// enumerate it many times without running the query again. now is captured once, so every item
    /// is tested as pending against the same instant.
    /// </summary>
    private IReadOnlyList<BrinoRexNotificationItem> GetFilteredNotifications(IReadOnlyList<BrinoRexNotificationItem> notifications)
    {
        var now = DateTimeOffset.UtcNow;
        IEnumerable<BrinoRexNotificationItem> query = notifications;

        if (!_showArchived)
        {
            query = query.Where(notification => notification.Status is not BrinoRexNotificationStatus.Archived);
        }

        // History means any status other than Active, so it includes archived items only when
        // show-archived is on. Remote keeps remote-origin items and also local items marked
        // syncable.
        query = _statusFilter switch
        {
            NotificationStatusFilter.Unread => query.Where(notification => !notification.IsRead),
            NotificationStatusFilter.Active => query.Where(notification => notification.Status is BrinoRexNotificationStatus.Active),
            NotificationStatusFilter.History => query.Where(notification => notification.Status is not BrinoRexNotificationStatus.Active),
            NotificationStatusFilter.Remote => query.Where(notification => notification.Origin is BrinoRexNotificationOrigin.Remote || notification.IsSyncable),
            _ => query
        };

        query = _kindFilter switch
        {
            NotificationKindFilter.Notification => query.Where(notification => notification.Kind is BrinoRexNotificationKind.Notification),
            NotificationKindFilter.Reminder => query.Where(notification => notification.Kind is BrinoRexNotificationKind.Reminder),
            NotificationKindFilter.Message => query.Where(notification => notification.Kind is BrinoRexNotificationKind.Message),
            NotificationKindFilter.Alert => query.Where(notification => notification.Kind is BrinoRexNotificationKind.Alert),
            _ => query
        };

        // A whitespace-only search is ignored. Otherwise the trimmed text is matched
        // case-insensitively, in the current culture, against title, message, source or channel. A
        // null field never matches.
        if (!string.IsNullOrWhiteSpace(_searchText))
        {
            var search = _searchText.Trim();
            query = query.Where(notification =>
                Contains(notification.Title, search) ||
                Contains(notification.Message, search) ||
                Contains(notification.Source, search) ||
                Contains(notification.Channel, search));
        }

        // Sorting descending on a boolean puts true first. The order is: unread before read, then
        // Active, then pending now, then newest update, then newest creation. Example: an unread
        // completed item sorts above a read active one, because read state is compared first.
        // Marking an item read moves it down.
        return query
            .OrderByDescending(notification => !notification.IsRead)
            .ThenByDescending(notification => notification.Status == BrinoRexNotificationStatus.Active)
            .ThenByDescending(notification => notification.IsPendingAt(now))
            .ThenByDescending(notification => notification.UpdatedAt)
            .ThenByDescending(notification => notification.CreatedAt)
            .ToArray();
    }

    /// <summary>
    /// Returns null only for an empty list. A stored id that is found wins. A missing or stale id
    /// falls back to the first, highest-sorted item, and the stored id is left in place.
    /// </summary>
    private BrinoRexNotificationItem? GetSelectedNotification(IReadOnlyList<BrinoRexNotificationItem> notifications)
    {
        if (notifications.Count == 0)
        {
            return null;
        }

        return _selectedNotificationId.HasValue
            ? notifications.FirstOrDefault(notification => notification.Id == _selectedNotificationId.Value) ?? notifications[0]
            : notifications[0];
    }

    private void ActivateListItem(Guid notificationId)
    {
        if (_selectionMode)
        {
            ToggleSelected(notificationId);
            return;
        }

        SelectNotification(notificationId);
    }

    private void HandleListItemKeyDown(KeyboardEventArgs args, Guid notificationId)
    {
        // The Key value for the space bar is a single space, so Enter and Space both activate the
        // row, like a native button.
        if (args.Key is "Enter" or " ")
        {
            ActivateListItem(notificationId);
        }
    }

    /// <summary>
    /// Clearing _lastScheduledReadId makes the next render start a fresh dwell even when the same
    /// row is clicked again. Scheduling cancels the old timer, so the 1.8 second count restarts.
    /// </summary>
    private void SelectNotification(Guid notificationId)
    {
        _selectedNotificationId = notificationId;
        _detailOpen = true;
        _lastScheduledReadId = null;
    }

    /// <summary>
    /// The new value has to be stored before ResetCurrentSelection runs, because it prunes checked
    /// ids against a list filtered with the current fields. The same order holds for both filter
    /// handlers below.
    /// </summary>
    private Task HandleSearchChanged(string? value)
    {
        _searchText = value;
        ResetCurrentSelection();
        return Task.CompletedTask;
    }

    private Task HandleStatusFilterChanged(NotificationStatusFilter value)
    {
        _statusFilter = value;
        ResetCurrentSelection();
        return Task.CompletedTask;
    }

    private Task HandleKindFilterChanged(NotificationKindFilter value)
    {
        _kindFilter = value;
        ResetCurrentSelection();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the panel's visibility changes, so the selection is not reset; the new state is saved
    /// when preferences are available.
    /// </summary>
    private void ToggleFiltersExpanded()
    {
        _filtersExpanded = !_filtersExpanded;
        _preferences?.Set(FiltersExpandedPreferenceKey, _filtersExpanded);
    }

    /// <summary>
    /// Showing or hiding archived items changes the list, so the selection is reset after the new
    /// value is stored and saved.
    /// </summary>
    private void ToggleShowArchived()
    {
        _showArchived = !_showArchived;
        _preferences?.Set(ShowArchivedPreferenceKey, _showArchived);
        ResetCurrentSelection();
    }

    /// <summary>
    /// Leaving selection mode clears all checked ids; entering keeps any ids already there. Either
    /// way the dwell check runs again after the next render, so leaving selection mode restarts the
    /// read timer for the shown item.
    /// </summary>
    private void ToggleSelectionMode()
    {
        _selectionMode = !_selectionMode;
        _lastScheduledReadId = null;
        if (!_selectionMode)
        {
            _selectedNotificationIds.Clear();
        }
    }

    /// <summary>
    /// Adds every visible id and keeps any already-checked ids that are hidden.
    /// </summary>
    private void SelectAll(IReadOnlyList<BrinoRexNotificationItem> notifications)
    {
        _selectionMode = true;
        foreach (var notification in notifications)
        {
            _selectedNotificationIds.Add(notification.Id);
        }
    }

    /// <summary>
    /// Flips each visible id and leaves hidden ones alone. Example: visible [A, B, C], checked {A,
    /// X} where X is hidden, gives {B, C, X}.
    /// </summary>
    private void InvertSelection(IReadOnlyList<BrinoRexNotificationItem> notifications)
    {
        _selectionMode = true;
        foreach (var notification in notifications)
        {
            ToggleSelected(notification.Id);
        }
    }

    private void ClearSelection()
    {
        _selectedNotificationIds.Clear();
    }

    private void ToggleSelected(Guid notificationId)
    {
        // HashSet.Add returns false when the id is already present, so a failed add means the id
        // should be removed.
        if (!_selectedNotificationIds.Add(notificationId))
        {
            _selectedNotificationIds.Remove(notificationId);
        }
    }

    private void SetSelected(Guid notificationId, bool selected)
    {
        if (selected)
        {
            _selectedNotificationIds.Add(notificationId);
            return;
        }

        _selectedNotificationIds.Remove(notificationId);
    }

    private bool IsSelected(Guid notificationId)
    {
        return _selectedNotificationIds.Contains(notificationId);
    }

    private void MarkContextRead(IReadOnlyList<BrinoRexNotificationItem> notifications, BrinoRexNotificationItem? selectedNotification)
    {
        MarkTargetsRead(notifications, selectedNotification);
    }

    /// <summary>
    /// True when at least one target is unread; with no targets it is false.
    /// </summary>
    private bool CanMarkContextRead(IReadOnlyList<BrinoRexNotificationItem> notifications, BrinoRexNotificationItem? selectedNotification)
    {
        return GetActionTargets(notifications, selectedNotification).Any(notification => !notification.IsRead);
    }

    /// <summary>
    /// Only unread targets are passed to MarkNotificationRead.
    /// </summary>
    private void MarkTargetsRead(IReadOnlyList<BrinoRexNotificationItem> notifications, BrinoRexNotificationItem? selectedNotification)
    {
        foreach (var notification in GetActionTargets(notifications, selectedNotification).Where(notification => !notification.IsRead))
        {
            MarkNotificationRead(notification);
        }
    }

    private void MarkTargetsUnread(IReadOnlyList<BrinoRexNotificationItem> notifications, BrinoRexNotificationItem? selectedNotification)
    {
        foreach (var notification in GetActionTargets(notifications, selectedNotification).Where(notification => notification.IsRead))
        {
            MarkNotificationUnread(notification);
        }
    }

    /// <summary>
    /// Loops over a copy, so the checked-set changes and selection resets that Delete makes during
    /// the loop do not change which items are processed.
    /// </summary>
    private void DeleteTargets(IReadOnlyList<BrinoRexNotificationItem> notifications, BrinoRexNotificationItem? selectedNotification)
    {
        foreach (var notification in GetActionTargets(notifications, selectedNotification).ToArray())
        {
            Delete(notification);
        }
    }

    /// <summary>
    /// Loops over a copy for the same reason as DeleteTargets, because Archive removes ids from the
    /// checked set as it goes.
    /// </summary>
    private void ArchiveTargets(IReadOnlyList<BrinoRexNotificationItem> notifications, BrinoRexNotificationItem? selectedNotification)
    {
        foreach (var notification in GetActionTargets(notifications, selectedNotification).ToArray())
        {
            Archive(notification);
        }
    }

    /// <summary>
    /// In selection mode, the targets are the checked ids that are also in the given list, in list
    /// order; checked ids hidden by filters are ignored. Otherwise the target is the shown item
    /// alone, or nothing. Example: selection mode with nothing checked gives an empty array, which
    /// disables every bulk action.
    /// </summary>
    private IReadOnlyList<BrinoRexNotificationItem> GetActionTargets(
        IReadOnlyList<BrinoRexNotificationItem> notifications,
        BrinoRexNotificationItem? selectedNotification)
    {
        if (_selectionMode)
        {
            return notifications.Where(notification => _selectedNotificationIds.Contains(notification.Id)).ToArray();
        }

        return selectedNotification is not null ? [selectedNotification] : Array.Empty<BrinoRexNotificationItem>();
    }

    /// <summary>
    /// The center decides what counts as inactive. Afterwards the selection is reset so the next
    /// render picks from what remains.
    /// </summary>
    private void ClearHistory()
    {
        NotificationCenter.ClearInactive();
        ResetCurrentSelection();
    }

    private void ToggleReadState(BrinoRexNotificationItem notification)
    {
        if (notification.IsRead)
        {
            MarkNotificationUnread(notification);
            return;
        }

        MarkNotificationRead(notification);
    }

    /// <summary>
    /// Remote persistence starts only when the center reports a change, and it is not awaited, so
    /// the page does not wait for the remote call.
    /// </summary>
    private void MarkNotificationRead(BrinoRexNotificationItem notification)
    {
        if (NotificationCenter.MarkRead(notification.Id))
        {
            _ = PersistRemoteReadStateAsync(notification, true);
        }
    }

    private void MarkNotificationUnread(BrinoRexNotificationItem notification)
    {
        // On success the dwell is rearmed. If the item is still shown and selection mode is off,
        // it will be marked read again after 1.8 seconds.
        if (NotificationCenter.MarkUnread(notification.Id))
        {
            _lastScheduledReadId = null;
            _ = PersistRemoteReadStateAsync(notification, false);
        }
    }

    private void Snooze(BrinoRexNotificationItem notification)
    {
        // Snoozes until one hour from now in UTC. The center's result is not checked and nothing
        // is sent to the remote bridge. The dwell is rearmed so the next render checks again which
        // item is shown.
        NotificationCenter.Snooze(notification.Id, DateTimeOffset.UtcNow.AddHours(1));
        _lastScheduledReadId = null;
    }

    private void Complete(BrinoRexNotificationItem notification)
    {
        if (NotificationCenter.Complete(notification.Id))
        {
            // The state string is what the remote bridge receives, and it is sent only when the
            // center reports the change.
            _ = PersistRemoteStateAsync(notification, "completed");
        }
    }

    private void Dismiss(BrinoRexNotificationItem notification)
    {
        if (NotificationCenter.Dismiss(notification.Id))
        {
            // Sends the dismissed state to the remote bridge only when the center reports the
            // change.
            _ = PersistRemoteStateAsync(notification, "dismissed");
        }
    }

    /// <summary>
    /// A successful archive removes the id from the checked set and closes the dialog. The
    /// selection is reset only when archived items are hidden, because only then does the item
    /// leave the list; with show-archived on it stays shown.
    /// </summary>
    private void Archive(BrinoRexNotificationItem notification)
    {
        if (NotificationCenter.Archive(notification.Id))
        {
            _selectedNotificationIds.Remove(notification.Id);
            _propertiesDialogOpen = false;
            _ = PersistRemoteStateAsync(notification, "archived");

            if (!_showArchived)
            {
                ResetCurrentSelection();
            }
        }
    }

    /// <summary>
    /// A deleted item always leaves the list, so a successful delete always resets the selection
    /// after removing the id and sending the delete remotely.
    /// </summary>
    private void Delete(BrinoRexNotificationItem notification)
    {
        if (NotificationCenter.Delete(notification.Id))
        {
            _selectedNotificationIds.Remove(notification.Id);
            _propertiesDialogOpen = false;
            _ = PersistRemoteDeleteAsync(notification);
            ResetCurrentSelection();
        }
    }

    private void OpenTarget(BrinoRexNotificationItem notification)
    {
        // Repeats the check because the item was captured at render time. This also rules out a
        // blank NavigateTo before the null-forgiving use below.
        if (!ShouldShowOpenTarget(notification))
        {
            return;
        }

        // Marks the item read before navigating. Leaving the page disposes it, and Dispose cancels
        // any pending dwell.
        MarkNotificationRead(notification);
        Navigation.NavigateTo(notification.NavigateTo!);
    }

    private void OpenPropertiesDialog()
    {
        // The dialog appears on the next render, and only if an item is shown.
        _propertiesDialogOpen = true;
    }

    private Task HandlePropertiesDialogVisibleChanged(bool visible)
    {
        _propertiesDialogOpen = visible;
        return Task.CompletedTask;
    }

    private async Task RefreshRemoteNotificationsAsync()
    {
        if (_remoteNotificationBridge is null)
        {
            return;
        }

        try
        {
            // ConfigureAwait(false) may resume away from the renderer, so the re-render is sent
            // through InvokeAsync.
            await _remoteNotificationBridge.RefreshAsync().ConfigureAwait(false);
            await InvokeAsync(StateHasChanged);
        }
        catch
        {
            // Remote notification sync is best effort; local notifications must keep working.
        }
    }

    /// <summary>
    /// With no bridge this returns a completed task. The same pattern holds for the two helpers
    /// below.
    /// </summary>
    private Task PersistRemoteReadStateAsync(BrinoRexNotificationItem notification, bool isRead)
    {
        return _remoteNotificationBridge?.SetReadStateAsync(notification, isRead) ?? Task.CompletedTask;
    }

    private Task PersistRemoteStateAsync(BrinoRexNotificationItem notification, string state)
    {
        return _remoteNotificationBridge?.SetStateAsync(notification, state) ?? Task.CompletedTask;
    }

    private Task PersistRemoteDeleteAsync(BrinoRexNotificationItem notification)
    {
        return _remoteNotificationBridge?.DeleteAsync(notification) ?? Task.CompletedTask;
    }

    /// <summary>
    /// The event can be raised from any thread, so StateHasChanged is sent through InvokeAsync and
    /// not awaited.
    /// </summary>
    private void HandleNotificationChanged()
    {
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Always cancels and disposes the previous dwell first, so at most one is pending. A null or
    /// already-read item gets no new dwell, which is how passing null just cancels.
    /// </summary>
    private void ScheduleMarkSelectedRead(BrinoRexNotificationItem? notification)
    {
        _markReadCts?.Cancel();
        _markReadCts?.Dispose();
        _markReadCts = null;

        if (notification is null || notification.IsRead)
        {
            return;
        }

        var cts = new CancellationTokenSource();
        _markReadCts = cts;
        // The token belongs to this source, so the next scheduling call cancels exactly this
        // dwell.
        _ = MarkReadAfterDwellAsync(notification.Id, cts.Token);
    }

    /// <summary>
    /// Resolves the shown item again when the delay ends instead of trusting the captured id: that
    /// item must still be shown, still unread, and selection mode must be off. Example: entering
    /// selection mode during the 1.8 s schedules nothing new, so the timer runs out, but this check
    /// refuses to mark the item.
    /// </summary>
    private async Task MarkReadAfterDwellAsync(Guid notificationId, CancellationToken cancellationToken)
    {
        try
        {
            // A cancelled delay throws TaskCanceledException, which derives from
            // OperationCanceledException and is caught below.
            await Task.Delay(MarkReadDwellMilliseconds, cancellationToken);
            await InvokeAsync(() =>
            {
                var notification = GetSelectedNotification(GetFilteredNotifications(NotificationCenter.Notifications));
                if (notification is not null
                    && notification.Id == notificationId
                    && !notification.IsRead
                    && !_selectionMode)
                {
                    MarkNotificationRead(notification);
                }
            });
        }
        catch (OperationCanceledException)
        {
            // The user selected another notification before the dwell time elapsed.
        }
    }

    /// <summary>
    /// Clears the stored choice so the first filtered item is shown next. It also closes the detail
    /// state and the dialog, forces a fresh dwell, and prunes checked ids that the current filters
    /// no longer show.
    /// </summary>
    private void ResetCurrentSelection()
    {
        _selectedNotificationId = null;
        _detailOpen = false;
        _lastScheduledReadId = null;
        _propertiesDialogOpen = false;

        var visibleIds = GetFilteredNotifications(NotificationCenter.Notifications)
            .Select(notification => notification.Id)
            .ToHashSet();
        _selectedNotificationIds.RemoveWhere(id => !visibleIds.Contains(id));
    }

    /// <summary>
    /// Joins only the non-empty parts. Example: selection mode on, filters collapsed, no detail
    /// gives "sx-notifications-page sx-notifications-page--selection-mode".
    /// </summary>
    private string GetPageClass(BrinoRexNotificationItem? selectedNotification)
    {
        return string.Join(" ", new[]
            {
                "sx-notifications-page",
                selectedNotification is not null && _detailOpen ? "sx-notifications-page--detail-open" : null,
                _selectionMode ? "sx-notifications-page--selection-mode" : null,
                _filtersExpanded ? "sx-notifications-page--filters-expanded" : null
            }.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Combines read state, shown, checked and archived modifiers. The item's severity enum name,
    /// lower-cased, is added as a modifier suffix, so styles depend on those enum names.
    /// </summary>
    private string GetListItemClass(BrinoRexNotificationItem notification, BrinoRexNotificationItem? selectedNotification)
    {
        return string.Join(" ", new[]
        {
            "sx-notifications-list__item",
            notification.IsRead ? "sx-notifications-list__item--read" : "sx-notifications-list__item--unread",
            selectedNotification?.Id == notification.Id ? "sx-notifications-list__item--selected" : null,
            IsSelected(notification.Id) ? "sx-notifications-list__item--checked" : null,
            notification.Status == BrinoRexNotificationStatus.Archived ? "sx-notifications-list__item--archived" : null,
            "sx-notifications-list__item--" + notification.Severity.ToString().ToLowerInvariant()
        }.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    private string GetListIconClass(BrinoRexNotificationItem notification)
    {
        return "sx-notifications-list__icon sx-notifications-list__icon--" + notification.Severity.ToString().ToLowerInvariant();
    }

    private string GetDetailIconClass(BrinoRexNotificationItem notification)
    {
        return "sx-notifications-detail__icon sx-notifications-detail__icon--" + notification.Severity.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Builds the row's accessible name as title, status label and read state, joined with commas.
    /// </summary>
    private string BuildListItemLabel(BrinoRexNotificationItem notification)
    {
        return $"{notification.Title}, {GetStatusLabel(notification)}, {(notification.IsRead ? L["Notifications.ReadState.Read"] : L["Notifications.ReadState.Unread"])}";
    }

    /// <summary>
    /// An Active item with a due time still in the future is labelled Scheduled. An Active item
    /// that is past due or has no due time, and any status not listed, gets the Active label. The
    /// time is read at render, so the label only changes on a later render.
    /// </summary>
    private string GetStatusLabel(BrinoRexNotificationItem notification)
    {
        return notification.Status switch
        {
            BrinoRexNotificationStatus.Active when notification.DueAt is { } dueAt && dueAt > DateTimeOffset.UtcNow => L["Notifications.Status.Scheduled"],
            BrinoRexNotificationStatus.Completed => L["Notifications.Status.Completed"],
            BrinoRexNotificationStatus.Dismissed => L["Notifications.Status.Dismissed"],
            BrinoRexNotificationStatus.Expired => L["Notifications.Status.Expired"],
            BrinoRexNotificationStatus.Archived => L["Notifications.Status.Archived"],
            _ => L["Notifications.Status.Active"]
        };
    }

    /// <summary>
    /// Shows the button only for a non-blank target whose normalized route is not this page. So a
    /// link back to the notifications list, with any case, trailing slash, query or fragment, is
    /// hidden.
    /// </summary>
    private bool ShouldShowOpenTarget(BrinoRexNotificationItem notification)
    {
        if (string.IsNullOrWhiteSpace(notification.NavigateTo))
        {
            return false;
        }

        return NormalizeRoute(notification.NavigateTo) != "/notifications";
    }

    private string GetOpenTargetLabel(BrinoRexNotificationItem notification)
    {
        // Only called after ShouldShowOpenTarget has ruled out a blank NavigateTo.
        var targetName = GetTargetName(notification.NavigateTo!);
        return string.IsNullOrWhiteSpace(targetName)
            ? L["Notifications.Action.Open"]
            : L["Notifications.Action.OpenNamed", targetName];
    }

    /// <summary>
    /// Matches on the normalized route, so case, trailing slashes, query and fragment do not
    /// matter: "/Notes/?id=3" matches "/notes". Unknown routes return null, which gives the generic
    /// Open label.
    /// </summary>
    private string? GetTargetName(string route)
    {
        return NormalizeRoute(route) switch
        {
            "/pomodoro" => L["Notifications.Target.Pomodoro"],
            "/pomodoro/history" => L["Notifications.Target.PomodoroHistory"],
            "/pomodoro/settings" => L["Notifications.Target.PomodoroSettings"],
            "/notes" => L["Notifications.Target.Notes"],
            "/personal-tasks" => L["Notifications.Target.PersonalTasks"],
            "/personal-tasks/routines" => L["Notifications.Target.Routines"],
            "/work-tasks" => L["Notifications.Target.WorkTasks"],
            "/workdesk" => L["Notifications.Target.Workdesk"],
            "/settings" => L["Notifications.Target.Settings"],
            _ => null
        };
    }

    /// <summary>
    /// Reduces a route to a lower-case path with one leading slash. Trace:
    /// "Notifications/?tab=1#top" loses the fragment, then the query, giving "Notifications/". The
    /// slash is trimmed and a leading slash added, giving "/notifications". Blank input returns an
    /// empty string.
    /// </summary>
    private static string NormalizeRoute(string route)
    {
        if (string.IsNullOrWhiteSpace(route))
        {
            return "";
        }

        var normalized = route.Trim();
        if (Uri.TryCreate(normalized, UriKind.Absolute, out var absolute))
        {
            // Absolute URIs keep only path and query, which leaves out any fragment, so a full
            // link compares by its path alone.
            normalized = absolute.PathAndQuery;
        }

        var hashIndex = normalized.IndexOf('#', StringComparison.Ordinal);
        if (hashIndex >= 0)
        {
            normalized = normalized[..hashIndex];
        }

        var queryIndex = normalized.IndexOf('?', StringComparison.Ordinal);
        if (queryIndex >= 0)
        {
            normalized = normalized[..queryIndex];
        }

        // Trailing slashes are removed. When nothing is left, as for "/", the result is the root
        // "/".
        normalized = normalized.Trim().TrimEnd('/');
        if (normalized.Length == 0)
        {
            return "/";
        }

        return normalized.StartsWith('/') ? normalized.ToLowerInvariant() : "/" + normalized.ToLowerInvariant();
    }

    private string GetKindLabel(BrinoRexNotificationKind kind)
    {
        // Any kind not listed falls back to the Notification label, matching GetKindIcon's default
        // bell.
        return kind switch
        {
            BrinoRexNotificationKind.Reminder => L["Notifications.Kind.Reminder"],
            BrinoRexNotificationKind.Message => L["Notifications.Kind.Message"],
            BrinoRexNotificationKind.Alert => L["Notifications.Kind.Alert"],
            _ => L["Notifications.Kind.Notification"]
        };
    }

    private string GetOriginLabel(BrinoRexNotificationOrigin origin)
    {
        return origin switch
        {
            BrinoRexNotificationOrigin.Remote => L["Notifications.Origin.Remote"],
            BrinoRexNotificationOrigin.System => L["Notifications.Origin.System"],
            _ => L["Notifications.Origin.Local"]
        };
    }

    private string GetAudienceLabel(BrinoRexNotificationAudience audience)
    {
        return audience switch
        {
            BrinoRexNotificationAudience.App => L["Notifications.Audience.App"],
            BrinoRexNotificationAudience.User => L["Notifications.Audience.User"],
            _ => L["Notifications.Audience.Device"]
        };
    }

    private string GetDeliveryLabel(BrinoRexNotificationItem notification)
    {
        // Uses the same test as the Remote status filter, so items in that filter show the remote
        // delivery label.
        return notification.Origin == BrinoRexNotificationOrigin.Remote || notification.IsSyncable
            ? L["Notifications.Delivery.Remote"]
            : L["Notifications.Delivery.LocalOnly"];
    }

    private static string GetKindIcon(BrinoRexNotificationKind kind)
    {
        return kind switch
        {
            BrinoRexNotificationKind.Reminder => "alarm-clock",
            BrinoRexNotificationKind.Message => "message-lines",
            BrinoRexNotificationKind.Alert => "triangle-exclamation",
            _ => "bell"
        };
    }

    private static string FormatDateTime(DateTimeOffset value)
    {
        // Converts to the local time zone and uses the culture's general short pattern, "g", which
        // is a short date plus a short time.
        return value.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);
    }

    private string FormatOptionalDateTime(DateTimeOffset? value)
    {
        return value is null ? L["Notifications.Meta.None"] : FormatDateTime(value.Value);
    }

    private static bool Contains(string? value, string search)
    {
        // Culture-aware, case-insensitive substring test in which a null value counts as no match.
        return value?.Contains(search, StringComparison.CurrentCultureIgnoreCase) ?? false;
    }

    /// <summary>
    /// Status filter choices shown in the select bar. Each value except All maps to a predicate in
    /// GetFilteredNotifications; All adds none.
    /// </summary>
    private enum NotificationStatusFilter
    {
        All,
        Unread,
        Active,
        History,
        Remote
    }

    /// <summary>
    /// Kind filter choices shown in the select bar. Each value except All keeps only the matching
    /// notification kind; All keeps every kind.
    /// </summary>
    private enum NotificationKindFilter
    {
        All,
        Notification,
        Reminder,
        Message,
        Alert
    }
}
