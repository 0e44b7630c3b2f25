#pragma warning disable 219, 612, 618
#nullable disable

namespace BrinoRex.App.Views
{
    #line default
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Components;
#nullable restore
#line 1 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
using BrinoRex.Core;

#line default
#line hidden
#nullable disable
#nullable restore
#line 2 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
using BrinoRex.Core.Settings;

#line default
#line hidden
#nullable disable
#nullable restore
#line 3 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
using BrinoRex.Blazor;

#line default
#line hidden
#nullable disable
#nullable restore
#line 4 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
using BrinoRex.App.Models;

#line default
#line hidden
#nullable disable
#nullable restore
#line 5 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line 6 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line 7 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line 8 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"

#line default
#line hidden
#nullable disable
#nullable restore
#line 9 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"

#line default
#line hidden
#nullable disable
    public partial class SxSettingsPage : ComponentBase, IDisposable
    {
        #pragma warning disable 1998
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sx-settings-page");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "sx-sidebar-detail-root");
            builder.AddAttribute(4, "style", "--sx-sidebar-width: " + (
#nullable restore
#line 48 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
_sidebarWidth.ToString(global::System.Globalization.CultureInfo.InvariantCulture)

#line default
#line hidden
#nullable disable
            ) + "rem");
#nullable restore
#line 49 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
             if (_isDragging)
            {

#line default
#line hidden
#nullable disable
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "sx-drag-overlay");
            builder.AddAttribute(7, "onmousemove", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 50 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
                                            OnDragging

#line default
#line hidden
#nullable disable
            ));
            builder.AddAttribute(8, "onmouseup", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 50 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
                                                                 StopDragging

#line default
#line hidden
#nullable disable
            ));
            builder.AddAttribute(9, "onmouseleave", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 50 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
                                                                                     StopDragging

#line default
#line hidden
#nullable disable
            ));
            builder.CloseElement();
#nullable restore
#line 51 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
            }

#line default
#line hidden
#nullable disable
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "sx-sidebar");
#nullable restore
#line 54 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
             if (SidebarHeader is not null)
            {

#line default
#line hidden
#nullable disable
#nullable restore
#line 56 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
                 builder.AddContent(12, SidebarHeader);

#line default
#line hidden
#nullable disable
#nullable restore
#line 57 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
                                    
            }

#line default
#line hidden
#nullable disable
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "sx-sidebar-scroll");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "sx-sidebar-cards");
#nullable restore
#line 59 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
                 foreach (var group in _groups)
                {

#line default
#line hidden
#nullable disable
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "sx-card " + (
#nullable restore
#line 60 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
                            _selectedGroupId == group.Id ? "active" : ""

#line default
#line hidden
#nullable disable
            ));
            builder.AddAttribute(19, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => SelectGroup(group.Id)));
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "sx-card-header");
            builder.OpenElement(22, "i");
            builder.AddAttribute(23, "class", 
#nullable restore
#line 62 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
                      group.Icon

#line default
#line hidden
#nullable disable
            );
            builder.CloseElement();
            builder.AddMarkupContent(24, "\n                                ");
            builder.OpenElement(25, "span");
            builder.AddContent(26, 
#nullable restore
#line 63 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
                      L[group.TitleKey]

#line default
#line hidden
#nullable disable
            );
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
#nullable restore
#line 65 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
                }

#line default
#line hidden
#nullable disable
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n\n        \n        ");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "sx-splitter " + (
#nullable restore
#line 71 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
                         _isDragging ? "dragging" : ""

#line default
#line hidden
#nullable disable
            ));
            builder.AddAttribute(30, "onmousedown", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, 
#nullable restore
#line 71 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
                                                                                   StartDragging

#line default
#line hidden
#nullable disable
            ));
            builder.CloseElement();
            builder.AddMarkupContent(31, "\n\n        \n        ");
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "sx-detail-content");
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "class", "sx-detail-scroll");
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "sx-scroll");
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "class", "sx-layout-centered");
#nullable restore
#line 77 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
                 if (_selectedGroupId is null)
                {
                    foreach (var group in _groups)
                    {
                        RenderGroup(group);
                    }
                }
                else
                {
                    var g = _groups.FirstOrDefault(x => x.Id == _selectedGroupId);
                    if (g is not null) RenderGroup(g);
                }

                void RenderGroup(SettingsGroupDefinition group)
                {
                    builder.OpenElement(40, "div");
                    builder.AddAttribute(41, "class", "sx-card");
                    builder.OpenElement(42, "div");
                    builder.AddAttribute(43, "class", "sx-card-header");
                    builder.OpenElement(44, "i");
                    builder.AddAttribute(45, "class", group.Icon);
                    builder.CloseElement();
                    builder.AddMarkupContent(46, "\n            ");
                    builder.OpenElement(47, "span");
                    builder.AddContent(48, L[group.TitleKey]);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(49, "\n        ");
                    builder.OpenElement(50, "div");
                    builder.AddAttribute(51, "class", "sx-card-body");
                    foreach (var item in group.Items)
                    {
                        builder.OpenElement(52, "div");
                        builder.AddAttribute(53, "class", "sx-settings-row");
                        builder.OpenElement(54, "div");
                        builder.AddAttribute(55, "class", "sx-settings-label");
                        builder.OpenElement(56, "div");
                        builder.AddAttribute(57, "class", "sx-settings-title");
                        builder.OpenElement(58, "i");
                        builder.AddAttribute(59, "class", item.Icon);
                        builder.AddAttribute(60, "style", "margin-right: 0.5rem; opacity: 0.7;");
                        builder.CloseElement();
                        builder.AddMarkupContent(61, "\n                            ");
                        builder.AddContent(62, L[item.TitleKey]);
                        builder.CloseElement();
                        if (!string.IsNullOrEmpty(item.DescriptionKey))
                        {
                            builder.OpenElement(63, "div");
                            builder.AddAttribute(64, "class", "sx-settings-desc");
                            builder.AddContent(65, L[item.DescriptionKey]);
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        if (ItemTemplate is not null)
                        {
                            builder.AddContent(66, ItemTemplate(new SettingsItemContext(group, item)));
                        }
                        builder.CloseElement();
                        if (item != group.Items[group.Items.Count - 1])
                        {
                            builder.AddMarkupContent(67, "<div class=\"sx-settings-divider\"></div>");
                        }
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                }

#line default
#line hidden
#nullable disable
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        #pragma warning restore 1998
#nullable restore
#line 99 "C:\Projects\Radarr.UI\src\BrinoRex.App\Views\SxSettingsPage.razor"
      

    [Parameter]
    public required IBrinoRexLocalizer L { get; set; }

    [Parameter] public RenderFragment? SidebarHeader { get; set; }
    [Parameter] public RenderFragment<SettingsItemContext>? ItemTemplate { get; set; }
    [Parameter] public EventCallback OnBack { get; set; }

    [Inject] private IUserPreferences Prefs { get; set; } = null!;
    [Inject] private IEnumerable<ISettingsGroupProvider> Providers { get; set; } = null!;

    private string? _selectedGroupId;
    private bool _isDragging;
    private List<SettingsGroupDefinition> _groups = [];
    private double _sidebarWidth = 18; // rem

    protected override void OnInitialized()
    {
        _sidebarWidth = Prefs.Get<double>("sx_settings_sidebar_width", 18.0);
        _groups = Providers.OrderBy(p => p.Order).SelectMany(p => p.GetGroups()).ToList();
    }

    private void SelectGroup(string id)
    {
        _selectedGroupId = _selectedGroupId == id ? null : id;
    }


    private void StartDragging(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
    {
        _isDragging = true;
    }

    private void StopDragging()
    {
        if (_isDragging)
        {
            _isDragging = false;
            Prefs.Set("sx_settings_sidebar_width", _sidebarWidth);
        }
    }

    private void OnDragging(Microsoft.AspNetCore.Components.Web.MouseEventArgs e)
    {
        if (!_isDragging) return;
        
        // Update width based on mouse position
        var newWidth = e.ClientX / 16.0; // px to rem
        if (newWidth > 15 && newWidth < 40)
        {
            _sidebarWidth = newWidth;
            StateHasChanged();
        }
    }

    public void Dispose() { }

    #line default
    #line hidden
#nullable disable
    }
}
#pragma warning restore 1591
