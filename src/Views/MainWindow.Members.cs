/*
 * Wires the window's and named controls' events, then serves the other parts of the window: typed
 * questions and their keys, answer clarification buttons, local hotkeys, hints and toasts, account
 * text, training-tour geometry, external-page parking, header drag hit tests and Windows-only
 * cursor protection. A few fields carry state between these paths. _localHotkeys starts empty and
 * is replaced when hotkeys are loaded, and TryHandleLocalHotkey matches key presses against it.
 * _externalPagePositionSavingSuspensions is a counter that the position-changed handler reads to
 * skip saves. _sourceWindowCloakedForCursorProtection records whether the DWM cloak took effect,
 * and it blocks position saves while set. WireWindowControls only adds subscriptions, so it must
 * run before the window opens for the Opened handler to fire.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ChatWindow.Localization;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Main-window members that the other parts call: question input, answer clarifications, hotkeys,
/// hints, the account text, the tour highlight, external pages and the Windows-only cursor
/// protection hooks.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Fixed sizes in device-independent units, used for the action button borders, the frame
    /// corners, the question input padding and the composer height.
    /// </summary>
    private const double ActionButtonBorderThickness = 1;
    private const double ActionButtonLeftBorderThickness = 1;
    private const double ActionButtonSeparatorThickness = 0.5;
    private const double ContentFrameCornerRadius = 8;
    private const double QuestionInputHorizontalPaddingLeft = 10;
    private const double VelbedexComposerHeight = 44;
    /// <summary>
    /// An alpha of 0x33 out of 0xFF is 51/255, which is 20% opacity.
    /// </summary>
    private const byte RecordingIndicatorAccentBlurAlpha = 0x33;

    /// <summary>
    /// Full-size and mini variants of the shot buttons; each is null until assigned.
    /// </summary>
    private Button? _screenshotButton;
    private Button? _codeReviewButton;
    private Button? _pasteFromClipboardButton;
    private AccentIconButton? _miniScreenshotButton;
    private AccentIconButton? _miniCodeReviewButton;
    private Button? _miniPasteFromClipboardButton;
    private AccountStatusIndicatorState AccountStatusState { get; set; } = AccountStatusIndicatorState.Inactive;
    /// <summary>
    /// Read by UpdateTrialCountdownText as milliseconds since the Unix epoch; while it is null the
    /// countdown text is left untouched.
    /// </summary>
    private long? AccountStatusDate { get; set; }
    /// <summary>
    /// Tracks at most one hovered clarification button, so ClearAnswerClarificationHover knows
    /// which one to reset.
    /// </summary>
    private Button? _hoveredAnswerClarificationButton;
    /// <summary>
    /// Starts empty, so no key press matches a hotkey before InitializeHotkeys runs; each reload
    /// replaces it with a new list.
    /// </summary>
    private IReadOnlyList<HotkeyActionConfig> _localHotkeys = Array.Empty<HotkeyActionConfig>();
    /// <summary>
    /// Nesting counter for suspensions: each suspend adds one, each resume removes one, and
    /// position saves are skipped while it is above zero.
    /// </summary>
    private int _externalPagePositionSavingSuspensions;
    /// <summary>
    /// The current parking session; it is set to null when the session raises Restored or when
    /// RestoreFromExternalPage takes it.
    /// </summary>
    private ExternalPageParkingSession? _externalPageSession;
    /// <summary>
    /// Set from the cursor-protection flag by EnsureVirtualCursorEnabledForRegionShotIfConfigured
    /// and reset to false after a hotkey shot.
    /// </summary>
    private bool _virtualCursorEnabledForRegionShot;

    /// <summary>
    /// Both hosts are null; ConfigureActionButtonContentHost only centres the button content.
    /// </summary>
    private static object? PrimaryActionButtonContentHost => null;
    private static object? KnowledgeActionButtonContentHost => null;

    /// <summary>
    /// The company (session name) prompt, opened from the Velbedex menu like the session name button.
    /// </summary>
    private CompanyPrompt CompanyPromptEditor => new(() => SessionNameButton_OnClick(SessionNameButton, new RoutedEventArgs()));

    /// <summary>
    /// Each read of CompanyPromptEditor builds a new instance, and its Activate runs the session
    /// name button handler with fresh event args.
    /// </summary>
    private sealed record CompanyPrompt(Action Activate);

    /// <summary>
    /// Subscribes the window's and the named controls' handlers.
    /// </summary>
    private void WireWindowControls()
    {
        // These are += subscriptions, so calling this method a second time would run every handler
        // attached here twice per event.
        Opened += MainWindow_OnOpened;
        Closing += MainWindow_OnClosing;
        Activated += MainWindow_OnActivated;
        PositionChanged += MainWindow_OnPositionChanged;
        SizeChanged += MainWindow_OnSizeChanged;
        _windowSizeSaveTimer.Tick += WindowSizeSaveTimerOnTick;
        _windowPositionSaveTimer.Tick += WindowPositionSaveTimerOnTick;
        KeyDown += MainWindowOnKeyDown;
        // A left press starts a system move drag only when it lands on the header and not on an
        // enabled interactive control inside it, so header buttons still receive their clicks.
        HeaderBar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && IsProtectedWindowDragPoint(e.GetPosition(this)))
                BeginMoveDrag(e);
        };
        ToggleStartButton.Click += ToggleStartButton_OnClick;
        MiniToggleStartButton.Click += MiniToggleStartButton_OnClick;
        ToggleAudioSourceButton.Click += ToggleAudioSourceButton_OnOnClick;
        MiniToggleAudioSourceButton.Click += MiniToggleAudioSourceButton_OnOnClick;
        WireAnswerModeHeaderButton(AnswerModeHeaderButton);
        WireAnswerModeHeaderButton(MiniAnswerModeHeaderButton);
        WireAskedQuestionsToggleButton(AskedQuestionsToggleButton);
        WireAskedQuestionsToggleButton(MiniAskedQuestionsToggleButton);
        AttachHistoryButtonHandlers(ShowHistoryButton);
        AttachHistoryButtonHandlers(MiniShowHistoryButton);
        UpdateButton.Click += UpdateButton_OnOnClick;
        MiniUpdateButton.Click += UpdateButtonHeader_OnOnClick;
        SettingsButton.Click += SettingsButton_OnOnClick;
        TrainingButton.Click += TrainingButton_OnOnClick;
        HelpButton.Click += HelpButton_OnOnClick;
        ResizeButton.Click += ResizeButton_OnOnClick;
        RestoreButton.Click += OnRestoreClick;
        CloseButton.Click += OnCloseClick;
        HeaderTabSwitchButton.Click += NotesTabButton_OnOnClick;
        // The header mode buttons and their popup copies reach the same toggles, Speaker through
        // recognize mode and Microphone through advisor mode, via handler pairs that behave the
        // same.
        SpeakerRequestModeButton.Click += RecognizeModeButton_OnClick;
        MicrophoneRequestModeButton.Click += AdvisorModeButton_OnClick;
        SpeakerRequestModePopupButton.Click += RecognizeModeButton_OnOnClick;
        MicrophoneRequestModePopupButton.Click += AdvisorModeButton_OnOnClick;
        ClearContextButton.Click += ClearContextButton_OnOnClick;
        ClearChatButton.Click += ResetButton_OnOnClick;
        ScrollToBottomButton.Click += ScrollChatToBottomButton_OnOnClick;
        AnswerHistoryBackButton.Click += PreviousAnswerButton_OnOnClick;
        AnswerHistoryForwardButton.Click += NextAnswerButton_OnOnClick;
        // The history hints open above their buttons, shifted 4 px upward.
        WireActionButtonHint(AnswerHistoryBackButton, GetPreviousAnswerHintText, PlacementMode.Top, 0, -4);
        WireActionButtonHint(AnswerHistoryForwardButton, GetNextAnswerHintText, PlacementMode.Top, 0, -4);
        AnswerHistoryLatestButton.Click += ReturnLatestAnswerButton_OnOnClick;
        PrimaryActionButton.Click += PrimaryActionButton_OnOnClick;
        KnowledgeActionButton.Click += KnowledgeActionButton_OnOnClick;
        NotesEditor.LostFocus += NotesEditor_OnOnLostFocus;
        // Tunnel routing lets this handler see the press on its way down to the editor, before the
        // TextBox handles it.
        NotesEditor.AddHandler(PointerPressedEvent, NotesEditorOnPointerPressed, RoutingStrategies.Tunnel);
        WireShotButtons();
        WireHoverButtons();
    }

    // ----- Question input -----

    /// <summary>
    /// A typed question goes to the chat as the interviewer's question and is answered at once.
    /// Returns false when the line is empty, so the button does its own action instead.
    /// </summary>
    private async Task<bool> HandleQuestionInputAsync(bool knowledgeRequested = false)
    {
        // Trimming makes a whitespace-only line count as empty. When this returns false the text
        // is left in place.
        var question = QuestionInputTextBox.Text?.Trim();
        if (string.IsNullOrEmpty(question) || _chatMessageHandler is null || _answerProcessor is null)
            return false;

        LogHelper.Log($"[UserAction] Typed question sent. length={question.Length}");
        // The box is cleared before the answer is awaited. A second Enter during processing then
        // finds an empty line and returns false.
        QuestionInputTextBox.Text = string.Empty;
        _chatMessageHandler.AddMessageToChat(question, ChatRole.INTERVIEWER, manualRequest: true);
        // Passes true only when knowledge was requested and null otherwise, so a plain question
        // states no knowledge preference.
        await _chatMessageHandler.ProcessAnswerAsync(manualRequest: true, useKnowledge: knowledgeRequested ? true : null);
        return true;
    }

    private void QuestionInputTextBoxOnTextChanged(object? sender, TextChangedEventArgs e)
    {
        var length = QuestionInputTextBox.Text?.Length ?? 0;
        // Shows nothing for an empty box. With a maximum of 500, a 12-character question shows
        // "12/500", and the counter switches to the accent colour from 501 characters on; the text
        // itself is not cut here.
        QuestionCounterText.Text = length == 0 ? string.Empty : $"{length}/{_questionMaxLength}";
        QuestionCounterText.Foreground = length > _questionMaxLength
            ? ApplicationThemeService.CreateBrush(ApplicationThemeService.GetPalette().Accent)
            : QuestionInputTextBox.Foreground;
    }

    /// <summary>
    /// A double tap selects the whole question, so it can be replaced by typing.
    /// </summary>
    private void QuestionInputTextBoxOnDoubleTapped(object? sender, TappedEventArgs e) => QuestionInputTextBox.SelectAll();

    private void QuestionInputTextBoxOnGotFocus(object? sender, FocusChangedEventArgs e) => HideResizeHint();

    private void QuestionInputTextBoxOnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // A window that does not take the focus is allowed to take it for typing.
        NonActivatingWindowHelper.AllowActivation(this, !ShowInTaskbar);
    }

    /// <summary>
    /// Enter sends the question; Shift+Enter starts a new line; Escape clears the line.
    /// </summary>
    private void QuestionInputTextBoxOnKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Shift suppresses sending, so Ctrl+Enter also sends. The key is marked handled, and
        // the send is started without awaiting its result.
        if (e.Key == Key.Enter && (e.KeyModifiers & KeyModifiers.Shift) == 0)
        {
            e.Handled = true;
            SafeTask.FireAndForget(() => HandleQuestionInputAsync(), "MainWindow.QuestionInputEnter");
        }
        else if (e.Key == Key.Escape)
        {
            // Escape empties the line and also drops focus, giving the window's hotkeys back.
            e.Handled = true;
            QuestionInputTextBox.Text = string.Empty;
            ClearQuestionInputCapture();
        }
    }

    /// <summary>
    /// Takes the keyboard focus away from the question line, so the window's hotkeys work again.
    /// </summary>
    private void ClearQuestionInputCapture()
    {
        // Focus is cleared only when the question box holds it, so focus on another control is
        // left alone.
        if (QuestionInputTextBox.IsFocused)
            FocusManager?.Focus(null);
    }

    private bool IsScreenPointInsideQuestionInput(PixelPoint screenPoint)
    {
        // A hidden box never contains the point. The screen point is converted to box-local
        // coordinates and tested against a rectangle at the origin; with a 200×30 box, local point
        // (210, 10) is outside.
        if (!QuestionInputTextBox.IsEffectivelyVisible)
            return false;
        var point = QuestionInputTextBox.PointToClient(screenPoint);
        return new Rect(QuestionInputTextBox.Bounds.Size).Contains(point);
    }

    // ----- Answer modes and clarifications -----

    private void ApplyAnswerModeRuntimeSettings(RecognizeMode recognizeMode, AdvisorMode advisorMode)
    {
        // Falls back to reloading the runtime config when none is loaded. The same instance then
        // goes to the template provider and the chat handler, and each indicator lights when its
        // mode is AUTO.
        var config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(true);
        config.SetAnswerModes(recognizeMode, advisorMode);
        _templateProvider?.UpdateConfig(config);
        _chatMessageHandler?.UpdateConfig(config);
        ApplyRequestModeIndicators(recognizeMode == RecognizeMode.AUTO, advisorMode == AdvisorMode.AUTO);
    }

    /// <summary>
    /// Produces "&lt;source name&gt;: &lt;mode text&gt;", where the mode text is the auto wording
    /// or the on-button wording.
    /// </summary>
    private string GetAnswerModePopupText(AudioSourceType source, bool autoMode) =>
        $"{AudioSourcePresentation.GetName(_currentLanguage, source)}: {UiText.Get(_currentLanguage, autoMode ? "answer_mode_auto" : "answer_mode_on_button")}";

    private void ApplyAnswerClarifications(RuntimeConfiguration config) => UiSafe.Do(this, () => RebuildAnswerClarificationButtons(config));

    private Control BuildAnswerClarificationButton(AnswerClarificationModel clarification, double restingOpacity)
    {
        // The prompt goes into Tag, and a state record goes into DataContext so
        // ClearAnswerClarificationHover can later restore the resting look.
        var text = new TextBlock { Text = clarification.Title, FontSize = 11 };
        var button = new Button
        {
            Tag = clarification.PromptText,
            Margin = new Thickness(2),
            DataContext = new AnswerClarificationButtonState(clarification.Title, clarification.PromptText, restingOpacity, text)
        };
        button.Content = text;
        button.Classes.Add("answer-clarification-button");
        ToolTip.SetTip(button, clarification.Title);
        AttachAnswerClarificationButtonHandlers(button, text, clarification.Title, clarification.PromptText, restingOpacity);
        // Registered with the hover controller only when one exists.
        _hoverActionController?.RegisterAnswerButton(button);
        return button;
    }

    private static void ApplyAnswerClarificationBrushes(Button button, double restingOpacity, bool isHovered)
    {
        var palette = ApplicationThemeService.GetPalette();
        // The theme brush is cast to ISolidColorBrush to take its colour. A hovered button is
        // fully opaque; a resting one uses restingOpacity, for example 0.6.
        var background = ApplicationThemeService.CreateBrush(isHovered ? palette.ButtonHoverBackground : palette.ButtonBackground);
        button.Background = new SolidColorBrush(((ISolidColorBrush)background).Color, isHovered ? 1 : restingOpacity);
        button.Foreground = ApplicationThemeService.CreateBrush(palette.Foreground);
    }

    private void SetAnswerClarificationHoverState(Button button, string title, double restingOpacity, bool isHovered)
    {
        // Leaving hover clears the tracked button even if another button was the one stored.
        _hoveredAnswerClarificationButton = isHovered ? button : null;
        ApplyAnswerClarificationHoverVisuals(button, title, restingOpacity, isHovered);
    }

    private void ClearAnswerClarificationHover()
    {
        // The visuals are reset only when DataContext holds the state record; the field is cleared
        // either way.
        if (_hoveredAnswerClarificationButton is { DataContext: AnswerClarificationButtonState state } button)
            ApplyAnswerClarificationHoverVisuals(button, state.Title, state.RestingOpacity, false);
        _hoveredAnswerClarificationButton = null;
    }

    /// <summary>
    /// Clarifications rework the last answer, so they are enabled only once there is one.
    /// </summary>
    private void ApplyAnswerClarificationButtonsEnabledState()
    {
        // Buttons are enabled while both the processor and the chat handler exist and no answer is
        // being processed; only Button children of the panel are touched.
        var enabled = _answerProcessor != null && _chatMessageHandler != null && !_answerProcessor.IsProcessing;
        foreach (var button in AnswerClarificationsPanel.Children.OfType<Button>())
            button.IsEnabled = enabled;
    }

    /// <summary>
    /// Any placement other than left or right falls back to centred.
    /// </summary>
    private static HorizontalAlignment ResolveAnswerClarificationsHorizontalAlignment(string placement) => placement switch
    {
        RuntimeConfiguration.AnswerClarificationsPlacementLeft => HorizontalAlignment.Left,
        RuntimeConfiguration.AnswerClarificationsPlacementRight => HorizontalAlignment.Right,
        _ => HorizontalAlignment.Center
    };

    /// <summary>
    /// The margin order is left, top, right, bottom. Right placement with the input shown gives (0,
    /// 2, 4, 2); left placement with the input hidden gives (4, 6, 0, 2).
    /// </summary>
    private static Thickness ResolveAnswerClarificationsMargin(string placement, bool questionInputHidden) =>
        new(placement == RuntimeConfiguration.AnswerClarificationsPlacementLeft ? 4 : 0, questionInputHidden ? 6 : 2,
            placement == RuntimeConfiguration.AnswerClarificationsPlacementRight ? 4 : 0, 2);

    /// <summary>
    /// The clarification prompt is asked about the last answer, as a manual request.
    /// </summary>
    private async Task HandleAnswerClarificationAsync(string promptText)
    {
        // Does nothing when a blank prompt comes in or a handler is missing.
        if (_chatMessageHandler is null || _answerProcessor is null || string.IsNullOrWhiteSpace(promptText))
            return;

        LogHelper.Log("[UserAction] Answer clarification requested");
        // The message is added on the UI thread, and that step is awaited before processing so the
        // request sees it in the chat.
        await UiSafe.DoAndWaitAsync(() => _chatMessageHandler.AddMessageToChat(promptText, ChatRole.INTERVIEWER, manualRequest: true));
        await _chatMessageHandler.ProcessAnswerAsync(manualRequest: true);
    }

    private static void ConfigureActionButtonContentHost(Button? button, object? contentHost)
    {
        // A null button is ignored.
        if (button == null)
            return;
        button.HorizontalContentAlignment = HorizontalAlignment.Center;
        button.VerticalContentAlignment = VerticalAlignment.Center;
    }

    private void SelectTemplateComboBox(int selectedIndex)
    {
        UiSafe.Do(TemplateComboBox, () =>
        {
            // An out-of-range index leaves the current selection unchanged.
            if (selectedIndex >= 0 && selectedIndex < TemplateComboBox.ItemCount)
                TemplateComboBox.SelectedIndex = selectedIndex;
        });
    }

    // ----- Hotkeys -----

    private void InitializeHotkeys() => _localHotkeys = HotkeysConfigStore.Load().ToList();

    /// <summary>
    /// Stores a copy of the given actions and refreshes the tab gesture from them; the
    /// parameterless overload reloads from the store instead.
    /// </summary>
    private void ReloadHotkeys(IReadOnlyList<HotkeyActionConfig> actions)
    {
        _localHotkeys = actions.ToList();
        RefreshSwitchTabGesture(actions);
    }

    /// <summary>
    /// Windows only: takes capture protection off the main window until the app restarts.
    /// </summary>
    internal bool DisableInvisibilityUntilRestart()
    {
        // On other platforms TryRemove is never called and this returns false; the header state is
        // refreshed in both cases.
        var removed = OperatingSystem.IsWindows() && ScreenCaptureProtection.TryRemove(this);
        RefreshInvisibilityDisabledVisualState();
        return removed;
    }

    private void ReloadHotkeys()
    {
        InitializeHotkeys();
        RefreshSwitchTabGesture();
    }

    /// <summary>
    /// Runs the action bound to the pressed key gesture: an AI model choice, an answer
    /// clarification or the interview recording toggle.
    /// </summary>
    private bool TryHandleLocalHotkey(KeyEventArgs e)
    {
        // When several entries share a gesture, the first one wins.
        var action = _localHotkeys.FirstOrDefault(hotkey => HotkeyGestureMatcher.Matches(e, hotkey.Gesture));
        if (action == null)
            return false;

        // Handled is set early and cleared in the last branch, so the return value reports whether
        // the id was recognised. A recognised clarification id with no matching clarification
        // still counts as handled.
        e.Handled = true;
        LogHelper.Log($"[UserAction] Hotkey pressed. action={action.Id}");
        var config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(true);
        // Both the runtime config and the persisted config are updated. EnsureShotCapableSelection
        // runs before Save, so whatever it writes to AppState.Config is stored in the same save.
        if (AiModelHotkeyActions.TryGetSelection(action.Id, out var selection))
        {
            config.SetAiModel(selection.AiModel, selection.AiModelEffort);
            AppState.Config.SetString("AiModel", selection.AiModel);
            AppState.Config.SetString("AiModelEffort", selection.AiModelEffort);
            AiModelSelectionSettings.EnsureShotCapableSelection(config, AppState.Config, BuildCurrentAnswerModelDtos());
            AppState.Config.Save();
            FillAnswerModelPicker(config);
            ShowAnswerModelChangeToastIfEnabled(selection.AiModel, selection.AiModelEffort);
        }
        else if (AnswerClarificationHotkeyActions.TryGetClarificationId(action.Id, out var clarificationId))
        {
            var clarification = config.AnswerClarifications.FirstOrDefault(item => item.Id == clarificationId);
            if (clarification != null)
                SafeTask.FireAndForget(() => HandleAnswerClarificationAsync(clarification.PromptText), "MainWindow.ClarificationHotkey");
        }
        else if (action.Id == "ToggleInterviewRecording" && _screenRecordingService is { } recording)
        {
            // Whether to start or stop is decided from IsRecording when the task runs, not when
            // the key was pressed.
            SafeTask.FireAndForget(async () =>
            {
                if (recording.IsRecording)
                    await recording.StopAsync(reportErrors: true);
                else
                    await recording.StartAsync(GetSelectedInterviewRecordingTemplate(), reportErrors: true);
            }, "MainWindow.RecordingHotkey");
        }
        else
        {
            e.Handled = false;
        }

        return e.Handled;
    }

    // ----- Hints, toast, history -----

    internal void HideResizeHint() => UiSafe.Do(ResizeHintText, () => ResizeHintText.IsVisible = false);

    /// <summary>
    /// An awaitable form, for callers that need the hint hidden before they continue.
    /// </summary>
    private Task HideResizeHintAsync() => UiSafe.DoAndWaitAsync(HideResizeHint);

    private void ShowHistoryHint(Button button) => _popupHintController.Show(ShowHistoryHintPopup, button);

    private void HideHistoryHint() => PopupHintController.Hide(ShowHistoryHintPopup);

    private void ShowClipboardToast() => ShowClipboardToast(TranslationManager.GetUiTranslation("copied_to_clipboard"));

    private void ShowClipboardToast(string message) => UiSafe.Do(ClipboardToast, () => ClipboardToast.Show(message));

    /// <summary>
    /// Messages hidden above the first shown answer (top-down chat) are shown again.
    /// </summary>
    private void ShowHiddenChatHistory() => _chatMessageHandler?.ShowAllMessages(scrollToEndAfter: false);

    private void ShowHistoryButton_Click(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Show chat history clicked");
        HideHistoryHint();
        ShowHiddenChatHistory();
    }

    private void ResetShotActionState()
    {
        // Clears all three shot-mode flags at once.
        AppState.ScreenShotBySelection = false;
        AppState.ScreenShotByPlugin = false;
        AppState.ScreenShotCodeReview = false;
    }

    private Task StartCodeReviewFromAsync(Button button)
    {
        // The code-review flag stays set even when no screenshot service exists and a completed
        // task is returned. The current selection flag is passed through as is.
        AppState.ScreenShotCodeReview = true;
        return _screenShotService?.ProcessScreenShot(button, AppState.ScreenShotBySelection, reviewCode: true) ?? Task.CompletedTask;
    }

    /// <summary>
    /// The right-click menu of the code review button: a region shot or the browser text.
    /// </summary>
    private void ShowCodeReviewEntryMenu(Button button)
    {
        var region = new MenuItem { Header = TranslationManager.GetUiTranslation("code_review_region") };
        region.Click += (_, _) =>
        {
            // The selection flag is set before the shot starts, so the review uses a region shot.
            AppState.ScreenShotBySelection = true;
            SafeTask.FireAndForget(() => StartCodeReviewFromAsync(button), "MainWindow.CodeReviewRegion");
        };
        var browser = new MenuItem { Header = TranslationManager.GetUiTranslation("code_review_browser") };
        browser.Click += (_, _) => SafeTask.FireAndForget(() => RunPluginShotActionAsync(button, reviewCode: true), "MainWindow.CodeReviewBrowser");
        // A new menu is built and opened on the button for each right-click.
        new ContextMenu { ItemsSource = new[] { region, browser } }.Open(button);
    }

    private Task PasteScreenshotFromClipboardAsync() =>
        _screenShotService?.ProcessClipboardAsync(PasteFromClipboardButton) ?? Task.CompletedTask;

    /// <summary>
    /// Opens the update dialog for the versions the start-up check found, as the header's update button does.
    /// </summary>
    private Task StartUpdatePipelineAsync() => UpdateButtonOnClickAsync();

    private void RefreshChromeWebSocketService()
    {
        // The setting defaults to off. A service is created and started only when enabled with
        // none running, and it is disposed and released when disabled.
        var enabled = AppState.Config.GetBool("TextChromePluginEnabled", false);
        if (enabled && _chromeWebSocketService == null)
        {
            _chromeWebSocketService = new ChromeWebSocketService();
            SafeTask.FireAndForget(_chromeWebSocketService.StartAsync, "MainWindow.ChromeWebSocketStart");
        }
        else if (!enabled && _chromeWebSocketService != null)
        {
            _chromeWebSocketService.Dispose();
            _chromeWebSocketService = null;
        }
    }

    // ----- Account -----

    private static string GetSubscriptionEndDateLabel(DateTime endDate) => endDate.ToString("dd MMMM yyyy", CultureInfo.CurrentCulture);

    private void UpdateAccountStatusText(SubscriptionAccountStatus? status)
    {
        // A null status leaves the text unchanged.
        if (status == null)
            return;
        // Any state other than Active uses the inactive wording. The end date is appended after a
        // colon only when it is present.
        var key = status.State == AccountStatusIndicatorState.Active ? "account_status_active" : "account_status_inactive";
        var text = TranslationManager.GetUiTranslation(key);
        ResetDateText.Text = string.IsNullOrEmpty(status.FormattedEndDate) ? text : $"{text}: {status.FormattedEndDate}";
    }

    private void UpdateTrialCountdownText()
    {
        if (AccountStatusDate is not { } milliseconds)
            return;
        // Days are rounded up: 1.2 days left shows 2, and even a few minutes left shows 1. Zero or
        // negative time shows the ended text.
        var left = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds) - DateTimeOffset.Now;
        _trialBanner.Text = left > TimeSpan.Zero
            ? TranslationManager.FormatUi("trial_countdown", Math.Ceiling(left.TotalDays))
            : TranslationManager.GetUiTranslation("trial_ended");
    }

    // ----- Training tour -----

    internal void ShowTrainingHighlight(string? targetButtonId)
    {
        // Does nothing for a null id or a missing or hidden control. Otherwise the rectangle in
        // ContentPanel coordinates grows 3 on each side, so an 80×24 control at (10, 5) gives
        // 86×30 at (7, 2).
        if (targetButtonId == null || this.FindControl<Control>(targetButtonId) is not { IsEffectivelyVisible: true } target)
            return;
        var origin = target.TranslatePoint(new Point(0, 0), ContentPanel);
        if (origin is { } point)
            _trainingHighlightAnimator.Show(new Rect(point, target.Bounds.Size).Inflate(3));
    }

    internal void HideTrainingHighlight() => _trainingHighlightAnimator.Hide();

    internal bool TryGetTrainingTargetScreenRect(string targetButtonId, out PixelRect bounds)
    {
        // On failure the bounds are left at default. On success the rectangle is built from the
        // screen positions of the top-left and bottom-right corners.
        bounds = default;
        if (this.FindControl<Control>(targetButtonId) is not { IsEffectivelyVisible: true } target)
            return false;
        var topLeft = target.PointToScreen(new Point(0, 0));
        var bottomRight = target.PointToScreen(new Point(target.Bounds.Width, target.Bounds.Height));
        bounds = new PixelRect(topLeft, bottomRight);
        return true;
    }

    // ----- External pages -----

    /// <summary>
    /// While a browser page is open the windows step aside; the return bar brings them back.
    /// </summary>
    private void ParkForExternalPage()
    {
        // Any existing session is restored first, so at most one parking session is active at a
        // time.
        RestoreFromExternalPage();
        _externalPageSession = new ExternalPageParkingSession(this, this);
        _externalPageSession.Restored += (_, _) => _externalPageSession = null;
        _externalPageSession.Start();
    }

    private void RestoreFromExternalPage()
    {
        var session = _externalPageSession;
        // The field is cleared before Restore, so the Restored handler and any reentrant call find
        // no session.
        _externalPageSession = null;
        session?.Restore(activateAnchorWindow: true);
    }

    internal IDisposable SuspendExternalPageWindowPositionSaving()
    {
        // Nested suspensions just raise the counter; the returned scope object holds this window.
        _externalPagePositionSavingSuspensions++;
        return new ExternalPageWindowPositionSaveScope(this);
    }

    /// <summary>
    /// Floored at zero, so an extra resume cannot make the counter negative.
    /// </summary>
    internal void ResumeExternalPageWindowPositionSaving() =>
        _externalPagePositionSavingSuspensions = Math.Max(0, _externalPagePositionSavingSuspensions - 1);

    private bool IsExternalPageWindowPositionSavingSuspended() => _externalPagePositionSavingSuspensions > 0;

    internal void RequestApplicationExit()
    {
        LogHelper.Log("[UserAction] Exit requested from the return bar");
        // Close goes through the normal closing path, including the Closing handler wired in
        // WireWindowControls.
        Close();
    }

    // ----- Window dragging and pointer hit tests -----

    private bool IsVisualUnderPoint(Visual visual, Point windowPoint)
    {
        // TranslatePoint gives null when the visual cannot be related to the window, and the test
        // then returns false.
        var origin = visual.TranslatePoint(new Point(0, 0), this);
        return origin is { } point && new Rect(point, visual.Bounds.Size).Contains(windowPoint);
    }

    /// <summary>
    /// Controls that take pointer input (buttons, text, sliders, lists) are not handles for
    /// dragging the window.
    /// </summary>
    private static bool IsInteractiveVisualForWindowDrag(Visual visual) =>
        visual is Button or TextBox or Slider or ComboBox or ListBox or ScrollBar or Thumb or ToggleButton
        || visual.FindAncestorOfType<Button>() != null
        || visual.FindAncestorOfType<TextBox>() != null;

    /// <summary>
    /// The point must fall inside the header and not over any enabled interactive descendant of it.
    /// </summary>
    private bool IsProtectedWindowDragPoint(Point windowPoint) =>
        IsVisualUnderPoint(HeaderBar, windowPoint) && !HeaderBar.GetVisualDescendants()
            .Any(visual => IsEnabledInteractiveVisualUnderPoint(visual, windowPoint));

    private bool IsCursorPreservationModeActive() => _mouseCursorProtectionEnabled;

    // ----- Windows-only cursor protection (MouseCursorProtection, mirror window) -----

    private bool HandleProtectedClick(Point windowPoint) => false;
    /// <summary>
    /// Only pointer moves are forwarded, to the hover controller. The other protected handlers
    /// report false, meaning not handled.
    /// </summary>
    private void HandleProtectedPointerMove(Point windowPoint) => _hoverActionController?.HandleProtectedPointerMove(windowPoint);
    private void HandleProtectedPointerLeave() { }
    private bool HandleProtectedMouseDown(Point windowPoint) => false;
    private bool HandleProtectedLeftMouseUp(Point windowPoint) => false;
    private bool HandleProtectedWheel(Point windowPoint, int delta) => false;
    private bool HandleProtectedRightClick(Point windowPoint) => false;
    /// <summary>
    /// The mirror's drag moves this window to the reported screen position, and the bounds are
    /// saved once the drag completes.
    /// </summary>
    private void HandleClickThroughVirtualCursorWindowMoved(int left, int top) => Position = new PixelPoint(left, top);
    private void HandleClickThroughVirtualCursorWindowDragCompleted() => SaveWindowBounds();

    /// <summary>
    /// The window itself is hidden from the screen (DWM cloak) while its mirror shows it; both are
    /// Windows features.
    /// </summary>
    private void CloakSourceWindowForCursorProtection()
    {
        // Skipped when already cloaked. The flag stores TrySet's result, so a failed cloak leaves
        // it false and position saves continue.
        if (OperatingSystem.IsWindows() && !_sourceWindowCloakedForCursorProtection)
            _sourceWindowCloakedForCursorProtection = DwmWindowCloak.TrySet(this, true);
    }

    private void RestoreSourceWindowFromCursorProtection()
    {
        // The window is uncloaked only if it was cloaked, but the flag is cleared in every case.
        if (_sourceWindowCloakedForCursorProtection)
            DwmWindowCloak.TrySet(this, false);
        _sourceWindowCloakedForCursorProtection = false;
    }

    private void ShowOrUpdateClickThroughMirrorWindow(bool visible)
    {
        // On other platforms, or when visible is false, nothing happens; an existing mirror is not
        // hidden here.
        if (!OperatingSystem.IsWindows() || !visible)
            return;
        _clickThroughMirrorWindow?.ShowOrUpdate(alignWithSourceWindow: true);
    }

    private void UpdateClickThroughMirrorWindowBounds() => _clickThroughMirrorWindow?.ShowOrUpdate(alignWithSourceWindow: true);

    /// <summary>
    /// Background priority runs the bounds update after pending input and render work.
    /// </summary>
    private void ScheduleClickThroughMirrorWindowUpdate() => Dispatcher.UIThread.Post(UpdateClickThroughMirrorWindowBounds, DispatcherPriority.Background);

    private void DisposeClickThroughMirrorWindowIfUnused()
    {
        // The mirror is kept while cursor protection is on.
        if (_mouseCursorProtectionEnabled)
            return;
        _clickThroughMirrorWindow?.Dispose();
        _clickThroughMirrorWindow = null;
    }

    private bool IsInvisibilityDisabledVisualStateActive() => ScreenCaptureProtection.IsDisabledUntilRestart;

    /// <summary>
    /// When capture protection is off the header takes the warning colour, so the user sees the
    /// window can be captured.
    /// </summary>
    private void RefreshInvisibilityDisabledVisualState()
    {
        UiSafe.Do(HeaderBar, () =>
        {
            // The header colour changes only on Windows with protection disabled; otherwise this
            // leaves the background as it is.
            if (IsInvisibilityDisabledVisualStateActive() && OperatingSystem.IsWindows())
                HeaderBar.Background = ApplicationThemeService.CreateBrush("#FF7F1D1D");
        });
    }

    private void ApplyHeaderBackground(SolidColorBrush brush) => HeaderBar.Background = brush;

    private void ApplyVelbedexSessionButtonState()
    {
        RefreshSessionToggleState();
        // The start surface takes the accent while a session runs. Otherwise it uses the resource
        // brush, which is null if that resource is not a brush.
        VelbedexStartSurface.Background = AppState.SessionInProgress
            ? ApplicationThemeService.CreateBrush(ApplicationThemeService.GetPalette().Accent)
            : this.FindResource("VelbedexAccentSurfaceBrush") as IBrush;
    }

    internal void EnsureVirtualCursorEnabledForRegionShotIfConfigured() => _virtualCursorEnabledForRegionShot = _mouseCursorProtectionEnabled;

    internal void RestoreVirtualCursorAfterHotkeyShotIfNeeded() => _virtualCursorEnabledForRegionShot = false;
}
