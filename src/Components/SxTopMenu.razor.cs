/*
 * Draws a hamburger button that opens a dropdown panel of display settings, built directly with
 * RenderTreeBuilder. The panel holds theme-mode pills, a primary-colour submenu, a language
 * submenu, a font-size stepper, the caller's ChildContent, extra navigation links and a sign-out
 * entry. BuildRenderTree calls the Render helpers in a fixed order, and all of them draw from one
 * shared range of sequence numbers, 0 to 160. Four private flags control what is shown: _isOpen
 * gates the whole panel, and the other three each gate a submenu. Choices are written through
 * Theme, Locale and AppSettings, and page changes go through Go, which skips the current path.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using BrinoRex.App.Models;
using BrinoRex.Core;
using BrinoRex.Core.Services;

namespace BrinoRex.App.Components;

/// <summary>
/// Has no markup file of its own, so every element, attribute and handler below is emitted by hand.
/// </summary>
public class SxTopMenu : ComponentBase
{
    /// <summary>
    /// Secondary mode adds the Back and Home items at the top of the panel. Root mode allows the
    /// sign-out item at the bottom.
    /// </summary>
    [Parameter] public MenuMode Mode { get; set; } = MenuMode.Root;
    [Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>
    /// Supplies every visible label through its indexer. GetColorTooltip also reads its CultureName
    /// and calls GetIn to fetch English names.
    /// </summary>
    [Parameter] public required IBrinoRexLocalizer L { get; set; }
    [Parameter] public required IThemeState Theme { get; set; }
    [Parameter] public required ILocaleState Locale { get; set; }
    /// <summary>
    /// When false, any AdditionalItems entry marked RequiresExperimental is skipped entirely.
    /// </summary>
    [Parameter] public bool ShowExperimental { get; set; } = false;
    /// <summary>
    /// When null, the Personalize entry navigates to "/settings/theme".
    /// </summary>
    [Parameter] public string? ThemeEditorPath { get; set; }
    /// <summary>
    /// Compared with item hrefs by IsCurrent. With the default empty string, only an empty href
    /// counts as current.
    /// </summary>
    [Parameter] public string CurrentPath { get; set; } = "";
    [Parameter] public IReadOnlyList<MenuItemDefinition> AdditionalItems { get; set; } = Array.Empty<MenuItemDefinition>();
    /// <summary>
    /// Defaults to the static two-entry DefaultLanguages list declared at the end of the class.
    /// </summary>
    [Parameter] public IReadOnlyList<LanguageOption> Languages { get; set; } = DefaultLanguages;
    [Parameter] public bool ShowSignOut { get; set; } = true;
    /// <summary>
    /// OnBack, OnHome and OnSignOut are started without being awaited, and the panel is closed
    /// straight away rather than after the parent finishes.
    /// </summary>
    [Parameter] public EventCallback OnBack { get; set; }
    [Parameter] public EventCallback OnHome { get; set; }
    [Parameter] public EventCallback OnSignOut { get; set; }

    /// <summary>
    /// Used only by ChangeFontScale, to turn off automatic font scaling once the user picks a size
    /// by hand.
    /// </summary>
    [Inject] private IAppSettingsService AppSettings { get; set; } = default!;
    [Inject] private NavigationManager Navigation { get; set; } = default!;

    /// <summary>
    /// Case-insensitive ordinal match, so "/Settings" counts as current when CurrentPath is
    /// "/settings".
    /// </summary>
    private bool IsCurrent(string path) => string.Equals(CurrentPath, path, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// While false, neither the overlay nor the dropdown is emitted.
    /// </summary>
    private bool _isOpen;
    /// <summary>
    /// The submenu flags keep their values after the panel closes. ToggleMenu clears them when the
    /// panel opens again.
    /// </summary>
    private bool _isThemeOpen;
    private bool _isLangOpen;
    private bool _isFontOpen;
    
    private ElementReference _menuContainer;
    private ElementReference _dropdown;

    /// <summary>
    /// Blazor diffs elements by sequence number, so each emitting call keeps a literal number that
    /// rises with its position in the code. The helpers fill the gaps between 2 and 144, so they
    /// must stay in this call order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sx-topmenu");
        builder.AddElementReferenceCapture(2, value => _menuContainer = value);

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "sx-topmenu-btn");
        builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenu));
        builder.AddAttribute(7, "aria-label", "Menu");
        builder.AddMarkupContent(8, "<i class=\"fa-solid fa-bars\"></i>");
        builder.CloseElement();

        // The overlay is drawn before the dropdown. Clicking it closes the menu.
        if (_isOpen)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "sx-topmenu-overlay");
            builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseMenu));
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n        ");

            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "sx-topmenu-dropdown");
            // Stops a click inside the dropdown from bubbling past it to the enclosing elements.
            builder.AddEventStopPropagationAttribute(15, "onclick", true);
            builder.AddElementReferenceCapture(16, value => _dropdown = value);

            RenderNavigationItems(builder);
            RenderThemeModes(builder);
            RenderColorMenu(builder);
            RenderLanguageMenu(builder);
            RenderFontMenu(builder);

            // Numbers 144 and 145 follow the 17–143 block used by the helpers, so caller content
            // always sits after the font stepper and before the extra links.
            builder.AddMarkupContent(144, "<div class=\"sx-topmenu-divider\"></div>\n\n            ");
            builder.AddContent(145, ChildContent);

            RenderAdditionalItems(builder);
            RenderSignOut(builder);

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void RenderNavigationItems(RenderTreeBuilder builder)
    {
        // Back and Home exist only in Secondary mode. In Root mode this helper emits nothing.
        if (Mode != MenuMode.Secondary) return;

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "sx-topmenu-item");
        // _isOpen is cleared right after OnBack starts, so the panel disappears in the re-render
        // after the click, whatever the parent does.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OnBack.InvokeAsync(); _isOpen = false; }));
        builder.AddMarkupContent(20, "<i class=\"fa-solid fa-chevron-left\"></i>\n                    ");
        builder.OpenElement(21, "span");
        builder.AddContent(22, L["Menu.Back"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n                ");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "sx-topmenu-item");
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleHomeClick));
        builder.AddMarkupContent(27, "<i class=\"fa-solid fa-house\"></i>\n                    ");
        builder.OpenElement(28, "span");
        builder.AddContent(29, L["Menu.Home"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n                <div class=\"sx-topmenu-divider\"></div>");
    }

    /// <summary>
    /// Draws a non-clickable heading, then three pills. A pill gets the "active" class only when
    /// Theme.Mode equals its value; an inactive pill keeps a trailing space, as in "sx-mode-pill ".
    /// </summary>
    private void RenderThemeModes(RenderTreeBuilder builder)
    {
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "sx-topmenu-item no-hover");
        builder.AddMarkupContent(33, "<i class=\"fa-solid fa-circle-half-stroke\"></i>\n                ");
        builder.OpenElement(34, "span");
        builder.AddContent(35, L["Menu.ThemeMode"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(36, "\n            ");

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "sx-theme-modes");

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "sx-mode-pill " + (Theme.Mode == ThemeMode.Light ? "active" : ""));
        // SetThemeMode applies the mode and closes the whole panel, not just this section.
        builder.AddAttribute(41, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThemeMode(ThemeMode.Light)));
        builder.AddMarkupContent(42, "<i class=\"fa-solid fa-sun\"></i>\n                    ");
        builder.OpenElement(43, "span");
        builder.AddContent(44, L["Menu.Light"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(45, "\n                ");

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "sx-mode-pill " + (Theme.Mode == ThemeMode.Dark ? "active" : ""));
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThemeMode(ThemeMode.Dark)));
        builder.AddMarkupContent(49, "<i class=\"fa-solid fa-moon\"></i>\n                    ");
        builder.OpenElement(50, "span");
        builder.AddContent(51, L["Menu.Dark"]);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(52, "\n                ");

        builder.OpenElement(53, "div");
        builder.AddAttribute(54, "class", "sx-mode-pill " + (Theme.Mode == ThemeMode.Auto ? "active" : ""));
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThemeMode(ThemeMode.Auto)));
        builder.AddMarkupContent(56, "<i class=\"fa-solid fa-desktop\"></i>\n                    ");
        builder.OpenElement(57, "span");
        builder.AddContent(58, L["Menu.Auto"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(59, "\n\n            <div class=\"sx-topmenu-divider\"></div>\n\n            \n            ");
    }

    /// <summary>
    /// The header row shows the current seed as a dot, with a tooltip from GetColorTooltip.
    /// Clicking the header only flips _isThemeOpen and leaves the panel open.
    /// </summary>
    private void RenderColorMenu(RenderTreeBuilder builder)
    {
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "sx-topmenu-item has-submenu " + (_isThemeOpen ? "open" : ""));
        builder.AddAttribute(62, "data-sx-tooltip", GetColorTooltip(Theme.PrimarySeedHex));
        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isThemeOpen = !_isThemeOpen; }));
        builder.AddMarkupContent(64, "<i class=\"fa-solid fa-palette\"></i>\n                ");
        builder.OpenElement(65, "span");
        builder.AddContent(66, L["Menu.ThemeColor"]);
        builder.CloseElement();
        builder.AddMarkupContent(67, "\n                ");
        builder.OpenElement(68, "div");
        builder.AddAttribute(69, "class", "color-dot");
        builder.AddAttribute(70, "style", "background-color: " + Theme.PrimarySeedHex + "; margin: 0 0.5rem; flex-shrink: 0;");
        builder.CloseElement();
        builder.AddMarkupContent(71, "\n                <i class=\"fa-solid fa-chevron-right submenu-arrow\"></i>");
        builder.CloseElement();

        // When the submenu is collapsed, none of the sequence numbers 72–101 are emitted.
        if (!_isThemeOpen) return;

        builder.OpenElement(72, "div");
        builder.AddAttribute(73, "class", "sx-submenu");

        // Each basic swatch is marked active by a case-insensitive hex match, so "#ff0000" matches
        // a seed of "#FF0000".
        foreach (var color in SxPalettes.Basic)
        {
            builder.OpenElement(74, "div");
            builder.AddAttribute(75, "class", "sx-topmenu-item mini " + (Theme.PrimarySeedHex.Equals(color.Hex, StringComparison.OrdinalIgnoreCase) ? "active" : ""));
            builder.AddAttribute(76, "data-sx-tooltip", GetColorTooltip(color.Hex));
            // Each loop iteration has its own color variable, so every swatch's lambda keeps its
            // own hex and name key.
            builder.AddAttribute(77, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThemeColor(color.Hex, color.NameKey)));
            builder.OpenElement(78, "div");
            builder.AddAttribute(79, "class", "color-dot");
            builder.AddAttribute(80, "style", "background-color: " + color.Hex);
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n                            ");
            builder.OpenElement(82, "span");
            builder.AddContent(83, L[color.NameKey]);
            builder.CloseElement();
            builder.CloseElement();
        }

        // Recent colours that already appear in the basic palette are dropped so no swatch is
        // shown twice; of the rest, at most three are shown, in the order Theme.RecentColors gives
        // them. With none left, the divider at 84 is not drawn either.
        var recentColors = Theme.RecentColors
            .Where(c => !SxPalettes.Basic.Any(p => p.Hex.Equals(c, StringComparison.OrdinalIgnoreCase)))
            .Take(3)
            .ToList();

        if (recentColors.Count > 0)
        {
            builder.AddMarkupContent(84, "<div class=\"sx-submenu-divider\"></div>");
            foreach (var hex in recentColors)
            {
                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "class", "sx-topmenu-item mini " + (Theme.PrimarySeedHex.Equals(hex, StringComparison.OrdinalIgnoreCase) ? "active" : ""));
                builder.AddAttribute(87, "data-sx-tooltip", GetColorTooltip(hex));
                // Recent colours have no palette entry, so they are stored under the
                // "Color_Name_Custom" key, and their row label is the raw hex.
                builder.AddAttribute(88, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetThemeColor(hex, "Color_Name_Custom")));
                builder.OpenElement(89, "div");
                builder.AddAttribute(90, "class", "color-dot");
                builder.AddAttribute(91, "style", "background-color: " + hex);
                builder.CloseElement();
                builder.AddMarkupContent(92, "\n                                ");
                builder.OpenElement(93, "span");
                builder.AddContent(94, hex);
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.AddMarkupContent(95, "<div class=\"sx-submenu-divider\"></div>\n                    ");
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "sx-topmenu-item mini");
        // Go closes the panel only if the target differs from CurrentPath. Clicking this while
        // already on the editor page leaves the panel open.
        builder.AddAttribute(98, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(ThemeEditorPath ?? "/settings/theme")));
        builder.AddMarkupContent(99, "<i class=\"fa-solid fa-wand-magic-sparkles\"></i>\n                        ");
        builder.OpenElement(100, "span");
        builder.AddContent(101, L["Menu.Personalize"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Works like the colour submenu: clicking the header toggles _isLangOpen, and the list is
    /// emitted only while it is open.
    /// </summary>
    private void RenderLanguageMenu(RenderTreeBuilder builder)
    {
        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "sx-topmenu-item has-submenu " + (_isLangOpen ? "open" : ""));
        builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isLangOpen = !_isLangOpen; }));
        builder.AddMarkupContent(105, "<i class=\"fa-solid fa-language\"></i>\n                ");
        builder.OpenElement(106, "span");
        builder.AddContent(107, L["Menu.Language"]);
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n                <i class=\"fa-solid fa-chevron-right submenu-arrow\"></i>");
        builder.CloseElement();

        if (!_isLangOpen) return;

        builder.OpenElement(109, "div");
        builder.AddAttribute(110, "class", "sx-submenu");
        foreach (var lang in Languages)
        {
            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "sx-topmenu-item mini");
            builder.AddAttribute(113, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetLanguage(lang.CultureName)));
            builder.OpenElement(114, "i");
            // Every row has the check icon, hidden with "invisible" unless Locale.CultureName
            // equals the option exactly. This comparison is case-sensitive, unlike the path
            // checks.
            builder.AddAttribute(115, "class", "fa-solid fa-check " + (Locale.CultureName == lang.CultureName ? "" : "invisible"));
            builder.CloseElement();
            builder.AddMarkupContent(116, "\n                            ");
            builder.OpenElement(117, "span");
            builder.AddContent(118, lang.NativeName);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    /// <summary>
    /// Font-size stepper. The buttons change the scale by 0.1 and leave the panel open, so the user
    /// can press them repeatedly.
    /// </summary>
    private void RenderFontMenu(RenderTreeBuilder builder)
    {
        builder.OpenElement(119, "div");
        builder.AddAttribute(120, "class", "sx-topmenu-item has-submenu " + (_isFontOpen ? "open" : ""));
        builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isFontOpen = !_isFontOpen; }));
        builder.AddMarkupContent(122, "<i class=\"fa-solid fa-font\"></i>\n                ");
        builder.OpenElement(123, "span");
        builder.AddContent(124, L["Menu.FontSize"]);
        builder.CloseElement();
        builder.AddMarkupContent(125, "\n                <i class=\"fa-solid fa-chevron-right submenu-arrow\"></i>");
        builder.CloseElement();

        if (!_isFontOpen) return;

        builder.OpenElement(126, "div");
        builder.AddAttribute(127, "class", "sx-submenu font-scale-row");

        builder.OpenElement(128, "button");
        builder.AddAttribute(129, "type", "button");
        builder.AddAttribute(130, "class", "btn-icon");
        builder.AddAttribute(131, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeFontScale(-0.1)));
        builder.AddContent(132, "-");
        builder.CloseElement();
        builder.AddMarkupContent(133, "\n                    ");

        builder.OpenElement(134, "span");
        builder.AddAttribute(135, "class", "scale-val");
        // Shows the scale as a rounded percentage. A FontScale of 1.1 displays as "110%", and a
        // drifted sum such as 0.9999999 displays as "100%".
        builder.AddContent(136, Math.Round(Theme.FontScale * 100d));
        builder.AddContent(137, "%");
        builder.CloseElement();
        builder.AddMarkupContent(138, "\n                    ");

        builder.OpenElement(139, "button");
        builder.AddAttribute(140, "type", "button");
        builder.AddAttribute(141, "class", "btn-icon");
        builder.AddAttribute(142, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeFontScale(0.1)));
        builder.AddContent(143, "+");
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Emitted after ChildContent. Items that need experimental mode are skipped when
    /// ShowExperimental is false.
    /// </summary>
    private void RenderAdditionalItems(RenderTreeBuilder builder)
    {
        foreach (var item in AdditionalItems)
        {
            if (item.RequiresExperimental && !ShowExperimental) continue;

            builder.OpenElement(146, "div");
            // The current page's entry gets the "disabled" class. Go also ignores clicks on it, so
            // it neither navigates nor closes the panel.
            builder.AddAttribute(147, "class", "sx-topmenu-item " + (IsCurrent(item.Href) ? "disabled" : ""));
            builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Go(item.Href)));
            builder.OpenElement(149, "i");
            // The item's Icon string is used as the whole class attribute of the icon element.
            builder.AddAttribute(150, "class", item.Icon);
            builder.CloseElement();
            builder.AddMarkupContent(151, "\n                    ");
            builder.OpenElement(152, "span");
            builder.AddContent(153, item.Label);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void RenderSignOut(RenderTreeBuilder builder)
    {
        // Shown only in Root mode with ShowSignOut true, so a Secondary menu never offers
        // sign-out.
        if (Mode != MenuMode.Root || !ShowSignOut) return;

        builder.AddMarkupContent(154, "<div class=\"sx-topmenu-divider\"></div>\n                ");
        builder.OpenElement(155, "div");
        builder.AddAttribute(156, "class", "sx-topmenu-item");
        builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { OnSignOut.InvokeAsync(); _isOpen = false; }));
        builder.AddMarkupContent(158, "<i class=\"fa-solid fa-right-from-bracket\"></i>\n                    ");
        builder.OpenElement(159, "span");
        builder.AddContent(160, L["Menu.SignOut"]);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Opening the panel clears all three submenu flags, so it always starts with every submenu
    /// collapsed, even if one was open when it last closed.
    /// </summary>
    private void ToggleMenu() 
    { 
        _isOpen = !_isOpen; 
        if (_isOpen) _isThemeOpen = _isLangOpen = _isFontOpen = false; 
    }
    /// <summary>
    /// Leaves the submenu flags as they are. ToggleMenu resets them on the next open.
    /// </summary>
    private void CloseMenu() 
    { 
        _isOpen = false; 
    }
    private void SetThemeMode(ThemeMode mode) { Theme.SetMode(mode); _isOpen = false; }
    /// <summary>
    /// Sets the seed before the name key, then closes the panel.
    /// </summary>
    private void SetThemeColor(string hex, string nameKey) { Theme.SetPrimarySeedHex(hex, true); Theme.SetPrimaryName(nameKey); _isOpen = false; }
    private void SetLanguage(string lang) { Locale.SetCulture(lang); _isOpen = false; }
    /// <summary>
    /// Turns automatic scaling off first, then passes current + delta without any bound. From 1.0,
    /// pressing "-" twice asks SetFontScale for 0.8, and any limit is left to that method.
    /// </summary>
    private void ChangeFontScale(double delta) { AppSettings.AutoFontScale = false; Theme.SetFontScale(Theme.FontScale + delta); }
    /// <summary>
    /// Starts OnHome without awaiting it, then closes the panel, the same pattern as Back.
    /// </summary>
    private void HandleHomeClick() { OnHome.InvokeAsync(); _isOpen = false; }

    private void Go(string href)
    {
        // A click on the current page returns here, before navigation and before the panel is
        // closed.
        if (IsCurrent(href)) return;
        Navigation.NavigateTo(href);
        _isOpen = false;
    }

    /// <summary>
    /// Searches the Basic, Material, Brand and X11 palettes in that order, and the first
    /// case-insensitive hex match wins. With no match, the result is the localized custom label
    /// plus the hex in parentheses.
    /// </summary>
    private string GetColorTooltip(string hex)
    {
        var color = SxPalettes.Basic.Concat(SxPalettes.Material)
                                    .Concat(SxPalettes.Brand)
                                    .Concat(SxPalettes.X11)
                                    .FirstOrDefault(p => p.Hex.Equals(hex, StringComparison.OrdinalIgnoreCase));

        if (color is null)
        {
            return $"{L["Color_Name_Custom"]} ({hex})";
        }

        var currentName = L[color.NameKey];
        // Any culture starting with "en", such as "en-GB", gets just the localized name, with no
        // English name added.
        if (L.CultureName.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            return currentName;

        var enName = L.GetIn(color.NameKey, "en-US");
        // For other cultures, the English name is added only when it differs from the localized
        // one. This avoids repeats such as "Red (Red)".
        if (string.Equals(currentName, enName, StringComparison.OrdinalIgnoreCase))
            return currentName;

        return $"{currentName} ({enName})";
    }

    /// <summary>
    /// Supplies the default Languages list with two options. This file reads only CultureName and
    /// NativeName from each entry.
    /// </summary>
    private static readonly IReadOnlyList<LanguageOption> DefaultLanguages = new[] { new LanguageOption("en-US", "English", "en"), new LanguageOption("zh-CN", "简体中文", "zh") };

    /// <summary>
    /// Read only by RenderNavigationItems and RenderSignOut.
    /// </summary>
    public enum MenuMode { Root, Secondary }
}
