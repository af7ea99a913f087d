/*
 * Routes the main window's UI events to its behaviour. Window open, resize, move and activation
 * events drive debounced saving of bounds through timers, updates to the click-through mirror
 * window and z-order fixes. Button handlers log the action and hand off to helper methods or
 * controllers, often launching async work without awaiting it. A few fields, such as
 * _notesEditing, _answerModePopupOpenBeforeHeaderClick and
 * _questionInputFocusClearPendingOnMouseUp, carry state between handlers. Text getters look up
 * localized strings for _currentLanguage by key.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ChatWindow.Localization;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Services;
using System.Collections.Specialized;
using Button = Avalonia.Controls.Button;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
{
    private void ResizeButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Resize button clicked");
        HandleResizeButtonClick();
    }
    private void MainWindow_OnOpened(object? sender, EventArgs e)
    {
        LogHelper.Log("[MainWindow] Window opened");

        // Posted at Loaded priority, so the log runs only after this handler returns, which is
        // after the mirror and cloaking steps below have run.
        Dispatcher.UIThread.Post(LogStartupLayeredStyleAfterProtection, DispatcherPriority.Loaded);

        FlushPendingSystemMessages();
        // The audio check is queued at Background priority so it starts after higher-priority
        // queued work; the lambda then starts the async check without awaiting it, passing a name
        // that identifies the task.
        Dispatcher.UIThread.Post(() =>
        {
            SafeTask.FireAndForget(CheckAudioDeviceAvailabilityOnStartupAsync, "MainWindow.CheckAudioDeviceAvailabilityOnStartup");
        }, DispatcherPriority.Background);
        SetSystemResizeMode(false);
        // The mirror window is set up whether or not protection is on; only when it is on is the
        // source window then cloaked.
        ShowOrUpdateClickThroughMirrorWindow(_mouseCursorProtectionEnabled);
        if (_mouseCursorProtectionEnabled)
        {
            CloakSourceWindowForCursorProtection();
        }

        UpdateResizeControlsState();
        UpdateAskedQuestionsWindowVisibility();

        // The flag is set before the check is launched, so the update check starts at most once
        // for this window even if Opened fires again.
        if (!_updatesCheckedOnStart)
        {
            _updatesCheckedOnStart = true;
            SafeTask.FireAndForget(CheckForUpdatesOnStartAsync, "MainWindow.CheckForUpdatesOnStart");
        }
    }
    private void MainWindow_OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // While the maximizer suppresses persistence, any pending size save is cancelled instead
        // of rescheduled, so sizes reached in that state are not saved by this handler.
        if (_windowBoundsMaximizer.SuppressBoundsPersistence)
            _windowSizeSaveTimer.Stop();
        else
            ScheduleWindowSizeSave();

        ScheduleClickThroughMirrorWindowUpdate();

        // Schedule z-order fix after resize
        TeleprompterManager.EnsureAboveProgramWindows();

        // An open model popup is rebuilt on every size change; a closed one is rebuilt only when
        // it is opened, in the model button handler.
        if (QuestionInputAiModelPopup.IsOpen)
        {
            RebuildAnswerModelMenu(_answerModelOptions, _selectedAnswerModelOption);
        }
    }

    private void MainWindow_OnPositionChanged(object? sender, PixelPointEventArgs e)
    {
        // Records that the window moved while a focus clear was waiting for mouse-up, so the
        // mouse-up handling can see the move happened in between.
        if (_questionInputFocusClearPendingOnMouseUp)
        {
            _questionInputWindowMovedAfterPendingFocusClear = true;
        }

        // Any of the three conditions cancels the pending position save and returns early, which
        // also skips the z-order fix below.
        if (_windowBoundsMaximizer.SuppressBoundsPersistence || _sourceWindowCloakedForCursorProtection || IsExternalPageWindowPositionSavingSuspended())
        {
            _windowPositionSaveTimer.Stop();
            return;
        }

        ScheduleWindowPositionSave();

        // Schedule z-order fix after position change (window moved by user)
        TeleprompterManager.EnsureAboveProgramWindows();
    }

    private void MainWindow_OnActivated(object? sender, EventArgs e)
    {
        TeleprompterManager.EnsureAboveProgramWindows();
        RefreshInvisibilityDisabledVisualState();
    }

    private async void SettingsButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        await OpenSettingsAsync();
    }

    /// <summary>
    /// This handler opens settings, while ToggleStartButton_OnClick below toggles the session;
    /// which of the two a button uses depends on its event wiring.
    /// </summary>
    private async void ToggleStartButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        await OpenSettingsAsync();
    }

    private void NotesEditor_OnOnLostFocus(object? sender, RoutedEventArgs e)
    {
        NotesEditorOnLostFocus();
    }

    private void ToggleStartButton_OnClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Toggle start button clicked");
        // The null-conditional makes the click a no-op until the session controller exists; the
        // specific button is passed along with the event args.
        _sessionController?.HandleToggleStart(ToggleStartButton, e);
    }

    private void MiniToggleStartButton_OnClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Mini toggle start button clicked");
        _sessionController?.HandleToggleStart(MiniToggleStartButton, e);
    }
    private void RecognizeModeButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        ToggleRecognizeMode();
    }

    private void AdvisorModeButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        ToggleAdvisorMode();
    }

    private string GetTransparencyLabelText()
    {
        return UiText.Get(_currentLanguage, "transparency_label");
    }

    private string GetAiModelHintText()
    {
        return UiText.Get(_currentLanguage, "main_hint_ai_model");
    }

    private string GetThinkingLevelHintText()
    {
        return UiText.Get(_currentLanguage, "main_hint_thinking_level");
    }

    private string GetPreviousAnswerHintText()
    {
        return UiText.Get(_currentLanguage, "main_hint_previous_answer");
    }

    private string GetNextAnswerHintText()
    {
        return UiText.Get(_currentLanguage, "main_hint_next_answer");
    }
    private void RecognizeModeButton_OnClick(object? sender, RoutedEventArgs e)
    {
        ToggleRecognizeMode();
    }

    private void AdvisorModeButton_OnClick(object? sender, RoutedEventArgs e)
    {
        ToggleAdvisorMode();
    }

    private async void TrainingButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Training button clicked");
        await RunTrainingFromSidebarAsync();
    }

    private async void HelpButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Help button clicked");
        await OpenHelpFromSidebarAsync();
    }

    private async void UpdateButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        await UpdateButtonOnClickAsync();
    }
    private async void UpdateButtonHeader_OnOnClick(object? sender, RoutedEventArgs e)
    {
        await UpdateButtonOnClickAsync();
    }

    /// <summary>
    /// The step is relative: -1 moves back one answer page and 1 moves forward one.
    /// </summary>
    private void PreviousAnswerButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        NavigateAnswerHistoryPage(-1);
    }

    private void NextAnswerButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        NavigateAnswerHistoryPage(1);
    }

    private void ReturnLatestAnswerButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        NavigateAnswerHistoryToLatest();
    }

    private void ClearContextButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        ClearContextAndMultiShotBuffer();
    }

    private void ResetButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        ResetChatAndMultiShotBuffer();
    }

    private void ScrollChatToBottomButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Scroll chat to bottom clicked");
        _chatMessageHandler?.ScrollToEnd();
    }

    private async void ToggleAudioSourceButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Toggle audio source clicked");
        // Clicks are ignored until the audio source toggle controller has been created.
        if (_audioSourceToggleController != null)
            await _audioSourceToggleController.HandleClickAsync();
    }

    private async void MiniToggleAudioSourceButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Mini toggle audio source clicked");
        if (_audioSourceToggleController != null)
            await _audioSourceToggleController.HandleClickAsync();
    }

    private void NotesTabButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Header tab switch clicked");
        SwitchToNotesTab();
    }

    /// <summary>
    /// The click returns at once; the action runs in the background under the given name.
    /// </summary>
    private void PrimaryActionButton_OnOnClick(object? sender, RoutedEventArgs e)
        => SafeTask.FireAndForget(PrimaryActionButtonOnClick, "MainWindow.PrimaryActionButtonOnClick");

    private void KnowledgeActionButton_OnOnClick(object? sender, RoutedEventArgs e)
        => SafeTask.FireAndForget(KnowledgeActionButtonOnClick, "MainWindow.KnowledgeActionButtonOnClick");

    /// <summary>
    /// Stopping the timer on its first tick makes each scheduled update run exactly once.
    /// </summary>
    private void ClickThroughMirrorUpdateTimer_OnTick(object? sender, EventArgs e)
    {
        _clickThroughMirrorUpdateTimer.Stop();
        UpdateClickThroughMirrorWindowBounds();
    }


    /// <summary>
    /// Protection is turned off and window activation allowed before the editor is unlocked. Focus
    /// is taken now and once more after queued Input-priority work, so it still lands on the editor
    /// if that work moves it.
    /// </summary>
    private void EnableNotesEditing()
    {
        DisableMouseCursorProtectionForNotesEditing();
        AllowMainWindowActivationForNotesEditing();
        _notesEditing = true;
        NotesEditor.IsReadOnly = false;
        NotesEditor.Focusable = true;
        // The caret is shown by matching the text colour; DisableNotesEditing hides it again with
        // a transparent brush.
        NotesEditor.CaretBrush = NotesEditor.Foreground;
        FocusNotesEditor();
        Dispatcher.UIThread.Post(FocusNotesEditor, DispatcherPriority.Input);
    }

    private void DisableNotesEditing()
    {
        // Saving happens only if editing was on or the editor is still writable, so a repeated
        // disable does not save again; null text is saved as an empty string.
        if (_notesEditing || !NotesEditor.IsReadOnly)
        {
            NotesEditor.IsReadOnly = true;
            NotesStore.Save(NotesEditor.Text ?? string.Empty);
        }

        // These resets run on every call, whether or not a save took place.
        _notesEditing = false;
        _skipNextNotesLostFocusForContextMenu = false;
        NotesEditor.Focusable = false;
        NotesEditor.CaretBrush = Brushes.Transparent;
        RestoreMainWindowNonActivationAfterNotes();
    }

    private void QuestionInputAiModelButton_OnOnClick(object? sender, RoutedEventArgs e)
    {
        if (!QuestionInputAiModelButton.IsEnabled)
            return;

        // The menu is rebuilt only when the popup is about to open, and then the open state is
        // flipped.
        if (!QuestionInputAiModelPopup.IsOpen)
            RebuildAnswerModelMenu(_answerModelOptions, _selectedAnswerModelOption);
        QuestionInputAiModelPopup.IsOpen = !QuestionInputAiModelPopup.IsOpen;
    }

    private void AiModelStatisticsButton_OnOnClick(object? sender, RoutedEventArgs e)
        => SafeTask.FireAndForget(OpenAiModelStatisticsAsync, "MainWindow.OpenAiModelStatisticsAsync");

    private void AnswerModeComboBox_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        SelectAnswerModelEffort();
    }

    private void AnswerModeButton_OnClick()
    {
        AnswerModeHintPopup.IsOpen = false;
        SetAnswerModePopupPlacementTarget(GetActiveAnswerModeHeaderButton());
        // The click opens the popup only if it was closed both before the header click and now,
        // and the flag is cleared on every click. Example: hover has already opened it (IsOpen
        // true, flag false), so !false && !true is false and the click closes it.
        AnswerModePopup.IsOpen = !_answerModePopupOpenBeforeHeaderClick && !AnswerModePopup.IsOpen;
        _answerModePopupOpenBeforeHeaderClick = false;
    }

    private void AnswerModeButton_OnPointerEntered()
    {
        AnswerModeHintPopup.IsOpen = false;
        SetAnswerModePopupPlacementTarget(GetActiveAnswerModeHeaderButton());
        // Hovering always opens the popup and clears the flag, unlike a click, which can close it.
        AnswerModePopup.IsOpen = true;
        _answerModePopupOpenBeforeHeaderClick = false;
    }

    private void InvisibleAreaText_OnGotFocus()
    {
        QuestionInputTextBox.Focus();
        // The caret is clamped to the range 0 to text length. For example, 12 with a
        // five-character text becomes 5, and null text gives 0.
        QuestionInputTextBox.CaretIndex = Math.Clamp(QuestionInputTextBox.CaretIndex, 0, QuestionInputTextBox.Text?.Length ?? 0);
    }

    /// <summary>
    /// The press clears focus and makes the input unfocusable so the press cannot focus it.
    /// Focusability comes back after queued Input-priority work, but only if it was on before; a
    /// pointer move also turns it back on.
    /// </summary>
    private void InvisibleAreaText_OnPointerPressed()
    {
        FocusManager?.Focus(null);
        var wasFocusable = QuestionInputTextBox.Focusable;
        QuestionInputTextBox.Focusable = false;
        if (wasFocusable)
        {
            Dispatcher.UIThread.Post(() => QuestionInputTextBox.Focusable = true, DispatcherPriority.Input);
        }
    }

    private void InvisibleAreaText_OnPointerMoved()
    {
        QuestionInputTextBox.Focusable = true;
    }

    private void RefreshSessionToggleState()
    {
        // The state counts as transitioning while the controller is mid-transition or session
        // initialization is waiting, and as active while a session runs or is still stopping.
        var isControllerTransitioning = _sessionController?.IsTransitionInProgress ?? false;
        var isTransitioning = isControllerTransitioning
            || _chatMessageHandler?.SessionInitialization.IsWaiting == true;
        var isSessionActive = AppState.SessionInProgress || _sessionController?.IsStopping == true;

        _velbedexSessionButtonContent.SetState(isSessionActive, isTransitioning);
        // Bounds.Width is used once layout has run, otherwise Width; anything under 600 is
        // compact. Example: Bounds.Width 0 with Width 550 gives compact.
        var isCompactSessionButton = (Bounds.Width > 0 ? Bounds.Width : Width) < 600;
        _velbedexSessionButtonContent.SetCompact(isCompactSessionButton);
        var expandedWidth = isCompactSessionButton
            ? _velbedexSessionButtonContent.CompactWidth
            : _velbedexSessionButtonContent.ExpandedWidth;
        _velbedexSessionButtonContent.Width = expandedWidth;

        // The mini button is pinned to the content width plus its horizontal padding: content 120
        // with padding 8 and 8 gives 136 for Width, MinWidth and MaxWidth.
        var miniPaddingTotal = MiniToggleStartButton.Padding.Left + MiniToggleStartButton.Padding.Right;
        var miniCompactWidth = expandedWidth + miniPaddingTotal;
        MiniToggleStartButton.Width = miniCompactWidth;
        MiniToggleStartButton.MinWidth = miniCompactWidth;
        MiniToggleStartButton.MaxWidth = miniCompactWidth;
        // Only a controller transition disables the mini button; a waiting session initialization
        // alone does not.
        MiniToggleStartButton.IsEnabled = !isControllerTransitioning;
    }

    private void OnHeaderButtonUnloaded(object? sender, EventArgs e)
    {
        // Detaches the session name handler when the header button unloads.
        SessionNameService.Changed -= UpdateSessionNameButton;
    }

    private void SessionNameButton_OnClick(object? sender, RoutedEventArgs e)
        => SafeTask.FireAndForget(EditSessionNameAsync, "MainWindow.EditSessionName");


    private void OnMessagesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateVelbedexWelcome();
    }

    private void VelbedexToolbar_OnPointerWheelChanged(object? sender, PointerWheelEventArgs args)
    {
        // Zero vertical delta is ignored. The delta is scaled by 120 and truncated, so 1.0 gives
        // 120, 0.5 gives 60 and -1 gives -120; the event is marked handled only if the helper
        // reports it used the wheel.
        if (args.Delta.Y == 0)
            return;

        if (TryHandleVelbedexToolbarWheel(args.GetPosition(this), (int)(args.Delta.Y * 120)))
            args.Handled = true;
    }

    private void MainWindow_OnVelbedexSizeChanged(object? sender, SizeChangedEventArgs args)
    {
        UpdateVelbedexResponsiveLayout(args.NewSize);
    }

    private void ApplyVelbedexLiteralText()
    {
        // The brand title is a fixed literal, while the other texts come from the current
        // language; the brand button's accessible name uses the settings title.
        VelbedexBrandTitle.Text = "VelbeDex";
        AutomationProperties.SetName(VelbedexBrandButton, UiText.Get(_currentLanguage, "settings_window_title"));
        VelbedexBrandSubtitle.Text = UiText.Get(_currentLanguage, "velbedex_workspace_subtitle");
        VelbedexWelcomeTitle.Text = UiText.Get(_currentLanguage, "velbedex_ready_title");
        VelbedexWelcomeDescription.Text = UiText.Get(_currentLanguage, "velbedex_ready_description");
        // The session button content may not exist yet, so captions are set only when it does.
        _velbedexSessionButtonContent?.SetCaptions(
            UiText.Get(_currentLanguage, "velbedex_start_session"),
            UiText.Get(_currentLanguage, "velbedex_stop_session"));
        UpdateVelbedexSessionButton();
        _velbedexScreenshotCaption.Text = UiText.Get(_currentLanguage, "nav_screenshot");
        QuestionInputTextBox.Watermark = UiText.Get(_currentLanguage, "velbedex_question_placeholder");
        UpdateVelbedexToolbarToggleAppearance();
    }

    private void VelbedexMenu_OnSettingsRequested(object? sender, EventArgs args)
    {
        _velbedexMenuWindow?.Close();
    }

    private string GetVelbedexKnowledgeButtonTooltip()
    {
        // The tooltip names the tab the button switches to: the chat label while Notes is
        // selected, otherwise the notes label.
        return UiText.Get(_currentLanguage, _selectedMainTab == MainTabKind.Notes ? "chat_tab" : "notes_label");
    }

    private string GetVelbedexSettingsButtonDescription()
    {
        return UiText.Get(_currentLanguage, "settings_window_title");
    }

    private void VelbedexToolbarToggleButton_OnClick(object? sender, RoutedEventArgs e)
    {
        HideActionButtonHint();
        // The new state is the inverse of what is actually visible now, not of the stored
        // override. It is saved to config at once, then visibility is recomputed using
        // Bounds.Height, or Height before layout.
        var isCurrentlyVisible = VelbedexToolbarPanel.IsVisible;
        _velbedexToolbarVisibleOverride = !isCurrentlyVisible;
        AppState.Config.SetBool(VelbedexToolbarVisibleKey, _velbedexToolbarVisibleOverride.Value);
        AppState.Config.Save();
        UpdateVelbedexToolbarVisibility(Bounds.Height > 0 ? Bounds.Height : Height);
    }
}
