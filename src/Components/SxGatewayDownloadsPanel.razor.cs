using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.AI.Abstractions;
using BrinoRex.Blazor.Components;
using BrinoRex.Identity;
using System.Text.Json;
using System.Text.Json.Serialization;
using BrinoRex.Sync;

#nullable enable

namespace BrinoRex.App.Components;

/// <summary>
/// Admin panel that lists gateway release packages. It holds no state of its own: loading, error
/// and manifest data all come from the model that SxModelHost supplies, so the markup only branches
/// on that model.
/// </summary>
public class SxGatewayDownloadsPanel : LocalizedComponentBase
{
    /// <summary>
    /// Passed straight to SxModelHost to pick the model instance. The default applies when a page
    /// places the panel without setting a key.
    /// </summary>
    [Parameter] public string ModelKey { get; set; } = "gateway-downloads";

    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<global::BrinoRex.Blazor.Components.SxModelHost<SxGatewayDownloadsPanelModel>>(0);
        __builder.AddComponentParameter(1, "ModelKey", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ModelKey));
        // Everything below is the host's child content and is rebuilt from the model each time the
        // host renders. Read state only through the model argument, not through captured fields.
        __builder.AddAttribute(2, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment<SxGatewayDownloadsPanelModel>)((model) => (__builder2) => {
__builder2.OpenElement(3, "div");
__builder2.AddAttribute(4, "class", "sx-gateway-downloads");
__builder2.AddAttribute(5, "brinorex-app");
__builder2.OpenElement(6, "div");
__builder2.AddAttribute(7, "class", "sx-gateway-downloads__toolbar");
__builder2.AddAttribute(8, "brinorex-app");
__builder2.OpenElement(9, "div");
__builder2.AddAttribute(10, "class", "sx-gateway-downloads__summary");
__builder2.AddAttribute(11, "brinorex-app");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxIcon>(12);
__builder2.AddComponentParameter(13, "Name", "network-wired");
__builder2.AddComponentParameter(14, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.IconSize>(global::BrinoRex.Blazor.Components.IconSize.Sm));
__builder2.CloseComponent();
__builder2.AddMarkupContent(15, "\n                    ");
__builder2.OpenElement(16, "div");
__builder2.AddAttribute(17, "brinorex-app");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(18);
__builder2.AddComponentParameter(19, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Body));
__builder2.AddAttribute(20, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(21, L["GatewayDownloads.Title"]);
}
));
__builder2.CloseComponent();
__builder2.AddMarkupContent(22, "\n                        ");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(23);
__builder2.AddComponentParameter(24, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
__builder2.AddComponentParameter(25, "Class", "sx-text-muted");
__builder2.AddAttribute(26, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(27, L["GatewayDownloads.Subtitle"]);
}
));
__builder2.CloseComponent();
__builder2.CloseElement();
__builder2.CloseElement();
__builder2.AddMarkupContent(28, "\n                ");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxButton>(29);
__builder2.AddComponentParameter(30, "Appearance", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ButtonAppearance>(global::BrinoRex.Blazor.Components.ButtonAppearance.Secondary));
__builder2.AddComponentParameter(31, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ControlSize>(global::BrinoRex.Blazor.Components.ControlSize.Small));
__builder2.AddComponentParameter(32, "IconStart", "arrows-rotate");
// The refresh button's spinner is tied to the same Loading flag that picks the state branch below,
// so the button and the body change together.
__builder2.AddComponentParameter(33, "Loading", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(model.Loading));
// Refresh is only requested here. The model updates Loading, Error and Manifest, and the host
// re-renders with the new values.
__builder2.AddComponentParameter(34, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => model.RefreshAsync())));
__builder2.AddAttribute(35, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(36, L["GatewayDownloads.Refresh"]);
}
));
__builder2.CloseComponent();
__builder2.CloseElement();
// The branches are checked in a fixed order: loading, then error, then empty, then the manifest.
// While a load is running, a stale error or manifest stays hidden. An error always takes
// precedence over an empty result. Reordering these checks changes which state the user sees when
// more than one flag is set.
if (model.Loading)
{
__builder2.OpenElement(37, "div");
__builder2.AddAttribute(38, "class", "sx-gateway-downloads__state");
__builder2.AddAttribute(39, "brinorex-app");
__builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxProgressRing>(40);
__builder2.AddComponentParameter(41, "Size", "ControlSize.Small");
__builder2.CloseComponent();
__builder2.AddMarkupContent(42, "\n                    ");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(43);
__builder2.AddComponentParameter(44, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
__builder2.AddAttribute(45, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(46, L["GatewayDownloads.Loading"]);
}
));
__builder2.CloseComponent();
__builder2.CloseElement();
}
else if (!string.IsNullOrWhiteSpace(model.Error))
{
__builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxMessageBar>(47);
__builder2.AddComponentParameter(48, "Intent", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.MessageIntent>(global::BrinoRex.Blazor.Components.MessageIntent.Error));
__builder2.AddAttribute(49, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
// Error doubles as a code. The exact, case-sensitive value "not-published" selects its own
// message. Any other non-blank value is shown as a load failure with ErrorDetail, and a null
// detail becomes an empty string so the localized format still gets an argument.
__builder3.AddContent(50, string.Equals(model.Error, "not-published", global::System.StringComparison.Ordinal) ? L["GatewayDownloads.Error.NotPublished"] : L["GatewayDownloads.Error.LoadFailed", model.ErrorDetail ?? ""]);
}
));
__builder2.CloseComponent();
// The publish hint below appears under every error, not only the not-published one, because it
// sits outside the ternary above.
__builder2.AddMarkupContent(51, "\n                ");
__builder2.OpenElement(52, "div");
__builder2.AddAttribute(53, "class", "sx-gateway-downloads__empty");
__builder2.AddAttribute(54, "brinorex-app");
__builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxIcon>(55);
__builder2.AddComponentParameter(56, "Name", "file-circle-question");
__builder2.AddComponentParameter(57, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.IconSize>(global::BrinoRex.Blazor.Components.IconSize.Xl));
__builder2.CloseComponent();
__builder2.AddMarkupContent(58, "\n                    ");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(59);
__builder2.AddComponentParameter(60, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Body));
__builder2.AddAttribute(61, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(62, L["GatewayDownloads.NoManifest"]);
}
));
__builder2.CloseComponent();
__builder2.AddMarkupContent(63, "\n                    ");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(64);
__builder2.AddComponentParameter(65, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
__builder2.AddComponentParameter(66, "Class", "sx-text-muted");
__builder2.AddAttribute(67, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
// The hint is split into Before and After text around literal markup, so translations must leave
// room for the command in the middle and the file name at the end.
__builder3.AddContent(68, L["GatewayDownloads.NoManifestHint.Before"]);
__builder3.AddContent(69, " ");
// The command and the manifest file name are fixed markup, not localized strings. The same text
// appears in every language.
__builder3.AddMarkupContent(70, "<code brinorex-app>nx publish gateway build</code>");
__builder3.AddContent(71, L["GatewayDownloads.NoManifestHint.After"]);
__builder3.AddContent(72, " ");
// The trailing period and line break are part of this literal markup, not of the After string.
__builder3.AddMarkupContent(73, "<code brinorex-app>gateway-release-manifest.json</code>.\n                    ");
}
));
__builder2.CloseComponent();
__builder2.CloseElement();
}
else if (!model.HasArtifacts || model.Manifest is null)
{
__builder2.OpenElement(74, "div");
__builder2.AddAttribute(75, "class", "sx-gateway-downloads__empty");
__builder2.AddAttribute(76, "brinorex-app");
__builder2.OpenComponent<global::BrinoRex.Blazor.Components.SxIcon>(77);
__builder2.AddComponentParameter(78, "Name", "box-open");
__builder2.AddComponentParameter(79, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.IconSize>(global::BrinoRex.Blazor.Components.IconSize.Xl));
__builder2.CloseComponent();
__builder2.AddMarkupContent(80, "\n                    ");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(81);
__builder2.AddComponentParameter(82, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Body));
__builder2.AddAttribute(83, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(84, L["GatewayDownloads.Empty"]);
}
));
__builder2.CloseComponent();
__builder2.AddMarkupContent(85, "\n                    ");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(86);
__builder2.AddComponentParameter(87, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
__builder2.AddComponentParameter(88, "Class", "sx-text-muted");
__builder2.AddAttribute(89, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(90, L["GatewayDownloads.EmptyHint"]);
}
));
__builder2.CloseComponent();
__builder2.CloseElement();
}
else
{
__builder2.OpenElement(91, "section");
__builder2.AddAttribute(92, "class", "sx-gateway-downloads__manifest");
// The summary section gets a localized accessible name because its metrics have no heading of
// their own.
__builder2.AddAttribute(93, "aria-label", L["GatewayDownloads.ManifestSummary"]);
__builder2.AddAttribute(94, "brinorex-app");
__builder2.OpenElement(95, "div");
__builder2.AddAttribute(96, "class", "sx-gateway-downloads__metric");
__builder2.AddAttribute(97, "brinorex-app");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(98);
__builder2.AddComponentParameter(99, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
__builder2.AddAttribute(100, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(101, L["GatewayDownloads.Version"]);
}
));
__builder2.CloseComponent();
__builder2.AddMarkupContent(102, "\n                        ");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(103);
__builder2.AddComponentParameter(104, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.BodyMedium));
__builder2.AddAttribute(105, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
// Version and Channel are written as given by the manifest, with no formatting.
__builder3.AddContent(106, model.Manifest.Version);
}
));
__builder2.CloseComponent();
__builder2.CloseElement();
__builder2.AddMarkupContent(107, "\n                    ");
__builder2.OpenElement(108, "div");
__builder2.AddAttribute(109, "class", "sx-gateway-downloads__metric");
__builder2.AddAttribute(110, "brinorex-app");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(111);
__builder2.AddComponentParameter(112, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
__builder2.AddAttribute(113, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(114, L["GatewayDownloads.Channel"]);
}
));
__builder2.CloseComponent();
__builder2.AddMarkupContent(115, "\n                        ");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxBadge>(116);
__builder2.AddComponentParameter(117, "Appearance", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.BadgeAppearance>(global::BrinoRex.Blazor.Components.BadgeAppearance.Neutral));
__builder2.AddAttribute(118, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(119, model.Manifest.Channel);
}
));
__builder2.CloseComponent();
__builder2.CloseElement();
__builder2.AddMarkupContent(120, "\n                    ");
__builder2.OpenElement(121, "div");
__builder2.AddAttribute(122, "class", "sx-gateway-downloads__metric");
__builder2.AddAttribute(123, "brinorex-app");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(124);
__builder2.AddComponentParameter(125, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
__builder2.AddAttribute(126, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(127, L["GatewayDownloads.PrimaryPackages"]);
}
));
__builder2.CloseComponent();
__builder2.AddMarkupContent(128, "\n                        ");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(129);
__builder2.AddComponentParameter(130, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.BodyMedium));
__builder2.AddAttribute(131, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
// The count comes from the model, not from the groups. It can differ from the per-group badges,
// which count every artifact including support files.
__builder3.AddContent(132, model.PrimaryArtifactCount);
}
));
__builder2.CloseComponent();
__builder2.CloseElement();
__builder2.AddMarkupContent(133, "\n                    ");
__builder2.OpenElement(134, "div");
__builder2.AddAttribute(135, "class", "sx-gateway-downloads__metric");
__builder2.AddAttribute(136, "brinorex-app");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(137);
__builder2.AddComponentParameter(138, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
__builder2.AddAttribute(139, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(140, L["GatewayDownloads.Generated"]);
}
));
__builder2.CloseComponent();
__builder2.AddMarkupContent(141, "\n                        ");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(142);
__builder2.AddComponentParameter(143, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Body));
__builder2.AddAttribute(144, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
// Formatting of the creation time is left to the model's static helper, so the display format is
// controlled in one place.
__builder3.AddContent(145, SxGatewayDownloadsPanelModel.FormatTimestamp(model.Manifest.CreatedAtUtc));
}
));
__builder2.CloseComponent();
__builder2.CloseElement();
__builder2.CloseElement();
__builder2.OpenElement(146, "div");
__builder2.AddAttribute(147, "class", "sx-gateway-downloads__groups");
__builder2.AddAttribute(148, "brinorex-app");
             // Groups and their artifacts are shown in the order the model returns them. Nothing
             // in the markup sorts them.
             foreach (var group in model.ArtifactGroups)
            {
__builder2.OpenElement(149, "section");
__builder2.AddAttribute(150, "class", "sx-gateway-downloads__group");
// The group's accessible name uses the same platform label as the visible header, so screen
// readers and sighted users see the same name.
__builder2.AddAttribute(151, "aria-label", L["GatewayDownloads.PlatformGroup", SxGatewayDownloadsPanelModel.PlatformLabel(group.Platform)]);
__builder2.AddAttribute(152, "brinorex-app");
__builder2.OpenElement(153, "div");
__builder2.AddAttribute(154, "class", "sx-gateway-downloads__group-header");
__builder2.AddAttribute(155, "brinorex-app");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxIcon>(156);
// Both the icon and the label are derived from the raw platform value through the model helpers.
// An unrecognized platform is handled there, not here.
__builder2.AddComponentParameter(157, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(SxGatewayDownloadsPanelModel.PlatformIcon(group.Platform)));
__builder2.AddComponentParameter(158, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.IconSize>(global::BrinoRex.Blazor.Components.IconSize.Sm));
__builder2.CloseComponent();
__builder2.AddMarkupContent(159, "\n                                ");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(160);
__builder2.AddComponentParameter(161, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.BodyMedium));
__builder2.AddAttribute(162, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(163, SxGatewayDownloadsPanelModel.PlatformLabel(group.Platform));
}
));
__builder2.CloseComponent();
__builder2.AddMarkupContent(164, "\n                                ");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxBadge>(165);
__builder2.AddComponentParameter(166, "Appearance", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.BadgeAppearance>(global::BrinoRex.Blazor.Components.BadgeAppearance.Neutral));
__builder2.AddAttribute(167, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
// This badge shows all artifacts in the group, both primary packages and support files.
__builder3.AddContent(168, group.Artifacts.Count);
}
));
__builder2.CloseComponent();
__builder2.CloseElement();
__builder2.AddMarkupContent(169, "\n\n                            ");
__builder2.OpenElement(170, "div");
__builder2.AddAttribute(171, "class", "sx-gateway-downloads__artifact-list");
__builder2.AddAttribute(172, "brinorex-app");
                                 foreach (var artifact in group.Artifacts)
                                {
__builder2.OpenElement(173, "article");
__builder2.AddAttribute(174, "class", "sx-gateway-downloads__artifact");
__builder2.AddAttribute(175, "brinorex-app");
__builder2.OpenElement(176, "div");
__builder2.AddAttribute(177, "class", "sx-gateway-downloads__artifact-main");
__builder2.AddAttribute(178, "brinorex-app");
__builder2.OpenElement(179, "div");
__builder2.AddAttribute(180, "class", "sx-gateway-downloads__artifact-title");
__builder2.AddAttribute(181, "brinorex-app");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(182);
__builder2.AddComponentParameter(183, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Body));
__builder2.AddAttribute(184, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(185, artifact.FileName);
}
));
__builder2.CloseComponent();
                                        // Primary decides three things together: the success
                                        // "package" badge here, the neutral "support" badge
                                        // otherwise, and the primary or secondary style of the
                                        // download link below. Keep them consistent if the rule
                                        // changes.
                                        if (artifact.Primary)
                                        {
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxBadge>(186);
__builder2.AddComponentParameter(187, "Appearance", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.BadgeAppearance>(global::BrinoRex.Blazor.Components.BadgeAppearance.Success));
__builder2.AddAttribute(188, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(189, L["GatewayDownloads.Package"]);
}
));
__builder2.CloseComponent();
                                        }
                                        else
                                        {
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxBadge>(190);
__builder2.AddComponentParameter(191, "Appearance", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.BadgeAppearance>(global::BrinoRex.Blazor.Components.BadgeAppearance.Neutral));
__builder2.AddAttribute(192, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(193, L["GatewayDownloads.Support"]);
}
));
__builder2.CloseComponent();
                                        }
__builder2.CloseElement();
__builder2.AddMarkupContent(194, "\n                                            ");
__builder2.OpenElement(195, "div");
__builder2.AddAttribute(196, "class", "sx-gateway-downloads__artifact-meta");
__builder2.AddAttribute(197, "brinorex-app");
__builder2.OpenElement(198, "span");
__builder2.AddAttribute(199, "brinorex-app");
// Runtime identifier and kind are shown without translation, as they appear in the manifest.
__builder2.AddContent(200, artifact.RuntimeIdentifier);
__builder2.CloseElement();
__builder2.AddMarkupContent(201, "\n                                                ");
__builder2.OpenElement(202, "span");
__builder2.AddAttribute(203, "brinorex-app");
__builder2.AddContent(204, artifact.Kind);
__builder2.CloseElement();
__builder2.AddMarkupContent(205, "\n                                                ");
__builder2.OpenElement(206, "span");
__builder2.AddAttribute(207, "brinorex-app");
// Size is formatted for display only. The raw byte count is not shown anywhere.
__builder2.AddContent(208, SxGatewayDownloadsPanelModel.FormatBytes(artifact.Size));
__builder2.CloseElement();
__builder2.AddMarkupContent(209, "\n                                                ");
__builder2.OpenElement(210, "span");
__builder2.AddAttribute(211, "brinorex-app");
// The "sha256" label is a literal, not localized, because it names the algorithm.
__builder2.AddContent(212, "sha256 ");
// Only a shortened hash is shown. Comparing a full checksum needs the value from the manifest
// itself.
__builder2.AddContent(213, SxGatewayDownloadsPanelModel.ShortSha(artifact.Sha256));
__builder2.CloseElement();
__builder2.CloseElement();
__builder2.CloseElement();
__builder2.AddMarkupContent(214, "\n                                        ");
__builder2.OpenComponent<BrinoRex.Blazor.Components.SxAnchor>(215);
__builder2.AddComponentParameter(216, "Href", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(artifact.Url));
// Downloads open in a new tab. With noopener, the opened page gets no handle back to this admin
// page.
__builder2.AddComponentParameter(217, "Target", "_blank");
__builder2.AddComponentParameter(218, "Rel", "noopener");
__builder2.AddComponentParameter(219, "Appearance", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ButtonAppearance>(artifact.Primary ? global::BrinoRex.Blazor.Components.ButtonAppearance.Primary : global::BrinoRex.Blazor.Components.ButtonAppearance.Secondary));
__builder2.AddComponentParameter(220, "IconStart", "download");
// The Download value suggests the manifest's file name to the browser instead of the last part of
// the URL.
__builder2.AddComponentParameter(221, "Download", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(artifact.FileName));
// Every link shows the same "Download" text, so the file name goes into the accessible name to
// tell the links apart.
__builder2.AddComponentParameter(222, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(L["GatewayDownloads.DownloadAria", artifact.FileName]));
__builder2.AddAttribute(223, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
__builder3.AddContent(224, L["GatewayDownloads.Download"]);
}
));
__builder2.CloseComponent();
__builder2.CloseElement();
                                }
__builder2.CloseElement();
__builder2.CloseElement();
            }
__builder2.CloseElement();
}
__builder2.CloseElement();
}
));
__builder.CloseComponent();
}
}
