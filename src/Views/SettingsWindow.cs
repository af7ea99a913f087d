/*
 * Builds two pieces of the settings window: the advisor frame, with two combo boxes that choose
 * automatic or button-driven answer generation, and the dialog that binds AI model and effort
 * pairs to hotkeys. In that dialog, a gesture text box records a key or mouse gesture into a draft
 * action and leaves the saved list alone. AddOrUpdateAiModelHotkey then copies the draft into the
 * shared action list, saves it, and rolls the list back if the save fails. Every path that
 * captures or commits a gesture first checks it against the other actions for duplicates, and on a
 * clash it shows a message and puts the box back to the draft's text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Highlighting.Xshd;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using NAudio.Wave;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
	private const string NoAiModelEffortValue = "__NO_AI_MODEL_EFFORT__";
	private ComboBox _aiModelCombo = null!;
	private ComboBox _aiModelEffortCombo = null!;
	private ComboBox _shotAiModelCombo = null!;
	private ComboBox _shotAiModelEffortCombo = null!;
	private Control _aiModelRow = null!;
	private Control _customAiModelRow = null!;
	private Control _aiModelEffortRow = null!;
	private Control _shotAiModelRow = null!;
	private Control _customShotAiModelRow = null!;
	private Control _shotAiModelEffortRow = null!;
	private Control _customProxySettingsRow = null!;
	private ComboBox _customApiProviderCombo = null!;
	private ComboBox _customApiExecutionModeCombo = null!;
	private TextBox _customAiModelTextBox = null!;
	private TextBox _customShotAiModelTextBox = null!;
	private TextBox _customApiKeyTextBox = null!;
	private TextBox _customProxySettingsTextBox = null!;
	private TextBox _customApiHistorySizeTextBox = null!;
	private TextBlock _aiModelHintText = null!;
	private TextBlock _aiModelLimitText = null!;
	private TextBlock _aiModelEffortHintText = null!;
	private TextBlock _shotAiModelHintText = null!;
	private TextBlock _shotAiModelEffortHintText = null!;
	private TextBlock _unsupportedShotModelWarningText = null!;
	private TextBlock _customApiWarningText = null!;
	private StackPanel _customApiFieldsPanel = null!;
	private StackPanel _shotAiModelSettingsPanel = null!;
	private CheckBox _useCustomApiCheckBox = null!;
	private CheckBox _shotAiModelMatchesAnswerCheckBox = null!;
	/// <summary>
	/// The answer-model list is replaced wholesale from the cache snapshot in
	/// LoadAiModelsForHotkeyDialogAsync, on the UI thread.
	/// </summary>
	private List<AiModelDto> _answerModels = new();
	private List<AiModelDto> _shotModels = new();
	private bool _aiModelsLoaded;
	private bool _updatingAiModelsUi;
	private bool _shotAiModelMatchesAnswer;
	private string _shotAiModel = string.Empty;
	private string _shotAiModelEffort = string.Empty;

	private const string DefaultFontFamilyName = "Segoe UI";
	private readonly Dictionary<string, TextBox> _appearanceColorTextBoxes = new();
	private bool _updatingAppearanceColorTextBoxes;
	private bool _updatingInterfaceColorSliders;
	private readonly List<Action> _refreshInterfaceColorInputs = new();

	private const string StealthCopyPathData = "M19,21H8V7H19M19,5H8C6.9,5 6,5.9 6,7V21C6,22.1 6.9,23 8,23H19C20.1,23 21,22.1 21,21V7C21,5.9 20.1,5 19,5M16,1H4C2.9,1 2,1.9 2,3V17H4V3H16V1Z";
	private ComboBox _stealthPresetCombo = null!;
	private TextBox _stealthAppNameTextBox = null!;
	private Image _stealthIconPreviewImage = null!;
	private TextBlock _stealthIconPreviewPlaceholder = null!;
	private Bitmap? _stealthIconPreviewBitmap;
	private string? _stealthIconPath;
	private bool _syncingStealthPreset;
	private IReadOnlyList<WindowsAppVariant>? _appVariants;

	private ComboBox _audioSourceCombo = null!;
	private ComboBox _microphoneCombo = null!;
	private ComboBox _speakerCombo = null!;
	private CheckBox _automaticAudioDeviceSelectionCheckBox = null!;
	private CheckBox _speakerPriorityCheckBox = null!;

	private const string TemplateAddPathData = "M19,13H13V19H11V13H5V11H11V5H13V11H19V13Z";
	private const string TemplateEditPathData = "M20.71,7.04C21.1,6.65 21.1,6 20.71,5.63L18.37,3.29C18,2.9 17.35,2.9 16.96,3.29L15.12,5.12L18.87,8.87M3,17.25V21H6.75L17.81,9.93L14.06,6.18L3,17.25Z";
	private const string TemplateSavePathData = "M9,16.17L4.83,12L3.41,13.41L9,19L21,7L19.59,5.59L9,16.17Z";
	private const string TemplateDeletePathData = "M6,19C6,20.1 6.9,21 8,21H16C17.1,21 18,20.1 18,19V7H6V19M8,9H16V19H8V9M15.5,4L14.5,3H9.5L8.5,4H5V6H19V4H15.5Z";
	private const string HotkeyClearPathData = "M19,6.41L17.59,5L12,10.59L6.41,5L5,6.41L10.59,12L5,17.59L6.41,19L12,13.41L17.59,19L19,17.59L13.41,12L19,6.41Z";
	private const string ChevronRightPathData = "M8.59,16.59L13.17,12L8.59,7.41L10,6L16,12L10,18L8.59,16.59Z";
	private const string ChevronDownPathData = "M7.41,8.59L12,13.17L16.59,8.59L18,10L12,16L6,10L7.41,8.59Z";

	private readonly Dictionary<string, Control> _panels = new();
	private readonly Dictionary<string, Func<Control>> _panelFactories = new();
	private readonly string _initialTheme;
	private readonly bool _initialWindowTakesFocus;
	private readonly CancellationTokenSource _windowLifetimeCancellation = new();
	private readonly bool _initialHideInTaskManager;
	private bool _windowTakesFocusChangedLive;

	private readonly PaymentApiService _paymentApiService;
	private TextBlock _balanceStatusText = null!;
	private TextBlock _multilangEndDateText = null!;
	private TextBlock _autoRenewalStatusText = null!;
	private TextBlock _audioBalanceText = null!;
	private TextBlock _shotBalanceText = null!;
	private Border _audioBalanceFrame = null!;
	private Border _shotBalanceFrame = null!;
	private bool _balanceLoaded;
	private bool _paymentSucceeded;
	private bool _isCheckingPaymentStatus;
	private DateTime _paymentStartTime;
	private DispatcherTimer? _paymentStatusTimer;
	private DispatcherTimer? _dotAnimationTimer;
	private int _dotAnimationCounter;
	private string _currentPaymentStatusText = string.Empty;
	private bool _currentPaymentSucceeded;
	private DateTime? _subscriptionEndDateBeforePayment;
	private ExternalPageParkingSession? _externalPageParkingSession;

	private ComboBox _chatDirectionCombo = null!;
	private ComboBox _chatShiftCombo = null!;
	private Control _chatShiftPanel = null!;
	private TextBlock _chatFromTopHintText = null!;

	private const string ClarificationChevronUpPathData = "M7,14L12,9L17,14";
	private const string ClarificationChevronDownPathData = "M7,10L12,15L17,10";
	private List<AnswerClarificationModel> _answerClarifications = new();
	private Func<string>? _getChangedServerUri;

	/// <summary>
	/// Virtual-key codes of the kind GetAsyncKeyState takes: the generic Shift, Control and Menu
	/// keys plus their left and right variants.
	/// </summary>
	private const int VkShift = 16;
	private const int VkControl = 17;
	private const int VkMenu = 18;
	private const int VkLShift = 160;
	private const int VkRShift = 161;
	private const int VkLControl = 162;
	private const int VkRControl = 163;
	private const int VkLMenu = 164;
	private const int VkRMenu = 165;
	private readonly Dictionary<string, List<CheckBox>> _modifierProtectionCheckBoxes = new();
	private readonly HashSet<string> _modifierProtectionSaveRegistered = new();
	private readonly Dictionary<string, List<TextBox>> _hotkeyTextBoxes = new();
	private List<HotkeyActionConfig> _hotkeyActions = new();
	private bool _hotkeysSaveRegistered;
	private bool _syncingModifierProtectionCheckBoxes;
	private bool _syncingHotkeyTextBoxes;

	private List<InterviewRecordingTemplateModel> _interviewRecordingTemplates = new();
	private ComboBox _interviewRecordingTemplateCombo = null!;
	private CheckBox _interviewRecordingAutoStartCheckBox = null!;
	private CheckBox _interviewRecordingIncludeWindowCheckBox = null!;
	private ComboBox _interviewRecordingMonitorCombo = null!;
	private ComboBox _interviewRecordingFrameRateCombo = null!;
	private ComboBox _interviewRecordingQualityCombo = null!;
	private TextBlock _interviewRecordingQualityInfoTextBlock = null!;
	private ComboBox _interviewRecordingAudioBitrateCombo = null!;
	private ComboBox _interviewRecordingMicrophoneGainCombo = null!;
	private TextBox _interviewRecordingFolderTextBox = null!;
	private int _lastInterviewRecordingTemplateIndex;
	private bool _updatingInterviewRecordingTemplateUi;

	private readonly KnowledgeApiService _knowledgeApiService;
	private CheckBox _knowledgeEnabledCheckBox = null!;
	private CheckBox _showKnowledgeButtonCheckBox = null!;
	private TextBlock _knowledgeStatusText = null!;
	private TextBlock _knowledgeTotalSizeText = null!;
	private StackPanel _knowledgeSettingsPanel = null!;
	private StackPanel _knowledgeFilesPanel = null!;
	private int _remainingKnowledgeRequests;
	private bool _knowledgeUploadInProgress;
	private DispatcherTimer? _knowledgeStatusTimer;

	private CheckBox _showQuestionInputLineCheckBox = null!;
	private bool _syncingMainFormVisibilityCheckBoxes;
	private bool _questionInputRequiredMessageShowing;

	private ComboBox _shotMonitorCombo = null!;
	private ComboBox _sttModelCombo = null!;
	private ComboBox _sttModeCombo = null!;
	private TextBox _sttPeriodTextBox = null!;
	private TextBox _sttSilenceTextBox = null!;
	private StackPanel _sttOptionsPanel = null!;
	private Control _sttPeriodPanel = null!;
	private Control _sttSilencePanel = null!;
	private TextBlock _sttModelDescriptionText = null!;
	private TextBlock _sttModeHintText = null!;

	private readonly TelegramApiClient _telegramApiClient;
	private TextBox _telegramInputBox = null!;
	private TextBlock _telegramApprovalIcon = null!;
	private string _serverTelegram = string.Empty;
	private bool _serverTelegramApproved;
	private int _telegramCooldownSeconds;
	private DispatcherTimer? _telegramCooldownTimer;
	private bool _telegramInitialized;

	private const string WindowTakesFocusKey = "WindowTakesFocus";
	private const string AlwaysUseVirtualCursorForRegionShotKey = "AlwaysUseVirtualCursorForRegionShot";
	private readonly List<CheckBox> _alwaysUseVirtualCursorForRegionShotCheckBoxes = new();
	private bool _syncingAlwaysUseVirtualCursorForRegionShotCheckBoxes;
	private bool _alwaysUseVirtualCursorForRegionShotSaveRegistered;

	/// <summary>
	/// Win32 call that reads a key's state at call time, independent of which window has focus; the
	/// high bit of the result is set while the key is down.
	/// </summary>
	[DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
	private static extern short GetAsyncKeyState(int virtualKey);

	/// <summary>
	/// Both combos are backed by config keys, with defaults MANUAL and ON_BUTTON. Their
	/// button-driven options carry different stored values (MANUAL and ON_BUTTON) even though the
	/// two labels read the same, so code reading these keys has to match the right value for each
	/// key.
	/// </summary>
	private Control BuildAdvisorSettingsFrame()
	{
		var panel = Vertical();
		panel.Children.Add(SectionTitle(Tr("advisor_settings_title"), 14));
		AddCombo(panel, "RecognizeMode", "Генерация ответов для фраз из динамика:", new[]
		{
			new Option("AUTO", "Автоматически"),
			new Option("MANUAL", "По нажатию кнопки получения ответа")
		}, "MANUAL");
		AddCombo(panel, "AdvisorMode", "Генерация ответов для фраз из микрофона:", new[]
		{
			new Option("AUTO", "Автоматически"),
			new Option("ON_BUTTON", "По нажатию кнопки получения ответа")
		}, "ON_BUTTON");
		// The return value is not used and the same panel is returned, so the frame is applied to
		// the panel in place.
		WrapContentInFrame(panel);
		return panel;
	}

	private Button BuildAiModelHotkeysButton()
	{
		// Fixed size. Only the bottom margin goes through Scale, so the gap below the button grows
		// with the UI scale.
		var button = new Button
		{
			Width = 260,
			Height = 30,
			HorizontalAlignment = HorizontalAlignment.Center,
			Margin = new Thickness(0, 2, 0, Scale(10))
		};
		UiSafe.Do(button, () => button.Content = Tr("settings_ai_model_hotkeys_button"));
		// The click handler awaits the dialog, so an exception inside
		// ShowAiModelHotkeysWindowAsync surfaces in this async void handler.
		button.Click += async (_, _) => await ShowAiModelHotkeysWindowAsync();
		return button;
	}

	/// <summary>
	/// The cache load uses ConfigureAwait(false), so the continuation may run off the UI thread.
	/// For that reason, every touch of _answerModels and of the combos is marshalled back through
	/// Dispatcher.UIThread.InvokeAsync.
	/// </summary>
	private async Task LoadAiModelsForHotkeyDialogAsync(
		ComboBox modelCombo,
		ComboBox effortCombo,
		IReadOnlyList<HotkeyActionConfig> actions)
	{
		var language = _config.GetString("Language", "ru");
		var snapshot = await AiModelsCache.EnsureLoadedAsync(AppState.UserId, language).ConfigureAwait(false);
		await Dispatcher.UIThread.InvokeAsync(() =>
		{
			_answerModels = snapshot.AnswerModels.ToList();
			// The model falls back to the saved AiModel setting (default GPT_4_1) when nothing is
			// selected. The effort is read before either combo is rebuilt, so both selections can
			// be restored after the refresh.
			var currentModel = modelCombo.SelectedItem is Option option ? option.Value : _config.GetString("AiModel", "GPT_4_1");
			var currentEffort = GetSelectedAiModelHotkeyEffort(effortCombo);
			// The model combo is rebuilt first because the effort combo update takes the model
			// combo as its input.
			UpdateAiModelHotkeyModelCombo(modelCombo, actions, currentModel);
			UpdateAiModelHotkeyEffortCombo(modelCombo, effortCombo, actions, currentEffort);
		});
	}

	/// <summary>
	/// Gestures are written to draftAction, not to the saved list. Each commit stamps
	/// draftAction.Id from currentActionId(), so the Id follows whatever model and effort are
	/// selected at that moment.
	/// </summary>
	private TextBox CreateAiModelHotkeyTextBox(
		HotkeyActionConfig draftAction,
		IReadOnlyList<HotkeyActionConfig> actions,
		Func<string> currentActionId,
		TextBlock statusText)
	{
		var gestureText = new TextBox
		{
			Width = Scale(130),
			Height = 28,
			TextAlignment = TextAlignment.Center
		};
		UiSafe.Do(gestureText, () =>
		{
			gestureText.Text = GetHotkeyText(draftAction);
			gestureText.Watermark = Tr("hotkeys_toggle_hotkey_short");
		});
		// Tunnel routing with handledEventsToo lets this handler see keys before the TextBox
		// processes them, even if something already marked them handled. Setting e.Handled
		// afterwards stops the TextBox from inserting the typed character.
		gestureText.AddHandler(
			InputElement.KeyDownEvent,
			(_, e) =>
			{
				// Backspace and Delete clear the draft instead of being recorded as a gesture.
				if (e.Key is Key.Back or Key.Delete)
				{
					ClearDraftAiModelHotkey(draftAction, gestureText);
					e.Handled = true;
					return;
				}

				// When FormatKeyGesture yields nothing, the event is left unhandled and the
				// TextBox treats the key normally.
				var gesture = FormatKeyGesture(e);
				if (string.IsNullOrWhiteSpace(gesture))
					return;
				// A clash leaves the draft unchanged. The box is reset to the draft's current
				// text, so the rejected gesture is never shown as accepted.
				if (TryFindAiModelHotkeyDuplicate(actions, gesture, out var duplicateAction))
				{
					ShowAiModelHotkeyMessage(
						statusText,
						FormatHotkeyDuplicateMessage(gesture, duplicateAction!),
						true);
					RestoreHotkeyTextBox(gestureText, draftAction);
					e.Handled = true;
					return;
				}

				// Recording a key gesture empties MouseGesture, so a draft holds exactly one kind
				// of gesture at a time.
				draftAction.Id = currentActionId();
				draftAction.Gesture = gesture;
				draftAction.MouseGesture = string.Empty;
				UiSafe.Do(gestureText, () => gestureText.Text = gesture);
				e.Handled = true;
			},
			RoutingStrategies.Tunnel,
			handledEventsToo: true);
		// Mouse presses follow the same path as keys, with the fields swapped: a captured mouse
		// gesture empties the key Gesture.
		gestureText.AddHandler(
			InputElement.PointerPressedEvent,
			(_, e) =>
			{
				var gesture = FormatMouseGesture(e, gestureText);
				if (string.IsNullOrWhiteSpace(gesture))
					return;
				if (TryFindAiModelHotkeyDuplicate(actions, gesture, out var duplicateAction))
				{
					ShowAiModelHotkeyMessage(
						statusText,
						FormatHotkeyDuplicateMessage(gesture, duplicateAction!),
						true);
					RestoreHotkeyTextBox(gestureText, draftAction);
					e.Handled = true;
					return;
				}

				draftAction.Id = currentActionId();
				draftAction.Gesture = string.Empty;
				draftAction.MouseGesture = gesture;
				UiSafe.Do(gestureText, () => gestureText.Text = gesture);
				e.Handled = true;
			},
			RoutingStrategies.Tunnel,
			handledEventsToo: true);
		// Covers text typed or pasted without going through the key handler. Blank text clears the
		// draft, a duplicate restores it, and any other text is committed.
		gestureText.LostFocus += (_, _) =>
		{
			var gesture = (gestureText.Text ?? string.Empty).Trim();
			if (string.IsNullOrWhiteSpace(gesture))
			{
				ClearDraftAiModelHotkey(draftAction, gestureText);
				return;
			}

			if (TryFindAiModelHotkeyDuplicate(actions, gesture, out var duplicateAction))
			{
				ShowAiModelHotkeyMessage(
					statusText,
					FormatHotkeyDuplicateMessage(gesture, duplicateAction!),
					true);
				RestoreHotkeyTextBox(gestureText, draftAction);
				return;
			}

			// The box still shows the recorded mouse gesture, so there is nothing new to commit.
			if (!string.IsNullOrEmpty(draftAction.MouseGesture)
				&& string.Equals(gesture, draftAction.MouseGesture, StringComparison.Ordinal))
			{
				return;
			}

			// Text committed on focus loss is always stored as a key gesture and is not validated
			// by FormatKeyGesture.
			draftAction.Id = currentActionId();
			draftAction.Gesture = gesture;
			draftAction.MouseGesture = string.Empty;
		};

		return gestureText;
	}

	/// <summary>
	/// The action Id is built from the model and effort, and existing entries are matched
	/// case-insensitively. One model and effort pair therefore maps to at most one entry, and
	/// adding it again replaces that entry's gesture instead of creating a second one.
	/// </summary>
	private void AddOrUpdateAiModelHotkey(
		ComboBox modelCombo,
		ComboBox effortCombo,
		HotkeyActionConfig draftAction,
		TextBox hotkeyTextBox,
		List<HotkeyActionConfig> actions,
		Panel assignedRows,
		TextBlock statusText)
	{
		// A model with a non-blank value and a non-empty draft gesture are both required before
		// anything is changed.
		if (modelCombo.SelectedItem is not Option option ||
			string.IsNullOrWhiteSpace(option.Value) ||
			string.IsNullOrWhiteSpace(GetHotkeyText(draftAction)))
		{
			ShowAiModelHotkeyMessage(statusText, "Выберите модель и горячую клавишу", true);
			return;
		}

		var effort = GetSelectedAiModelHotkeyEffort(effortCombo);
		var actionId = AiModelHotkeyActions.CreateActionId(option.Value, effort);
		var hotkeyText = GetHotkeyText(draftAction);
		if (TryFindAiModelHotkeyDuplicate(actions, hotkeyText, out var duplicateAction))
		{
			ShowAiModelHotkeyMessage(
				statusText,
				FormatHotkeyDuplicateMessage(hotkeyText, duplicateAction!),
				true);
			RestoreHotkeyTextBox(hotkeyTextBox, draftAction);
			return;
		}

		var existing = actions.FirstOrDefault(x =>
			string.Equals(x.Id, actionId, StringComparison.OrdinalIgnoreCase));
		var isNew = existing is null;
		// The old field values are captured before mutation so a failed save can restore the entry
		// exactly.
		var previousCategory = existing?.Category ?? string.Empty;
		var previousDisplayName = existing?.DisplayName ?? string.Empty;
		var previousGesture = existing?.Gesture ?? string.Empty;
		var previousMouseGesture = existing?.MouseGesture ?? string.Empty;
		if (existing is null)
		{
			// A new entry takes the current list count as its DefaultIndex. With 5 actions it gets
			// 5, placing it after the existing ones.
			existing = new HotkeyActionConfig
			{
				Id = actionId,
				DefaultIndex = actions.Count
			};
			actions.Add(existing);
		}

		existing.Category = "Модели ИИ";
		existing.DisplayName = AiModelHotkeyActions.CreateDisplayName(option.Value, effort);
		existing.Gesture = draftAction.Gesture.Trim();
		existing.MouseGesture = draftAction.MouseGesture.Trim();
		// On save failure a newly added entry is removed and an existing one gets its four fields
		// back. The in-memory list then matches what was last saved, and the draft stays in the
		// box for another try.
		if (!SaveAiModelHotkeyActions(actions, statusText))
		{
			if (isNew)
			{
				actions.Remove(existing);
			} else
			{
				existing.Category = previousCategory;
				existing.DisplayName = previousDisplayName;
				existing.Gesture = previousGesture;
				existing.MouseGesture = previousMouseGesture;
			}

			return;
		}

		// Only after a successful save is the draft cleared. The combos are then rebuilt around
		// the just-saved model and effort, and the list of assigned rows is redrawn.
		ClearDraftAiModelHotkey(draftAction, hotkeyTextBox);
		UpdateAiModelHotkeyModelCombo(modelCombo, actions, option.Value);
		UpdateAiModelHotkeyEffortCombo(modelCombo, effortCombo, actions, effort);
		RefreshAiModelHotkeyRows(assignedRows, actions, modelCombo, statusText);
		ShowAiModelHotkeyMessage(statusText, "Горячая клавиша добавлена", false);
	}
}
