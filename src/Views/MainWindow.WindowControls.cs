/*
 * Drives the main window's chrome and controls. It sizes the header and its buttons, lays out and
 * enables the action buttons, and switches mouse cursor protection on and off around dialogs and
 * resizing. It also pages through answer history, runs the one-time audio device check and the
 * update check at startup, and opens settings, help and update dialogs. It saves window bounds
 * through debounce timers and switches between the chat and notes tabs, including notes editing.
 * Several fields are shared across these paths, chiefly _mouseCursorProtectionEnabled,
 * _sourceWindowCloakedForCursorProtection, _selectedMainTab and _notesEditing, so the order in
 * which they are set matters in several methods.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using ChatWindow.Localization;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Training;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Melvalin.Avalonia.Views
{
    public partial class MainWindow : ProtectedWindow, IModalDialogCursorProtectionOwner
    {
        /// <summary>
        /// Gives the header, its control hosts and the three window buttons a fixed height of 38.
        /// ApplyVelbedexCompactHeaderChrome runs last, so anything it sets on the same properties
        /// overrides the values assigned here.
        /// </summary>
        private void ApplyInterfaceHeaderChrome()
        {
            HeaderBar.Height = 38;
            // Only the Velbedex layout gets a one-unit bottom border under the header; other
            // layouts have no border.
            HeaderBar.BorderThickness = UsesVelbedexLayout
                ? new Thickness(0, 0, 0, 1)
                : new Thickness(0);
            // In mini mode the settings button is a 38 by 38 square; otherwise its width follows
            // AnswerModelPopupChromeHeight.
            SettingsButton.Width = _miniInterfaceMode
                ? 38
                : AnswerModelPopupChromeHeight;
            SettingsButton.Height = 38;
            StandardHeaderControls.Height = 38;
            WindowButtonsPanel.Height = 38;
            ApplyWindowHeaderButtonChrome(ResizeButton, 38);
            ApplyWindowHeaderButtonChrome(RestoreButton, 38);
            ApplyWindowHeaderButtonChrome(CloseButton, 38);
            ResizeButton.BorderThickness = new Thickness(0);
            RestoreButton.BorderThickness = new Thickness(0);
            CloseButton.BorderThickness = new Thickness(0);
            ApplyVelbedexCompactHeaderChrome();
        }

        /// <summary>
        /// Sets the minimum size as well as the size, so layout cannot shrink the button below the
        /// given square.
        /// </summary>
        private static void ApplyWindowHeaderButtonChrome(Button button, double size)
        {
            button.Width = size;
            button.Height = size;
            button.MinWidth = size;
            button.MinHeight = size;
        }

        private static bool IsMiniInterfaceMode(string mode)
        {
            return InterfaceModeSettings.IsMini(mode);
        }

        /// <summary>
        /// Hides the sidebar in mini mode. The request mode label and its button host are hidden in
        /// every mode. Each indicator flag is true only when its setting equals "AUTO", ignoring
        /// case; a null setting gives false.
        /// </summary>
        private void ApplySidebarMode(StartupVisualSettings settings, bool miniInterface)
        {
            SidebarPanel.IsVisible = !miniInterface;
            RequestModeLabel.IsVisible = false;
            RequestModeButtonHost.IsVisible = false;
            ApplyRequestModeIndicators(string.Equals(settings.RecognizeMode, "AUTO", StringComparison.OrdinalIgnoreCase),
                                     string.Equals(settings.AdvisorMode, "AUTO", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The knowledge action shows only when knowledge is enabled and its button is switched on,
        /// and never in multi-language manual mode.
        /// </summary>
        private static bool ShouldShowKnowledgeAction(StartupVisualSettings settings)
        {
            return settings.KnowledgeEnabled && settings.ShowKnowledgeButton && !IsMultiLangManualMode(settings);
        }

        private static bool IsMultiLangManualMode(StartupVisualSettings settings)
        {
            // Both checks ignore case, so "multi_lang" with "manual" also counts as manual
            // multi-language mode.
            return string.Equals(settings.SttModel, "MULTI_LANG", StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(settings.MultiLangModelMode, "MANUAL", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each call adds one star-sized column and puts the button at the current index, then
        /// advances it. The caller must start the index at the number of columns already defined.
        /// For example, with two columns defined, index 2 gets the third column and becomes 3.
        /// </summary>
        private void PlaceActionButton(Button button, ref int column)
        {
            ActionButtonGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(button, column);
            column++;
        }

        /// <summary>
        /// Same as PlaceActionButton but with an Auto column, so the history button takes only its
        /// own width while the star columns share the remaining space.
        /// </summary>
        private void PlaceAnswerHistoryButton(Button button, ref int column)
        {
            ActionButtonGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            Grid.SetColumn(button, column);
            column++;
        }

        private void ApplyHelperButtons(StartupVisualSettings settings)
        {
            // Clamps opacity to 0..1, so 1.4 becomes 1 and -0.2 becomes 0.
            double opacity = Math.Clamp(settings.HelperButtonsOpacity, 0d, 1d);
            HelperButtonsPanel.Opacity = opacity;
            // Only "Hidden", ignoring case, hides the panel. Any other value, including null,
            // keeps it visible.
            HelperButtonsPanel.IsVisible = !string.Equals(settings.HelperButtonsPlacement, "Hidden", StringComparison.OrdinalIgnoreCase);
            // Only "BottomRightHorizontal" gives a horizontal row; every other placement stacks
            // the buttons vertically.
            HelperButtonsPanel.Orientation = string.Equals(settings.HelperButtonsPlacement, "BottomRightHorizontal", StringComparison.OrdinalIgnoreCase)
                ? Orientation.Horizontal
                : Orientation.Vertical;
        }

        private void ApplyActionButtonsEnabledState()
        {
            // A null screenshot service counts as having no pending multi-shot request.
            bool sessionStarted = AppState.SessionInProgress;
            bool multiShotPending = _screenShotService?.HasPendingMultiShotRequest == true;

            // The primary action stays usable while a multi-shot request is pending, even with no
            // session. The knowledge action needs a running session.
            PrimaryActionButton.IsEnabled = sessionStarted || multiShotPending;
            KnowledgeActionButton.IsEnabled = sessionStarted;
            // The request mode and answer mode buttons are locked for as long as a multi-shot
            // request is pending.
            SpeakerRequestModeButton.IsEnabled = !multiShotPending;
            MicrophoneRequestModeButton.IsEnabled = !multiShotPending;
            AnswerModeHeaderButton.IsEnabled = !multiShotPending;
            MiniAnswerModeHeaderButton.IsEnabled = !multiShotPending;
            ApplyAnswerClarificationButtonsEnabledState();
            _hoverActionController?.ApplyVisualState();
        }

        /// <summary>
        /// Public refresh entry point. It reapplies the enabled state and the Velbedex texts and
        /// welcome through UiSafe.Do, keyed on ActionButtonGrid.
        /// </summary>
        public void RefreshActionButtonsEnable()
        {
            UiSafe.Do(ActionButtonGrid, () =>
            {
                ApplyActionButtonsEnabledState();
                UpdateVelbedexTexts();
                UpdateVelbedexWelcome();
            });
        }

        /// <summary>
        /// Does its work synchronously and hands async callers an already completed task.
        /// </summary>
        private Task RefreshSessionControlsAsync()
        {
            RefreshActionButtonsEnable();
            return Task.CompletedTask;
        }

        private void ApplyMouseCursorProtection(bool enabled)
        {
            // When turning protection off, it cancels any active protected input, closes the open
            // protected combo box and restores the cloaked source window before the flag changes.
            if (!enabled)
            {
                MouseCursorProtection.CancelActiveInput();
                _protectedComboBoxController.CloseActive();
                RestoreSourceWindowFromCursorProtection();
            }
            else
            {
                // When turning protection on, it first moves mini-mode notes into view mode, so
                // protection never starts while the notes editor is writable.
                EnsureMiniNotesViewModeForCursorProtection(enabled);
            }

            // The field is updated before the calls below, so any of them that read it see the new
            // state.
            _mouseCursorProtectionEnabled = enabled;
            MouseCursorProtection.SetEnabled(this, enabled);
            RefreshAskedQuestionsProtectedInputMode();
            if (enabled)
            {
                // The mirror window is shown or updated before the source window is cloaked. Its
                // argument is true only when the source window is not yet cloaked.
                ShowOrUpdateClickThroughMirrorWindow(!_sourceWindowCloakedForCursorProtection);
                CloakSourceWindowForCursorProtection();
            }
            else
            {
                // On disable it cancels active input once now and once more from the dispatcher
                // queue at Input priority, so input that is processed after this call also gets
                // cancelled.
                DisposeClickThroughMirrorWindowIfUnused();
                MouseCursorProtection.CancelActiveInput();
                Dispatcher.UIThread.Post(MouseCursorProtection.CancelActiveInput, DispatcherPriority.Input);
            }
            // The restore button's visibility depends on the protection flag, so it is refreshed
            // after every change.
            UpdateResizeButtonVisibility();
        }

        bool IModalDialogCursorProtectionOwner.IsMouseCursorProtectionEnabledForDialog
        {
            get { return _mouseCursorProtectionEnabled; }
        }

        /// <summary>
        /// Turns protection off for a dialog only if it is currently on.
        /// </summary>
        void IModalDialogCursorProtectionOwner.SuspendMouseCursorProtectionForDialog()
        {
            if (_mouseCursorProtectionEnabled)
            {
                ApplyMouseCursorProtection(false);
            }
        }

        /// <summary>
        /// Returns interactivity to the main window first. It then turns protection on whenever the
        /// window is visible and protection is off, whatever the state was before the dialog.
        /// </summary>
        void IModalDialogCursorProtectionOwner.RestoreMouseCursorProtectionAfterDialog()
        {
            RestoreMainWindowInteractivityAfterDialog();
            if (IsVisible && !_mouseCursorProtectionEnabled)
            {
                ApplyMouseCursorProtection(true);
            }
            RefreshInvisibilityDisabledVisualState();
        }

        private void NavigateAnswerHistoryPage(int direction)
        {
            // Without a chat handler nothing happens, and the history buttons are not refreshed.
            if (_chatMessageHandler == null)
            {
                return;
            }
            // Any negative direction goes back. Zero or any positive value goes forward.
            if (direction < 0)
            {
                LogHelper.Log("[UserAction] Previous answer page clicked");
                _chatMessageHandler.ShowPreviousAnswerPage();
            }
            else
            {
                LogHelper.Log("[UserAction] Next answer page clicked");
                _chatMessageHandler.ShowNextAnswerPage();
            }
            UpdateAnswerHistoryButtons();
        }

        private void NavigateAnswerHistoryToLatest()
        {
            if (_chatMessageHandler == null)
            {
                return;
            }
            LogHelper.Log("[UserAction] Latest answer page clicked");
            _chatMessageHandler.ShowLatestAnswerPage();
            UpdateAnswerHistoryButtons();
        }

        private void UpdateAnswerHistoryButtons()
        {
            // With no chat handler it uses a fallback state. Its visibility follows whether chat
            // is shown from the top, all navigation flags are false and both counts are 0.
            AnswerPageNavigationState state = _chatMessageHandler?.GetAnswerPageNavigationState()
                                              ?? new AnswerPageNavigationState(
                                                  IsFromTopChatDisplayDirection(_currentVisualSettings.ChatDisplayDirection),
                                                  false,
                                                  false,
                                                  false,
                                                  0,
                                                  0);
            // In the FROM_TOP direction the back and forward buttons stay visible even when the
            // state hides them; they are still disabled when navigation is not possible. The
            // latest button appears only when jumping to the latest page is possible.
            bool visible = state.IsVisible || IsFromTopChatDisplayDirection(_currentVisualSettings.ChatDisplayDirection);
            UiSafe.Do(this, () =>
            {
                AnswerHistoryBackButton.IsVisible = visible;
                AnswerHistoryForwardButton.IsVisible = visible;
                AnswerHistoryLatestButton.IsVisible = state.CanGoLatest;
                AnswerHistoryBackButton.IsEnabled = state.CanGoBack;
                AnswerHistoryForwardButton.IsEnabled = state.CanGoForward;
                AnswerHistoryLatestButton.IsEnabled = state.CanGoLatest;
            });
        }

        private static bool IsFromTopChatDisplayDirection(string direction)
        {
            return string.Equals(direction, "FROM_TOP", StringComparison.OrdinalIgnoreCase);
        }

        private async Task CheckAudioDeviceAvailabilityOnStartupAsync()
        {
            // Without a chat handler the check returns before setting the flag, so a later call
            // can still run it.
            if (_startupAudioDeviceAvailabilityChecked || _chatMessageHandler == null)
            {
                return;
            }

            // Setting the flag before the first await makes a second call during the check return
            // early.
            _startupAudioDeviceAvailabilityChecked = true;

            try
            {
                // Reloads the runtime configuration if none is loaded yet.
                RuntimeConfiguration config = AppState.RuntimeConfig ?? AppState.ReloadRuntimeConfig(true);
                IReadOnlyList<string> warnings = await Task.Run(config.GetAudioDeviceAvailabilityWarnings);
                // Warnings are gathered on the thread pool and de-duplicated with ordinal
                // comparison, so texts that differ only in case are still each shown. Each warning
                // is logged and shown in chat as a voice recognition error.
                foreach (string warning in warnings.Distinct(StringComparer.Ordinal))
                {
                    LogHelper.Log("[Startup] Audio device availability warning: " + warning);
                    ShowChatSystemMessage(TranslationManager.GetUiTranslation("error_voice_recognition") + ": " + warning, SystemMessageType.Error);
                }
            }
            catch (Exception ex)
            {
                // A failed check is reported in chat the same way as a warning, using the
                // exception message.
                LogHelper.Log("[Startup] Audio device availability check failed: " + ex.Message, ex);
                ShowChatSystemMessage(TranslationManager.GetUiTranslation("error_voice_recognition") + ": " + ex.Message, SystemMessageType.Error);
            }
        }

        private void LogStartupLayeredStyleAfterProtection()
        {
            // Logs the window's extended style in hex, and whether the layered flag is set, after
            // it is shown and capture protection is applied. If the style cannot be read, only
            // that fact is logged.
            if (Win32DisplayAffinity.TryGetLayeredStyle(this, out bool hasWsExLayered, out long exStyle))
            {
                LogHelper.Log("[Startup] Main window after show and capture protection. " +
                              $"hasWsExLayered={hasWsExLayered}, exStyle=0x{exStyle:X}");
                return;
            }

            LogHelper.Log("[Startup] Main window after show and capture protection. layeredStyleUnavailable=true");
        }

        private async Task<bool?> ShowSettingsWindowAsync(SettingsWindow settingsWindow, bool useModelessOwner)
        {
            // The modal path leaves ownership and waiting to OwnedDialogHelper.
            if (!useModelessOwner)
            {
                return await OwnedDialogHelper.ShowDialogAsync<bool?>(settingsWindow, this);
            }

            // The modeless path completes a task source when the window closes, with the window's
            // Result, and shows the window non-modally with this window as owner.
            var closeCompletion = new TaskCompletionSource<bool?>();
            OwnedDialogHelper.Configure(settingsWindow, this);
            // The handler is attached before Show, so a close can't be missed. TrySetResult
            // ignores a second Closed event.
            settingsWindow.Closed += (_, _) => closeCompletion.TrySetResult(settingsWindow.Result);
            settingsWindow.Show(this);
            return await closeCompletion.Task;
        }

        private async Task<TResult> ShowMainOwnedDialogAsync<TResult>(Window dialog)
        {
            return await OwnedDialogHelper.ShowDialogAsync<TResult>(dialog, this);
        }

        /// <summary>
        /// Cancels active protected input, returns interactivity to this window and reapplies the
        /// focus-taking mode from the current settings. The helper is told whether the source
        /// window is uncloaked.
        /// </summary>
        private void RestoreMainWindowInteractivityAfterDialog()
        {
            MouseCursorProtection.CancelActiveInput();
            OwnedDialogHelper.RestoreOwnerInteractivity(this, !_sourceWindowCloakedForCursorProtection);
            ApplyWindowTakesFocusMode(_currentVisualSettings.WindowTakesFocus);
        }

        private async Task CheckForUpdatesOnStartAsync()
        {
            UpdateCheckResult result = await _updateCheckService.CheckForUpdatesAsync();
            // Nothing is shown unless the service says so and at least one version is available.
            if (!result.ShouldShow || result.AvailableVersions.Count == 0)
            {
                return;
            }

            // Stores the list for the update button, shows the buttons and the chat announcement,
            // and only then marks the versions as shown.
            _availableUpdateVersions = result.AvailableVersions;
            UiSafe.Do(this, ShowUpdateButtons);
            ShowUpdateAnnouncement(_availableUpdateVersions);
            _updateCheckService.MarkUpdatesShown(_availableUpdateVersions);
        }

        private void ShowUpdateAnnouncement(IReadOnlyList<ClientVersionDto> availableVersions)
        {
            // Hides the resize hint before the announcement is added to chat.
            HideResizeHint();

            string announcement = BuildUpdateAnnouncementMessage(availableVersions);
            // The ignore list holds trimmed version ids with null and blank ones dropped; the Cast
            // only changes the nullable type after that filter. For example, " A ", null and ""
            // give just "A".
            string[] ignoreVersionIds = availableVersions
                .Select(version => version.VersionId?.Trim())
                .Where(versionId => !string.IsNullOrWhiteSpace(versionId))
                .Cast<string>()
                .ToArray();
            _chatMessageHandler?.ShowUpdateAnnouncement(announcement, ignoreVersionIds);
        }

        /// <summary>
        /// Builds a heading and a blank line, then one block per version in sorted order: the
        /// trimmed id, the normalized description and a blank line. It ends with the download
        /// label, ": " and the download URL for the current OS. A version with neither id nor
        /// description adds only a blank line.
        /// </summary>
        private static string BuildUpdateAnnouncementMessage(IReadOnlyList<ClientVersionDto> availableVersions)
        {
            var builder = new StringBuilder();
            builder.AppendLine(TranslationManager.GetUiTranslation("update_heading"));
            builder.AppendLine();

            foreach (ClientVersionDto version in UpdateVersionHelper.SortVersions(availableVersions))
            {
                if (!string.IsNullOrWhiteSpace(version.VersionId))
                {
                    builder.AppendLine(version.VersionId.Trim());
                }

                if (!string.IsNullOrWhiteSpace(version.Description))
                {
                    builder.AppendLine(NormalizeUpdateText(version.Description));
                }
                builder.AppendLine();
            }

            builder.Append(TranslationManager.GetUiTranslation("update_download"));
            builder.Append(": ");
            builder.Append(UpdateInfoWindow.GetDownloadUrlForCurrentOs());
            return builder.ToString();
        }

        private static string NormalizeUpdateText(string text)
        {
            // Replaces the literal two-character sequence backslash-n with real line breaks, then
            // trims. For example, "a\nb " written with a literal backslash becomes "a", a line
            // break and "b".
            return text.Replace("\\n", Environment.NewLine, StringComparison.Ordinal).Trim();
        }

        private async Task UpdateButtonOnClickAsync()
        {
            LogHelper.Log("[UserAction] Update button clicked. availableVersions=" + _availableUpdateVersions.Count);
            // Does nothing when no versions were found.
            if (_availableUpdateVersions.Count == 0)
            {
                return;
            }

            // Wraps the stored versions in a response marked as having a new version, for the
            // update dialog.
            var response = new UpdateResponseDto
            {
                AvailableVersions = _availableUpdateVersions,
                NewVersionAvailable = true
            };

            var updateWindow = new UpdateInfoWindow(response);
            await ShowMainOwnedDialogAsync<bool?>(updateWindow);

            // The update buttons are hidden only when the user chose to ignore the updates in the
            // dialog.
            if (updateWindow.UpdatesIgnored)
            {
                UiSafe.Do(this, HideUpdateButtons);
            }
        }

        /// <summary>
        /// Showing enables both buttons again; hiding only changes their visibility.
        /// </summary>
        private void ShowUpdateButtons()
        {
            UpdateButtonHost.IsVisible = true;
            UpdateButton.IsEnabled = true;
            MiniUpdateButton.IsVisible = true;
            MiniUpdateButton.IsEnabled = true;
        }

        private void HideUpdateButtons()
        {
            UpdateButtonHost.IsVisible = false;
            MiniUpdateButton.IsVisible = false;
        }

        /// <summary>
        /// Training errors are only logged and are not shown to the user.
        /// </summary>
        private async Task RunTrainingFromSidebarAsync()
        {
            try
            {
                await TrainingManager.RunTrainingAsync(this);
            }
            catch (Exception ex)
            {
                LogHelper.Log("Ошибка при запуске обучения: " + ex.Message, ex);
            }
        }

        private async Task OpenHelpFromSidebarAsync()
        {
            try
            {
                var dialog = MessageDialogWindow.CreateConfirmationWithText(
                    TranslationManager.GetUiTranslation("help_open_browser_title"),
                    TranslationManager.GetUiTranslation("help_open_browser_message"));
                // Any answer other than an explicit true, including closing the dialog, cancels
                // opening the help page.
                bool? confirmed = await ShowMainOwnedDialogAsync<bool?>(dialog);
                if (confirmed != true)
                {
                    LogHelper.Log("[UserAction] Help browser opening canceled");
                    return;
                }

                // Trailing slashes are trimmed from the server address, so exactly one separator
                // comes before "instructions".
                string url = Const.SITE_SERVER_URI.TrimEnd('/') + "/instructions";
                // For any interface language except "ru", it appends the current language tag as a
                // query parameter, using "&" if the URL already has a query and "?" otherwise.
                if (!string.Equals(TranslationManager.GetCurrentLanguage(), "ru", StringComparison.OrdinalIgnoreCase))
                {
                    string lang = TranslationManager.GetCurrentLanguageTag();
                    url += (url.Contains("?") ? "&" : "?") + "lang=" + lang;
                }

                // Parks the window before the browser opens. Any failure restores it and logs the
                // error.
                ParkForExternalPage();
                AuthenticatedWebLinkService.OpenUrl(url);
            }
            catch (Exception ex)
            {
                RestoreFromExternalPage();
                LogHelper.Log(TranslationManager.GetUiTranslation("error_open_link") + ": " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Turns cursor protection off while the resize mode changes, then turns it back on only if
        /// it was on before.
        /// </summary>
        private void ToggleWindowResizeMode()
        {
            bool wasProtected = _mouseCursorProtectionEnabled;
            if (wasProtected)
            {
                ApplyMouseCursorProtection(false);
            }

            SetSystemResizeMode(!_resizeEnabled);
            UpdateResizeControlsState();

            if (wasProtected)
            {
                ApplyMouseCursorProtection(true);
            }
        }

        private void UpdateResizeButtonVisibility()
        {
            UpdateResizeControlsState();
        }

        /// <summary>
        /// The resize button is hidden while the phantom window is on. The restore button is hidden
        /// while cursor protection is on.
        /// </summary>
        private void UpdateResizeControlsState()
        {
            UiSafe.Do(WindowButtonsPanel, () =>
            {
                ResizeButton.IsVisible = !_phantomWindowEnabled;
                RestoreButton.IsVisible = !_mouseCursorProtectionEnabled;
            });
        }

        private void HandleResizeButtonClick()
        {
            // Under cursor protection, clicking the button doesn't change the resize mode. It
            // shows an info message in chat and scrolls chat to the end.
            if (_mouseCursorProtectionEnabled)
            {
                ShowCursorPreservationResizeNotification();
                return;
            }

            ToggleWindowResizeMode();
        }

        private void ShowCursorPreservationResizeNotification()
        {
            LogHelper.Log("[UserAction] Mouse resize blocked by cursor preservation mode");
            UiSafe.Do(this, () =>
            {
                _chatMessageHandler?.ShowSystemMessage(
                    TranslationManager.GetUiTranslation("cursor_preservation_resize_hotkeys_only"),
                    SystemMessageType.Info);
                _chatMessageHandler?.ScrollToEnd();
            });
        }

        /// <summary>
        /// Stores the flag before applying it, so later toggles read the mode that is actually
        /// applied.
        /// </summary>
        private void SetSystemResizeMode(bool enabled)
        {
            _resizeEnabled = enabled;
            BorderlessWindowResizeMode.Apply(this, enabled);
        }

        /// <summary>
        /// Restarting the timer on each change debounces saving, so a burst of resizes saves once
        /// after the last one. The position timer works the same way.
        /// </summary>
        private void ScheduleWindowSizeSave()
        {
            _windowSizeSaveTimer.Stop();
            _windowSizeSaveTimer.Start();
        }

        private void ScheduleWindowPositionSave()
        {
            _windowPositionSaveTimer.Stop();
            _windowPositionSaveTimer.Start();
        }

        private void WindowSizeSaveTimerOnTick(object? sender, EventArgs e)
        {
            // Stops the timer so each scheduled save fires only once.
            _windowSizeSaveTimer.Stop();
            SaveWindowSize(save: true);
        }

        private void WindowPositionSaveTimerOnTick(object? sender, EventArgs e)
        {
            _windowPositionSaveTimer.Stop();
            SaveWindowPosition(save: true);
        }

        private void SaveWindowBounds()
        {
            // While the window is expanded, it saves the bounds from before the expansion, so the
            // next start uses the normal bounds rather than the expanded ones.
            if (_windowBoundsMaximizer.IsExpanded &&
                _windowBoundsMaximizer.TryGetRestoreBounds(out PixelPoint restorePosition, out Size restoreSize))
            {
                // Both values are written with save set to false, and the configuration is saved
                // once afterwards.
                SaveWindowSize(restoreSize, save: false);
                SaveWindowPosition(restorePosition, save: false);
                AppState.Config.Save();
                return;
            }

            SaveWindowSize(save: false);
            SaveWindowPosition(save: false);
            AppState.Config.Save();
        }

        private void SaveWindowSize(bool save = true)
        {
            SaveWindowSize(new Size(Width, Height), save);
        }

        private void SaveWindowSize(Size size, bool save = true)
        {
            // Width and height are multiplied by the primary screen scaling, or 1.0 when there is
            // no primary screen. For example, a width of 800 at scaling 1.5 is stored as 1200.
            double scaling = Screens.Primary?.Scaling ?? 1.0;
            AppState.Config.SetDouble("WindowWidth", size.Width * scaling);
            AppState.Config.SetDouble("WindowHeight", size.Height * scaling);

            if (save)
            {
                AppState.Config.Save();
            }
        }

        private void SaveWindowPosition(bool save = true)
        {
            // No position is written while the source window is cloaked or while saving for an
            // external page is suspended.
            if (_sourceWindowCloakedForCursorProtection || IsExternalPageWindowPositionSavingSuspended())
            {
                return;
            }

            SaveWindowPosition(Position, save);
        }

        /// <summary>
        /// The position is stored unscaled, unlike the size.
        /// </summary>
        private static void SaveWindowPosition(PixelPoint position, bool save = true)
        {
            AppState.Config.SetDouble("WindowLeft", position.X);
            AppState.Config.SetDouble("WindowTop", position.Y);

            if (save)
            {
                AppState.Config.Save();
            }
        }

        private void RefreshSwitchTabGesture()
        {
            RefreshSwitchTabGesture(HotkeysConfigStore.Load());
        }

        private void RefreshSwitchTabGesture(IEnumerable<HotkeyActionConfig> actions)
        {
            // Uses the first action whose Id is "SwitchTab", ignoring case. A missing action or a
            // blank gesture falls back to "Alt+W".
            HotkeyActionConfig? action = actions.FirstOrDefault(x => string.Equals(x.Id, "SwitchTab", StringComparison.OrdinalIgnoreCase));
            _switchTabGesture = string.IsNullOrWhiteSpace(action?.Gesture) ? "Alt+W" : action!.Gesture;
        }

        private void MainWindowOnKeyDown(object? sender, KeyEventArgs e)
        {
            // Local hotkeys are checked first; one that is handled stops the switch-tab check.
            if (TryHandleLocalHotkey(e))
            {
                return;
            }

            if (!HotkeyGestureMatcher.Matches(e, _switchTabGesture))
            {
                return;
            }

            e.Handled = true;
            // Marks the key as handled, then toggles between the chat and notes tabs.
            SwitchToNotesTab();
        }

        internal void SwitchToNotesTab()
        {
            // Toggles the tab: from Notes it goes to Chat, and from any other tab to Notes.
            SelectMainTab(_selectedMainTab == MainTabKind.Notes ? MainTabKind.Chat : MainTabKind.Notes);
        }

        private void SelectMainTab(MainTabKind tab)
        {
            UiSafe.Do(this, () =>
            {
                // Leaving Notes finishes editing and restores cursor protection before the
                // selected tab changes.
                if (_selectedMainTab == MainTabKind.Notes && tab != MainTabKind.Notes)
                {
                    FinishNotesEditing();
                    RestoreMouseCursorProtectionAfterNotes();
                }

                _selectedMainTab = tab;

                bool showNotes = tab == MainTabKind.Notes;
                ChatDragPanel.IsVisible = !showNotes;
                BottomPanel.IsVisible = !showNotes;
                NotesPanel.IsVisible = showNotes;
                // Notes are view-only only in mini mode while cursor protection is on.
                bool miniShowsNotesInViewMode = showNotes && ShouldShowMiniNotesInViewModeForCursorProtection(_mouseCursorProtectionEnabled);
                UpdateHeaderTabSwitchButton();

                if (showNotes)
                {
                    HideResizeHint();

                    // In that view-only case any editing is ended. Otherwise editing starts, or
                    // the editor is focused again if editing is already running.
                    if (miniShowsNotesInViewMode)
                    {
                        FinishNotesEditing();
                    }
                    else if (!_notesEditing)
                    {
                        BeginNotesEditing();
                    }
                    else if (_notesEditing)
                    {
                        FocusNotesEditor();
                    }
                }
                else
                {
                    // Switching back to chat moves focus to the chat scroll viewer.
                    ChatScrollViewer.Focus();
                }
            });
        }

        private bool ShouldShowMiniNotesInViewModeForCursorProtection(bool cursorProtectionEnabled)
        {
            return _miniInterfaceMode && cursorProtectionEnabled;
        }

        /// <summary>
        /// Ends notes editing only when the Notes tab is selected and the view-only rule applies
        /// for the given protection state.
        /// </summary>
        private void EnsureMiniNotesViewModeForCursorProtection(bool cursorProtectionEnabled)
        {
            if (_selectedMainTab != MainTabKind.Notes ||
                !ShouldShowMiniNotesInViewModeForCursorProtection(cursorProtectionEnabled))
            {
                return;
            }

            FinishNotesEditing();
        }

        private void UpdateHeaderTabSwitchButton()
        {
            // The button shows the tab it switches to: the chat label while on Notes, otherwise
            // the notes label.
            string targetKey = _selectedMainTab == MainTabKind.Notes
                ? "chat_tab"
                : "notes_label";
            // The Velbedex layout shows the target label through an icon update instead of the
            // button's content.
            if (UsesVelbedexLayout)
            {
                UpdateVelbedexTabSwitchIcon(UiText.Get(_currentLanguage, targetKey));
                return;
            }

            UiSafe.Do(HeaderTabSwitchButton, () =>
            {
                HeaderTabSwitchButton.Content = UiText.Get(_currentLanguage, targetKey);
                HeaderTabSwitchButton.IsVisible = true;
            });
        }

        private void MainWindowOnPointerPressedForNotesEditing(object? sender, PointerPressedEventArgs e)
        {
            // Acts only while notes are being edited on a visible Notes tab.
            if (!_notesEditing || _selectedMainTab != MainTabKind.Notes || !NotesPanel.IsVisible)
            {
                return;
            }

            // A click inside the editor keeps editing; a click anywhere else in the window ends
            // it.
            Point position = e.GetCurrentPoint(this).Position;
            if (IsVisualUnderPoint(NotesEditor, position))
            {
                return;
            }

            FinishNotesEditing();
        }

        /// <summary>
        /// A right click marks the next lost-focus event to be skipped, so opening the context menu
        /// does not end editing. This does not apply in the Velbedex layout.
        /// </summary>
        private void NotesEditorOnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (UsesVelbedexLayout)
            {
                return;
            }

            if (!_notesEditing || !e.GetCurrentPoint(NotesEditor).Properties.IsRightButtonPressed)
            {
                return;
            }

            // The flag is used up by the next lost-focus event. Refocusing keeps the editor active
            // while the context menu opens.
            _skipNextNotesLostFocusForContextMenu = true;
            FocusNotesEditor();
        }

        private void NotesEditorOnLostFocus()
        {
            // Only one lost-focus event is skipped, because the flag is cleared right away.
            if (_skipNextNotesLostFocusForContextMenu)
            {
                _skipNextNotesLostFocusForContextMenu = false;
                return;
            }

            FinishNotesEditing();
        }

        private void BeginNotesEditing()
        {
            UiSafe.Do(NotesEditor, () =>
            {
                // Cursor protection is turned off and window activation is allowed before the
                // editor is made writable.
                DisableMouseCursorProtectionForNotesEditing();
                AllowMainWindowActivationForNotesEditing();
                _notesEditing = true;
                NotesEditor.IsReadOnly = false;
                NotesEditor.Focusable = true;
                // The caret uses the text colour, so it is visible while editing.
                NotesEditor.CaretBrush = NotesEditor.Foreground;
                FocusNotesEditor();
                // Focuses the editor now and again after queued input is processed, in case the
                // first attempt does not keep focus.
                Dispatcher.UIThread.Post(FocusNotesEditor, DispatcherPriority.Input);
            });
        }

        private void FocusNotesEditor()
        {
            // Does nothing unless editing is running, so a posted focus call that arrives after
            // editing ended does not refocus the editor.
            if (!_notesEditing)
            {
                return;
            }

            ActivateMainWindowForNotesEditing();
            NotesEditor.Focus();
        }
    }
}
