/*
 * Covers the knowledge-base part of the settings window and several panel builders. Knowledge
 * uploads are gated by the shared _knowledgeUploadInProgress flag. While it is set, a five-second
 * DispatcherTimer calls CheckKnowledgeStatusAsync, which stops the timer, clears the flag and
 * updates the button once the server reports a final status. Two main-form visibility checkboxes
 * keep the question input line on while the answer model selector is enabled, using
 * _syncingMainFormVisibilityCheckBoxes to mute their handlers during programmatic changes.
 * Browser-opening actions park external page windows before opening a URL and restore them if
 * anything throws.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using ChatWindow.Localization;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    #region ===== Knowledge base =====

    /// <summary>
    /// Blocks an upload in two cases: when the local flag is already set, or when the server
    /// reports IN_PROGRESS for the user. In both cases it shows the same status text and dialog and
    /// returns false.
    /// </summary>
    private async Task<bool> CanUploadKnowledgeFileAsync()
    {
        if (_knowledgeUploadInProgress)
        {
            SetKnowledgeStatus(Tr("knowledge_upload_in_progress_block"), Brushes.DarkRed);
            await ShowMessageAsync(Tr("knowledge_upload_in_progress_block_title"), Tr("knowledge_upload_in_progress_block_details"));
            return false;
        }

        // Only a successful response whose status is IN_PROGRESS blocks the upload. A null
        // response, a failed response or any other status lets it proceed.
        var serverStatusResponse = await _knowledgeApiService.GetStatusAsync(AppState.UserId);
        if (serverStatusResponse?.Success == true && string.Equals(serverStatusResponse.Status, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase))
        {
            // Adopts the server's state locally, so polling starts and the upload button reflects
            // the running job even though this window did not start it.
            _knowledgeUploadInProgress = true;
            StartKnowledgeStatusTimer();
            SetKnowledgeStatus(Tr("knowledge_upload_in_progress_block"), Brushes.DarkRed);
            UpdateKnowledgeUploadButtonState();
            await ShowMessageAsync(Tr("knowledge_upload_in_progress_block_title"), Tr("knowledge_upload_in_progress_block_details"));
            return false;
        }

        return true;
    }

    private void StartKnowledgeStatusTimer()
    {
        // Stopping first means a second start never leaves two timers running or the tick handler
        // subscribed twice.
        StopKnowledgeStatusTimer();

        _knowledgeStatusTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(5)
        };
        // Subscribes a method rather than a lambda so StopKnowledgeStatusTimer can unsubscribe the
        // same delegate.
        _knowledgeStatusTimer.Tick += KnowledgeStatusTimerOnTick;
        _knowledgeStatusTimer.Start();
    }

    private void StopKnowledgeStatusTimer()
    {
        // Safe to call repeatedly; with no timer there is nothing to stop.
        if (_knowledgeStatusTimer is null)
        {
            return;
        }

        _knowledgeStatusTimer.Stop();
        _knowledgeStatusTimer.Tick -= KnowledgeStatusTimerOnTick;
        // Clearing the field lets the next start create a fresh timer and makes later stops
        // no-ops.
        _knowledgeStatusTimer = null;
    }

    /// <summary>
    /// Is async void because it is an event handler. Exceptions from the status request are caught
    /// inside CheckKnowledgeStatusAsync rather than escaping here.
    /// </summary>
    private async void KnowledgeStatusTimerOnTick(object? sender, EventArgs e)
    {
        // If another path cleared the flag, the timer is stopped on its next tick, at most five
        // seconds later.
        if (!_knowledgeUploadInProgress)
        {
            StopKnowledgeStatusTimer();
            return;
        }

        await CheckKnowledgeStatusAsync();
    }

    private async Task CheckKnowledgeStatusAsync()
    {
        if (!_knowledgeUploadInProgress)
        {
            LogHelper.Log($"Knowledge status check skipped: upload is not in progress");
            return;
        }

        try
        {
            LogHelper.Log($"Checking knowledge upload status...");
            var statusResponse = await _knowledgeApiService.GetStatusAsync(AppState.UserId);
            // A null or unsuccessful response changes nothing, so the timer keeps running and the
            // next tick retries.
            if (statusResponse?.Success != true)
            {
                LogHelper.Log($"Unexpected knowledge status response");
                return;
            }

            LogHelper.Log($"Knowledge status: {statusResponse.Status}, data size: {statusResponse.DataSizeBytes} bytes");

            // FINISHED stops polling and clears the flag before updating the button, so the button
            // sees the new state. It then empties the status text and reloads the file list.
            if (string.Equals(statusResponse.Status, "FINISHED", StringComparison.OrdinalIgnoreCase))
            {
                StopKnowledgeStatusTimer();
                _knowledgeUploadInProgress = false;
                SetKnowledgeStatus(string.Empty, Brushes.Green);
                UpdateKnowledgeUploadButtonState();
                await LoadKnowledgeFilesAsync();
                LogHelper.Log($"Knowledge file processing finished successfully");
                return;
            }

            // Still processing: only the status text changes, and the timer keeps polling.
            if (string.Equals(statusResponse.Status, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase))
            {
                SetKnowledgeStatus(Tr("knowledge_processing_long"), Brushes.Green);
                return;
            }

            // ERROR ends polling like FINISHED but shows an error text and does not reload the
            // files.
            if (string.Equals(statusResponse.Status, "ERROR", StringComparison.OrdinalIgnoreCase))
            {
                StopKnowledgeStatusTimer();
                _knowledgeUploadInProgress = false;
                SetKnowledgeStatus(Tr("knowledge_processing_error"), Brushes.DarkRed);
                UpdateKnowledgeUploadButtonState();
                LogHelper.Log($"Knowledge file processing finished with error");
                return;
            }

            // NOT_FOUND also ends polling. Any status not matched above falls through with the
            // flag still set and the timer still running.
            if (string.Equals(statusResponse.Status, "NOT_FOUND", StringComparison.OrdinalIgnoreCase))
            {
                StopKnowledgeStatusTimer();
                _knowledgeUploadInProgress = false;
                SetKnowledgeStatus(Tr("knowledge_no_data"), Brushes.Green);
                UpdateKnowledgeUploadButtonState();
                LogHelper.Log($"Knowledge processing status not found on server");
            }
        }
        catch (TaskCanceledException)
        {
            // A timeout leaves the flag and timer untouched, so polling simply tries again on the
            // next tick.
            LogHelper.Log($"Timeout while getting knowledge status");
        }
        catch (Exception ex)
        {
            // Any other failure is only logged, and polling continues as with a timeout.
            LogHelper.Log($"Error getting knowledge status: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Nothing is sent unless the user confirms. A failed delete shows an error and keeps the
    /// current list; a successful one reloads the list from the server.
    /// </summary>
    private async Task DeleteKnowledgeFileAsync(long fileId)
    {
        if (!await ConfirmAsync(Tr("knowledge_delete_confirm_title"), Tr("knowledge_delete_confirm_message")))
        {
            return;
        }

        var response = await _knowledgeApiService.DeleteFileAsync(AppState.UserId, fileId);
        if (response?.Success != true)
        {
            SetKnowledgeStatus(GetKnowledgeDeleteErrorMessage(response), Brushes.DarkRed);
            return;
        }

        SetKnowledgeStatus(T("Файл успешно удален"), Brushes.Green);
        await LoadKnowledgeFilesAsync();
    }

    /// <summary>
    /// Builds the error text in priority order. An exception response uses its error text. A
    /// response with a status code uses its error text, falling back to the status-code message.
    /// Anything else, including a null response, uses its error or a generic unknown-error text.
    /// </summary>
    private string GetKnowledgeDeleteErrorMessage(KnowledgeDeleteResponse? response)
    {
        if (response?.IsException == true)
        {
            return T("Ошибка при удалении файла: ") + response.Error;
        }

        // A null response skips both branches above and reaches the generic fallback at the end.
        if (response?.StatusCode != null)
        {
            var statusMessage = Tf("knowledge_server_error_status", response.StatusCode.Value);
            return Tf("knowledge_error_with_message", response.Error.Or(statusMessage) ?? statusMessage);
        }

        var error = response?.Error.Or(T("Неизвестная ошибка")) ?? T("Неизвестная ошибка");
        return T("Ошибка при удалении: ") + error;
    }

    private void SetKnowledgeStatus(string message, IBrush foreground)
    {
        // Runs through UiSafe.Do. The null check inside covers calls made before the status text
        // block exists.
        UiSafe.Do(_knowledgeStatusText, () =>
        {
            if (_knowledgeStatusText == null)
            {
                return;
            }

            _knowledgeStatusText.Text = message;
            _knowledgeStatusText.Foreground = foreground;
        });
    }

    /// <summary>
    /// Divides by 1,048,576 and keeps two decimals in the current culture. For example, 1,572,864
    /// bytes gives 1.50.
    /// </summary>
    private static string FormatMegabytes(long bytes) => (bytes / (1024.0 * 1024.0)).ToString("F2");

    /// <summary>
    /// Reads a translated filter of alternating names and pattern lists, separated by '|', with
    /// patterns separated by ';'. For example, "Docs|*.pdf;*.txt|All|*.*" yields two file types.
    /// Empty segments are dropped before pairing.
    /// </summary>
    private static IReadOnlyList<FilePickerFileType> BuildFileTypes(string filterKey)
    {
        var parts = TranslationManager.GetTranslation(filterKey)
            .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var list = new List<FilePickerFileType>();

        // Takes entries in pairs. A trailing name with no pattern list after it is ignored because
        // i + 1 must still be in range.
        for (var i = 0; i + 1 < parts.Length; i += 2)
        {
            var patterns = parts[i + 1]
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            list.Add(new FilePickerFileType(TranslationManager.TranslateUiText(parts[i])) { Patterns = patterns });
        }

        if (list.Count > 0)
        {
            return list;
        }

        // Used when the translation yields no complete pair, so the picker always gets at least
        // one document filter.
        return new[]
        {
            new FilePickerFileType("Documents") { Patterns = new[] { "*.pdf", "*.doc", "*.docx", "*.rtf", "*.txt" } }
        };
    }

    #endregion

    #region ===== UI builders =====

    private void ConfigureQuestionInputLineCheckBox(CheckBox checkBox)
    {
        // Stored in a field so SetQuestionInputLineChecked can re-check this box from the model
        // selector handler.
        _showQuestionInputLineCheckBox = checkBox;
        checkBox.IsCheckedChanged += async (_, _) =>
        {
            // Acts only on a user uncheck while the model selector is enabled. IsChecked != false
            // returns early for both checked and indeterminate states, and sync-driven changes are
            // ignored.
            if (_syncingMainFormVisibilityCheckBoxes ||
                checkBox.IsChecked != false ||
                !MainFormVisibilityPolicy.IsAnswerModelSelectorEnabled(_config))
            {
                return;
            }

            // Turns the box back on immediately, so the config never keeps the input line hidden
            // while the selector is on.
            SetQuestionInputLineChecked();

            // Prevents stacking several dialogs if the box is unchecked again while the message is
            // still open.
            if (_questionInputRequiredMessageShowing)
            {
                return;
            }

            _questionInputRequiredMessageShowing = true;
            try
            {
                await ShowMessageAsync(
                    T("Строка ввода"),
                    T("Строку ввода нельзя скрыть, пока включён выбор модели на главной форме."));
            }
            finally
            {
                // Resetting in finally allows later attempts to show the message again even if the
                // dialog throws.
                _questionInputRequiredMessageShowing = false;
            }
        };
    }

    private void ConfigureAnswerModelSelectorCheckBox(CheckBox checkBox)
    {
        // Writes the config on every user change. Turning the selector on also forces the input
        // line on, matching the rule enforced by the input line handler.
        checkBox.IsCheckedChanged += (_, _) =>
        {
            if (_syncingMainFormVisibilityCheckBoxes)
            {
                return;
            }

            var enabled = checkBox.IsChecked == true;
            _config.SetBool("ShowAnswerModelSelectorOnMainForm", enabled);
            if (enabled)
            {
                SetQuestionInputLineChecked();
            }
        };
    }

    private void SetQuestionInputLineChecked()
    {
        // The config value is set every time, even when the checkbox is already checked or not yet
        // built.
        _config.SetBool("ShowQuestionInputLine", true);
        if (_showQuestionInputLineCheckBox?.IsChecked == true)
        {
            return;
        }

        // The sync flag mutes both visibility handlers while the checkbox is changed from code, so
        // this change does not loop back into them.
        _syncingMainFormVisibilityCheckBoxes = true;
        try
        {
            if (_showQuestionInputLineCheckBox != null)
            {
                UiSafe.Do(_showQuestionInputLineCheckBox, () => _showQuestionInputLineCheckBox.IsChecked = true);
            }
        }
        finally
        {
            _syncingMainFormVisibilityCheckBoxes = false;
        }
    }

    private Control BuildSessionsPanel()
    {
        // Builds a section with two buttons, one opening local session history and one sending it.
        var panel = Section("История");
        var historyButton = new Button { Width = 160, Height = 26, HorizontalAlignment = HorizontalAlignment.Left };
        UiSafe.Do(historyButton, () => historyButton.Content = T("Открыть историю"));
        historyButton.Click += async (_, _) =>
        {
            await OpenSessionHistoryAsync();
        };
        var sendButton = new Button { Width = 160, Height = 26, HorizontalAlignment = HorizontalAlignment.Left };
        UiSafe.Do(sendButton, () => sendButton.Content = T("Отправить историю"));
        sendButton.Click += async (_, _) => await SendSessionHistoryAsync();
        panel.Children.Add(Frame(
            SectionTitle("История"),
            historyButton,
            sendButton));
        return panel;
    }

    /// <summary>
    /// Creates a new UserService on each call. On failure the text box shows an error text instead
    /// of an id.
    /// </summary>
    private async Task LoadUiUserIdAsync()
    {
        try
        {
            LogHelper.Log($"[Settings] Loading UI user id. userId={LogSanitizer.ShortId(AppState.UserId)}");
            var userService = new UserService();
            var uiUserId = await userService.GetUiUserIdAsync(AppState.UserId);
            UiSafe.Do(UiUserIdTextBox, () => UiUserIdTextBox.Text = uiUserId);
            LogHelper.Log($"[Settings] UI user id loaded");
            return;
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[Settings] UI user id load failed: {ex.Message}", ex);
            UiSafe.Do(UiUserIdTextBox, () => UiUserIdTextBox.Text = Tr("balance_load_error"));
        }
    }

    private async Task OpenSessionHistoryAsync()
    {
        try
        {
            LogHelper.Log($"[UserAction] Open local session history clicked");
            await SessionHistoryWindowService.OpenAsync(this, ResolveMainWindow());
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[SessionHistory] Open local session history failed: {ex.Message}", ex);
            await ShowMessageAsync(Tr("nav_sessions"), T("Не удалось открыть историю: ") + ex.Message);
        }
    }

    private async Task SendSessionHistoryAsync()
    {
        try
        {
            LogHelper.Log($"[UserAction] Send session history clicked");
            // With no session files found, the user gets a message and nothing is sent.
            var files = SessionShareService.FindSessionFiles().ToList();
            if (files.Count == 0)
            {
                LogHelper.Log($"[SessionShare] Session history files were not found");
                await ShowMessageAsync(Tr("nav_sessions"), Tr("error_history_files_not_found"));
                return;
            }

            LogHelper.Log($"[SessionShare] Sending session history files. count={files.Count}");
            var url = await new SessionShareService().SendAndBuildUrlAsync(files);
            // Windows are parked just before the browser opens. Any exception in the try block,
            // including a failed send, leads to the restore call below.
            ParkExternalPageWindows(ResolveMainWindow());
            SessionShareService.OpenUrl(url);
            LogHelper.Log($"[SessionShare] Session history sent");
        }
        catch (Exception ex)
        {
            RestoreExternalPageWindows();
            LogHelper.Log($"[SessionShare] Send session history failed: {ex.Message}", ex);
            await ShowMessageAsync(Tr("nav_sessions"), T("Не удалось отправить историю: ") + ex.Message);
        }
    }

    private async Task OpenPersonalAccountAsync()
    {
        try
        {
            LogHelper.Log($"[UserAction] Personal account clicked");
            var url = await PersonalAccountLinkService.BuildOpenUrlAsync();
            ParkExternalPageWindows(ResolveMainWindow());
            PersonalAccountLinkService.OpenUrl(url);
        }
        catch (Exception ex)
        {
            RestoreExternalPageWindows();
            LogHelper.Log($"[PersonalAccount] Open failed: {ex.Message}", ex);
            // InvalidOperationException messages are shown without a prefix; other errors get a
            // generic failure prefix.
            var message = ex is InvalidOperationException
                ? ex.Message
                : T("Не удалось открыть личный кабинет: ") + ex.Message;
            await ShowMessageAsync(Tr("nav_personal_account"), T(message));
        }
    }

    private async Task OpenKnowledgeBaseAsync()
    {
        try
        {
            LogHelper.Log($"[UserAction] Knowledge base clicked");
            // Nothing is requested unless the user agrees to open the browser.
            if (!await ConfirmOpenKnowledgeBaseInBrowserAsync())
            {
                LogHelper.Log($"[UserAction] Knowledge base browser opening canceled");
                return;
            }

            var url = await KnowledgeBaseWebLinkService.BuildOpenUrlAsync();
            ParkExternalPageWindows(ResolveMainWindow());
            AuthenticatedWebLinkService.OpenUrl(url);
        }
        catch (Exception ex)
        {
            RestoreExternalPageWindows();
            LogHelper.Log($"[KnowledgeBase] Open failed: {ex.Message}", ex);
            var message = ex is InvalidOperationException
                ? ex.Message
                : T("Не удалось открыть базу знаний: ") + ex.Message;
            await ShowMessageAsync(Tr("nav_knowledge"), T(message));
        }
    }

    private async Task<bool> ConfirmOpenKnowledgeBaseInBrowserAsync()
    {
        // The dialog returns bool?, so closing it without a choice yields null and counts as a
        // refusal.
        return await OwnedDialogHelper.ShowDialogAsync<bool?>(
            MessageDialogWindow.CreateConfirmationWithText(
                T("Открыть базу знаний в браузере?"),
                T("Для загрузки и удаления файлов будет открыто окно браузера. Продолжить?")),
            this) == true;
    }

    private async Task LogoutAsync()
    {
        LogHelper.Log($"[UserAction] Logout clicked");
        LogHelper.Log($"[UserAction] Logout requested. userId={LogSanitizer.ShortId(AppState.UserId)}");
        // Telemetry is sent before the stored user info and AppState fields are cleared.
        await LoginTelemetryService.SendLogoutAsync();
        UserInfoStore.ClearUserInfo();
        AppState.UserId = string.Empty;
        AppState.Email = string.Empty;
        AppState.NickName = string.Empty;
        LogHelper.Log($"[UserAction] Local user info cleared after logout");
        // The owner is read before CloseWithResult, since it is needed afterwards to close the
        // main window when there is no desktop lifetime.
        var owner = Owner as Window;
        CloseWithResult(false);

        // Under a classic desktop lifetime the whole application shuts down. Otherwise only the
        // owner window is closed.
        if (global::Avalonia.Application.Current?.ApplicationLifetime is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
            return;
        }

        owner?.Close();
    }

    private Control BuildShotMonitorPanel()
    {
        // The section title depends on the current client domain.
        var panel = Section(ClientDomainSettings.CurrentDomain == Domain.VELBEDEX ? Tr("nav_screenshots") : "Шоты");
        AddCheckBox(panel, "SaveScreenShots", Tr("save_screenshots"), true, 0);
        panel.Children.Add(BuildScreenshotFolderRow());
        AddAlwaysUseVirtualCursorForRegionShotCheckBox(panel);
        AddCheckBox(panel, "TextChromePluginEnabled", "Включить поддержку плагина браузера для извлечения текста");
        panel.Children.Add(SectionTitle("Выберите монитор для шотов"));
        // Kept in a field so the selected monitor can be read or updated outside this builder.
        _shotMonitorCombo = BoundIntCombo("ShotMonitorIndex", GetMonitorOptions(), 0, 220);
        panel.Children.Add(LabeledControl("Монитор:", _shotMonitorCombo, 180));
        WrapContentInFrame(panel);
        return panel;
    }

    private Control BuildScreenshotFolderRow()
    {
        var folderPath = new SelectableTextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        UiSafe.Do(folderPath, () => folderPath.Text = ScreenshotFileStore.DirectoryPath);
        var openFolderButton = new Button
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        UiSafe.Do(openFolderButton, () => openFolderButton.Content = Tr("open_folder"));
        openFolderButton.Click += async (_, _) =>
        {
            try
            {
                // CreateDirectory makes sure the folder exists before opening it and returns the
                // existing folder if it is already there. UseShellExecute hands the path to the
                // system shell.
                var directory = Directory.CreateDirectory(ScreenshotFileStore.DirectoryPath).FullName;
                // The using statement disposes the Process handle immediately; the opened shell
                // window is unaffected.
                using var process = Process.Start(new ProcessStartInfo(directory) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogHelper.Log("Could not open the screenshots folder.", ex);
                await ShowMessageAsync(Tr("error_title"), Tr("error_open_folder"));
            }
        };
        // Places the button in the Auto column so the path text takes the remaining width and
        // wraps.
        Grid.SetColumn(openFolderButton, 1);
        return new Grid
        {
            Margin = new Thickness(24, 0, 0, 6),
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            Children = { folderPath, openFolderButton }
        };
    }

    private IReadOnlyList<IntOption> GetMonitorOptions()
    {
        // Always offers at least one option, even if no screens are reported.
        var count = Math.Max(1, Screens.All.Count);
        var options = new List<IntOption> { new(0, Tr("monitor_primary")) };
        for (var i = 1; i < count; i++)
        {
            // Indexes stay zero-based while labels are one-based, with the colon trimmed from the
            // label text. With three screens this gives 0 for the primary monitor, then "2" for
            // index 1 and "3" for index 2.
            options.Add(new IntOption(i, $"{Tr("monitor").TrimEnd(':')} {i + 1}"));
        }

        return options;
    }

    private void InitializeVelbedexLayout()
    {
        // The layout is only changed under the Velbedex theme. Otherwise the sizes from the markup
        // are kept.
        if (!VelbedexThemeService.IsEnabled)
        {
            return;
        }

        // Fixed pixel sizes overwrite the markup values. The index-0 lookups require the layout
        // grid to define at least one row and one column.
        Width = 820;
        Height = 640;
        SettingsLayoutGrid.RowDefinitions[0].Height = new GridLength(30);
        SettingsLayoutGrid.ColumnDefinitions[0].Width = new GridLength(190);
        NavPanel.Margin = new Thickness(5, 4);
        SettingsContentGrid.Margin = new Thickness(8);
        SettingsFooterPanel.Margin = new Thickness(0, 6, 0, 0);
        UiUserIdTextBox.Width = 280;
        foreach (var button in new[] { CancelButton, OkButton })
        {
            button.Width = 90;
            button.Height = 28;
        }
    }

    #endregion
}
