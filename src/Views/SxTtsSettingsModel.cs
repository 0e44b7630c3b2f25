/*
 * Backs the text-to-speech settings view: it keeps one options entry (gender, voice, rate, pitch)
 * per language in a map that is stored as JSON in user preferences and pushed to the TTS service
 * after each change. Configure must supply a localizer before initialization, because loading the
 * current options reads localized gender labels. Initialization loads the saved map, fetches all
 * voices, derives the language list and picks a language, then filters voices by language and
 * gender. View handlers change the entry for the current language, save the map, and can replay a
 * preview after a short debounce. Preference and locale events rebuild the same state.
 */
namespace BrinoRex.App.Views;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BrinoRex.AI.Abstractions;
using BrinoRex.AI.Abstractions.Capabilities;
using BrinoRex.Blazor.Presentation;
using BrinoRex.Core;
using BrinoRex.Core.Locale;
using BrinoRex.Core.Services;

/// <summary>
/// TTS 设置 Presentation model.
/// 全局 TTS 语言与语种选项（性别 / 音色 / 音调 / 语速）求值。
/// </summary>
[SxAgentObject("TTS Settings", Name = "ttsSettings", Description = "Live text-to-speech settings object.")]
[SxAgentOwner(typeof(SxSettingsPageModel))]
public sealed class SxTtsSettingsModel : SxComponentModel
{
	// ── Injected services ──────────────────────────────────────────────────

	private readonly ITtsService _ttsService;
	private readonly IUserPreferences _userPreferences;
	private readonly IUserPreferencesChangeNotifier? _preferencesNotifier;
	private IBrinoRexLocalizer? _localizer;
	private readonly IEnumerable<IBrinoRexPlatformAIAvailabilityProvider> _availabilityProviders;

	// ── Internal state ─────────────────────────────────────────────────────

	private const string AutoVoiceId = "";
	/// <summary>
	/// Preference key holding the whole per-language options map as JSON; the next key holds only
	/// the selected language code.
	/// </summary>
	private const string TtsOptionsKey = "tts.langOptions";
	private const string TtsCurrentLangKey = "tts.currentLang";

	private List<TtsVoice> _allVoices;
	/// <summary>
	/// Keyed by language code. CurrentOptions points at an entry in this map, so handlers that
	/// change CurrentOptions change the map before SaveOptionsMap serializes it.
	/// </summary>
	private Dictionary<string, TtsLangOptions> _ttsOptionsMap;
	private TtsVoiceGender _selectedGender;
	/// <summary>
	/// True while a SpeakAsync call is running. PreviewActive is separate and drives the button
	/// state.
	/// </summary>
	private bool _isSpeaking;
	/// <summary>
	/// Incremented on each preview so that only the most recent preview may clear _isSpeaking when
	/// its playback ends.
	/// </summary>
	private int _previewGeneration;
	private int _lastPreviewSpeed;
	/// <summary>
	/// Debounce token for AutoRePreview; each new call cancels the pending one.
	/// </summary>
	private CancellationTokenSource? _autoPreviewCts;

	public SxTtsSettingsModel(
		ITtsService ttsService,
		IUserPreferences userPreferences,
		IEnumerable<IBrinoRexPlatformAIAvailabilityProvider> availabilityProviders)
	{
		_ttsService = ttsService;
		_userPreferences = userPreferences;
		_availabilityProviders = availabilityProviders;
		// The change notifier is optional and found by a type test, so per-key change events only
		// arrive when the preferences implementation provides them.
		_preferencesNotifier = _userPreferences as IUserPreferencesChangeNotifier;
		_allVoices = [];
		_ttsOptionsMap = [];
		Languages = Array.Empty<string>();
		SelectedLanguage = string.Empty;
		SelectedGenderLabel = string.Empty;
		GenderOptions = Array.Empty<string>();
		FilteredVoiceIds = Array.Empty<string>();
		CurrentOptions = new TtsLangOptions();
		TtsProviderStatuses = Array.Empty<BrinoRexPlatformAICapabilityStatus>();
		TtsProviderStatusSummary = "not-loaded";
	}

	public IBrinoRexLocalizer Localizer => _localizer ?? throw new InvalidOperationException("TTS settings model requires a localizer.");

	public void Configure(IBrinoRexLocalizer localizer)
	{
		ArgumentNullException.ThrowIfNull(localizer);
		// Passing the same localizer again does nothing. A different one is swapped in, and the
		// handler is moved off the old one so it does not fire twice.
		if (ReferenceEquals(_localizer, localizer)) return;
		if (_localizer is not null)
			_localizer.Changed -= OnLocaleChanged;
		_localizer = localizer;
		_localizer.Changed += OnLocaleChanged;
		RebuildLocalizedLabels();
		NotifyChanged();
	}

	// ── State exposed to View ──────────────────────────────────────────────

	/// <summary>当前可选语言列表.</summary>
	public IReadOnlyList<string> Languages { get; private set; }

	/// <summary>当前选中语言.</summary>
	[SxAgentState("Currently selected TTS language (language code)", Name = "tts-language", Domain = "settings")]
	public string SelectedLanguage { get; private set; }

	/// <summary>当前性别展示文案.</summary>
	public string SelectedGenderLabel { get; private set; }

	/// <summary>当前选中音色 ID（空字符串 = 自动）.</summary>
	[SxAgentState("Currently selected TTS voice id (empty means automatic)", Name = "tts-voice", Domain = "settings")]
	public string SelectedVoiceId { get; private set; }

	/// <summary>性别展示选项.</summary>
	public IReadOnlyList<string> GenderOptions { get; private set; }

	/// <summary>当前筛选后的音色ID选项（第一项为空字符串代表自动）.</summary>
	public IReadOnlyList<string> FilteredVoiceIds { get; private set; }

	/// <summary>当前选择的语言选项.</summary>
	public TtsLangOptions CurrentOptions { get; private set; }

	/// <summary>当前是否正在播放试听，用于判断预览按钮状态.</summary>
	public bool PreviewActive { get; private set; }

	/// <summary>最近一次试听速度（-1 slower / 0 normal / 1 faster），避免调参时重新试听都按正常速度.</summary>
	public int LastPreviewSpeed => _lastPreviewSpeed;

	/// <summary>Diagnostics for registered text-to-speech provider availability.</summary>
	public IReadOnlyList<BrinoRexPlatformAICapabilityStatus> TtsProviderStatuses { get; private set; }

	/// <summary>Compact diagnostics summary for registered text-to-speech provider availability.</summary>
	[SxAgentState("Current text-to-speech provider availability summary", Name = "tts-provider-status-summary", Domain = "settings")]
	public string TtsProviderStatusSummary { get; private set; }

	/// <summary>按当前设置全量加载音色列表.</summary>
	protected override async ValueTask OnInitializeAsync(SxPresentationModelContext context, CancellationToken cancellationToken)
	{
		// 监听全局设置变化
		_userPreferences.ScopeChanged += OnPreferencesChanged;
		// Subscribes before anything is loaded, so later preference changes reload state through
		// OnPreferencesChanged.
		if (_preferencesNotifier is not null)
			_preferencesNotifier.PreferenceChanged += OnPreferenceChanged;

		// 加载保存的选项映射
		RebuildLocalizedLabels();
		LoadOptionsMap();
		_ttsService.SetOptions(_ttsOptionsMap);

		// 获取全部音色
		var voices = await _ttsService.GetVoicesAsync().ConfigureAwait(true);
		// The voice list is materialized once; Languages, filtering and display names all read
		// this copy.
		_allVoices = voices.ToList();

		// 计算语言列表
		Languages = TtsVoiceUtil.GetDistinctLanguages(_allVoices);

		// 初始化语言
		SelectedLanguage = ResolveInitialLanguage();

		// 加载当前语言选项
		LoadCurrentOptions();

		UpdateFilteredVoices();

		// Provider diagnostics come last and use the caller's token, so cancelling initialization
		// can stop the provider queries.
		await RefreshTtsProviderStatusesCore(cancellationToken);
	}

	/// <summary>释放监听 + 停止播放.</summary>
	protected override ValueTask DisposeAsyncCore()
	{
		if (_localizer is not null) _localizer.Changed -= OnLocaleChanged;
		_userPreferences.ScopeChanged -= OnPreferencesChanged;
		if (_preferencesNotifier is not null)
			_preferencesNotifier.PreferenceChanged -= OnPreferenceChanged;

		PreviewActive = false;
		// Cancelling the pending debounce keeps AutoRePreview from starting a new preview after
		// disposal.
		_autoPreviewCts?.Cancel();
		_autoPreviewCts?.Dispose();
		// 避免返回主页面仍播放最后一个语言的试听音频.
		_ttsService.StopSpeak();
		return ValueTask.CompletedTask;
	}

	// ── Event handlers (called by View) ────────────────────────────────────

	/// <summary>切换语言.</summary>
	[SxAgentAction("Set the TTS language (language code)", Name = "set-tts-language", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
	public void OnLanguageChanged(string lang)
	{
		SelectedLanguage = lang ?? string.Empty;
		PreviewActive = false;
		// Only the language code is persisted here. LoadCurrentOptions may add a default entry for
		// a new language, but the map is only written by a later SaveOptionsMap.
		_userPreferences.Set(TtsCurrentLangKey, SelectedLanguage);
		LoadCurrentOptions();
		UpdateFilteredVoices();
		NotifyChanged();
	}

	/// <summary>切换性别展示文案.</summary>
	public void OnGenderChanged(string label)
	{
		// A null label falls back to the first option, which is the localized "All" label once
		// RebuildLocalizedLabels has run.
		SelectedGenderLabel = label ?? GenderOptions.FirstOrDefault() ?? string.Empty;
		// Maps the label back to the enum by comparing it with the current localized strings. Any
		// label that matches none of them becomes All; for example, a label from a previous locale
		// yields All.
		_selectedGender = SelectedGenderLabel == Localizer["TtsSettings.Gender.Male"]
			? TtsVoiceGender.Male
			: SelectedGenderLabel == Localizer["TtsSettings.Gender.Female"]
				? TtsVoiceGender.Female
				: SelectedGenderLabel == Localizer["TtsSettings.Gender.Neutral"]
					? TtsVoiceGender.Neutral
					: TtsVoiceGender.All;

		// All is stored as a null gender, meaning no gender filter for this language.
		CurrentOptions.Gender = _selectedGender != TtsVoiceGender.All ? _selectedGender : null;

		SaveOptionsMap();
		UpdateFilteredVoices();
		NotifyChanged();
	}

	/// <summary>切换音色（voiceId 为空字符串代表自动）.</summary>
	[SxAgentAction("Set the voice used for the current TTS language (by voice id; empty string means automatic)", Name = "set-tts-voice", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
	public async Task OnVoiceChanged(string voiceId)
	{
		SelectedVoiceId = voiceId;
		// An empty id is stored as null, meaning automatic voice choice, while SelectedVoiceId
		// keeps the empty string used as the first filter entry.
		CurrentOptions.VoiceId = string.IsNullOrEmpty(voiceId) ? null : voiceId;
		SaveOptionsMap();
		await AutoRePreview();
		NotifyChanged();
	}

	/// <summary>音速滑块变化.</summary>
	[SxAgentAction("Set the speech-rate factor for the current TTS language", Name = "set-tts-rate", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
	public async Task OnRateChanged(double rateFactor)
	{
		CurrentOptions.RateFactor = rateFactor;
		SaveOptionsMap();
		await AutoRePreview();
		NotifyChanged();
	}

	/// <summary>音调滑块变化.</summary>
	[SxAgentAction("Set the pitch factor for the current TTS language", Name = "set-tts-pitch", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
	public async Task OnPitchChanged(double pitchFactor)
	{
		CurrentOptions.PitchFactor = pitchFactor;
		SaveOptionsMap();
		await AutoRePreview();
		NotifyChanged();
	}

	/// <summary>根据 ID 查找音色名称.</summary>
	public string GetVoiceDisplayName(string? voiceId)
	{
		if (string.IsNullOrEmpty(voiceId)) return Localizer["TtsSettings.VoiceAuto"];
		// An id that is not in the loaded voice list is shown as the raw id.
		return _allVoices.FirstOrDefault(v => v.Id == voiceId)?.Name ?? voiceId!;
	}

	/// <summary>格式化语言代码为完整显示名称.</summary>
	public static string GetLanguageDisplayName(string langCode)
	{
		if (string.IsNullOrEmpty(langCode)) return langCode;
		return LanguageInfo.Create(langCode).GetCompactDisplay();
	}

	/// <summary>播放或停止试听.</summary>
	public async Task PreviewOrStop()
	{
		// Acts as a toggle: while a preview is playing it stops playback; otherwise it starts one
		// at normal speed (0).
		if (_isSpeaking)
		{
			_ttsService.StopSpeak();
			_isSpeaking = false;
			PreviewActive = false;
			NotifyChanged();
		}
		else
		{
			await PreviewVoice(0);
		}
	}

	/// <summary>用指定速度试听（<c>speed</c> = -1 slower / 0 normal / 1 faster）.</summary>
	public async Task PreviewVoice(int speed)
	{
		// 记录速度，供音速 / 性别 / 音色变更复播时沿用.
		_lastPreviewSpeed = speed;

		// 标记按钮进入按下状态.
		PreviewActive = true;

		// Stops the running sample first so two previews never overlap; the stopped call then
		// finishes with an outdated generation.
		if (_isSpeaking)
		{
			_ttsService.StopSpeak();
		}

		var generation = ++_previewGeneration;
		_isSpeaking = true;
		NotifyChanged();

		try
		{
			var voiceName = GetVoiceDisplayName(SelectedVoiceId ?? string.Empty);
			var sampleText = MultilingualSampleText.GetSampleText(SelectedLanguage, voiceName);

			await _ttsService.SpeakAsync(sampleText, SelectedLanguage, speed);
		}
		finally
		{
			// Example: preview A gets generation 1, preview B starts and gets 2. When A's
			// SpeakAsync returns, 1 is not 2, so _isSpeaking stays true for B.
			if (generation == _previewGeneration)
				_isSpeaking = false;
			// 播放完成后自动弹起按钮.
			NotifyChanged();
		}
	}

	/// <summary>格式化倍率.</summary>
	public static string FormatFactor(double factor)
	{
		// Zero prints as "0", positive values get an explicit sign and two decimals (0.25 gives
		// "+0.25"), and negative values keep their own sign (-0.5 gives "-0.50").
		return factor switch
		{
			0 => "0",
			> 0 => $"+{factor:0.00}",
			_ => $"{factor:0.00}",
		};
	}

	[SxAgentAction("Refresh text-to-speech provider availability diagnostics", Name = "refresh-tts-provider-statuses", Domain = "settings", Risk = BrinoRexToolRiskLevel.Low)]
	public Task RefreshTtsProviderStatuses() => RefreshTtsProviderStatusesCore(CancellationToken.None);

	// ── Private helpers ────────────────────────────────────────────────────

	private async Task RefreshTtsProviderStatusesCore(CancellationToken cancellationToken)
	{
		var statuses = new List<BrinoRexPlatformAICapabilityStatus>();
		// Providers are queried one after another, and only statuses whose capability id starts
		// with "tts." (case-insensitive) are kept.
		foreach (var provider in _availabilityProviders)
		{
			var providerStatuses = await provider.GetStatusesAsync(cancellationToken).ConfigureAwait(true);
			statuses.AddRange(providerStatuses.Where(status => status.CapabilityId.StartsWith("tts.", StringComparison.OrdinalIgnoreCase)));
		}

		TtsProviderStatuses = statuses;
		// Each entry has the form provider:capability:status:reason, with "none" for a missing
		// reason; entries are joined with "; ".
		TtsProviderStatusSummary = statuses.Count == 0
			? "no-tts-providers"
			: string.Join("; ", statuses.Select(status => $"{status.ProviderId}:{status.CapabilityId}:{status.Status}:{status.ReasonCode ?? "none"}"));
		NotifyChanged();
	}

	private string ResolveInitialLanguage()
	{
		var saved = _userPreferences.Get<string>(TtsCurrentLangKey, string.Empty);
		// A saved language is used only if the current voice list still offers it.
		if (!string.IsNullOrEmpty(saved) && Languages.Contains(saved))
			return saved!;

		var systemLang = CultureInfo.CurrentCulture.Name;
		// Falls back to the first language whose code starts with the current culture name; with
		// an invariant culture the name is empty and every code matches. If no voices are present
		// at all, the result is an empty string.
		return Languages.FirstOrDefault(l => l.StartsWith(systemLang, StringComparison.OrdinalIgnoreCase))
			?? Languages.FirstOrDefault()
			?? string.Empty;
	}

	private void LoadCurrentOptions()
	{
		// A language with no saved entry gets a fresh default entry, which is added to the map so
		// later edits persist.
		if (!_ttsOptionsMap.TryGetValue(SelectedLanguage, out var options))
		{
			options = new TtsLangOptions { Language = SelectedLanguage };
			_ttsOptionsMap[SelectedLanguage] = options;
		}
		CurrentOptions = options;
		_selectedGender = CurrentOptions.Gender ?? TtsVoiceGender.All;
		SelectedGenderLabel = _selectedGender switch
		{
			TtsVoiceGender.Male => Localizer["TtsSettings.Gender.Male"],
			TtsVoiceGender.Female => Localizer["TtsSettings.Gender.Female"],
			TtsVoiceGender.Neutral => Localizer["TtsSettings.Gender.Neutral"],
			_ => Localizer["TtsSettings.Gender.All"],
		};
		// Copies the stored voice; it is null when automatic or for a new entry.
		SelectedVoiceId = CurrentOptions.VoiceId;
	}

	private void UpdateFilteredVoices()
	{
		var matched = TtsVoiceUtil.FindBestVoices(_allVoices, SelectedLanguage, _selectedGender, false);
		// The leading empty string is the "automatic" choice, so the list is never empty even when
		// no voice matches.
		var voiceIds = new List<string> { string.Empty };
		voiceIds.AddRange(matched.Select(v => v.Id));
		FilteredVoiceIds = voiceIds;

		// A saved voice that the current language and gender filter excludes is reset to
		// automatic. The reset reaches preferences only with the next SaveOptionsMap.
		if (!string.IsNullOrEmpty(SelectedVoiceId) && !FilteredVoiceIds.Contains(SelectedVoiceId))
		{
			SelectedVoiceId = string.Empty;
			CurrentOptions.VoiceId = null;
		}
	}

	/// <summary>若正在试听就自动按<em>最近一次试听速度</em>重新播放（防抖 300ms，只发声不改按钮状态）.</summary>
	private async Task AutoRePreview()
	{
		// Replays only while the preview button is active; otherwise the change is saved silently.
		if (!PreviewActive)
		{
			return;
		}

		_autoPreviewCts?.Cancel();
		_autoPreviewCts = new CancellationTokenSource();
		var token = _autoPreviewCts.Token;

		try
		{
			// Example: three slider moves within 300 ms cancel the first two delays, and only the
			// last move plays a sample.
			await Task.Delay(300, token);
			if (!token.IsCancellationRequested)
			{
				// 复用最近一次速度——避免调音速 / 性别 / 音色时都按正常速度复播.
				await PreviewVoice(_lastPreviewSpeed);
			}
		}
		catch (TaskCanceledException)
		{
			// 防抖取消.
		}
	}

	private void LoadOptionsMap()
	{
		var json = _userPreferences.Get<string>(TtsOptionsKey, string.Empty);
		// An empty stored value leaves the current map as it is. Invalid JSON or a JSON null
		// replaces it with an empty map.
		if (!string.IsNullOrEmpty(json))
		{
			try
			{
				_ttsOptionsMap = JsonSerializer.Deserialize<Dictionary<string, TtsLangOptions>>(json) ?? new();
			}
			catch
			{
				_ttsOptionsMap = new();
			}
		}
	}

	private void SaveOptionsMap()
	{
		try
		{
			var json = JsonSerializer.Serialize(_ttsOptionsMap);
			_userPreferences.Set(TtsOptionsKey, json);
			// The service receives the same map instance after each save, so it uses the updated
			// options.
			_ttsService.SetOptions(_ttsOptionsMap);
		}
		catch
		{
			// ignore save failures.
		}
	}

	private void RebuildLocalizedLabels()
	{
		if (_localizer is null) return;
		// Keeps the selection by position across a locale change (0 All, 1 Male, 2 Female, 3
		// Neutral). A label not in the list, such as the initial empty label, gives index -1 and
		// falls back to All.
		var selectedIndex = GenderOptions.ToList().IndexOf(SelectedGenderLabel);
		GenderOptions =
		[
			Localizer["TtsSettings.Gender.All"],
			Localizer["TtsSettings.Gender.Male"],
			Localizer["TtsSettings.Gender.Female"],
			Localizer["TtsSettings.Gender.Neutral"],
		];
		SelectedGenderLabel = selectedIndex >= 0 && selectedIndex < GenderOptions.Count ? GenderOptions[selectedIndex] : GenderOptions[0];
	}

	private void OnLocaleChanged()
	{
		RebuildLocalizedLabels();
		NotifyChanged();
	}

	private void OnPreferencesChanged()
	{
		LoadOptionsMap();
		var saved = _userPreferences.Get<string>(TtsCurrentLangKey, string.Empty);
		// An external language change is applied only if that language exists in the loaded voice
		// list; otherwise the current language stays.
		if (!string.IsNullOrEmpty(saved) && Languages.Contains(saved))
		{
			SelectedLanguage = saved!;
		}
		LoadCurrentOptions();
		UpdateFilteredVoices();
		_ttsService.SetOptions(_ttsOptionsMap);
		NotifyChanged();
	}

	private void OnPreferenceChanged(string key)
	{
		// Ignores keys this model does not depend on; any of the three listed keys triggers a full
		// reload.
		if (key != TtsOptionsKey && key != TtsCurrentLangKey && key != "app.ttsGender")
		{
			return;
		}

		OnPreferencesChanged();
	}
}
