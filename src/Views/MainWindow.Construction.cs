/*
 * Builds and configures the main chat window. The constructor creates the UI helpers, hooks the
 * protected mouse-input callbacks and close-time cleanup, then applies saved settings and starts
 * the session pipeline. Settings flow from StartupVisualSettings and AppState.Config through
 * ApplySettings, which sets size, position, opacity, fonts, localized texts, input handlers and
 * which parts of the UI are visible. The same path runs again whenever saved config is reloaded. A
 * separate asked-questions window is fed by the answer processor's QuestionAsked event, and its
 * visibility is persisted in config. Account status loads balance and subscription together and
 * can post one-time startup chat messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Training;
using ChatWindow;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Views;

/// <summary>
/// Главное окно клиентской части для Avalonia.
/// Реализует управление прокруткой чата, отображение сообщений, загрузку состояния пользователя
/// и обработку нажатий горячих клавиш для программы.
/// Предоставляет доступ к чат-окну для обработки сообщений, системных уведомлений, истории ответов и т.д.
/// </summary>
public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
{
    internal string CurrentTheme => _currentVisualSettings.Theme;
    internal double MainSurfaceOpacity => _mainSurfaceOpacity;
    internal double CurrentChatFontSize => _currentVisualSettings.FontSize;
    internal string CurrentChatFontFamily => _currentVisualSettings.FontFamily;
    /// <summary>
    /// The questions window is kept from activating exactly when the main window is set not to take
    /// focus.
    /// </summary>
    internal bool AskedQuestionsShouldPreventActivation => !_currentVisualSettings.WindowTakesFocus;
    /// <summary>
    /// True only when cursor protection is on, the phantom window is off and no owned dialog is
    /// open.
    /// </summary>
    internal bool ShouldProcessAskedQuestionsCursorPreservationInput => _mouseCursorProtectionEnabled && !_phantomWindowEnabled && !OwnedDialogHelper.HasOpenDialog(this);
    /// <summary>
    /// The flag is set before posting, so a second call made before the posted work runs returns
    /// early instead of queuing it twice. Background priority lets pending higher-priority
    /// dispatcher work run first.
    /// </summary>
    internal void StartDeferredStartupServices()
    {
        if (_deferredStartupServicesStarted)
            return;
        _deferredStartupServicesStarted = true;
        global::Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            LogHelper.Log("[MainWindow] Starting deferred startup services");
            RefreshChromeWebSocketService();
            InitializeHotkeys();
        }, global::Avalonia.Threading.DispatcherPriority.Background);
    }

    private void InitializeAskedQuestionsWindow()
    {
        // Does nothing if the window already exists or the answer processor has not been created
        // yet. A call made before the session pipeline sets _answerProcessor creates nothing.
        if (_askedQuestionsWindow is not null || _answerProcessor is null)
            return;
        // The first callback moves to the chat tab before scrolling, so the requested question is
        // in the visible tab. The other callbacks handle a user hide and a resize notification.
        _askedQuestionsWindow = new AskedQuestionsWindow(
            this,
            historyIndex =>
            {
                SelectMainTab(MainTabKind.Chat);
                _chatMessageHandler?.ScrollToQuestion(historyIndex);
            },
            HideAskedQuestionsWindowByUser,
            ShowCursorPreservationResizeNotification);
        // This handler is removed again in DisposeAskedQuestionsWindow.
        _answerProcessor.QuestionAsked += HandleQuestionAsked;
        ApplyAskedQuestionsWindowAppearance();
        RefreshAskedQuestionsProtectedInputMode();
    }

    private void HandleQuestionAsked(AskedQuestion question)
    {
        // The add, the increment and the label refresh run inside the same UiSafe.Do block, so the
        // label shows the count that was just incremented.
        UiSafe.Do(this, () =>
        {
            _askedQuestionsWindow?.AddQuestion(question);
            // The count lives in AppState rather than in the child window, and ClearAskedQuestions
            // resets it to zero.
            AppState.AskedQuestionsCount++;
            ShowAskedQuestionsCount();
        });
    }

    private void ShowAskedQuestionsCount() =>
        UiSafe.Do(ShotLabelText, () => ShotLabelText.Text = UiText.AskedQuestionsSummary(_currentLanguage, AppState.AskedQuestionsCount));

    private void ApplyAskedQuestionsWindowAppearance()
    {
        _askedQuestionsWindow?.SetOwnerAppearance(
            _currentVisualSettings.Theme,
            _mainSurfaceOpacity,
            _currentVisualSettings.FontSize,
            _currentVisualSettings.FontFamily,
            Topmost);
    }

    private void UpdateAskedQuestionsWindowVisibility()
    {
        // Returns while the child window is missing or the main window is hidden. Visibility is
        // worked out again on the next call.
        if (_askedQuestionsWindow is null || !IsVisible)
            return;
        // Both conditions must hold. For example, if the config flag is true but WindowFullyHidden
        // is also true, the child is hidden while the flag stays true in config.
        var visible = AskedQuestionsWindowSettings.IsVisible(AppState.Config) && !AppState.WindowFullyHidden;
        if (visible)
            _askedQuestionsWindow.ShowForOwner();
        else
            _askedQuestionsWindow.HideForOwner();
    }

    private void HideAskedQuestionsWindowByUser()
    {
        LogHelper.Log("[UserAction] Asked questions window hidden from header");
        SetAskedQuestionsWindowVisible(false);
    }

    private void ToggleAskedQuestionsWindowByHotkey()
    {
        ToggleAskedQuestionsWindow("hotkey");
    }

    private void ToggleAskedQuestionsWindowByHeader()
    {
        ToggleAskedQuestionsWindow("header");
    }

    private void ToggleAskedQuestionsWindow(string source)
    {
        // The toggle reads the persisted setting, not whether the child window is on screen. While
        // the owner is hidden, toggling still flips the stored flag.
        var wasVisible = AskedQuestionsWindowSettings.IsVisible(AppState.Config);
        SetAskedQuestionsWindowVisible(!wasVisible);
        LogHelper.Log($"[UserAction] Asked questions window toggled by {source}. visible={!wasVisible}");
    }

    private void SetAskedQuestionsWindowVisible(bool visible)
    {
        // The value is written and saved first, and only then applied, because
        // UpdateAskedQuestionsWindowVisibility reads it back from config.
        AppState.Config.SetBool("ShowAskedQuestionsWindow", visible);
        AppState.Config.Save();
        UpdateAskedQuestionsWindowVisibility();
    }

    private void WireAskedQuestionsToggleButton(Button button)
    {
        button.Click += (_, _) => ToggleAskedQuestionsWindowByHeader();
        // The hint text comes from a delegate, so it tracks the current visibility each time it is
        // shown. It is placed below the button with offsets 0 and 4.
        WireActionButtonHint(button, GetAskedQuestionsToggleHint, PlacementMode.Bottom, 0, 4);
    }

    private string GetAskedQuestionsToggleHint()
    {
        // While the window is visible the button offers to hide it, and otherwise to show it.
        var key = AskedQuestionsWindowSettings.IsVisible(AppState.Config)
            ? "main_hint_hide_asked_questions"
            : "main_hint_show_asked_questions";
        return UiText.Get(_currentLanguage, key);
    }

    private void RefreshAskedQuestionsProtectedInputMode()
    {
        // Passes both cursor protection and virtual cursor flags, so it must be called again when
        // either flag changes.
        _askedQuestionsWindow?.SetProtectedInputMode(_mouseCursorProtectionEnabled, _virtualCursorEnabled);
    }

    private void ClearAskedQuestions()
    {
        _askedQuestionsWindow?.ClearQuestions();
        // The counter is reset even when no questions window exists.
        AppState.AskedQuestionsCount = 0;
        ShowAskedQuestionsCount();
    }

    private void DisposeAskedQuestionsWindow()
    {
        // The handler is detached before the window closes, so no question reaches a closed
        // window. Setting the field to null lets InitializeAskedQuestionsWindow build a new window
        // later.
        if (_answerProcessor is not null)
            _answerProcessor.QuestionAsked -= HandleQuestionAsked;
        _askedQuestionsWindow?.CloseWithOwner();
        _askedQuestionsWindow = null;
    }

    private double _mainSurfaceOpacity = 1.0;
    private int _questionMaxLength = DefaultQuestionMaxLength;
    private IReadOnlyList<AnswerModelComboOption> _answerModelOptions = Array.Empty<AnswerModelComboOption>();
    /// <summary>
    /// Timers get their intervals from named delay constants. The size and position save timers are
    /// stopped in the Closed handler.
    /// </summary>
    private readonly DispatcherTimer _windowSizeSaveTimer = new DispatcherTimer { Interval = WindowSizeSaveDelay };

    private readonly DispatcherTimer _windowPositionSaveTimer = new DispatcherTimer { Interval = WindowPositionSaveDelay };
    private readonly DispatcherTimer _questionInputFocusClearTimer = new DispatcherTimer { Interval = QuestionInputFocusClearDelay };
    private readonly DispatcherTimer _clipboardToastTimer = new DispatcherTimer { Interval = ClipboardToastVisibleDuration };
    private readonly UpdateCheckService _updateCheckService = new UpdateCheckService();
    private string _currentLanguage = "ru";
    private StartupVisualSettings _currentVisualSettings = new StartupVisualSettings();
    private List<ClientVersionDto> _availableUpdateVersions = new List<ClientVersionDto>();
    private string _switchTabGesture = "Alt+W";
    private DateTime _lastQuestionInputClickAtUtc = DateTime.MinValue;
    private bool _shotBalanceLimited = true;
    /// <summary>
    /// A 33 ms interval gives about 30 ticks per second.
    /// </summary>
    private readonly DispatcherTimer _clickThroughMirrorUpdateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
    /// <summary>
    /// This caption is built in code with a fixed 12-point medium font rather than in markup.
    /// </summary>
    private readonly TextBlock _velbedexScreenshotCaption = new TextBlock
    {
        FontSize = 12,
        FontWeight = FontWeight.Medium
    };
    public MainWindow()
    {
        LogHelper.Log("[MainWindow] Creating main window");
        // Named controls exist only after InitializeComponent, and every later step in the
        // constructor uses them.
        InitializeComponent();
        InitializeVelbedexLayout();
        UiSafe.Do(this, () => Title = Const.APP_NAME);
        UiSafe.Do(TrainingButtonHost, () =>
        {
            // The training button is shown only when the domain settings enable training.
            TrainingButtonHost.IsVisible = ClientDomainSettings.IsTrainingEnabled;
        });
        _trainingHighlightAnimator = new TrainingHighlightAnimator(
            TrainingHighlightOverlay,
            TrainingHighlightPulseOverlay);
        // On close, the highlight animator, questions window and recognize service are disposed,
        // and pending save timers are stopped.
        Closed += (_, _) =>
        {
            _trainingHighlightAnimator.Dispose();
            DisposeAskedQuestionsWindow();
            _recognizeService?.Dispose();
            // A bounds save still pending when the window closes would write settings after it is gone.
            _windowSizeSaveTimer.Stop();
            _windowPositionSaveTimer.Stop();
        };
        _windowBoundsMaximizer = new WindowBoundsMaximizer(this);
        // This must exist before ApplyStartupSettings, because ApplySettings calls
        // _popupHintController.SetEnabled.
        _popupHintController = new PopupHintController();
        _cpuUsageHeaderIndicator = new CpuUsageHeaderIndicator(CpuUsagePanel, CpuUsageText);
        _protectedToolbarSliderDragController = new ProtectedSliderDragController(this, HeaderTransparencySlider);
        InitializeNotesTab();
        InitializeSessionNameUi();
        _hoverActionController = new HoverActionController(this, () => AppState.SessionInProgress);
        // The combo boxes get IsCursorPreservationModeActive as a predicate rather than a fixed
        // value.
        _protectedComboBoxController = new ProtectedComboBoxController(this, IsCursorPreservationModeActive);
        _protectedComboBoxController.Register(TemplateComboBox, QuestionInputAiModelEffortComboBox);
        // The enabled check is passed as a lambda, so it reads _mouseCursorProtectionEnabled each
        // time it is invoked rather than the value at attach time.
        MouseCursorProtection.Attach(
            this,
            () => _mouseCursorProtectionEnabled,
            IsProtectedWindowDragPoint,
            HandleProtectedClick,
            HandleProtectedPointerMove,
            HandleProtectedPointerLeave,
            HandleProtectedMouseDown,
            HandleProtectedLeftMouseUp,
            HandleProtectedWheel,
            point => HandleProtectedMouseDown(point),
            point => HandleProtectedLeftMouseUp(point),
            HandleProtectedRightClick,
            HandleClickThroughVirtualCursorWindowMoved,
            HandleClickThroughVirtualCursorWindowDragCompleted);
        // Settings are applied before NonActivatingWindowHelper.Attach, so the !ShowInTaskbar
        // argument and the WindowTakesFocus read already reflect the loaded settings.
        ApplyStartupSettings();
        NonActivatingWindowHelper.Attach(this, () => !_currentVisualSettings.WindowTakesFocus, !ShowInTaskbar);
        NonActivatingWindowHelper.AttachArrowCursorOverride(this, IsScreenPointInsideQuestionInput);
        InitializeSessionPipeline();
        WireWindowControls();
        LogHelper.Log("[MainWindow] Main window created");
    }
    public async Task LoadAccountStatusAsync(bool showStartupSubscriptionMessage = false)
    {
        // Unauthenticated users get no balance or subscription requests.
        if (!AppState.IsAuthenticated)
        {
            LogHelper.Log("[MainWindow] Account status load skipped: user is not authenticated");
            return;
        }
        LogHelper.Log($"[MainWindow] Loading account status. userId={LogSanitizer.ShortId(AppState.UserId)}");
        var balanceTask = LoadBalanceSnapshotAsync();
        var subscriptionTask = LoadSubscriptionDateAsync();
        // Balance and subscription load at the same time. Task.WhenAll rethrows a failure from
        // either task, and then neither startup message is posted.
        await Task.WhenAll(balanceTask, subscriptionTask);
        // The task has already completed here, so awaiting it only unwraps its result.
        var subscriptionStatus = await subscriptionTask;
        var hasActiveSubscription = subscriptionStatus.HasActiveSubscription;
        // The remaining-time message is shown at most once per window. It is skipped for the
        // VELBEDEX domain and only appears when auto-renewal is off and an end date is known.
        if (
            showStartupSubscriptionMessage
            && ClientDomainSettings.CurrentDomain != Melvalin.Avalonia.Models.Domain.VELBEDEX
            && !_startupSubscriptionRemainingMessageShown
            && hasActiveSubscription == true
            && subscriptionStatus.AutoRenewalEnabled == false
            && subscriptionStatus.EndDate.HasValue)
        {
            // The flag is set before the message is posted, so later calls in this window never
            // repeat it.
            _startupSubscriptionRemainingMessageShown = true;
            var remainingText = TranslationManager.FormatUi(
                "startup_subscription_remaining_chat_message",
                SubscriptionRemainingFormatter.Format(subscriptionStatus.EndDate.Value, DateTime.Now));
            ShowChatSystemMessage(remainingText, SystemMessageType.Info);
        }
        // Unlike the remaining-time message, this warning has no domain restriction and is also
        // shown at most once per window.
        if (
            showStartupSubscriptionMessage
            && !_startupNoSubscriptionMessageShown
            && hasActiveSubscription == false)
        {
            _startupNoSubscriptionMessageShown = true;
            ShowChatSystemMessage(
                TranslationManager.GetUiTranslation("startup_no_active_subscription_chat_message"),
                SystemMessageType.Warning);
        }
        LogHelper.Log("[MainWindow] Account status load completed");
    }

    internal void ShowChatSystemMessage(string text, SystemMessageType type = SystemMessageType.Default)
    {
        // Does nothing if the chat handler has not been created yet.
        UiSafe.Do(this, () => _chatMessageHandler?.ShowSystemMessage(text, type));
    }

    private void FlushPendingSystemMessages()
    {
        // Drains messages queued before the chat view could show them, for example the
        // position-reset warning from ApplyStartupSettings, and shows them in queue order.
        while (AppState.PendingSystemMessages.TryDequeue(out var msg))
            _chatMessageHandler?.ShowSystemMessage(msg.Text, msg.Type);
    }

    internal async Task RefreshFromSavedSettingsAsync()
    {
        // Local settings are applied before the account status request starts.
        RefreshLocalSettingsFromSavedConfig();
        await LoadAccountStatusAsync();
    }
    internal void RefreshLocalSettingsFromSavedConfig()
    {
        LogHelper.Log("[MainWindow] Refreshing settings from saved config");
        // Config is reloaded first because ApplySettings reads AppState.Config for theme, popup
        // hints and the question input policy.
        AppState.Config = JsonConfigStore.Load();
        ApplySettings(StartupVisualSettings.Load());
        ReloadRuntimeSettings();
        RefreshChromeWebSocketService();
        ReloadHotkeys();
    }
    internal void RefreshAssistantTemplatesFromSavedConfig()
    {
        LogHelper.Log("[MainWindow] Refreshing assistant templates from saved config");
        // The reloaded runtime config is passed to the template provider, the chat handler and the
        // template combo box, so all three use the same snapshot.
        var runtimeConfig = AppState.ReloadRuntimeConfig(true);
        _templateProvider?.UpdateConfig(runtimeConfig);
        _chatMessageHandler?.UpdateConfig(runtimeConfig);
        FillTemplateComboBox(runtimeConfig);
    }
    private void InitializeNotesTab()
    {
        // The notes editor starts read-only, unfocusable and with an invisible caret. Editing is
        // handled by the pointer handlers below.
        UiSafe.Do(NotesEditor, () =>
        {
            NotesEditor.IsReadOnly = true;
            NotesEditor.Focusable = false;
            NotesEditor.CaretBrush = Brushes.Transparent;
            NotesEditor.Text = NotesStore.Load();
        });
        // Tunnel routing with handledEventsToo lets these handlers see presses before child
        // controls do, even when a child marks them handled.
        AddHandler(InputElement.PointerPressedEvent, MainWindowOnPointerPressedForNotesEditing,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        NotesEditor.AddHandler(InputElement.PointerPressedEvent, NotesEditorOnPointerPressed,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        SelectMainTab(MainTabKind.Chat);
    }
    private void ApplySettings(StartupVisualSettings settings)
    {
        // A blank language falls back to "ru".
        var language = string.IsNullOrWhiteSpace(settings.Language)
            ? "ru"
            : settings.Language;
        // Theme and popup-hint values from AppState.Config overwrite the ones in the loaded
        // settings, and the settings object itself is stored as current.
        settings.Theme = ApplicationThemeService.GetConfiguredTheme(AppState.Config);
        settings.ShowPopupHints = PopupHintVisibilityPolicy.IsEnabled(AppState.Config);
        _currentVisualSettings = settings;
        _popupHintController.SetEnabled(settings.ShowPopupHints);
        // The policy turns the question input line on if it is off and saves config only when it
        // changed.
        settings.ShowQuestionInputLine = MainFormVisibilityPolicy.EnsureQuestionInputEnabled(AppState.Config, saveWhenChanged: true);
        ApplicationThemeService.ApplyFromConfig(AppState.Config);
        ApplyMainTextRenderingMode(settings.TextRenderingMode, settings.Theme);
        RefreshSwitchTabGesture();
        // Stored sizes are divided by the primary screen scaling. For example, a stored width of
        // 1000 at scaling 1.25 gives 800 units. A stored value of zero or less uses the 1000 by
        // 600 default.
        var screenScaling = Screens.Primary?.Scaling ?? 1d;
        Width =
            (settings.WindowWidth > 0 ? settings.WindowWidth : 1000)
            / screenScaling;
        Height =
            (settings.WindowHeight > 0 ? settings.WindowHeight : 600)
            / screenScaling;
        var configuredWindowPosition = GetConfiguredWindowPosition(settings);
        // While the source window is cloaked for cursor protection, placement is manual but
        // Position is left unchanged.
        if (_sourceWindowCloakedForCursorProtection)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
        }
        else
        if (configuredWindowPosition.HasValue)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = configuredWindowPosition.Value;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        var opacity = ClampWindowOpacity(settings.WindowOpacity);
        ApplyWindowOpacity(opacity);
        ApplyFontFamily(settings.FontFamily);
        Topmost = settings.IsTopMost;
        ShowInTaskbar = settings.ShowInTaskBar;
        ApplyWindowTakesFocusMode(settings.WindowTakesFocus);
        _currentLanguage = language;
        UiSafe.Do(TemplateComboBox, () => TemplateComboBox.PlaceholderText = UiText.GetTemplatePlaceholder(language));
        UpdateSessionNameButton();
        UiSafe.Do(ResetDateText, () => ResetDateText.Text = UiText.BalanceNotAvailable(language));
        UiSafe.Do(AnswerModeHintText, () => AnswerModeHintText.Text = UiText.AnswerModeHint(language));
        UiSafe.Do(RequestModeLabel, () => RequestModeLabel.Text = UiText.AnswerModeLabel(language));
        UiSafe.Do(ShotLabelText, () => ShotLabelText.Text = UiText.AskedQuestionsSummary(language, AppState.AskedQuestionsCount));
        UiSafe.Do(ShowHistoryHintText, () => ShowHistoryHintText.Text = UiText.Get(language, "main_hint_show_history"));
        UpdateShowHistoryButtonVisibility(settings.ChatDisplayDirection);
        UpdateAnswerHistoryButtons();
        var resizeHintText = UiText.Get(language, settings.AutoChangeMouseCursor ? "resize_hint_clickthrough" : "resize_hint_normal");
        UiSafe.Do(ResizeHintText, () => ResizeHintText.Text = resizeHintText);
        var isMiniInterface = IsMiniInterfaceMode(settings.InterfaceMode);
        QuestionInputRow.IsVisible = settings.ShowQuestionInputLine;
        ApplyAnswerModelPickerVisibility(AppState.RuntimeConfig);
        // Hiding the input line clears every pending focus-clear flag and stops its timer, so no
        // deferred focus handling runs against a hidden input.
        if (!settings.ShowQuestionInputLine)
        {
            _questionInputCaptureActive = false;
            _questionInputFocusClearPendingOnMouseUp = false;
            _questionInputFocusClearPendingAfterOutsideClick = false;
            _questionInputWindowMovedAfterPendingFocusClear = false;
            _questionInputFocusClearTimer.Stop();
        }
        ApplyInterfaceMode(settings, isMiniInterface);
        ApplySidebarMode(settings, isMiniInterface);
        ConfigureTransparencySlider(opacity);
        var fontSize = ClampFontSize(settings.FontSize, settings.MaxFontSize);
        ApplyFontSize(fontSize);
        ApplyServerConfigFromGlobal();
        // ApplySettings runs again on every reload. This flag attaches the question input handlers
        // only once, so events are not handled more than once.
        if (!_questionCounterWired)
        {
            QuestionInputTextBox.TextChanged += QuestionInputTextBoxOnTextChanged;
            QuestionInputTextBox.DoubleTapped += QuestionInputTextBoxOnDoubleTapped;
            QuestionInputTextBox.GotFocus += QuestionInputTextBoxOnGotFocus;
            QuestionInputTextBox.AddHandler(InputElement.PointerPressedEvent, QuestionInputTextBoxOnPointerPressed, RoutingStrategies.Tunnel);
            QuestionInputTextBox.KeyDown += QuestionInputTextBoxOnKeyDown;
            _questionCounterWired = true;
        }
        ApplyActionButtons(settings, language);
        ApplyHelperButtons(settings);
        ApplyHoverSettings(settings.HoverAnswerEnabled, settings.HoverShotEnabled);
        ApplyMouseCursorProtection(settings.AutoChangeMouseCursor);
        // Re-selecting the current tab applies the new settings to whichever tab is shown.
        SelectMainTab(_selectedMainTab);
        ApplyAskedQuestionsWindowAppearance();
        UpdateAskedQuestionsWindowVisibility();
        RefreshInvisibilityDisabledVisualState();
        UpdateVelbedexTexts();
        UpdateVelbedexWelcome();
    }
    private void UpdateShowHistoryButtonVisibility(string chatDisplayDirection)
    {
        // History buttons appear only for the from-top chat direction. When they are hidden, their
        // hint popup is closed too.
        var isVisible = IsFromTopChatDisplayDirection(chatDisplayDirection);
        UiSafe.Do(this, () =>
        {
            foreach (var button in GetShowHistoryButtons())
                button.IsVisible = isVisible;
            if (!isVisible)
                ShowHistoryHintPopup.IsOpen = false;
        });
    }
    private IEnumerable<Button> GetShowHistoryButtons()
    {
        // Yields the full-size and mini history buttons, so both layouts stay in step.
        yield return ShowHistoryButton;
        yield return MiniShowHistoryButton;
    }
    private void ApplyStartupSettings()
    {
        var startupSettings = StartupVisualSettings.Load();
        // When the saved position lies outside every screen it is reset, and a warning is queued.
        // The chat cannot show it yet, so FlushPendingSystemMessages shows it later.
        if (StartupWindowPositionService.ResetMainWindowPositionIfOutsideScreens(startupSettings, Screens))
        {
            AppState.PendingSystemMessages.Enqueue((
                TranslationManager.GetUiTranslation("startup_window_position_reset"),
                SystemMessageType.Warning));
        }
        ApplySettings(settings: startupSettings);
    }
    internal void ApplyWindowTakesFocusSetting(bool enabled)
    {
        UiSafe.Do(this, () =>
        {
            // The setting is stored before the mode is applied, so any lambda reading
            // WindowTakesFocus sees the new value.
            _currentVisualSettings.WindowTakesFocus = enabled;
            ApplyWindowTakesFocusMode(enabled);
            ApplyAskedQuestionsWindowAppearance();
        });
    }
    private void ApplyWindowTakesFocusMode(bool takesFocus)
    {
        // Taking focus and no-activate are opposites, so the flag is inverted.
        ApplyWindowActivationMode(!takesFocus);
    }
    private void ApplyWindowActivationMode(bool noActivate)
    {
        NonActivatingWindowHelper.ApplyMode(this, noActivate, !ShowInTaskbar);
    }
    private static PixelPoint? GetConfiguredWindowPosition(StartupVisualSettings settings)
    {
        // A value of -1 in either coordinate means no saved position, which leads to centering.
        // Otherwise both values are rounded, so 100.6 becomes 101.
        if (settings.WindowLeft == -1 || settings.WindowTop == -1)
            return null;
        return new PixelPoint(
            (int)Math.Round(settings.WindowLeft),
            (int)Math.Round(settings.WindowTop));
    }
    private void ApplyMainTextRenderingMode(string? mode, string theme)
    {
        var textRenderingMode = ParseTextRenderingMode(
            string.IsNullOrWhiteSpace(mode)
                ? ApplicationThemeService.GetDefaultTextRenderingMode(theme)
                : mode);
        // In the normalized Dark theme, subpixel rendering is lowered to plain antialiasing,
        // whether it came from settings or from the theme default.
        if (
            textRenderingMode == TextRenderingMode.SubpixelAntialias &&
            string.Equals(
                ApplicationThemeService.NormalizeTheme(theme),
                "Dark",
                StringComparison.Ordinal))
        {
            textRenderingMode = TextRenderingMode.Antialias;
        }
        global::Avalonia.Media.RenderOptions.SetTextRenderingMode(this, textRenderingMode);
        // The mode is set on every existing visual descendant, and each is invalidated for
        // rendering and measure so text already on screen re-renders.
        foreach (var visual in this.GetSelfAndVisualDescendants())
        {
            global::Avalonia.Media.RenderOptions.SetTextRenderingMode(visual, textRenderingMode);
            visual.InvalidateVisual();
            if (visual is global::Avalonia.Layout.Layoutable layoutable)
                layoutable.InvalidateMeasure();
        }
    }
    /// <summary>
    /// Matching trims the text and ignores case, so " alias " gives Alias. Null or unknown text
    /// falls back to SubpixelAntialias.
    /// </summary>
    private static TextRenderingMode ParseTextRenderingMode(string? mode)
    {
        var normalized = mode?.Trim();
        if (string.Equals(normalized, "Alias", StringComparison.OrdinalIgnoreCase))
            return TextRenderingMode.Alias;
        if (string.Equals(normalized, "SubpixelAntialias", StringComparison.OrdinalIgnoreCase))
            return TextRenderingMode.SubpixelAntialias;
        if (string.Equals(normalized, "Antialias", StringComparison.OrdinalIgnoreCase))
            return TextRenderingMode.Antialias;
        return TextRenderingMode.SubpixelAntialias;
    }
    private void ApplyMainSurfaceOpacity()
    {
        // Uses the current AppState.Config.
        ApplyMainSurfaceOpacity(AppState.Config);
    }
}
