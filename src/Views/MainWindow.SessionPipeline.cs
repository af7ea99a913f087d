/*
 * Drives a chat window's session pipeline: it builds the chat, answer, screenshot, recording,
 * speech-to-text and recognition services in dependency order, publishes some of them to AppState,
 * and hooks them to session start/stop events. It also wires the screenshot and clipboard buttons,
 * including right-click multishots, and clears the chat or context together with the multishot
 * buffer. It runs the answer-model picker, which is filled from a cache or from a background load
 * that is discarded if the language changed meanwhile. It ends notes editing by saving the text
 * and restoring the window focus mode that notes editing lifted. WireShotButtons needs
 * _screenShotService, so it must run after InitializeSessionPipeline, and WireHoverButtons reads
 * the button fields that WireShotButtons assigns.
 */
using ChatWindow.Localization;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Controls.ApplicationLifetimes;
using global::Avalonia.Controls.Primitives;
using global::Avalonia.Input;
using global::Avalonia.Interactivity;
using global::Avalonia.Markup.Xaml;
using global::Avalonia.Media;
using global::Avalonia.Threading;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Recognize;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using TextBox = global::Avalonia.Controls.TextBox;
using UserControl = global::Avalonia.Controls.UserControl;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
{
    /// <summary>
    /// Ends a notes edit: saves the text, then resets the edit flags, makes the editor unfocusable
    /// with a transparent caret and restores non-activation if notes editing had lifted it. Cursor
    /// protection is restored separately, by RestoreMouseCursorProtectionAfterNotes.
    /// </summary>
    private void FinishNotesEditing()
    {
        UiSafe.Do(NotesEditor, () =>
        {
            // The OR also saves when the editor was left writable while _notesEditing is already
            // false. A null Text is saved as an empty string.
            if (_notesEditing || !NotesEditor.IsReadOnly)
            {
                NotesEditor.IsReadOnly = true;
                NotesStore.Save(NotesEditor.Text ?? string.Empty);
            }

            // These resets run whether or not a save happened, so calling this twice leaves the
            // same state.
            _notesEditing = false;
            _skipNextNotesLostFocusForContextMenu = false;
            NotesEditor.Focusable = false;
            NotesEditor.CaretBrush = Brushes.Transparent;
            RestoreMainWindowNonActivationAfterNotes();
        });
    }

    /// <summary>
    /// Turns protection off only when it is currently on, and records that so
    /// RestoreMouseCursorProtectionAfterNotes turns it back on. If protection was already off,
    /// nothing is recorded and the later restore does nothing.
    /// </summary>
    private void DisableMouseCursorProtectionForNotesEditing()
    {
        if (!_mouseCursorProtectionEnabled)
        {
            return;
        }

        _restoreMouseCursorProtectionAfterNotes = true;
        ApplyMouseCursorProtection(false);
    }

    /// <summary>
    /// Records that activation was lifted, so RestoreMainWindowNonActivationAfterNotes knows it
    /// must reapply the configured focus mode. AllowActivation is called on every call, even when
    /// the flag was already set.
    /// </summary>
    private void AllowMainWindowActivationForNotesEditing()
    {
        if (!_restoreNonActivatingAfterNotes)
        {
            _restoreNonActivatingAfterNotes = true;
        }

        NonActivatingWindowHelper.AllowActivation(this, !ShowInTaskbar);
    }

    /// <summary>
    /// Activation is allowed, and the restore flag is set, before the window is asked to activate.
    /// </summary>
    private void ActivateMainWindowForNotesEditing()
    {
        AllowMainWindowActivationForNotesEditing();
        NonActivatingWindowHelper.ActivateWindow(this);
    }

    /// <summary>
    /// Reapplies the user's WindowTakesFocus setting instead of forcing non-activation. The flag is
    /// cleared first, so repeated calls are no-ops until the next notes edit.
    /// </summary>
    private void RestoreMainWindowNonActivationAfterNotes()
    {
        if (!_restoreNonActivatingAfterNotes)
        {
            return;
        }

        _restoreNonActivatingAfterNotes = false;
        ApplyWindowTakesFocusMode(_currentVisualSettings.WindowTakesFocus);
    }

    private void RestoreMouseCursorProtectionAfterNotes()
    {
        if (!_restoreMouseCursorProtectionAfterNotes)
        {
            return;
        }

        _restoreMouseCursorProtectionAfterNotes = false;
        ApplyMouseCursorProtection(true);
    }

    /// <summary>
    /// Uses the restore icon while the window bounds are expanded and the maximize icon otherwise.
    /// Resize controls are refreshed outside the UiSafe block.
    /// </summary>
    private void UpdateRestoreIcon()
    {
        UiSafe.Do(RestoreIconPath, () =>
        {
            RestoreIconPath.Data = Geometry.Parse(
                _windowBoundsMaximizer.IsExpanded ? WindowRestoreIconData : WindowMaximizeIconData);
        });
        UpdateResizeControlsState();
    }

    /// <summary>
    /// Returns before assigning any field when the screenshot service is not yet created, which
    /// leaves the fields that WireHoverButtons registers unassigned.
    /// </summary>
    private void WireShotButtons()
    {
        if (_screenShotService == null)
        {
            return;
        }

        // Copies the XAML buttons into fields so WireHoverButtons can register the same instances
        // later.
        _screenshotButton = ScreenshotButton;
        _codeReviewButton = CodeReviewButton;
        _pasteFromClipboardButton = PasteFromClipboardButton;
        _miniScreenshotButton = MiniScreenshotButton;
        _miniCodeReviewButton = MiniCodeReviewButton;
        _miniPasteFromClipboardButton = MiniPasteFromClipboardButton;

        // The full and mini button sets get the same three roles: plain screenshot, code review
        // (reviewCode true) and clipboard paste (pasteFromClipboard true).
        WireShotButton(_screenshotButton, false, false);
        WireShotButton(_codeReviewButton, true, false);
        WireShotButton(_pasteFromClipboardButton, false, true);
        WireShotButton(_miniScreenshotButton, false, false);
        WireShotButton(_miniCodeReviewButton, true, false);
        WireShotButton(_miniPasteFromClipboardButton, false, true);
    }

    /// <summary>
    /// Attaches a click handler and, for non-paste buttons only, a right-button handler that adds a
    /// multishot. Does nothing for a null button or a missing service.
    /// </summary>
    private void WireShotButton(Button button, bool reviewCode, bool pasteFromClipboard)
    {
        if (button == null || _screenShotService == null)
        {
            return;
        }

        button.Click += async (_, _) =>
        {
            // Hides the resize hint before any capture or paste starts.
            HideResizeHint();

            if (pasteFromClipboard)
            {
                LogHelper.Log(
                    $"[UserAction] Paste screenshot from clipboard clicked. reviewCode={reviewCode}");
                // The paste path does not use reviewCode or the selection mode except in the log,
                // and it returns so no screenshot is taken as well.
                await _screenShotService.ProcessClipboardAsync(button);
                return;
            }

            LogHelper.Log(
                "[UserAction] Screenshot button clicked. " +
                $"bySelection={AppState.ScreenShotBySelection}, reviewCode={reviewCode}");
            // ScreenShotBySelection is read at click time, so a changed setting takes effect
            // without rewiring the buttons.
            await _screenShotService.ProcessScreenShot(
                    button,
                    AppState.ScreenShotBySelection,
                    reviewCode);
        };

        if (!pasteFromClipboard)
        {
            // Tunnel routing runs this handler as the event travels down, so
            // HandleShotRightClickAsync can mark a right press handled before the button itself
            // receives it.
            button.AddHandler(
                InputElement.PointerPressedEvent,
                async (_, e) =>
                {
                    await HandleShotRightClickAsync(e, button, reviewCode);
                },
                RoutingStrategies.Tunnel);
        }
    }

    /// <summary>
    /// Turns a right-button press into a multishot add; any other press is left untouched for the
    /// normal Click path.
    /// </summary>
    private async Task HandleShotRightClickAsync(
        PointerPressedEventArgs e,
        Button button,
        bool reviewCode)
    {
        if (_screenShotService == null)
        {
            return;
        }

        var props = e.GetCurrentPoint(button).Properties;
        if (!props.IsRightButtonPressed)
        {
            return;
        }

        // Set before the await: once the handler yields, event routing goes on, so setting Handled
        // later would have no effect.
        e.Handled = true;
        await AddMultishotByRightClickAsync(button, reviewCode);
    }

    /// <summary>
    /// Registers three answer buttons and six shot buttons. Every call is null-conditional, so
    /// nothing happens without a hover controller.
    /// </summary>
    private void WireHoverButtons()
    {
        _hoverActionController?.RegisterAnswerButton(PrimaryActionButton);
        _hoverActionController?.RegisterAnswerButton(KnowledgeActionButton);
        _hoverActionController?.RegisterAnswerButton(ScrollToBottomButton);
        _hoverActionController?.RegisterShotButton(_screenshotButton);
        _hoverActionController?.RegisterShotButton(_codeReviewButton);
        _hoverActionController?.RegisterShotButton(_pasteFromClipboardButton);
        _hoverActionController?.RegisterShotButton(_miniScreenshotButton);
        _hoverActionController?.RegisterShotButton(_miniCodeReviewButton);
        _hoverActionController?.RegisterShotButton(_miniPasteFromClipboardButton);
    }

    /// <summary>
    /// Empties the multishot buffer first so the removed count can go into the single
    /// context-cleared message; for example, 3 images gives the base text, a space and the buffer
    /// notice ending in 3.
    /// </summary>
    private void ClearContextAndMultiShotBuffer()
    {
        var clearedImageCount = ClearAccumulatedMultiShotImages();
        LogHelper.Log($"[UserAction] Clear context clicked. clearedImages={clearedImageCount}");
        _chatMessageHandler?.ClearContext(BuildContextClearedMessage(clearedImageCount));
    }

    /// <summary>
    /// Full reset: multishot buffer, chat handler, answer processor and asked questions. The buffer
    /// notice is posted last, after the chat handler has been reset, and only when images were
    /// removed.
    /// </summary>
    private void ResetChatAndMultiShotBuffer()
    {
        var clearedImageCount = ClearAccumulatedMultiShotImages();
        LogHelper.Log($"[UserAction] Clear chat clicked. clearedImages={clearedImageCount}");
        _chatMessageHandler?.Reset();
        _answerProcessor?.Reset();
        ClearAskedQuestions();
        ShowMultiShotBufferClearedMessage(clearedImageCount);
    }

    private int ClearAccumulatedMultiShotImages()
    {
        // Returns 0 when there is no screenshot service, so callers treat it like an empty buffer.
        return _screenShotService?.ClearAccumulatedMultiShotImages() ?? 0;
    }

    private void ShowMultiShotBufferClearedMessage(int clearedImageCount)
    {
        // A count of zero or less shows no notice.
        if (clearedImageCount <= 0)
        {
            return;
        }

        _chatMessageHandler?.ShowSystemMessage(
            BuildMultiShotBufferClearedMessage(clearedImageCount),
            SystemMessageType.MultiShotStatus);
    }

    private static string BuildContextClearedMessage(int clearedImageCount)
    {
        var baseMessage = Const.CONTEXT_CLEARED_MESSAGE;
        // With zero or fewer images the base message is returned unchanged.
        if (clearedImageCount <= 0)
        {
            return baseMessage;
        }

        return baseMessage + " " + BuildMultiShotBufferClearedMessage(clearedImageCount);
    }

    private static string BuildMultiShotBufferClearedMessage(int clearedImageCount)
    {
        // Fixed-language text with the count interpolated, used both alone and appended to the
        // context-cleared message.
        return $"Буфер мультишотов очищен. Удалено изображений: {clearedImageCount}.";
    }

    private void ApplyHoverSettings(bool answerEnabled, bool shotEnabled)
    {
        _hoverActionController?.ApplySettings(answerEnabled, shotEnabled);
    }

    /// <summary>
    /// Construction order follows dependencies: template provider, chat handler, history
    /// persistence, answer processor, screenshot and recording services, status controller, session
    /// controller, then the recognize service. The UI is filled last, once every service exists.
    /// </summary>
    private void InitializeSessionPipeline()
    {
        // Uses the already loaded runtime config and loads it only when none exists yet.
        var config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(true);

        _templateProvider = new RuntimeTemplateProvider(config);
        _chatMessageHandler = new AvaloniaChatMessageHandler(
            MessagesPanel,
            ChatScrollViewer,
            config,
            ShowClipboardToast
        );
        InitializeSessionInitializationIndicator();
        // Subscribed before the final UpdateAnswerHistoryButtons call, so later page changes keep
        // the history buttons in sync.
        _chatMessageHandler.AnswerPageNavigationChanged += UpdateAnswerHistoryButtons;
        _chatMessageHandler.UpdateSurfaceOpacity(_mainSurfaceOpacity);
        _sessionHistoryPersistenceService = new SessionHistoryPersistenceService(_chatMessageHandler);
        _answerProcessor = new AnswerProcessor(
            _chatMessageHandler,
            _templateProvider,
            _sessionHistoryPersistenceService
        );
        // Published on AppState so code outside this window reaches the same processor.
        AppState.AnswerProcessor = _answerProcessor;
        // The processor received the handler through its constructor, and the handler gets the
        // processor through this setter, closing the two-way link.
        _chatMessageHandler.SetAnswerProcessor(_answerProcessor);
        InitializeAskedQuestionsWindow();
        _screenShotService = new ScreenShotService(
            this,
            _answerProcessor,
            _chatMessageHandler
        );
        AppState.ScreenShotService = _screenShotService;
        _screenRecordingService = new ScreenRecordingService(
            this,
            _chatMessageHandler,
            ShowClipboardToast);
        AnswerRequestRestService.InitializeCustomApiClients();
        _sttRestService = new SttRestService();

        var recordingStatusController = new RecordingStatusController(
            RecordingStatusPanel,
            RecordingSecondsTextBlock);
        // Adds the mini status view; its prefix is left out in the Velbedex layout.
        recordingStatusController.AddView(
            MiniRecordingStatusPanel,
            MiniRecordingSecondsTextBlock,
            includePrefix: !UsesVelbedexLayout);
        _recordingStatusController = recordingStatusController;
        // The lambda captures the local controller, so status text goes to both registered views.
        _chatMessageHandler.SetRecordingStatusUpdater(
            text => recordingStatusController.ShowRecordingStatus(text)
        );
        _sessionController = new SessionController(
            _answerProcessor,
            _chatMessageHandler,
            _templateProvider,
            ToggleStartButton,
            ToggleStartIndicator,
            PrimaryActionButton,
            recordingStatusController,
            ResizeHintText,
            _sessionHistoryPersistenceService
        );
        // The mini start view draws an icon geometry; its indicator is white in the Velbedex
        // layout and uses the default (null) otherwise.
        _sessionController.AddStartView(
            MiniToggleStartButton,
            MiniToggleStartIcon,
            usesIconGeometry: true,
            indicatorBrush: UsesVelbedexLayout ? Brushes.White : null);
        // The lambda reads _recognizeService when invoked. It is only assigned further down, so
        // reading it here directly would give null.
        _audioSourceToggleController = new AudioSourceToggleController(
            ToggleAudioSourceButton,
            () => _recognizeService);
        _audioSourceToggleController.AddButton(MiniToggleAudioSourceButton);
        // UpdateVelbedexSessionButton is called once directly so the button matches the state
        // before any indicator change event.
        _sessionController.Starting += DismissVelbedexWelcomeAsync;
        _sessionController.StartIndicatorChanged += UpdateVelbedexSessionButton;
        UpdateVelbedexSessionButton();
        // Started handlers are added in this order. StartedError only refreshes the session
        // controls, and the recording is stopped in Stopping rather than Stopped.
        _sessionController.Started += HideResizeHintAsync;
        _sessionController.Started += RefreshAudioSourceButtonAsync;
        _sessionController.Started += RefreshSessionControlsAsync;
        _sessionController.Started += StartInterviewRecordingIfConfiguredAsync;
        _sessionController.StartedError += RefreshSessionControlsAsync;
        _sessionController.Stopping += StopInterviewRecordingAfterSessionAsync;
        _sessionController.Stopped += RefreshAudioSourceButtonAsync;
        _sessionController.Stopped += RefreshSessionControlsAsync;

        // The recognize service shares the status controller's show/hide callbacks and gets the
        // session controller. The setter below gives the session controller the recognize service
        // in return.
        _recognizeService = new RecognizeService(
            _chatMessageHandler,
            _templateProvider,
            text => recordingStatusController.ShowRecordingStatus(text),
            () => recordingStatusController.HideRecordingStatus(),
            ProcessAnswerWithoutUpdatingTime,
            _sessionController
        );
        _sessionController.SetRecognizeService(_recognizeService);

        FillTemplateComboBox(config);
        FillAnswerModelPicker(config);
        ApplyCpuUsageIndicator(config);
        ApplyAnswerClarifications(config);
        ApplyActionButtons(_currentVisualSettings, _currentLanguage);
        UpdateAnswerHistoryButtons();
    }

    /// <summary>
    /// Forces a config reload and pushes it into the existing objects instead of rebuilding them.
    /// Unlike initialization, it also refreshes the audio-source button and applies the global
    /// server config. Null-conditional calls skip objects not yet created.
    /// </summary>
    private void ReloadRuntimeSettings()
    {
        var config = AppState.ReloadRuntimeConfig(true);

        _templateProvider?.UpdateConfig(config);
        _chatMessageHandler?.UpdateConfig(config);
        _audioSourceToggleController?.RefreshFromConfig();

        FillTemplateComboBox(config);
        FillAnswerModelPicker(config);
        ApplyCpuUsageIndicator(config);
        ApplyServerConfigFromGlobal();
        ApplyAnswerClarifications(config);
        ApplyActionButtons(_currentVisualSettings, _currentLanguage);
        UpdateAnswerHistoryButtons();
        // Custom API clients are rebuilt last, after the new config is in place.
        AnswerRequestRestService.InitializeCustomApiClients();
    }

    private void ApplyCpuUsageIndicator(RuntimeConfiguration config)
    {
        _cpuUsageHeaderIndicator?.SetEnabled(ShouldShowCpuUsage(config));
    }

    /// <summary>
    /// Task-returning wrapper so it matches the Started and Stopped handler type.
    /// </summary>
    private Task RefreshAudioSourceButtonAsync()
    {
        _audioSourceToggleController?.RefreshFromConfig();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts recording only if the selected template asks for auto start and a recording service
    /// exists. Any exception is logged and swallowed, so a failed recording start does not escape
    /// the Started handler.
    /// </summary>
    private async Task StartInterviewRecordingIfConfiguredAsync()
    {
        try
        {
            var template = GetSelectedInterviewRecordingTemplate();
            if (template.AutoStartRecording && _screenRecordingService != null)
            {
                // ConfigureAwait(false) lets the rest of the method continue off the UI thread.
                await _screenRecordingService.StartAsync(template, reportErrors: true)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[ScreenRecording] Auto start failed: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Returns a default template with a translated name when none are configured. Otherwise it
    /// clamps the stored index (with 3 templates, index 5 becomes 2 and -1 becomes 0) and
    /// normalizes the value that Clone returns, not the list entry.
    /// </summary>
    private static InterviewRecordingTemplateModel GetSelectedInterviewRecordingTemplate()
    {
        var config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(true);
        var templates = config.InterviewRecordingTemplates;
        if (templates.Count == 0)
        {
            return InterviewRecordingTemplateModel.CreateDefault(
                TranslationManager.GetUiTranslation("interview_recording_default_template"));
        }

        var index = Math.Clamp(
            config.SelectedInterviewRecordingTemplateIndex,
            0,
            templates.Count - 1);
        var clone = templates[index].Clone();
        clone.Normalize();
        return clone;
    }

    private static bool ShouldShowCpuUsage(RuntimeConfiguration config)
    {
        return config.ShowCpuUsage;
    }

    /// <summary>
    /// Reads the field once into a local. The == true check treats a missing service like one that
    /// should not stop.
    /// </summary>
    private async Task StopInterviewRecordingAfterSessionAsync()
    {
        var recordingService = _screenRecordingService;
        if (recordingService?.ShouldStopWithSession == true)
        {
            await recordingService.StopAsync(reportErrors: true)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Wires the picker once and sets its visibility. A cache hit with models fixes the shot-model
    /// selection and fills the picker. Otherwise it shows an empty, disabled picker (loaded false)
    /// and starts a background load.
    /// </summary>
    private void FillAnswerModelPicker(RuntimeConfiguration config)
    {
        EnsureAnswerModelPickerWired();
        var showSelector = ApplyAnswerModelPickerVisibility(config);

        if (AiModelsCache.TryGetCached(
                AppState.UserId,
                config.Language,
                out var snapshot) &&
            snapshot.AnswerModels.Count > 0)
        {
            // The compatibility check runs even when the selector is hidden, since it can change
            // and save the config.
            EnsureShotSelectionIsCompatible(config, snapshot.AnswerModels);
            if (showSelector)
            {
                UpdateAnswerModelPicker(
                    snapshot.AnswerModels,
                    config.AiModel,
                    config.AiModelEffort,
                    loaded: true);
            }

            return;
        }

        if (showSelector)
        {
            UpdateAnswerModelPicker(
                [],
                config.AiModel,
                config.AiModelEffort,
                loaded: false);
        }

        // The language is captured now so the background load can tell whether its result is still
        // wanted.
        SafeTask.FireAndForget(
            () => LoadAnswerModelsForPickerAsync(config.Language),
            "MainWindow.LoadAnswerModelsForPickerAsync");
    }

    /// <summary>
    /// Loads the models off the UI thread, then applies them on the UI thread only if the config
    /// language still matches; a load started for en is dropped if the language has become ru
    /// meanwhile.
    /// </summary>
    private async Task LoadAnswerModelsForPickerAsync(string language)
    {
        var snapshot = await AiModelsCache.EnsureLoadedAsync(
            AppState.UserId,
            language).ConfigureAwait(false);
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            var config = AppState.RuntimeConfig;
            if (!string.Equals(config.Language, language, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            EnsureShotSelectionIsCompatible(config, snapshot.AnswerModels);
            // When the selector is hidden, only visibility is reapplied, which also closes the
            // popup and hides the effort box.
            if (!ShouldShowAnswerModelSelector(config))
            {
                ApplyAnswerModelPickerVisibility(config);
                return;
            }

            UpdateAnswerModelPicker(
                snapshot.AnswerModels,
                config.AiModel,
                config.AiModelEffort,
                loaded: true);
        });
    }

    /// <summary>
    /// The flag is set only after all handlers are attached, so repeated fills never add duplicate
    /// handlers.
    /// </summary>
    private void EnsureAnswerModelPickerWired()
    {
        if (_answerModelPickerWired)
        {
            return;
        }

        QuestionInputAiModelButton.Click += (_, _) =>
        {
            if (QuestionInputAiModelButton.IsEnabled)
            {
                // The menu is rebuilt just before opening, so it reflects the current options and
                // the current layout size.
                if (!QuestionInputAiModelPopup.IsOpen)
                {
                    RebuildAnswerModelMenu(_answerModelOptions, _selectedAnswerModelOption);
                }

                QuestionInputAiModelPopup.IsOpen = !QuestionInputAiModelPopup.IsOpen;
            }
        };
        QuestionInputAiModelStatisticsButton.Click += (_, _) =>
            SafeTask.FireAndForget(OpenAiModelStatisticsAsync, "MainWindow.OpenAiModelStatisticsAsync");
        QuestionInputAiModelEffortComboBox.SelectionChanged += (_, _) => SelectAnswerModelEffort();
        WireActionButtonHint(QuestionInputAiModelButton, GetAiModelHintText, PlacementMode.Top, 0, -4);
        WireActionButtonHint(QuestionInputAiModelEffortComboBox, GetThinkingLevelHintText, PlacementMode.Top, 0, -4);
        _answerModelPickerWired = true;
    }

    /// <summary>
    /// Returns the computed visibility so the caller does not evaluate it again. Showing the
    /// selector does not show the effort box; UpdateAnswerModelPicker decides that.
    /// </summary>
    private bool ApplyAnswerModelPickerVisibility(RuntimeConfiguration config)
    {
        var showSelector = ShouldShowAnswerModelSelector(config);
        UiSafe.Do(QuestionInputAiModelButton, () =>
        {
            QuestionInputAiModelButton.IsVisible = showSelector;
            if (!showSelector)
            {
                QuestionInputAiModelPopup.IsOpen = false;
                QuestionInputAiModelEffortComboBox.IsVisible = false;
            }
        });
        return showSelector;
    }

    /// <summary>
    /// Picks the option whose model matches case-insensitively, else the first option, else null,
    /// and picks the effort the same way from the chosen model's efforts. The effort box is shown
    /// only when the list is loaded and has efforts; the button is enabled only when loaded with at
    /// least one model.
    /// </summary>
    private void UpdateAnswerModelPicker(
        IReadOnlyList<AiModelDto> models,
        string currentModel,
        string currentEffort,
        bool loaded)
    {
        var options = BuildAnswerModelOptions(models, currentModel);
        var selected = options.FirstOrDefault(option =>
                           string.Equals(option.AiModel, currentModel, StringComparison.OrdinalIgnoreCase))
                       ?? options.FirstOrDefault();
        var effortOptions = BuildAnswerModelEffortOptions(selected?.Efforts ?? [], currentEffort);
        var selectedEffort = effortOptions.FirstOrDefault(option =>
                                 string.Equals(option.Value, currentEffort, StringComparison.OrdinalIgnoreCase))
                             ?? effortOptions.FirstOrDefault();
        var showEffort = loaded && effortOptions.Count > 0;

        UiSafe.Do(QuestionInputAiModelButton, () =>
        {
            // Raised while the controls are set from code. The finally block clears it even if a
            // UI update throws.
            _syncingAnswerModelComboBox = true;
            try
            {
                _answerModelOptions = options;
                _selectedAnswerModelOption = selected;
                QuestionInputAiModelText.Text = AiModelPresentation.GetDisplayName(selected?.AiModel);
                // The title needs the language to equal ru ignoring case, while the statistics
                // label accepts any value starting with ru.
                QuestionInputAiModelPopupTitle.Text = string.Equals(_currentLanguage, "ru", StringComparison.OrdinalIgnoreCase)
                    ? "Модель для ответов"
                    : "Answer model";
                QuestionInputAiModelStatisticsButtonText.Text = IsRussianLanguage(_currentLanguage)
                    ? "Статистика моделей"
                    : "Model statistics";
                QuestionInputAiModelButton.IsEnabled = loaded && models.Count > 0;
                QuestionInputAiModelEffortComboBox.ItemsSource = effortOptions;
                QuestionInputAiModelEffortComboBox.SelectedItem = selectedEffort;
                QuestionInputAiModelEffortComboBox.IsVisible = showEffort;
                QuestionInputAiModelEffortComboBox.IsEnabled = showEffort;
                var fontSize = GetModelPickerFontSize(_currentVisualSettings.FontSize);
                TextBlockTextFitter.Fit(QuestionInputAiModelText, fontSize);
                ComboBoxTextFitter.FitSelectedText(QuestionInputAiModelEffortComboBox, fontSize);
                RebuildAnswerModelMenu(options, selected);
            }
            finally
            {
                _syncingAnswerModelComboBox = false;
            }
        });
    }

    private static void EnsureShotSelectionIsCompatible(
        RuntimeConfiguration config,
        IReadOnlyList<AiModelDto> models)
    {
        // Saves the app config only when the helper reports that it changed the selection.
        if (AiModelSelectionSettings.EnsureShotCapableSelection(config, AppState.Config, models))
        {
            AppState.Config.Save();
        }
    }

    /// <summary>
    /// Marks as selected the entry whose name matches the selected option case-insensitively.
    /// Picking an entry closes the popup, selects the option and closes the Velbedex menu window if
    /// one is open.
    /// </summary>
    private void RebuildAnswerModelMenu(
        IReadOnlyList<AnswerModelComboOption> options,
        AnswerModelComboOption? selected)
    {
        var availableColumns = ConfigureAnswerModelPopupLayout();
        var entries = options
            .Select(option => new AiModelMenuEntry(
                option.AiModel,
                string.Equals(option.AiModel, selected?.AiModel, StringComparison.OrdinalIgnoreCase),
                option.ArtificialAnalysis))
            .ToList();
        GroupedAiModelMenuBuilder.Populate(
            QuestionInputAiModelGroupsPanel,
            entries,
            _currentLanguage,
            modelName =>
            {
                var option = options.First(item =>
                    string.Equals(item.AiModel, modelName, StringComparison.OrdinalIgnoreCase));
                QuestionInputAiModelPopup.IsOpen = false;
                SelectAnswerModel(option);
                _velbedexMenuWindow?.Close();
            },
            (target, text) => ShowActionButtonHint(target, text, PlacementMode.Left, 0, -4, true),
            HideActionButtonHint,
            availableColumns);
    }

    /// <summary>
    /// Sizes the popup and returns a column count for its width. The width comes from the Velbedex
    /// menu window (its width minus 70) or from this window, minus QuestionInputMinControlHeight,
    /// kept at least 1 and capped at the preferred width.
    /// </summary>
    private int ConfigureAnswerModelPopupLayout()
    {
        const double minimumWidth = 1d;
        var availableWindowWidth = _velbedexMenuWindow?.Width - 70 ?? Bounds.Width;
        var usableWindowWidth = Math.Max(
            minimumWidth,
            availableWindowWidth - QuestionInputMinControlHeight);
        var maximumWidth = Math.Min(
            AnswerModelPopupPreferredWidth,
            usableWindowWidth);
        // A NaN width lets the border size itself to its content, up to MaxWidth.
        QuestionInputAiModelPopupBorder.Width = double.NaN;
        QuestionInputAiModelPopupBorder.MaxWidth = maximumWidth;

        var windowOrigin = QuestionInputAiModelButton.TranslatePoint(new Point(0, 0), this);
        // If the button's position cannot be translated into window coordinates, the full window
        // height is used as its top.
        var availableTop = windowOrigin?.Y ?? Bounds.Height;

        // In the Velbedex layout the list opens below the button, so the space under it counts;
        // otherwise the space above the button counts. In both cases the chrome height is the
        // minimum.
        var availableBelow = UsesVelbedexLayout
            ? Bounds.Height -
              availableTop -
              QuestionInputAiModelButton.Bounds.Height -
              AnswerModelPopupWindowMargin
            : availableTop - AnswerModelPopupWindowMargin;
        var availablePopupHeight = Math.Max(
            AnswerModelPopupChromeHeight,
            availableBelow);
        // A menu window overrides this: for example, a window 400 high leaves 250, and the list
        // gets 250 minus the chrome height, capped at the maximum list height.
        if (_velbedexMenuWindow != null)
        {
            availablePopupHeight = _velbedexMenuWindow.Height - 150;
        }

        QuestionInputAiModelScrollViewer.MaxHeight = Math.Min(
            AnswerModelPopupMaximumListHeight,
            Math.Max(1, availablePopupHeight - AnswerModelPopupChromeHeight));
        return GroupedAiModelMenuBuilder.RecommendedColumnCount(maximumWidth);
    }

    /// <summary>
    /// Closes the menus and hint, then asks for confirmation; anything but true, including null
    /// from a dismissed dialog, cancels. The URL is built before the window is parked for the
    /// external page.
    /// </summary>
    private async Task OpenAiModelStatisticsAsync()
    {
        _velbedexMenuWindow?.Close();
        QuestionInputAiModelPopup.IsOpen = false;
        HideActionButtonHint();

        var isRussian = IsRussianLanguage(_currentLanguage);
        var confirmation = MessageDialogWindow.CreateConfirmationWithText(
            isRussian
                ? "Открыть статистику моделей в браузере?"
                : "Open model statistics in the browser?",
            isRussian
                ? "Страница статистики моделей ИИ будет открыта в браузере. Продолжить?"
                : "The AI model statistics page will open in your browser. Continue?");
        var confirmed = await this.ShowMainOwnedDialogAsync<bool?>(confirmation);
        if (confirmed != true)
        {
            LogHelper.Log("[UserAction] AI model statistics browser opening canceled");
            return;
        }

        try
        {
            LogHelper.Log("[UserAction] AI model statistics clicked");
            var url = await AiModelStatisticsWebLinkService.BuildOpenUrlAsync();
            ParkForExternalPage();
            AuthenticatedWebLinkService.OpenUrl(url);
        }
        catch (Exception ex)
        {
            // Restores first, because the failure may come after parking, from OpenUrl.
            RestoreFromExternalPage();
            LogHelper.Log($"[AI Model Statistics] Open failed: {ex.Message}", ex);
            // InvalidOperationException messages are shown as they are; other errors get a
            // localized prefix.
            var message = ex is InvalidOperationException
                ? ex.Message
                : isRussian
                    ? "Не удалось открыть статистику моделей: " + ex.Message
                    : "Failed to open model statistics: " + ex.Message;
            var errorDialog = MessageDialogWindow.CreateWithText(
                isRussian ? "Статистика моделей" : "Model statistics",
                message);
            await this.ShowMainOwnedDialogAsync<bool?>(errorDialog);
        }
    }

    private static bool IsRussianLanguage(string language)
    {
        // Null counts as empty and gives false; ru-RU gives true.
        return (language ?? string.Empty)
            .StartsWith("ru", StringComparison.OrdinalIgnoreCase);
    }
}
