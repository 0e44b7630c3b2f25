/*
 * Renders a panel that shows the gateway release manifest from a SxGatewayDownloadsPanelModel and
 * offers each listed artifact as a download link. All markup is built inside the child content of
 * an SxModelHost that receives ModelKey and hands that content a model instance to read. A toolbar
 * with a title and a refresh button always renders. Below it exactly one state is chosen, in this
 * order: loading, error, empty, or the manifest with its artifacts grouped by platform. Refresh
 * calls the model's RefreshAsync, and every shown value comes from model properties or the model's
 * static formatting helpers, so the panel keeps no state besides ModelKey.
 */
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
/// Localized panel whose only input is ModelKey. The L indexer used throughout is inherited from
/// the base class; it turns resource keys, optionally with format arguments, into display text.
/// </summary>
public class SxGatewayDownloadsPanel : LocalizedComponentBase
{
    /// <summary>
    /// Parameter forwarded unchanged to the model host. A parent may set it; otherwise the host
    /// receives "gateway-downloads".
    /// </summary>
    [Parameter] public string ModelKey { get; set; } = "gateway-downloads";

    /// <summary>
    /// Builds the whole tree in one pass. Sequence numbers are fixed literals tied to each source
    /// position. Blazor's diffing uses them to match frames between renders, so renumbering or
    /// reusing them across different positions changes how updates are applied.
    /// </summary>
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
        // The host is the only top-level frame. The panel passes it ModelKey and a child-content
        // template, and the host invokes that template with a model when it renders.
        builder.OpenComponent<global::BrinoRex.Blazor.Components.SxModelHost<SxGatewayDownloadsPanelModel>>(0);
        builder.AddComponentParameter(1, "ModelKey", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(ModelKey));
        // ChildContent is typed RenderFragment<SxGatewayDownloadsPanelModel>, so model is whatever
        // instance the host supplies on that render. Every branch below reads the model's
        // properties afresh each time rather than caching them in the panel.
        builder.AddAttribute(2, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment<SxGatewayDownloadsPanelModel>)((model) => (panelContent) => {
panelContent.OpenElement(3, "div");
panelContent.AddAttribute(4, "class", "sx-gateway-downloads");
// Every element in the panel gets the valueless brinorex-app attribute next to its class. Styles
// can therefore target all of this panel's elements by that one shared attribute.
panelContent.AddAttribute(5, "brinorex-app");
// Toolbar row: a summary block with an icon and the localized title and subtitle, followed by the
// refresh button.
panelContent.OpenElement(6, "div");
panelContent.AddAttribute(7, "class", "sx-gateway-downloads__toolbar");
panelContent.AddAttribute(8, "brinorex-app");
panelContent.OpenElement(9, "div");
panelContent.AddAttribute(10, "class", "sx-gateway-downloads__summary");
panelContent.AddAttribute(11, "brinorex-app");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxIcon>(12);
panelContent.AddComponentParameter(13, "Name", "network-wired");
panelContent.AddComponentParameter(14, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.IconSize>(global::BrinoRex.Blazor.Components.IconSize.Sm));
panelContent.CloseComponent();
// Literal whitespace markup between siblings keeps the same spacing in the rendered HTML that the
// inline layout would produce.
panelContent.AddMarkupContent(15, "\n                    ");
panelContent.OpenElement(16, "div");
panelContent.AddAttribute(17, "brinorex-app");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(18);
panelContent.AddComponentParameter(19, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Body));
panelContent.AddAttribute(20, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((titleContent) => {
titleContent.AddContent(21, L["GatewayDownloads.Title"]);
}
));
panelContent.CloseComponent();
panelContent.AddMarkupContent(22, "\n                        ");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(23);
panelContent.AddComponentParameter(24, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
panelContent.AddComponentParameter(25, "Class", "sx-text-muted");
panelContent.AddAttribute(26, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((subtitleContent) => {
subtitleContent.AddContent(27, L["GatewayDownloads.Subtitle"]);
}
));
panelContent.CloseComponent();
panelContent.CloseElement();
panelContent.CloseElement();
panelContent.AddMarkupContent(28, "\n                ");
// Refresh button. It is small, secondary-styled and starts with a rotate icon.
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxButton>(29);
panelContent.AddComponentParameter(30, "Appearance", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ButtonAppearance>(global::BrinoRex.Blazor.Components.ButtonAppearance.Secondary));
panelContent.AddComponentParameter(31, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ControlSize>(global::BrinoRex.Blazor.Components.ControlSize.Small));
panelContent.AddComponentParameter(32, "IconStart", "arrows-rotate");
// Loading is bound to model.Loading, which also selects the progress state below. While a refresh
// is in flight, the button and the state area read the same flag on each render, so they agree.
panelContent.AddComponentParameter(33, "Loading", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(model.Loading));
// The handler ignores the mouse arguments and returns the model's RefreshAsync task. The panel is
// registered as the callback's receiver, so the event is dispatched through this component.
panelContent.AddComponentParameter(34, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::Microsoft.AspNetCore.Components.EventCallback<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(global::Microsoft.AspNetCore.Components.EventCallback.Factory.Create<global::Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => model.RefreshAsync())));
panelContent.AddAttribute(35, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((refreshContent) => {
refreshContent.AddContent(36, L["GatewayDownloads.Refresh"]);
}
));
panelContent.CloseComponent();
panelContent.CloseElement();
// States are tested in a fixed order. Loading wins over a stale Error, and Error wins over an
// empty manifest. Manifest is read only when none of these applies. Example: Loading true with
// Error set shows only the progress ring and the loading caption.
if (model.Loading)
{
panelContent.OpenElement(37, "div");
panelContent.AddAttribute(38, "class", "sx-gateway-downloads__state");
panelContent.AddAttribute(39, "brinorex-app");
panelContent.OpenComponent<global::BrinoRex.Blazor.Components.SxProgressRing>(40);
panelContent.AddComponentParameter(41, "Size", "ControlSize.Small");
panelContent.CloseComponent();
panelContent.AddMarkupContent(42, "\n                    ");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(43);
panelContent.AddComponentParameter(44, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
panelContent.AddAttribute(45, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((loadingContent) => {
loadingContent.AddContent(46, L["GatewayDownloads.Loading"]);
}
));
panelContent.CloseComponent();
panelContent.CloseElement();
}
else if (!string.IsNullOrWhiteSpace(model.Error))
{
// Error state: a message bar with Error intent, followed by the same no-manifest help block
// regardless of which error occurred.
panelContent.OpenComponent<global::BrinoRex.Blazor.Components.SxMessageBar>(47);
panelContent.AddComponentParameter(48, "Intent", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.MessageIntent>(global::BrinoRex.Blazor.Components.MessageIntent.Error));
panelContent.AddAttribute(49, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((errorContent) => {
// NotPublishedError is compared ordinally, so only an exact, case-sensitive match selects the
// not-published text. Any other non-blank Error shows the load-failed text with ErrorDetail
// formatted in. A null ErrorDetail is replaced by an empty string, so the format always gets a
// string argument. Example: Error "timeout" with ErrorDetail null gives the load-failed message
// with an empty detail.
errorContent.AddContent(50, string.Equals(model.Error, SxGatewayDownloadsPanelModel.NotPublishedError, global::System.StringComparison.Ordinal) ? L["GatewayDownloads.Error.NotPublished"] : L["GatewayDownloads.Error.LoadFailed", model.ErrorDetail ?? ""]);
}
));
panelContent.CloseComponent();
panelContent.AddMarkupContent(51, "\n                ");
// Help block: a large question-file icon, the localized no-manifest text, and a muted hint on
// producing the manifest.
panelContent.OpenElement(52, "div");
panelContent.AddAttribute(53, "class", "sx-gateway-downloads__empty");
panelContent.AddAttribute(54, "brinorex-app");
panelContent.OpenComponent<global::BrinoRex.Blazor.Components.SxIcon>(55);
panelContent.AddComponentParameter(56, "Name", "file-circle-question");
panelContent.AddComponentParameter(57, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.IconSize>(global::BrinoRex.Blazor.Components.IconSize.Xl));
panelContent.CloseComponent();
panelContent.AddMarkupContent(58, "\n                    ");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(59);
panelContent.AddComponentParameter(60, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Body));
panelContent.AddAttribute(61, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((noManifestContent) => {
noManifestContent.AddContent(62, L["GatewayDownloads.NoManifest"]);
}
));
panelContent.CloseComponent();
panelContent.AddMarkupContent(63, "\n                    ");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(64);
panelContent.AddComponentParameter(65, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
panelContent.AddComponentParameter(66, "Class", "sx-text-muted");
panelContent.AddAttribute(67, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((noManifestHintContent) => {
// The hint sentence is assembled as: localized Before text, a space, the command in a code
// element, localized After text, a space, then the manifest file name in a code element and a
// closing period. Localized pieces go through AddContent and are HTML-encoded. The code elements
// are constant markup inserted as given. Translations must read correctly with the command and
// file name at these fixed positions.
noManifestHintContent.AddContent(68, L["GatewayDownloads.NoManifestHint.Before"]);
noManifestHintContent.AddContent(69, " ");
noManifestHintContent.AddMarkupContent(70, "<code brinorex-app>nx publish gateway build</code>");
noManifestHintContent.AddContent(71, L["GatewayDownloads.NoManifestHint.After"]);
noManifestHintContent.AddContent(72, " ");
noManifestHintContent.AddMarkupContent(73, "<code brinorex-app>gateway-release-manifest.json</code>.\n                    ");
}
));
panelContent.CloseComponent();
panelContent.CloseElement();
}
else if (!model.HasArtifacts || model.Manifest is null)
{
// Empty state: reached when there is no loading and no error, but the model reports no artifacts
// or has no manifest. Shows a box icon with the localized empty text and a muted hint.
panelContent.OpenElement(74, "div");
panelContent.AddAttribute(75, "class", "sx-gateway-downloads__empty");
panelContent.AddAttribute(76, "brinorex-app");
panelContent.OpenComponent<global::BrinoRex.Blazor.Components.SxIcon>(77);
panelContent.AddComponentParameter(78, "Name", "box-open");
panelContent.AddComponentParameter(79, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.IconSize>(global::BrinoRex.Blazor.Components.IconSize.Xl));
panelContent.CloseComponent();
panelContent.AddMarkupContent(80, "\n                    ");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(81);
panelContent.AddComponentParameter(82, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Body));
panelContent.AddAttribute(83, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((emptyContent) => {
emptyContent.AddContent(84, L["GatewayDownloads.Empty"]);
}
));
panelContent.CloseComponent();
panelContent.AddMarkupContent(85, "\n                    ");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(86);
panelContent.AddComponentParameter(87, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
panelContent.AddComponentParameter(88, "Class", "sx-text-muted");
panelContent.AddAttribute(89, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((emptyHintContent) => {
emptyHintContent.AddContent(90, L["GatewayDownloads.EmptyHint"]);
}
));
panelContent.CloseComponent();
panelContent.CloseElement();
}
else
{
// Manifest state. The guard above ensures Manifest is non-null here, which is why the metric
// lambdas dereference it without checks. The section holds four label/value metrics (version,
// channel, primary packages, generated time). It carries a localized aria label for assistive
// technology.
panelContent.OpenElement(91, "section");
panelContent.AddAttribute(92, "class", "sx-gateway-downloads__manifest");
panelContent.AddAttribute(93, "aria-label", L["GatewayDownloads.ManifestSummary"]);
panelContent.AddAttribute(94, "brinorex-app");
panelContent.OpenElement(95, "div");
panelContent.AddAttribute(96, "class", "sx-gateway-downloads__metric");
panelContent.AddAttribute(97, "brinorex-app");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(98);
panelContent.AddComponentParameter(99, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
panelContent.AddAttribute(100, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((versionLabelContent) => {
versionLabelContent.AddContent(101, L["GatewayDownloads.Version"]);
}
));
panelContent.CloseComponent();
panelContent.AddMarkupContent(102, "\n                        ");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(103);
panelContent.AddComponentParameter(104, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.BodyMedium));
panelContent.AddAttribute(105, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((versionContent) => {
versionContent.AddContent(106, model.Manifest.Version);
}
));
panelContent.CloseComponent();
panelContent.CloseElement();
panelContent.AddMarkupContent(107, "\n                    ");
panelContent.OpenElement(108, "div");
panelContent.AddAttribute(109, "class", "sx-gateway-downloads__metric");
panelContent.AddAttribute(110, "brinorex-app");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(111);
panelContent.AddComponentParameter(112, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
panelContent.AddAttribute(113, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((channelLabelContent) => {
channelLabelContent.AddContent(114, L["GatewayDownloads.Channel"]);
}
));
panelContent.CloseComponent();
panelContent.AddMarkupContent(115, "\n                        ");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxBadge>(116);
panelContent.AddComponentParameter(117, "Appearance", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.BadgeAppearance>(global::BrinoRex.Blazor.Components.BadgeAppearance.Neutral));
panelContent.AddAttribute(118, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((channelContent) => {
// Channel is shown as a neutral badge rather than as plain text like the other values.
channelContent.AddContent(119, model.Manifest.Channel);
}
));
panelContent.CloseComponent();
panelContent.CloseElement();
panelContent.AddMarkupContent(120, "\n                    ");
panelContent.OpenElement(121, "div");
panelContent.AddAttribute(122, "class", "sx-gateway-downloads__metric");
panelContent.AddAttribute(123, "brinorex-app");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(124);
panelContent.AddComponentParameter(125, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
panelContent.AddAttribute(126, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((primaryPackagesLabelContent) => {
primaryPackagesLabelContent.AddContent(127, L["GatewayDownloads.PrimaryPackages"]);
}
));
panelContent.CloseComponent();
panelContent.AddMarkupContent(128, "\n                        ");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(129);
panelContent.AddComponentParameter(130, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.BodyMedium));
panelContent.AddAttribute(131, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((primaryPackagesContent) => {
// The primary count is taken from the model's PrimaryArtifactCount, not counted here from the
// groups.
primaryPackagesContent.AddContent(132, model.PrimaryArtifactCount);
}
));
panelContent.CloseComponent();
panelContent.CloseElement();
panelContent.AddMarkupContent(133, "\n                    ");
panelContent.OpenElement(134, "div");
panelContent.AddAttribute(135, "class", "sx-gateway-downloads__metric");
panelContent.AddAttribute(136, "brinorex-app");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(137);
panelContent.AddComponentParameter(138, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Caption));
panelContent.AddAttribute(139, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((generatedLabelContent) => {
generatedLabelContent.AddContent(140, L["GatewayDownloads.Generated"]);
}
));
panelContent.CloseComponent();
panelContent.AddMarkupContent(141, "\n                        ");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(142);
panelContent.AddComponentParameter(143, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Body));
panelContent.AddAttribute(144, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((generatedContent) => {
// The creation time passes through the model's static FormatTimestamp helper; the raw CreatedAtUtc
// value is never rendered directly.
generatedContent.AddContent(145, SxGatewayDownloadsPanelModel.FormatTimestamp(model.Manifest.CreatedAtUtc));
}
));
panelContent.CloseComponent();
panelContent.CloseElement();
panelContent.CloseElement();
// The groups container is a sibling of the metrics section, not nested in it; the section is
// closed just above.
panelContent.OpenElement(146, "div");
panelContent.AddAttribute(147, "class", "sx-gateway-downloads__groups");
panelContent.AddAttribute(148, "brinorex-app");
             // Renders one section per entry in model.ArtifactGroups, in the order the model
             // yields them. No render keys are set, so on re-render Blazor matches groups and
             // their artifacts to existing frames by position. The same sequence numbers repeating
             // on each iteration is expected for loops.
             foreach (var group in model.ArtifactGroups)
            {
panelContent.OpenElement(149, "section");
panelContent.AddAttribute(150, "class", "sx-gateway-downloads__group");
// The text from PlatformLabel serves both as the section's localized aria label and as the visible
// header text. The header icon name comes from PlatformIcon for the same platform.
panelContent.AddAttribute(151, "aria-label", L["GatewayDownloads.PlatformGroup", SxGatewayDownloadsPanelModel.PlatformLabel(group.Platform)]);
panelContent.AddAttribute(152, "brinorex-app");
panelContent.OpenElement(153, "div");
panelContent.AddAttribute(154, "class", "sx-gateway-downloads__group-header");
panelContent.AddAttribute(155, "brinorex-app");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxIcon>(156);
panelContent.AddComponentParameter(157, "Name", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(SxGatewayDownloadsPanelModel.PlatformIcon(group.Platform)));
panelContent.AddComponentParameter(158, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.IconSize>(global::BrinoRex.Blazor.Components.IconSize.Sm));
panelContent.CloseComponent();
panelContent.AddMarkupContent(159, "\n                                ");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(160);
panelContent.AddComponentParameter(161, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.BodyMedium));
panelContent.AddAttribute(162, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((platformContent) => {
platformContent.AddContent(163, SxGatewayDownloadsPanelModel.PlatformLabel(group.Platform));
}
));
panelContent.CloseComponent();
panelContent.AddMarkupContent(164, "\n                                ");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxBadge>(165);
panelContent.AddComponentParameter(166, "Appearance", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.BadgeAppearance>(global::BrinoRex.Blazor.Components.BadgeAppearance.Neutral));
panelContent.AddAttribute(167, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((artifactCountContent) => {
// The neutral badge shows how many artifacts this group holds.
artifactCountContent.AddContent(168, group.Artifacts.Count);
}
));
panelContent.CloseComponent();
panelContent.CloseElement();
panelContent.AddMarkupContent(169, "\n\n                            ");
panelContent.OpenElement(170, "div");
panelContent.AddAttribute(171, "class", "sx-gateway-downloads__artifact-list");
panelContent.AddAttribute(172, "brinorex-app");
                                 // Renders one article per artifact, with three parts: a title row
                                 // (file name plus role badge), a metadata row, and a download
                                 // link.
                                 foreach (var artifact in group.Artifacts)
                                {
panelContent.OpenElement(173, "article");
panelContent.AddAttribute(174, "class", "sx-gateway-downloads__artifact");
panelContent.AddAttribute(175, "brinorex-app");
panelContent.OpenElement(176, "div");
panelContent.AddAttribute(177, "class", "sx-gateway-downloads__artifact-main");
panelContent.AddAttribute(178, "brinorex-app");
panelContent.OpenElement(179, "div");
panelContent.AddAttribute(180, "class", "sx-gateway-downloads__artifact-title");
panelContent.AddAttribute(181, "brinorex-app");
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxTypography>(182);
panelContent.AddComponentParameter(183, "Variant", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.TypographyVariant>(global::BrinoRex.Blazor.Components.TypographyVariant.Body));
panelContent.AddAttribute(184, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((fileNameContent) => {
fileNameContent.AddContent(185, artifact.FileName);
}
));
panelContent.CloseComponent();
                                        // Primary artifacts get a success badge with the localized
                                        // Package text and, further down, a primary-styled link.
                                        // Every other artifact gets a neutral Support badge and a
                                        // secondary-styled link.
                                        if (artifact.Primary)
                                        {
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxBadge>(186);
panelContent.AddComponentParameter(187, "Appearance", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.BadgeAppearance>(global::BrinoRex.Blazor.Components.BadgeAppearance.Success));
panelContent.AddAttribute(188, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((packageContent) => {
packageContent.AddContent(189, L["GatewayDownloads.Package"]);
}
));
panelContent.CloseComponent();
                                        }
                                        else
                                        {
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxBadge>(190);
panelContent.AddComponentParameter(191, "Appearance", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.BadgeAppearance>(global::BrinoRex.Blazor.Components.BadgeAppearance.Neutral));
panelContent.AddAttribute(192, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((supportContent) => {
supportContent.AddContent(193, L["GatewayDownloads.Support"]);
}
));
panelContent.CloseComponent();
                                        }
panelContent.CloseElement();
panelContent.AddMarkupContent(194, "\n                                            ");
panelContent.OpenElement(195, "div");
panelContent.AddAttribute(196, "class", "sx-gateway-downloads__artifact-meta");
panelContent.AddAttribute(197, "brinorex-app");
panelContent.OpenElement(198, "span");
panelContent.AddAttribute(199, "brinorex-app");
// Metadata spans, in order: the runtime identifier and kind as given, the size formatted by
// FormatBytes, and the hash shortened by ShortSha after a literal "sha256 " prefix.
panelContent.AddContent(200, artifact.RuntimeIdentifier);
panelContent.CloseElement();
panelContent.AddMarkupContent(201, "\n                                                ");
panelContent.OpenElement(202, "span");
panelContent.AddAttribute(203, "brinorex-app");
panelContent.AddContent(204, artifact.Kind);
panelContent.CloseElement();
panelContent.AddMarkupContent(205, "\n                                                ");
panelContent.OpenElement(206, "span");
panelContent.AddAttribute(207, "brinorex-app");
panelContent.AddContent(208, SxGatewayDownloadsPanelModel.FormatBytes(artifact.Size));
panelContent.CloseElement();
panelContent.AddMarkupContent(209, "\n                                                ");
panelContent.OpenElement(210, "span");
panelContent.AddAttribute(211, "brinorex-app");
panelContent.AddContent(212, "sha256 ");
panelContent.AddContent(213, SxGatewayDownloadsPanelModel.ShortSha(artifact.Sha256));
panelContent.CloseElement();
panelContent.CloseElement();
panelContent.CloseElement();
panelContent.AddMarkupContent(214, "\n                                        ");
// The link targets artifact.Url and opens it in a new browsing context. Per the HTML standard, rel
// noopener leaves the opened page without a window.opener reference back to this page.
panelContent.OpenComponent<BrinoRex.Blazor.Components.SxAnchor>(215);
panelContent.AddComponentParameter(216, "Href", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(artifact.Url));
panelContent.AddComponentParameter(217, "Target", "_blank");
panelContent.AddComponentParameter(218, "Rel", "noopener");
panelContent.AddComponentParameter(219, "Appearance", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<global::BrinoRex.Blazor.Components.ButtonAppearance>(artifact.Primary ? global::BrinoRex.Blazor.Components.ButtonAppearance.Primary : global::BrinoRex.Blazor.Components.ButtonAppearance.Secondary));
panelContent.AddComponentParameter(220, "IconStart", "download");
// Download suggests artifact.FileName as the saved name. The aria label formats the same file name
// into a localized string, so each link can be told apart by screen readers while the visible text
// stays the generic Download.
panelContent.AddComponentParameter(221, "Download", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(artifact.FileName));
panelContent.AddComponentParameter(222, "AriaLabel", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string?>(L["GatewayDownloads.DownloadAria", artifact.FileName]));
panelContent.AddAttribute(223, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((downloadContent) => {
downloadContent.AddContent(224, L["GatewayDownloads.Download"]);
}
));
panelContent.CloseComponent();
panelContent.CloseElement();
                                }
panelContent.CloseElement();
panelContent.CloseElement();
            }
// Closes the groups container opened before the loop.
panelContent.CloseElement();
}
// Closes the outer panel element, which is shared by all four states.
panelContent.CloseElement();
}
));
// Closes the model host opened at the start; everything above lives inside its child content.
builder.CloseComponent();
}
}
