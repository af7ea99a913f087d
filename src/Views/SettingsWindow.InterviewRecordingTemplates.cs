/*
 * Builds and drives the interview-recording and knowledge sections of the settings window.
 * Recording templates live in _interviewRecordingTemplates, and the controls show only one
 * template at a time. Before the list or the selection changes, the controls are written back into
 * the selected slot, and afterwards the chosen slot is loaded back into the controls while
 * _updatingInterviewRecordingTemplateUi is raised. _lastInterviewRecordingTemplateIndex stands in
 * for the selection when no template combo exists. The knowledge part loads the remaining request
 * count, upload status and file list together, then renders them and enables the upload button
 * only while no upload is running and requests remain.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    private Control BuildInterviewRecordingFolderRow()
    {
        // The text box is kept in a field because the template load and save code, the folder
        // picker and the library window all read or write it.
        _interviewRecordingFolderTextBox = new TextBox
        {
            Width = 300,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var browseButton = new Button { Width = 32, Height = 28, Margin = new Thickness(6, 0, 0, 0) };
        UiSafe.Do(browseButton, () => browseButton.Content = "...");
        // The picker result lands in the text box only; it is saved into a template later, when
        // the template is saved from the controls.
        browseButton.Click += async (_, _) => await ChooseInterviewRecordingFolderAsync();

        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        panel.Children.Add(_interviewRecordingFolderTextBox);
        panel.Children.Add(browseButton);

        return LabeledControl(Tr("interview_recording_output_folder"), panel, 180);
    }

    private async Task OpenRecordingLibraryAsync()
    {
        // Uses the text currently in the box rather than the saved template, so an unsaved folder
        // edit is already honoured; a blank box falls back to the model's default directory.
        var outputDir = string.IsNullOrWhiteSpace(_interviewRecordingFolderTextBox?.Text)
            ? InterviewRecordingTemplateModel.GetDefaultOutputDirectory()
            : _interviewRecordingFolderTextBox.Text.Trim();
        var window = new RecordingLibraryWindow(outputDir);
        await OwnedDialogHelper.ShowDialogAsync<bool?>(window, this);
    }

    private Control BuildInterviewRecordingHotkeyRow()
    {
        var actions = GetHotkeyActions();
        // The action is looked up by the key "ToggleInterviewRecording" and added under the
        // recording category if the list lacks it, so the row always has an action to edit.
        var action = GetOrAddHotkeyAction(actions, "ToggleInterviewRecording", Tr("hotkey_category_recording"), Tr("hotkey_toggle_interview_recording"));
        return EditableHotkeyRow(action, actions, Tr("hotkeys_hotkey") + ": " + Tr("hotkey_toggle_interview_recording"));
    }

    private void EnsureInterviewRecordingTemplates()
    {
        // A missing or empty stored list gets one default template, so every later index clamp has
        // at least one element to work with.
        _interviewRecordingTemplates = _config.GetList<InterviewRecordingTemplateModel>("InterviewRecordingTemplates");
        if (_interviewRecordingTemplates.Count == 0)
        {
            _interviewRecordingTemplates.Add(InterviewRecordingTemplateModel.CreateDefault(Tr("interview_recording_default_template")));
        }

        foreach (var template in _interviewRecordingTemplates)
        {
            template.Normalize();
        }

        // The stored selection is clamped into range: with two templates a saved index of 5
        // becomes 1, and a negative value becomes 0.
        _lastInterviewRecordingTemplateIndex = Math.Clamp(_config.GetInt("SelectedInterviewRecordingTemplateIndex", 0),
            0, _interviewRecordingTemplates.Count - 1);
    }

    private async Task AddInterviewRecordingTemplateAsync()
    {
        // A cancelled or blank name aborts before anything is changed.
        var name = await PromptTextAsync(Tr("interview_recording_add_template_title"), Tr("error_enter_name"));
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // Edits made to the selected template are stored first, because the controls are then
        // reloaded with the new entry and would otherwise be lost.
        SaveCurrentInterviewRecordingTemplateFromControls();
        // The new template copies whatever the controls show now, so adding means duplicating the
        // current settings under a new name.
        var template = ReadInterviewRecordingTemplateFromControls();
        template.Name = name.Trim();
        template.Normalize();
        _interviewRecordingTemplates.Add(template);
        var index = _interviewRecordingTemplates.Count - 1;
        _lastInterviewRecordingTemplateIndex = index;
        RefreshInterviewRecordingTemplateCombo(index);
        LoadInterviewRecordingTemplateIntoControls(index);
    }

    /// <summary>
    /// Renames without reloading the controls; the controls keep showing the same template's
    /// values.
    /// </summary>
    private async Task RenameInterviewRecordingTemplateAsync()
    {
        var selectedIndex = GetSelectedInterviewRecordingTemplateIndex();
        if (selectedIndex < 0 || selectedIndex >= _interviewRecordingTemplates.Count)
        {
            return;
        }

        // Control edits are saved before the prompt, because the combo is rebuilt afterwards and
        // the selection then points at the stored template.
        SaveCurrentInterviewRecordingTemplateFromControls();
        var name = await PromptTextAsync(Tr("interview_recording_edit_template_title"), Tr("error_enter_name"),
            _interviewRecordingTemplates[selectedIndex].Name);
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        _interviewRecordingTemplates[selectedIndex].Name = name.Trim();
        _interviewRecordingTemplates[selectedIndex].Normalize();
        _lastInterviewRecordingTemplateIndex = selectedIndex;
        RefreshInterviewRecordingTemplateCombo(selectedIndex);
    }

    private void DeleteCurrentInterviewRecordingTemplate()
    {
        var selectedIndex = GetSelectedInterviewRecordingTemplateIndex();
        if (selectedIndex < 0 || selectedIndex >= _interviewRecordingTemplates.Count)
        {
            return;
        }

        // The last remaining template is never removed; it is reset to a fresh default so the list
        // keeps one element.
        if (_interviewRecordingTemplates.Count <= 1)
        {
            _interviewRecordingTemplates[0] =
                InterviewRecordingTemplateModel.CreateDefault(Tr("interview_recording_default_template"));
            selectedIndex = 0;
        }
        else
        {
            _interviewRecordingTemplates.RemoveAt(selectedIndex);
            // After removal the selection stays at the same position or moves to the new last one:
            // deleting index 2 of three leaves two templates and selects index 1.
            selectedIndex = Math.Min(selectedIndex, _interviewRecordingTemplates.Count - 1);
        }

        _lastInterviewRecordingTemplateIndex = selectedIndex;
        RefreshInterviewRecordingTemplateCombo(selectedIndex);
        LoadInterviewRecordingTemplateIntoControls(selectedIndex);
    }

    private void RefreshInterviewRecordingTemplateCombo(int selectedIndex)
    {
        if (_interviewRecordingTemplateCombo == null)
        {
            return;
        }

        // With an empty list the upper bound is 0 rather than -1, so Math.Clamp does not throw.
        selectedIndex = Math.Clamp(selectedIndex, 0, Math.Max(0, _interviewRecordingTemplates.Count - 1));
        // Raised while the items and selection are replaced, and lowered in finally so an
        // exception cannot leave it set.
        _updatingInterviewRecordingTemplateUi = true;
        try
        {
            // A new list of names is built on every call, so renames and deletions show up after
            // the items are replaced.
            _interviewRecordingTemplateCombo.ItemsSource = _interviewRecordingTemplates.Select(x => x.Name).ToList();
            _interviewRecordingTemplateCombo.SelectedIndex = selectedIndex;
        }
        finally
        {
            _updatingInterviewRecordingTemplateUi = false;
        }
    }

    private void LoadInterviewRecordingTemplateIntoControls(int selectedIndex)
    {
        if (selectedIndex < 0 || selectedIndex >= _interviewRecordingTemplates.Count)
        {
            return;
        }

        var template = _interviewRecordingTemplates[selectedIndex];
        // The template is normalized before its values reach the controls, so the combos receive
        // the normalized values.
        template.Normalize();

        _updatingInterviewRecordingTemplateUi = true;
        try
        {
            UiSafe.Do(_interviewRecordingAutoStartCheckBox,
                () =>
                {
                    if (_interviewRecordingAutoStartCheckBox != null)
                    {
                        _interviewRecordingAutoStartCheckBox.IsChecked = template.AutoStartRecording;
                    }
                });
            UiSafe.Do(_interviewRecordingIncludeWindowCheckBox,
                () =>
                {
                    if (_interviewRecordingIncludeWindowCheckBox != null)
                    {
                        _interviewRecordingIncludeWindowCheckBox.IsChecked = template.IncludeProgramWindow;
                    }
                });
            // SelectIntComboValue falls back to a combo's first option when a stored value has no
            // matching entry.
            SelectIntComboValue(_interviewRecordingMonitorCombo, template.MonitorIndex);
            SelectIntComboValue(_interviewRecordingFrameRateCombo, template.FrameRate);
            SelectIntComboValue(_interviewRecordingQualityCombo, template.VideoCrf);
            SelectIntComboValue(_interviewRecordingAudioBitrateCombo, template.AudioBitrateKbps);
            SelectIntComboValue(_interviewRecordingMicrophoneGainCombo, template.MicrophoneGainFactor);
            UiSafe.Do(_interviewRecordingFolderTextBox,
                () =>
                {
                    if (_interviewRecordingFolderTextBox != null)
                    {
                        _interviewRecordingFolderTextBox.Text = template.OutputDirectory;
                    }
                });
        }
        finally
        {
            _updatingInterviewRecordingTemplateUi = false;
        }

        // Called after the flag is lowered, so the estimate reflects the values just loaded.
        UpdateInterviewRecordingQualityInfo();
    }

    private void SaveCurrentInterviewRecordingTemplateFromControls()
    {
        SaveInterviewRecordingTemplateAt(GetSelectedInterviewRecordingTemplateIndex());
    }

    private void SaveInterviewRecordingTemplateAt(int selectedIndex)
    {
        if (selectedIndex < 0 || selectedIndex >= _interviewRecordingTemplates.Count)
        {
            return;
        }

        // The name is carried over because the controls hold no name, and the slot gets a new
        // object rather than an edited one.
        var name = _interviewRecordingTemplates[selectedIndex].Name;
        var template = ReadInterviewRecordingTemplateFromControls();
        template.Name = name;
        template.Normalize();
        _interviewRecordingTemplates[selectedIndex] = template;
    }

    private InterviewRecordingTemplateModel ReadInterviewRecordingTemplateFromControls()
    {
        // Starting from a default template means any field that no control sets keeps its default
        // value.
        var template =
            InterviewRecordingTemplateModel.CreateDefault(Tr("interview_recording_default_template"));
        template.AutoStartRecording = _interviewRecordingAutoStartCheckBox?.IsChecked == true;
        template.IncludeProgramWindow = _interviewRecordingIncludeWindowCheckBox?.IsChecked == true;
        // Each fallback applies when a combo is missing or has no selection: monitor 0, 30 fps,
        // quality 28, 128 kbps and gain factor 8.
        template.MonitorIndex = GetIntComboValue(_interviewRecordingMonitorCombo, 0);
        template.FrameRate = GetIntComboValue(_interviewRecordingFrameRateCombo, 30);
        template.VideoCrf = GetIntComboValue(_interviewRecordingQualityCombo, 28);
        template.AudioBitrateKbps = GetIntComboValue(_interviewRecordingAudioBitrateCombo, 128);
        template.MicrophoneGainFactor = GetIntComboValue(_interviewRecordingMicrophoneGainCombo, 8);
        template.OutputDirectory = string.IsNullOrWhiteSpace(_interviewRecordingFolderTextBox?.Text)
            ? InterviewRecordingTemplateModel.GetDefaultOutputDirectory()
            : _interviewRecordingFolderTextBox.Text.Trim();
        template.Normalize();
        return template;
    }

    private int GetSelectedInterviewRecordingTemplateIndex()
    {
        // A combo SelectedIndex of -1, meaning no selection, is clamped to 0, and an empty list
        // also yields 0, so callers still check the index against the list.
        return _interviewRecordingTemplateCombo == null
            ? _lastInterviewRecordingTemplateIndex
            : Math.Clamp(_interviewRecordingTemplateCombo.SelectedIndex, 0, Math.Max(0, _interviewRecordingTemplates.Count - 1));
    }

    private async Task ChooseInterviewRecordingFolderAsync()
    {
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
        {
            return;
        }

        var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = Tr("interview_recording_select_folder"),
            AllowMultiple = false
        });
        // A cancelled picker returns no folders, which leaves path null and the text box
        // unchanged.
        var folder = folders.FirstOrDefault();
        var path = folder?.Path.LocalPath;
        if (!string.IsNullOrEmpty(path))
        {
            UiSafe.Do(_interviewRecordingFolderTextBox,
                () =>
                {
                    if (_interviewRecordingFolderTextBox != null)
                    {
                        _interviewRecordingFolderTextBox.Text = path;
                    }
                });
        }
    }

    private void UpdateInterviewRecordingQualityInfo()
    {
        if (_interviewRecordingQualityInfoTextBlock == null)
        {
            return;
        }

        var frameRate = GetIntComboValue(_interviewRecordingFrameRateCombo, 30);
        var crf = GetIntComboValue(_interviewRecordingQualityCombo, 28);
        var audioBitrateKbps = GetIntComboValue(_interviewRecordingAudioBitrateCombo, 128);
        // The estimate uses the real pixel size of the monitor chosen in the combo, so changing
        // monitors changes the figure.
        var (width, height) = GetSelectedInterviewRecordingMonitorSize();
        var videoBitrate = InterviewRecordingTemplateModel.EstimateVideoBitrate(width, height, frameRate, crf);
        // The first figure is the video bitrate alone, divided by one million; the second adds
        // audio and divides by 8 to get bytes. With video at 2,000,000 bps and 128 kbps audio, the
        // total is 2,128,000 bps, which gives 2.0 and 2,128,000 × 60 / 8 / 1,000,000 = 15.96.
        var totalBitsPerSecond = videoBitrate + audioBitrateKbps * 1000.0;
        var estimatedMbPerSecond = videoBitrate / 1_000_000.0;
        var estimatedMbPerMinute = totalBitsPerSecond * 60 / 8 / 1_000_000.0;
        var text = Tf("interview_recording_quality_estimate", FormatRecordingEstimateNumber(estimatedMbPerSecond),
            FormatRecordingEstimateNumber(estimatedMbPerMinute), height, frameRate);
        UiSafe.Do(_interviewRecordingQualityInfoTextBlock, () => _interviewRecordingQualityInfoTextBlock.Text = text);
    }

    private (int Width, int Height) GetSelectedInterviewRecordingMonitorSize()
    {
        var screens = Screens.All.ToList();
        if (screens.Count == 0)
        {
            // Without any reported screens a 1920×1080 size is assumed so the estimate can still
            // be computed.
            return (1920, 1080);
        }

        var monitorIndex = GetIntComboValue(_interviewRecordingMonitorCombo, 0);
        // Monitor value 0 means the primary screen; value n means the n-th non-primary screen, so
        // value 2 picks the second one. A value beyond the list falls back to the first screen.
        var screen = monitorIndex == 0
            ? screens.FirstOrDefault(x => x.IsPrimary) ?? screens.FirstOrDefault()
            : screens.Where(x => !x.IsPrimary).ElementAtOrDefault(monitorIndex - 1) ?? screens.FirstOrDefault();
        // Math.Max keeps both dimensions at least 1 so the bitrate estimate never sees a zero
        // size.
        return screen == null ? (1920, 1080) : (Math.Max(1, screen.Bounds.Width), Math.Max(1, screen.Bounds.Height));
    }

    private static string FormatRecordingEstimateNumber(double value)
    {
        // Values of 10 or more drop a trailing zero and values below 10 always show one decimal:
        // 15.96 gives "16", 12.34 gives "12.3" and 2 gives "2.0", with the current culture's
        // decimal separator.
        var format = value >= 10 ? "0.#" : "0.0";
        return value.ToString(format, CultureInfo.CurrentCulture);
    }

    private static IReadOnlyList<IntOption> GetVideoQualityOptions()
    {
        // The values are stored as VideoCrf; by these labels a lower number is the higher quality,
        // from 32 as economical down to 18 as maximum.
        return new[]
        {
            new IntOption(32, Tr("interview_recording_video_quality_economical")),
            new IntOption(28, Tr("interview_recording_video_quality_standard")),
            new IntOption(23, Tr("interview_recording_video_quality_high")),
            new IntOption(18, Tr("interview_recording_video_quality_maximum"))
        };
    }

    private static ComboBox CreateIntCombo(IReadOnlyList<IntOption> options, int value, double width)
    {
        // EnsureIntOption receives the current value along with the options, and the selection
        // then falls back to the first item if the value still has no match.
        var copy = EnsureIntOption(options, value);
        var combo = new ComboBox
        {
            ItemsSource = copy,
            SelectedItem = copy.FirstOrDefault(x => x.Value == value) ?? copy[0],
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        return combo;
    }

    private static void SelectIntComboValue(ComboBox combo, int value)
    {
        // Only combos whose items are IntOption values are handled; a null combo or other items
        // leave the selection untouched.
        if (combo?.ItemsSource is not IEnumerable<IntOption> optionsEnumerable)
        {
            return;
        }

        var options = optionsEnumerable.ToList();
        // An unknown value selects the first option rather than clearing the selection, and an
        // empty item list leaves the selection null.
        combo.SelectedItem = options.FirstOrDefault(x => x.Value == value) ?? options.FirstOrDefault();
    }

    private static int GetIntComboValue(ComboBox combo, int defaultValue)
    {
        // Returns the default when the combo is null or nothing is selected.
        return combo?.SelectedItem is IntOption option ? option.Value : defaultValue;
    }

    // ============================================
    // === KNOWLEDGE PANEL METHODS ===
    // ============================================
    private Control BuildKnowledgePanel()
    {
        var panel = Vertical();

        // Основной блок
        var mainBlock = Vertical();

        // Включить чат со знаниями
        _knowledgeEnabledCheckBox = AddCheckBox(mainBlock, "KnowledgeEnabled", Tr("knowledge_enable"), false);
        _knowledgeEnabledCheckBox.Margin = new Thickness(0, 10, 0, 10);
        // The checkbox drives the enabled state of the rest of the knowledge settings each time it
        // is toggled.
        _knowledgeEnabledCheckBox.IsCheckedChanged += (_, _) => UpdateKnowledgeSettingsState();

        // Предупреждение
        var warningText = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = ApplicationThemeService.WarningBrush,
            FontSize = 14,
            FontStyle = FontStyle.Italic,
            Margin = new Thickness(20, 0, 0, 10)
        };
        UiSafe.Do(warningText, () => warningText.Text = Tr("knowledge_warning"));
        mainBlock.Children.Add(warningText);

        // Показывать кнопку 'Узнать'
        _showKnowledgeButtonCheckBox = AddCheckBox(mainBlock, "ShowKnowledgeButton", Tr("knowledge_show_button"), false, 20);
        _showKnowledgeButtonCheckBox.Margin = new Thickness(20, 0, 0, 10);
        UiSafe.Do(_showKnowledgeButtonCheckBox, () => _showKnowledgeButtonCheckBox.Content = Tr("knowledge_show_button"));

        panel.Children.Add(Frame(mainBlock));

        // Кнопка перехода в базу знаний
        var knowledgeBaseButton = new Button
        {
            Width = 160,
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 10, 0, 0)
        };
        UiSafe.Do(knowledgeBaseButton, () => knowledgeBaseButton.Content = Tr("nav_knowledge"));
        knowledgeBaseButton.Click += async (_, _) => await OpenKnowledgeBaseAsync();
        panel.Children.Add(knowledgeBaseButton);

        // Runs once at build time so the initial state matches the checkbox value just loaded.
        UpdateKnowledgeSettingsState();
        return panel;
    }

    private void UpdateKnowledgeSettingsState()
    {
        UiSafe.Do(this, ApplyKnowledgeSettingsState);
    }

    private async Task InitializeKnowledgePanelAsync()
    {
        await ReloadKnowledgeStateAsync();
    }

    private async Task ReloadKnowledgeStateAsync()
    {
        // The three requests are started before any await so they run concurrently; if any of them
        // fails, WhenAll rethrows and nothing is applied.
        var remainingTask = _knowledgeApiService.GetRemainingRequestsAsync(AppState.UserId);
        var statusTask = _knowledgeApiService.GetStatusAsync(AppState.UserId);
        var filesTask = _knowledgeApiService.GetFilesAsync(AppState.UserId);
        await Task.WhenAll(remainingTask, statusTask, filesTask);

        // The tasks are already complete here, so these awaits only unwrap results; a null
        // remaining count becomes 0, which disables the upload button.
        _remainingKnowledgeRequests = await remainingTask ?? 0;
        var status = await statusTask;
        var files = await filesTask;
        // The status string is compared case-insensitively, so "in_progress" also counts as
        // running.
        _knowledgeUploadInProgress = string.Equals(status?.Status, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase);

        UiSafe.Do(this, () =>
        {
            ApplyKnowledgeStatus(status);
            RenderKnowledgeFiles(files);
            UpdateKnowledgeUploadButtonState();
        });

        if (string.Equals(status?.Status, "IN_PROGRESS", StringComparison.OrdinalIgnoreCase))
        {
            StartKnowledgeStatusTimer();
            // The first check is started without waiting for it, so the reload returns while
            // polling continues.
            _ = CheckKnowledgeStatusAsync();
        }
    }

    private async Task CheckKnowledgeRemainingRequestsAsync()
    {
        var remaining = await _knowledgeApiService.GetRemainingRequestsAsync(AppState.UserId);
        // Unlike the full reload, a null result here keeps the previous count instead of resetting
        // it to 0.
        _remainingKnowledgeRequests = remaining ?? _remainingKnowledgeRequests;
        UpdateKnowledgeUploadButtonState();
    }

    private async Task LoadKnowledgeFilesAsync()
    {
        var files = await _knowledgeApiService.GetFilesAsync(AppState.UserId);
        RenderKnowledgeFiles(files);
    }

    private void ApplyKnowledgeStatus(KnowledgeStatusResponse status)
    {
        if (_knowledgeStatusText == null)
        {
            return;
        }

        UiSafe.Do(_knowledgeStatusText, () => { _knowledgeStatusText.Text = ToKnowledgeStatusText(status); });
    }

    private void RenderKnowledgeFiles(KnowledgeFilesResponse response)
    {
        // Both targets must exist, because the total size and the list are always updated
        // together.
        if (_knowledgeFilesPanel == null || _knowledgeTotalSizeText == null)
        {
            return;
        }

        UiSafe.Do(_knowledgeFilesPanel, () =>
        {
            _knowledgeFilesPanel.Children.Clear();
            UiSafe.Do(_knowledgeTotalSizeText,
                () => _knowledgeTotalSizeText.Text =
                    FormatFileSize((response?.TotalSizeBytes ?? 0L) + GetDeferredKnowledgeTotalSizeBytes()));

            if (response?.Files == null || response.Files.Count == 0)
            {
                RenderDeferredKnowledgeFiles();
                if (_knowledgeFilesPanel.Children.Count > 0)
                {
                    return;
                }

                var emptyText = new TextBlock
                {
                    Text = Tr("knowledge_files_empty"),
                    FontStyle = FontStyle.Italic,
                    Foreground = ApplicationThemeService.SecondaryTextBrush,
                    Margin = new Thickness(0, 5)
                };
                _knowledgeFilesPanel.Children.Add(emptyText);
                // The empty text is shown only when no deferred files were rendered either.
                return;
            }

            foreach (var file in response.Files)
            {
                var fileView = CreateFileListItem(file);
                _knowledgeFilesPanel.Children.Add(fileView.Container);
            }

            // Deferred files are listed after the server files.
            RenderDeferredKnowledgeFiles();
        });
    }

    private void UpdateKnowledgeUploadButtonState()
    {
        UiSafe.Do(_knowledgeUploadButton, () =>
        {
            if (_knowledgeUploadButton != null)
            {
                // The button is enabled only with no upload running and at least one request left;
                // a count of 0 disables it even when idle.
                _knowledgeUploadButton.IsEnabled = !_knowledgeUploadInProgress && _remainingKnowledgeRequests > 0;
            }
        });
    }

    private string GetKnowledgeUploadErrorMessage(KnowledgeUploadResponse response)
    {
        // Error text from the server wins, then a general processing message when there is no
        // status code, and only then a message formatted with the numeric status.
        if (!string.IsNullOrWhiteSpace(response?.Error))
        {
            return response.Error;
        }

        if (response == null || !response.StatusCode.HasValue)
        {
            return Tr("knowledge_processing_error");
        }

        return Tf("knowledge_server_error_status", response.StatusCode.Value);
    }
}
