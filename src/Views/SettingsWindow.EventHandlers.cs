/*
 * Handles the settings window's control events and keeps its AI model, effort, custom API,
 * knowledge, interview template and Telegram controls in step with the config store and with
 * fields shared across the partial class. Model and effort selection handlers route into
 * UpdateAnswerModelDetails and UpdateShotModelDetails. These look the chosen model up in the
 * loaded model lists, fill hint and limit text, and rebuild the effort combo, replacing a stored
 * effort the model no longer offers. Both return early while _updatingAiModelsUi is set. On close,
 * Closing cancels the window's lifetime token; Closed then unhooks the audio event, rolls back
 * unsaved live changes, stops background checks and disposes that token.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Controls;
using SelectionChangedEventArgs = Avalonia.Controls.SelectionChangedEventArgs;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    private static readonly IBrush StatusPendingBrush = new SolidColorBrush(Color.FromRgb(150, 85, 0), 1d);
    private static readonly IBrush StatusErrorBrush = new SolidColorBrush(Color.FromRgb(120, 0, 0), 1d);

    /// <summary>
    /// Exactly three bindings, one each for Shift, Alt and Ctrl, all sharing the same last
    /// argument.
    /// </summary>
    private static readonly ModifierProtectionHotkeyBinding[] ModifierProtectionHotkeys =
    {
        new ModifierProtectionHotkeyBinding("BlockShiftKey", "ToggleBlockShiftKey", "block_shift", "Toggle Shift key protection", "Key protection"),
        new ModifierProtectionHotkeyBinding("BlockAltKey", "ToggleBlockAltKey", "block_alt", "Toggle Alt key protection", "Key protection"),
        new ModifierProtectionHotkeyBinding("BlockCtrlKey", "ToggleBlockCtrlKey", "block_ctrl", "Toggle Ctrl key protection", "Key protection")
    };

    private void UseCustomApiCheckBox_Changed(object? sender, RoutedEventArgs e)
        => UpdateCustomApiVisibility();

    /// <summary>
    /// Stores the box's text as it stands; nothing here trims or validates it.
    /// </summary>
    private void SaveCustomApiKey()
    {
        _config.SetString("CustomApiKey", _customApiKeyTextBox.Text);
    }

    private string BuildCustomApiKeyWarningText()
    {
        // The assignment both fills the warning block and returns the same string, so the caller
        // gets exactly what is shown; the other Populate methods follow this pattern.
        return _customApiWarningText.Text = "Собственный API ключ применяется к ответам и шотам. " +
                                            "Лимиты и предупреждения " + Const.APP_NAME + " для шотов не применяются.";
    }

    private string PopulateCustomApiProxySetting()
    {
        return _customProxySettingsTextBox.Watermark = "host:port:username:password";
    }

    private string PopulateCustomApiHistorySettings()
    {
        return _customApiHistorySizeTextBox.Text = GetCustomApiHistorySizeText();
    }

    private void SaveCustomApiHistorySize()
    {
        // The gate reads the stored UseCustomApiKey flag rather than the checkbox, so the size is
        // only written once custom API use is already saved as on.
        if (!_config.GetBool("UseCustomApiKey", false))
            return;

        // Input that fails to parse leaves the previously stored size untouched.
        if (TryParseCustomApiHistorySize(_customApiHistorySizeTextBox.Text, out int size))
        {
            _config.SetInt("CustomApiHistorySize", size);
        }
    }

    private void AiModelCombo_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        UpdateCustomApiVisibility();
    }

    private void SaveCustomProxySettings()
    {
        _config.SetString("CustomProxySettings", _customProxySettingsTextBox.Text);
    }

    private void AnswerModelCombo_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        UpdateAnswerModelDetails();
    }

    private void SaveCustomAiModelName()
    {
        _config.SetString("CustomAiModelName", _customAiModelTextBox.Text);
    }

    private void AnswerEffortCombo_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        // The selected text is fitted before saving, so the visible label matches the newly chosen
        // effort.
        ComboBoxTextFitter.FitSelectedText(_aiModelEffortCombo, 13d);
        SaveSelectedAnswerEffort();
    }

    private string PopulateUnsupportedShotModelWarning()
    {
        return _unsupportedShotModelWarningText.Text = "Данная модель не поддерживает обработку изображений. Сервер выберет другую модель для шотов.";
    }

    private bool ShouldShowShotModelAiOption(Option option)
    {
        // Case-insensitive, so an option value "Abc" still matches a stored model "abc".
        return string.Equals(option.Value, _shotAiModel, StringComparison.OrdinalIgnoreCase);
    }

    private void ShotAiModelCombo_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        UpdateShotModelDetails();
    }

    private void SaveCustomShotAiModelName()
    {
        _config.SetString("CustomShotAiModelName", _customShotAiModelTextBox.Text);
    }

    private void ShotAiEffortCombo_SelectionChanged(object? sender, SelectionChangedEventArgs? e)
    {
        ComboBoxTextFitter.FitSelectedText(_shotAiModelEffortCombo, 13d);
        SaveSelectedShotEffort();
    }

    private void ShotAiModelMatchesAnswerCheckBox_Changed(object? sender, RoutedEventArgs e)
    {
        OnShotAiModelMatchesAnswerChanged();
    }

    private void UpdateAnswerModelDetails()
    {
        // While the model lists are being filled, programmatic selection changes would otherwise
        // run this and overwrite the stored effort.
        if (_updatingAiModelsUi)
        {
            return;
        }

        // With a custom API the server model's hint and limit don't apply, so they are hidden and
        // the generic effort list is offered, preselected from CustomAiModelEffort (default
        // "low").
        if (_useCustomApiCheckBox?.IsChecked == true)
        {
            if (_aiModelHintText is not null)
            {
                _aiModelHintText.Text = string.Empty;
                _aiModelHintText.IsVisible = false;
            }

            if (_aiModelLimitText is not null)
            {
                _aiModelLimitText.Text = string.Empty;
                _aiModelLimitText.IsVisible = false;
            }

            UpdateAnswerEffortCombo(EffortOptions(false), _config.GetString("CustomAiModelEffort", "low"), true, true);
            return;
        }

        Option selected = _aiModelCombo?.SelectedItem as Option;
        if (_aiModelCombo is not null)
        {
            ComboBoxTextFitter.FitSelectedText(_aiModelCombo, 13d);
        }

        // Lookup is case-insensitive; no selection or no matching entry leaves model null.
        AiModelDto model = selected is null
            ? null
            : _answerModels.FirstOrDefault(x => string.Equals(x.AiModel, selected.Value, StringComparison.OrdinalIgnoreCase));

        if (_aiModelHintText is not null)
        {
            _aiModelHintText.Text = model?.Description ?? string.Empty;
            _aiModelHintText.IsVisible = !string.IsNullOrWhiteSpace(_aiModelHintText.Text);
        }

        if (_aiModelLimitText is not null)
        {
            // Example: MaxTemplateSize 1234567 formats as "1,234,567" under the invariant culture,
            // then becomes "1.234.567". A null model or a size of zero or less gives empty text,
            // which hides the block.
            _aiModelLimitText.Text = model?.MaxTemplateSize > 0
                ? Tf("max_template_size", model.MaxTemplateSize.ToString("#,0", CultureInfo.InvariantCulture).Replace(",", "."))
                : string.Empty;
            _aiModelLimitText.IsVisible = !string.IsNullOrWhiteSpace(_aiModelLimitText.Text);
        }

        // An unknown model only clears the combo; the stored AiModelEffort is kept.
        if (model is null)
        {
            UpdateAnswerEffortCombo(Array.Empty<Option>(), string.Empty, false, false);
            return;
        }

        if (model?.Efforts is null || model.Efforts.Count <= 0)
        {
            // A model with no efforts clears the stored effort, so no stale value is sent for it.
            _config.SetString("AiModelEffort", string.Empty);
            UpdateAnswerEffortCombo(Array.Empty<Option>(), string.Empty, false, false);
            return;
        }

        List<Option> items = model.Efforts
            .Select(x => new Option(x, EffortDisplayName(x)))
            .ToList();
        string current = _config.GetString("AiModelEffort", "");
        // A stored effort the model doesn't offer is replaced by its first one and saved at once;
        // with stored "high" and efforts ["low","medium"], "low" is written.
        if (!model.Efforts.Any(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase)))
        {
            current = model.Efforts[0];
            _config.SetString("AiModelEffort", current);
        }

        UpdateAnswerEffortCombo(items, current, true, true);
    }

    private void UpdateShotModelDetails()
    {
        if (_updatingAiModelsUi)
        {
            return;
        }

        // With a custom API the shot effort combo is emptied and the hint hidden.
        if (_useCustomApiCheckBox?.IsChecked == true)
        {
            if (_shotAiModelHintText is not null)
            {
                _shotAiModelHintText.Text = string.Empty;
                _shotAiModelHintText.IsVisible = false;
            }

            UpdateShotEffortCombo(Array.Empty<Option>(), string.Empty, false, false);
            return;
        }

        Option selected = _shotAiModelCombo?.SelectedItem as Option;
        if (_shotAiModelCombo is not null)
        {
            ComboBoxTextFitter.FitSelectedText(_shotAiModelCombo, 13d);
        }

        // When the shot model mirrors the answer model, the lookup uses the answer list, since the
        // combo then shows answer models.
        List<AiModelDto> models = _shotAiModelMatchesAnswer ? _answerModels : _shotModels;
        AiModelDto model = selected is null
            ? null
            : models.FirstOrDefault(x => string.Equals(x.AiModel, selected.Value, StringComparison.OrdinalIgnoreCase));

        // _shotAiModel is only updated for an independent choice, so the user's own shot model
        // survives while mirroring is on.
        if (!_shotAiModelMatchesAnswer && selected is not null)
        {
            _shotAiModel = selected.Value;
        }

        if (_shotAiModelHintText is not null)
        {
            _shotAiModelHintText.Text = model?.Description ?? string.Empty;
            _shotAiModelHintText.IsVisible = !string.IsNullOrWhiteSpace(_shotAiModelHintText.Text);
        }

        if (model is null)
        {
            UpdateShotEffortCombo(Array.Empty<Option>(), string.Empty, false, false);
            return;
        }

        // With no efforts, a single "standard thinking" option with an empty value is shown; the
        // shot effort field is cleared only when the shot model is independent.
        if (model?.Efforts is null || model.Efforts.Count <= 0)
        {
            if (!_shotAiModelMatchesAnswer)
            {
                _shotAiModelEffort = string.Empty;
            }

            var thinkingStandardOption = new Option(string.Empty, Tr("thinking_standard"));

            UpdateShotEffortCombo(new[] { thinkingStandardOption }, string.Empty, false, true);
            return;
        }

        List<Option> items = model.Efforts
            .Select(x => new Option(x, EffortDisplayName(x)))
            .ToList();
        // When mirroring, the effort comes from the answer combo; a value the model lacks falls
        // back to its first effort, kept in _shotAiModelEffort only for an independent shot model.
        string current = _shotAiModelMatchesAnswer ? GetSelectedAnswerEffort() : _shotAiModelEffort;
        if (!model.Efforts.Any(x => string.Equals(x, current, StringComparison.OrdinalIgnoreCase)))
        {
            current = model.Efforts[0];
            if (!_shotAiModelMatchesAnswer)
            {
                _shotAiModelEffort = current;
            }
        }

        UpdateShotEffortCombo(items, current, true, true);
    }

    private bool PopulateShotAiModelSettingsEnabled()
    {
        // The shot model panel is disabled whenever it mirrors the answer model.
        return _shotAiModelSettingsPanel.IsEnabled = !_shotAiModelMatchesAnswer;
    }

    private string PopulateAppVersionTextBlock()
    {
        return AppVersionTextBlock.Text = Const.VERSION;
    }

    private string PopulateUiUserIdTextBox()
    {
        return UiUserIdTextBox.Text = _config.GetString("LastLoginEmail", "");
    }

    private void SettingsWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        // Cancelling here lets async work tied to the window's lifetime stop before Closed
        // disposes the token source.
        _windowLifetimeCancellation.Cancel();
    }

    private void SettingsWindow_Closed(object? sender, EventArgs e)
    {
        AudioDeviceSelectionService.AutomaticallySelected -= OnAutomaticAudioDeviceSelected;

        // A window closed without an explicit result counts as not saved.
        Result ??= false;
        // Live focus and theme changes made while the window was open are rolled back unless the
        // settings were saved.
        RollbackWindowTakesFocusLiveChangeIfCanceled();
        RollbackThemeLiveChangeIfCanceled();
        // The teleprompter preview's mode ends with the window: later answers hide on an outside
        // click and don't loop.
        TeleprompterManager.SetCloseOnOutsideClick(true);
        TeleprompterManager.SetRepeatMode(false);
        StopKnowledgeStatusTimer();
        DisposeStealthIconPreview();
        RestoreExternalPageWindows();
        StopPaymentStatusCheck(true);
        // Disposed last, after every step above that could still touch the lifetime token.
        _windowLifetimeCancellation.Dispose();
    }

    private void Close_Click(object? sender, RoutedEventArgs e)
    {
        CancelAndClose();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        CancelAndClose();
    }

    private async void Ok_Click(object? sender, RoutedEventArgs e)
    {
        await SaveAndCloseAsync();
    }

    private async void DisableInvisibilityButton_Click(object? sender, RoutedEventArgs e)
    {
        MainWindow mainWindow = ResolveMainWindowForInvisibilityDisable();
        // A null main window counts as not disabled.
        bool disabledUntilRestart = mainWindow?.DisableInvisibilityUntilRestart() ?? false;
        bool removed = disabledUntilRestart;
        // Protection is also removed from this window and its owner when the main window succeeded
        // or wasn't found; if it was found but failed, these windows are left as they are.
        if (disabledUntilRestart || mainWindow is null)
        {
            if (!ReferenceEquals(this, mainWindow))
            {
                // The non-short-circuit | makes TryRemove run even when removed is already true,
                // keeping any earlier success.
                removed = ScreenCaptureProtection.TryRemove(this) | removed;
            }

            if (Owner is Window owner && !ReferenceEquals(owner, mainWindow) && !ReferenceEquals(owner, this))
            {
                removed = ScreenCaptureProtection.TryRemove(owner) | removed;
            }
        }

        LogHelper.Log("[UserAction] Disable invisibility clicked. " +
                      $"mainWindowFound={mainWindow is not null}, mainWindowDisabled={disabledUntilRestart}, removed={removed}");
        // Success also counts if protection was already disabled until restart by an earlier
        // action.
        bool invisibilityDisabled = disabledUntilRestart || ScreenCaptureProtection.IsDisabledUntilRestart;

        UiSafe.Do(UiUserIdTextBox, () =>
        {
            UiUserIdTextBox.Text = invisibilityDisabled
                ? T("Невидимость отключена до перезапуска")
                : T("Не удалось отключить невидимость");
            UiUserIdTextBox.Foreground = invisibilityDisabled
                ? ApplicationThemeService.WarningBrush
                : Brushes.DarkRed;
        });
        // The notification is shown only on success; failure is reported solely in the text box.
        if (invisibilityDisabled)
        {
            await ShowInvisibilityDisabledNotificationAsync();
        }
    }

    private void InterviewRecordingTemplateCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Skipped while the template controls are being filled programmatically, so loading
        // doesn't save into a template.
        if (_updatingInterviewRecordingTemplateUi)
        {
            return;
        }

        // The edits of the template shown so far are saved under its old index before the index
        // moves; updating the index first would write those edits into the newly selected
        // template.
        SaveInterviewRecordingTemplateAt(_lastInterviewRecordingTemplateIndex);
        int selectedIndex = GetSelectedInterviewRecordingTemplateIndex();
        _lastInterviewRecordingTemplateIndex = selectedIndex;
        LoadInterviewRecordingTemplateIntoControls(selectedIndex);
    }

    private async void AddInterviewRecordingTemplateButton_Click(object? sender, RoutedEventArgs e)
    {
        await AddInterviewRecordingTemplateAsync();
    }

    private async void RenameInterviewRecordingTemplateButton_Click(object? sender, RoutedEventArgs e)
    {
        await RenameInterviewRecordingTemplateAsync();
    }

    private void DeleteInterviewRecordingTemplateButton_Click(object? sender, RoutedEventArgs e)
    {
        DeleteCurrentInterviewRecordingTemplate();
    }

    private void UpdateKnowledgeControls()
    {
        // Dependent knowledge controls follow this checkbox and are dimmed to half opacity when it
        // is off.
        bool enabled = _knowledgeEnabledCheckBox?.IsChecked == true;

        if (_showKnowledgeButtonCheckBox is not null)
        {
            _showKnowledgeButtonCheckBox.IsEnabled = enabled;
            _showKnowledgeButtonCheckBox.Opacity = enabled ? 1.0 : 0.5;
        }

        if (_knowledgeSettingsPanel is not null)
        {
            _knowledgeSettingsPanel.IsEnabled = enabled;
            _knowledgeSettingsPanel.Opacity = enabled ? 1.0 : 0.5;
        }
    }

    private void UpdateKnowledgeButtonState()
    {
        if (_knowledgeUploadButton is not null)
        {
            // Enabled only when no upload is running and remaining requests are above zero; zero
            // or a negative count disables it.
            _knowledgeUploadButton.IsEnabled = !_knowledgeUploadInProgress && _remainingKnowledgeRequests > 0;
        }
    }

    private void SetKnowledgeStatusBusy()
    {
        if (_knowledgeUploadButton is not null)
        {
            // Only disables the upload button; UpdateKnowledgeButtonState decides when it comes
            // back.
            _knowledgeUploadButton.IsEnabled = false;
        }
    }

    private bool? PopulateShowQuestionInputLineCheckBox()
    {
        // Always checked, whatever the config holds.
        return _showQuestionInputLineCheckBox.IsChecked = true;
    }

    private void TelegramInputBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        UpdateTelegramControls();
    }

    private async void ConnectOrDisconnectTelegram_Click(object? sender, RoutedEventArgs e)
    {
        await ConnectOrDisconnectTelegramAsync();
    }

    private string PopulateTelegramInputBlock()
    {
        // The Telegram input starts empty each time it is populated.
        return _telegramInputBox.Text = string.Empty;
    }

}
