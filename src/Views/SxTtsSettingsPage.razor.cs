/*
 * Renders the text-to-speech settings screen entirely in code, handing a model host a key, a
 * factory and a content template that draws the page from whatever model the host supplies.
 * CreateTtsModel builds the model from the service provider, configures it with the localizer and
 * keeps it in _ttsModel, so OnParametersSet can reconfigure that same instance whenever parameters
 * change. BuildContent lays out three select rows, three preview buttons, two sliders and a hint,
 * wiring each control's change event back to a model method. Helper methods open Blazor regions so
 * each can number its own frames from zero.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;

namespace BrinoRex.App.Views;

/// <summary>
/// There is no markup here; every frame comes from BuildRenderTree, and the values shown are read
/// from the model at render time.
/// </summary>
public class SxTtsSettingsPage : ComponentBase
{
   /// <summary>
   /// Added as a valueless attribute to every div opened through OpenScopedDiv; the clef markup
   /// below writes the same name by hand, so both must change together.
   /// </summary>
   private const string ScopeAttribute = "brinorex-app";
   /// <summary>
   /// Newline text placed between sibling elements and components, keeping the whitespace between
   /// them.
   /// </summary>
   private const string Gap = "\n";

   /// <summary>
   /// Static, so every render passes the same fragment instances to the slider rows instead of
   /// allocating new delegates.
   /// </summary>
   private static readonly RenderFragment SlowIcon = builder => AddSliderIcon(builder, "turtle");
   private static readonly RenderFragment FastIcon = builder => AddSliderIcon(builder, "rabbit-running");
   private static readonly RenderFragment LowClefIcon = builder =>
      builder.AddMarkupContent(0, "<span class=\"sx-tts-clef-icon\" brinorex-app>𝄢</span>");
   private static readonly RenderFragment HighClefIcon = builder =>
      builder.AddMarkupContent(0, "<span class=\"sx-tts-clef-icon\" brinorex-app>𝄞</span>");

   /// <summary>
   /// Null until the host invokes CreateTtsModel; until then OnParametersSet has nothing to
   /// configure.
   /// </summary>
   private SxTtsSettingsModel? _ttsModel;

   [Parameter]
   public required IBrinoRexLocalizer L { get; set; }

   [Parameter]
   public EventCallback OnBack { get; set; }

   [Parameter]
   public string? ModelKey { get; set; }

   /// <summary>
   /// With no ModelKey given, the host is asked for the model under the key tts-settings.
   /// </summary>
   private string ResolvedModelKey => ModelKey ?? "tts-settings";

   protected override void BuildRenderTree(RenderTreeBuilder builder)
   {
      builder.OpenComponent<SxModelHost<SxTtsSettingsModel>>(0);
      builder.AddComponentParameter(1, "ModelKey", ResolvedModelKey);
      // The cast turns the method group into the Func delegate type the parameter expects; the
      // page itself never calls the factory.
      builder.AddComponentParameter(2, "ModelFactory", (Func<IServiceProvider, SxTtsSettingsModel>)CreateTtsModel);
      // The template receives the host's model and renders BuildContent against that instance, not
      // against _ttsModel.
      builder.AddAttribute(3, "ChildContent",
         (RenderFragment<SxTtsSettingsModel>)(model => content => BuildContent(content, model)));
      builder.CloseComponent();
   }

   /// <summary>
   /// Re-applies the localizer after each parameter update so a new L reaches a model created
   /// earlier; before the factory has run, the null model makes this a no-op.
   /// </summary>
   protected override void OnParametersSet() =>
      ConfigureTtsModel(_ttsModel);

   private SxTtsSettingsModel CreateTtsModel(IServiceProvider services)
   {
      // ActivatorUtilities fills constructor arguments from the container, so the model need not
      // be registered as a service itself.
      var model = ActivatorUtilities.CreateInstance<SxTtsSettingsModel>(services);
      this.ConfigureTtsModel(model);
      this._ttsModel = model;
      return model;
   }

   private void ConfigureTtsModel(SxTtsSettingsModel? model) =>
      model?.Configure(this.L);

   private void BuildContent(RenderTreeBuilder builder, SxTtsSettingsModel model)
   {
      // Each OpenScopedDiv consumes three sequence numbers, so these siblings step by three: 0, 3,
      // 6, 9. The three closes at the end of the method pair with these first three opens in
      // reverse order.
      OpenScopedDiv(builder, 0, "sx-tts-settings-page");
      OpenScopedDiv(builder, 3, "sx-tts-settings-scroll");
      OpenScopedDiv(builder, 6, "sx-tts-settings-content");

      OpenScopedDiv(builder, 9, "sx-tts-card");
      // Each select row and divider takes a single outer sequence number, because its own frames
      // sit inside a region.
      AddSelectRow(builder, 12, model, "TtsSettings.Language", model.SelectedLanguage,
         EventCallback.Factory.Create<string>(this, model.OnLanguageChanged), model.Languages,
         SxTtsSettingsModel.GetLanguageDisplayName);
      AddDivider(builder, 13);
      AddSelectRow(builder, 14, model, "TtsSettings.Gender", model.SelectedGenderLabel,
         EventCallback.Factory.Create<string>(this, model.OnGenderChanged), model.GenderOptions, null);
      AddDivider(builder, 15);
      AddSelectRow(builder, 16, model, "TtsSettings.Reader", model.SelectedVoiceId,
         EventCallback.Factory.Create<string>(this, model.OnVoiceChanged), model.FilteredVoiceIds,
         id => model.GetVoiceDisplayName(id));
      // Closes the selection card opened at sequence 9.
      builder.CloseElement();

      builder.AddMarkupContent(17, Gap);
      OpenScopedDiv(builder, 18, "sx-tts-actions");
      // Speed codes are -1 for slow, 0 for normal and 1 for fast, as the model documents. They
      // must match LastPreviewSpeed so the right button is highlighted.
      AddPreviewButton(builder, 21, model, -1, "turtle", () => model.PreviewVoice(-1), "TtsSettings.SlowRead");
      builder.AddMarkupContent(22, Gap);
      // Unlike the outer buttons, the normal-speed button invokes PreviewOrStop instead of
      // PreviewVoice with 0.
      AddPreviewButton(builder, 23, model, 0, "volume-high", model.PreviewOrStop, "TtsSettings.Preview");
      builder.AddMarkupContent(24, Gap);
      AddPreviewButton(builder, 25, model, 1, "rabbit-running", () => model.PreviewVoice(1), "TtsSettings.FastRead");
      builder.CloseElement();

      builder.AddMarkupContent(26, Gap);
      OpenScopedDiv(builder, 27, "sx-tts-card");
      // Rate and pitch share one slider layout and differ only in label, value, handler and end
      // icons.
      AddSliderRow(builder, 30, model, "TtsSettings.Speed", model.CurrentOptions.RateFactor,
         model.OnRateChanged, SlowIcon, FastIcon);
      AddDivider(builder, 31);
      AddSliderRow(builder, 32, model, "TtsSettings.Pitch", model.CurrentOptions.PitchFactor,
         model.OnPitchChanged, LowClefIcon, HighClefIcon);
      builder.CloseElement();

      builder.AddMarkupContent(33, Gap);
      OpenScopedDiv(builder, 34, "sx-tts-hint");
      builder.OpenComponent<SxIcon>(37);
      builder.AddComponentParameter(38, "Name", "lightbulb");
      builder.AddComponentParameter(39, "Style", "--icon-type: regular;");
      builder.CloseComponent();
      builder.AddMarkupContent(40, Gap);
      AddTypography(builder, 41, TypographyVariant.Body1, null,
         inner => inner.AddContent(0, model.Localizer["TtsSettings.SystemHint"]));
      builder.CloseElement();

      builder.CloseElement();
      builder.CloseElement();
      builder.CloseElement();
   }

   private static void OpenScopedDiv(RenderTreeBuilder builder, int sequence, string cssClass)
   {
      builder.OpenElement(sequence, "div");
      builder.AddAttribute(sequence + 1, "class", cssClass);
      // With no value given, Blazor renders the attribute as present but empty.
      builder.AddAttribute(sequence + 2, ScopeAttribute);
   }

   private static void AddDivider(RenderTreeBuilder builder, int sequence)
   {
      // The region restarts sequence numbering at zero, so these frames cannot collide with the
      // caller's numbers.
      builder.OpenRegion(sequence);
      builder.AddMarkupContent(0, Gap);
      builder.OpenComponent<SxDivider>(1);
      builder.CloseComponent();
      builder.AddMarkupContent(2, Gap);
      builder.CloseRegion();
   }

   private static void AddTypography(RenderTreeBuilder builder, int sequence, TypographyVariant variant,
      string? cssClass, RenderFragment content)
   {
      builder.OpenRegion(sequence);
      builder.OpenComponent<SxTypography>(0);
      builder.AddComponentParameter(1, "Variant", variant);
      // When no class is given, sequence 2 is simply skipped; Blazor needs increasing sequence
      // numbers, not contiguous ones.
      if (cssClass is not null)
         builder.AddComponentParameter(2, "Class", cssClass);
      builder.AddAttribute(3, "ChildContent", content);
      builder.CloseComponent();
      builder.CloseRegion();
   }

   private static void AddFieldLabel(RenderTreeBuilder builder, int sequence, SxTtsSettingsModel model, string labelKey) =>
      AddTypography(builder, sequence, TypographyVariant.Subtitle1, "sx-tts-field-label",
         inner => inner.AddContent(0, model.Localizer[labelKey]));

   private static void AddSelectRow(RenderTreeBuilder builder, int sequence, SxTtsSettingsModel model, string labelKey,
      string? value, EventCallback<string> valueChanged, IEnumerable<string> options, Func<string, string>? labelSelector)
   {
      builder.OpenRegion(sequence);
      OpenScopedDiv(builder, 0, "sx-tts-field-row");
      AddFieldLabel(builder, 3, model, labelKey);
      builder.AddMarkupContent(4, Gap);
      builder.OpenComponent<SxSelect<string>>(5);
      builder.AddComponentParameter(6, "Value", value);
      builder.AddComponentParameter(7, "ValueChanged", valueChanged);
      builder.AddComponentParameter(8, "Options", options);
      // The gender row passes no selector, so its select is rendered without LabelSelector being
      // set at all.
      if (labelSelector is not null)
         builder.AddComponentParameter(9, "LabelSelector", labelSelector);
      builder.AddComponentParameter(10, "Compact", true);
      builder.CloseComponent();
      builder.CloseElement();
      builder.CloseRegion();
   }

   private void AddPreviewButton(RenderTreeBuilder builder, int sequence, SxTtsSettingsModel model, int speed,
      string icon, Func<Task> onClick, string labelKey)
   {
      // Example: with a preview active and LastPreviewSpeed 1, only the fast button gets the
      // Accent look; with no preview active, all three stay Outline.
      var active = model.PreviewActive && model.LastPreviewSpeed == speed;
      builder.OpenRegion(sequence);
      builder.OpenComponent<SxButton>(0);
      builder.AddComponentParameter(1, "Appearance", active ? ButtonAppearance.Accent : ButtonAppearance.Outline);
      builder.AddComponentParameter(2, "IconStart", icon);
      // Creating the callback with this as receiver makes the page re-render after the handler's
      // task completes, so the highlight follows the new model state.
      builder.AddComponentParameter(3, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
      builder.AddAttribute(4, "ChildContent", (RenderFragment)(inner => inner.AddContent(0, model.Localizer[labelKey])));
      builder.CloseComponent();
      builder.CloseRegion();
   }

   private void AddSliderRow(RenderTreeBuilder builder, int sequence, SxTtsSettingsModel model, string labelKey,
      double value, Func<double, Task> onChanged, RenderFragment startIcon, RenderFragment endIcon)
   {
      builder.OpenRegion(sequence);
      // Inside this region the header div uses 3 to 5, the label 6, the value 8 and the track div
      // 10 to 12, leaving 13 onward for the track's children.
      OpenScopedDiv(builder, 0, "sx-tts-slider-row");
      OpenScopedDiv(builder, 3, "sx-tts-slider-header");
      AddFieldLabel(builder, 6, model, labelKey);
      builder.AddMarkupContent(7, Gap);
      AddTypography(builder, 8, TypographyVariant.Body1, "sx-tts-slider-value",
         inner => inner.AddContent(0, SxTtsSettingsModel.FormatFactor(value)));
      builder.CloseElement();
      builder.AddMarkupContent(9, Gap);
      OpenScopedDiv(builder, 10, "sx-tts-slider-track");
      builder.AddContent(13, startIcon);
      builder.AddMarkupContent(14, Gap);
      builder.OpenComponent<SxSlider<double>>(15);
      // A range of -1 to 1 in steps of 0.01 gives 201 positions; the header shows the same double
      // through FormatFactor.
      builder.AddComponentParameter(16, "Min", -1d);
      builder.AddComponentParameter(17, "Max", 1d);
      builder.AddComponentParameter(18, "Step", 0.01);
      builder.AddComponentParameter(19, "Value", value);
      builder.AddComponentParameter(20, "ValueChanged", EventCallback.Factory.Create<double>(this, onChanged));
      builder.AddComponentParameter(21, "Class", "sx-tts-slider");
      builder.CloseComponent();
      builder.AddMarkupContent(22, Gap);
      builder.AddContent(23, endIcon);
      builder.CloseElement();
      builder.CloseElement();
      builder.CloseRegion();
   }

   /// <summary>
   /// AddContent wraps each fragment in its own region, so this numbering from zero is independent
   /// of the row it lands in.
   /// </summary>
   private static void AddSliderIcon(RenderTreeBuilder builder, string name)
   {
      builder.OpenComponent<SxIcon>(0);
      builder.AddComponentParameter(1, "Name", name);
      builder.AddComponentParameter(2, "Class", "sx-tts-slider-icon");
      builder.CloseComponent();
   }
}
