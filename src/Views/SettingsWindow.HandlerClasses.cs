/*
 * Small helper classes nested in the settings window. Each holds the window (`owner`) and some
 * controls in public fields and exposes methods that serve as event handlers or UI refreshers. The
 * methods use those fields without null checks, so whoever creates an instance must assign them
 * before wiring it up. The helpers either rebuild part of the UI from data, such as the
 * knowledge-file list, or write control values straight into `owner._config`. The teleprompter and
 * slider helpers save on every change, and the hotkey editor records gestures into a draft action
 * that it mutates in place.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using AvaloniaEdit.Document;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using Path = Avalonia.Controls.Shapes.Path;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    private sealed partial class KnowledgeFilesUpdater {
        /// <summary>
        /// Result to render. ShowKnowledgeFiles does nothing while this is null or its Success flag
        /// is false.
        /// </summary>
        public KnowledgeFilesResponse? response;
        public SettingsWindow owner;

        /// <summary>
        /// Rebuilds the whole list from `response` on every call: one bordered three-column row per
        /// file, plus a usage summary line.
        /// </summary>
        internal void ShowKnowledgeFiles()
        {
            // The check comes before the Clear below, so a missing or failed response leaves the
            // previously shown list on screen.
            if (response == null || !response.Success)
            {
                return;
            }

            // Clearing first keeps repeated calls from stacking duplicate rows.
            owner._knowledgeFilesPanel.Children.Clear();
            if (response.TotalSizeBytes > 0 || response.Files.Count > 0)
            {
                // Example: 26214400 bytes used of 104857600 gives 26214400 * 100 / 104857600 = 25,
                // shown as "25.0". A zero maximum yields 0 instead of the Infinity or NaN that
                // double division would produce.
                double usagePercent = response.MaxSizeBytes > 0
                    ? response.TotalSizeBytes * 100d / response.MaxSizeBytes
                    : 0d;
                owner._knowledgeTotalSizeText.Text = Tf(
                    "knowledge_used_size",
                    FormatMegabytes(response.TotalSizeBytes),
                    FormatMegabytes(response.MaxSizeBytes),
                    usagePercent.ToString("F1", CultureInfo.InvariantCulture));
                owner._knowledgeTotalSizeText.IsVisible = true;
            }
            else
            {
                // With no stored bytes and no files, the summary is blanked and hidden rather than
                // showing zero usage.
                owner._knowledgeTotalSizeText.Text = string.Empty;
                owner._knowledgeTotalSizeText.IsVisible = false;
            }

            foreach (KnowledgeFileInfo file in response.Files)
            {
                // The file name takes the remaining width and wraps, while the size and delete
                // button columns size to their content.
                var fileGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto")
                };

                var filename = new TextBlock
                {
                    Text = file.Filename,
                    FontWeight = FontWeight.Bold,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center
                };
                fileGrid.Children.Add(filename);

                var size = new TextBlock
                {
                    Text = $"{FormatMegabytes(file.DataSizeBytes)} {Tr("mb")}",
                    Foreground = Brushes.Gray,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(10, 0, 0, 0)
                };
                Grid.SetColumn(size, 1);
                fileGrid.Children.Add(size);

                var btnDelete = new Button
                {
                    Content = new Path
                    {
                        Classes = { "header-path-icon" },
                        Data = Geometry.Parse(HotkeyClearPathData)
                    },
                    Width = 20,
                    Height = 20,
                    Padding = new Thickness(0),
                    Margin = new Thickness(5, 0, 0, 0),
                    Tag = file.Id
                };
                // Each foreach iteration has its own `file` variable, so every button's lambda
                // deletes the file of its own row.
                btnDelete.Click += async (_, _) => await owner.DeleteKnowledgeFileAsync(file.Id);
                Grid.SetColumn(btnDelete, 2);
                fileGrid.Children.Add(btnDelete);

                // Rows are separated by a 5-pixel bottom margin inside a light-gray 1-pixel
                // border.
                var border = new Border
                {
                    BorderBrush = new SolidColorBrush(Color.Parse("#CCCCCC")),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(3),
                    Margin = new Thickness(0, 0, 0, 5),
                    Child = fileGrid
                };

                owner._knowledgeFilesPanel.Children.Add(border);
            }
        }
    }

    private sealed partial class SessionHistoryHandlers {
        public SettingsWindow owner;
        public Button historyButton;

        /// <summary>
        /// The assignment expression both sets the button content and returns it.
        /// </summary>
        internal object UpdateHistoryButtonText() => historyButton.Content = T("Открыть историю");

        /// <summary>
        /// Event handlers must return void, hence async void. The handler only awaits the owner's
        /// history opening.
        /// </summary>
        internal async void OnHistoryButtonClick(
            object sender,
            RoutedEventArgs e)
        {
            await owner.OpenSessionHistoryAsync();
        }
    }

    private sealed partial class ScreenshotFolderHandlers {
        public SelectableTextBlock folderPath;
        public Button openFolderButton;
        public SettingsWindow owner;

        /// <summary>
        /// Refreshes the label from ScreenshotFileStore.DirectoryPath and returns the assigned
        /// text.
        /// </summary>
        internal string UpdateFolderPathText() => folderPath.Text = ScreenshotFileStore.DirectoryPath;

        internal object UpdateOpenFolderButtonText() => openFolderButton.Content = Tr("open_folder");

        internal async void OnOpenFolderClick(
            object sender,
            RoutedEventArgs e)
        {
            // CreateDirectory makes the folder if it is absent and returns its info. With
            // UseShellExecute the OS shell opens the directory path. The returned process is
            // disposed at once without waiting.
            try
            {
                using Process? process = Process.Start(
                    new ProcessStartInfo(Directory.CreateDirectory(ScreenshotFileStore.DirectoryPath).FullName)
                    {
                        UseShellExecute = true
                    });
            }
            catch (Exception ex)
            {
                // Any failure, including a missing shell association, is logged and then reported
                // to the user in a message box.
                LogHelper.Log("Could not open the screenshots folder.", ex);
                await owner.ShowMessageAsync(
                    Tr("error_title"),
                    Tr("error_open_folder"));
            }
        }
    }

    private sealed class SttSettingsHandlers {
        public SettingsWindow owner;
        public IReadOnlyList<Option> sttOptions;

        /// <summary>
        /// The stored SttModel, with MULTI_LANG_STREAM as both the read default and the fallback
        /// argument, chooses the initial selection among `sttOptions`.
        /// </summary>
        internal void BindSttModelOptions()
        {
            owner._sttModelCombo.ItemsSource = sttOptions;
            owner._sttModelCombo.SelectedItem = SelectExistingOption(sttOptions, owner._config.GetString("SttModel", "MULTI_LANG_STREAM"), "MULTI_LANG_STREAM");
        }

        /// <summary>
        /// A model change affects both the model-specific controls and the speaker-priority
        /// controls, whereas a mode change only affects the former.
        /// </summary>
        internal void OnSttModelSelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            owner.UpdateSttModelVisibility();
            owner.UpdateSpeakerPriorityVisibility();
        }

        internal void OnSttModeSelectionChanged(
            object sender,
            SelectionChangedEventArgs e) => owner.UpdateSttModelVisibility();

        internal void OnSilenceTextChanged(
            object sender,
            TextChangedEventArgs e) => owner.ClampSilenceTextBox();

        /// <summary>
        /// The controls are read through `?.`, so an absent combo or text box falls back to a
        /// default instead of throwing. The mode is written only when the model is MULTI_LANG in
        /// any letter case, but period and silence are written every time. The method always
        /// returns null.
        /// </summary>
        internal string SaveSttSettings()
        {
            string selectedSttModel = (owner._sttModelCombo?.SelectedItem as Option)?.Value ?? "MULTI_LANG_STREAM";
            owner._config.SetString("SttModel", selectedSttModel);
            if (string.Equals(selectedSttModel, "MULTI_LANG", StringComparison.OrdinalIgnoreCase))
            {
                owner._config.SetString(
                    "MULTILANG_MODEL_MODE",
                    (owner._sttModeCombo?.SelectedItem as Option)?.Value ?? "BY_PERIOD");
            }

            // Period example: "45" is stored as 30, "5" as 10, and "20" stays 20. Text that
            // ParseInt cannot use falls back to the currently stored value or 12.
            int period = ParseInt(
                owner._sttPeriodTextBox?.Text,
                owner._config.GetInt("MULTILANG_MODEL_PERIOD_SEC", 12));
            owner._config.SetInt(
                "MULTILANG_MODEL_PERIOD_SEC",
                Math.Clamp(period, 10, 30));

            // Silence has only a lower bound: "300" is stored as 500, while "2000" is kept.
            int silenceMsec = ParseInt(
                owner._sttSilenceTextBox?.Text,
                owner._config.GetInt("MULTILANG_MODEL_SILENCE_MSEC", 600));
            owner._config.SetInt(
                "MULTILANG_MODEL_SILENCE_MSEC",
                Math.Max(500, silenceMsec));
            return null;
        }
    }

    /// <summary>
    /// Teleprompter settings are saved the moment a control changes. Opacity, font size and speed
    /// are also pushed to TeleprompterManager for immediate effect, while the initial pause is only
    /// saved.
    /// </summary>
    private sealed class TeleprompterHandlers {
        public SettingsWindow owner;
        public TextBlock showHint;
        public CheckBox enableCheckBox;
        public StackPanel settingsPanel;
        public CheckBox hideCodeCheckBox;
        public Slider opacitySlider;
        public Slider fontSizeSlider;
        public Slider speedSlider;
        public Slider initialPauseSlider;

        internal void OnPreviewClick(
            object? sender,
            RoutedEventArgs e) => owner.ShowTeleprompterPreview();

        internal void OnShowHintClick(
            object? sender,
            RoutedEventArgs e) => UiSafe.Do(showHint, () => showHint.IsVisible = true);

        /// <summary>
        /// An indeterminate (null) check state counts as off. A disabled panel is dimmed to half
        /// opacity as well as made non-interactive.
        /// </summary>
        internal void UpdateSettingsPanelState()
        {
            bool enabled = enableCheckBox.IsChecked == true;
            settingsPanel.IsEnabled = enabled;
            settingsPanel.Opacity = enabled ? 1 : 0.5;
        }

        internal void OnEnableChanged(
            object? sender,
            RoutedEventArgs e)
        {
            // The flag is persisted before the panel state is refreshed from the same check box.
            owner.SaveTeleprompterBool("TelePrompterEnabled", enableCheckBox.IsChecked == true);
            UpdateSettingsPanelState();
        }

        internal void OnHideCodeChanged(
            object? sender,
            RoutedEventArgs e) => owner.SaveTeleprompterBool("TelePrompterHideCode", hideCodeCheckBox.IsChecked == true);

        internal void OnOpacityChanged(
            object? sender,
            RangeBaseValueChangedEventArgs e)
        {
            // Rounded to three places, for example 0.87654 becomes 0.877, so the saved value and
            // the applied value are identical.
            double opacity = Math.Round(opacitySlider.Value, 3);
            owner.SaveTeleprompterDouble("TelePrompterWindowOpacity", opacity);
            TeleprompterManager.UpdateOpacity(opacity);
        }

        internal void OnFontSizeChanged(
            object? sender,
            RangeBaseValueChangedEventArgs e)
        {
            // Math.Round uses banker's rounding by default, so 17.6 becomes 18 but 16.5 becomes
            // 16. The speed slider below rounds the same way.
            int fontSize = (int)Math.Round(fontSizeSlider.Value);
            owner.SaveTeleprompterInt("TelePrompterFontSize", fontSize);
            TeleprompterManager.UpdateFontSize(fontSize);
        }

        internal void OnSpeedChanged(
            object? sender,
            RangeBaseValueChangedEventArgs e)
        {
            int speed = (int)Math.Round(speedSlider.Value);
            owner.SaveTeleprompterInt("TelePrompterScrollSpeed", speed);
            TeleprompterManager.UpdateScrollSpeed(speed);
        }

        /// <summary>
        /// Unlike the other sliders, the pause is only persisted, rounded to three places, and not
        /// forwarded to a running teleprompter.
        /// </summary>
        internal void OnInitialPauseChanged(
            object? sender,
            RangeBaseValueChangedEventArgs e) => owner.SaveTeleprompterDouble(
                 "TelePrompterInitialPause",
                 Math.Round(initialPauseSlider.Value, 3));
    }

    private sealed class CollapsibleSectionHandlers {
        public Border contentHost;
        public Path chevron;

        /// <summary>
        /// The new state is computed once from the content so that the content visibility and the
        /// chevron stay in step: the down chevron shows when open, the right chevron when closed.
        /// </summary>
        internal void OnHeaderClick(
            object? sender,
            RoutedEventArgs e)
        {
            bool isVisible = !contentHost.IsVisible;
            UiSafe.Do(contentHost, () => contentHost.IsVisible = isVisible);
            UiSafe.Do(chevron, () => chevron.Data = Geometry.Parse(isVisible ? ChevronDownPathData : ChevronRightPathData));
        }
    }

    private sealed partial class IconButtonUpdater {
        public string pathData;
        public Button button;

        /// <summary>
        /// Re-parses `pathData` on each call and only replaces the geometry when the button content
        /// is a Path. Any other content is left as is.
        /// </summary>
        internal void UpdateIcon()
        {
            if (button.Content is Path path)
            {
                path.Data = Geometry.Parse(pathData);
            }
        }
    }

    /// <summary>
    /// Binds one slider to one config key. `percent` and `saveAsInt` control display and storage,
    /// and `saveOnChange` decides whether each movement is written immediately.
    /// </summary>
    private sealed class SliderBinding {
        public bool percent;
        public Slider slider;
        public bool saveAsInt;
        public TextBlock valueText;
        public SettingsWindow owner;
        public string key;
        public bool saveOnChange;

        internal void UpdateValueText()
        {
            // `percent` wins over `saveAsInt`. Examples: 0.456 shows "46%", 12.5 with saveAsInt
            // shows "12" (banker's rounding), and 1.2345 otherwise shows "1.23" with an invariant
            // decimal point.
            string formattedValue = percent
                ? $"{Math.Round(slider.Value * 100):0}%"
                : saveAsInt
                    ? $"{Math.Round(slider.Value):0}"
                    : slider.Value.ToString("0.##", CultureInfo.InvariantCulture);
            UiSafe.Do(valueText, () => valueText.Text = formattedValue);
        }

        /// <summary>
        /// Integers are stored rounded to whole numbers and doubles rounded to three places,
        /// independent of how the value is displayed.
        /// </summary>
        internal void SaveValue()
        {
            if (saveAsInt)
            {
                owner._config.SetInt(key, (int)Math.Round(slider.Value));
            }
            else
            {
                owner._config.SetDouble(key, Math.Round(slider.Value, 3));
            }
        }

        /// <summary>
        /// The text always follows the slider, but nothing is saved unless `saveOnChange` is set.
        /// When it is, the rounded value goes to config first, then the raw value is passed to the
        /// owner.
        /// </summary>
        internal void OnValueChanged(
            object? sender,
            RangeBaseValueChangedEventArgs e)
        {
            UpdateValueText();
            if (!saveOnChange)
            {
                return;
            }

            SaveValue();
            owner.SaveSliderValueOnChange(key, slider.Value, saveAsInt);
        }
    }

    private sealed class LabelUpdater {
        public TextBlock labelBlock;
        public string label;

        internal string UpdateLabelText() => labelBlock.Text = T(label);
    }

    /// <summary>
    /// Edits `draftAction` in place from key presses, mouse presses or typed text. A keyboard
    /// gesture and a mouse gesture are mutually exclusive: committing one empties the other. A
    /// gesture already used in `actions` is rejected with a status message, and the box reverts to
    /// the draft, which stays unchanged.
    /// </summary>
    private sealed class AiModelHotkeyEditor {
        public TextBox gestureText;
        public HotkeyActionConfig draftAction;
        public IReadOnlyList<HotkeyActionConfig> actions;
        public TextBlock statusText;
        public Func<string> currentActionId;

        internal void UpdateGestureText()
        {
            gestureText.Text = GetHotkeyText(draftAction);
            gestureText.Watermark = Tr("hotkeys_toggle_hotkey_short");
        }

        internal void OnGestureKeyDown(
            object sender,
            KeyEventArgs e)
        {
            // Backspace and Delete clear the hotkey instead of being recorded as a gesture.
            if (e.Key is Key.Back or Key.Delete)
            {
                ClearDraftAiModelHotkey(draftAction, gestureText);
                e.Handled = true;
                return;
            }

            string gesture = FormatKeyGesture(e);
            // When no gesture can be formatted, the event is left unhandled, so the key reaches
            // the text box normally.
            if (string.IsNullOrWhiteSpace(gesture))
            {
                return;
            }

            if (TryFindAiModelHotkeyDuplicate(actions, gesture, out HotkeyActionConfig? duplicate))
            {
                ShowAiModelHotkeyMessage(statusText, FormatHotkeyDuplicateMessage(gesture, duplicate!), true);
                RestoreHotkeyTextBox(gestureText, draftAction);
                e.Handled = true;
                return;
            }

            // The id is read through the callback at commit time, so it reflects the action
            // selected at that moment rather than when the editor was built.
            draftAction.Id = currentActionId();
            draftAction.Gesture = gesture;
            draftAction.MouseGesture = string.Empty;
            UiSafe.Do(gestureText, () => gestureText.Text = gesture);
            // Marking the event handled keeps the text box from also inserting the pressed key.
            e.Handled = true;
        }

        internal void OnGesturePointerPressed(
            object sender,
            PointerPressedEventArgs e)
        {
            // Mirrors the keyboard path, except that the gesture is stored as a mouse gesture and
            // the keyboard gesture is cleared.
            string gesture = FormatMouseGesture(e, gestureText);
            if (string.IsNullOrWhiteSpace(gesture))
            {
                return;
            }

            if (TryFindAiModelHotkeyDuplicate(actions, gesture, out HotkeyActionConfig? duplicate))
            {
                ShowAiModelHotkeyMessage(statusText, FormatHotkeyDuplicateMessage(gesture, duplicate!), true);
                RestoreHotkeyTextBox(gestureText, draftAction);
                e.Handled = true;
                return;
            }

            draftAction.Id = currentActionId();
            draftAction.Gesture = string.Empty;
            draftAction.MouseGesture = gesture;
            UiSafe.Do(gestureText, () => gestureText.Text = gesture);
            e.Handled = true;
        }

        internal void OnGestureLostFocus(
            object? sender,
            RoutedEventArgs e)
        {
            // Typed text is committed only when focus leaves. Surrounding spaces are trimmed, and
            // blank text clears the hotkey, just like Backspace does.
            string enteredGesture = (gestureText.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(enteredGesture))
            {
                ClearDraftAiModelHotkey(draftAction, gestureText);
                return;
            }
            if (TryFindAiModelHotkeyDuplicate(actions, enteredGesture, out HotkeyActionConfig? duplicate))
            {
                ShowAiModelHotkeyMessage(statusText, FormatHotkeyDuplicateMessage(enteredGesture, duplicate!), true);
                RestoreHotkeyTextBox(gestureText, draftAction);
                return;
            }

            // The box still shows the recorded mouse gesture, so there is nothing new to commit.
            if (!string.IsNullOrEmpty(draftAction.MouseGesture)
                && string.Equals(enteredGesture, draftAction.MouseGesture, StringComparison.Ordinal))
            {
                return;
            }

            // Anything else typed is taken as a keyboard gesture, which replaces any recorded
            // mouse gesture.
            draftAction.Id = currentActionId();
            draftAction.Gesture = enteredGesture;
            draftAction.MouseGesture = string.Empty;
        }
    }

    /// <summary>
    /// Predicates over captured values. Both compare ignoring case, so "Model-A" matches "model-a".
    /// `selected` must be non-null before IsSelectedModel runs.
    /// </summary>
    private sealed class FirstModelMatcher {
        public SettingsWindow.Option selected;
        public string current;

        internal bool IsSelectedModel(AiModelDto x) => string.Equals(x.AiModel, selected.Value, StringComparison.OrdinalIgnoreCase);

        internal bool IsCurrentValue(string x) => string.Equals(x, current, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class SecondModelMatcher {
        public SettingsWindow.Option selected;
        public string current;

        internal bool IsSelectedModel(AiModelDto x) => string.Equals(x.AiModel, selected.Value, StringComparison.OrdinalIgnoreCase);

        internal bool IsCurrentValue(string x) => string.Equals(x, current, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches a model against one option and an effort value against another, both ignoring case.
    /// </summary>
    private sealed class ModelEffortMatcher {
        public SettingsWindow.Option selectedModel;
        public SettingsWindow.Option selected;

        internal bool IsSelectedModel(AiModelDto x) => string.Equals(x.AiModel, selectedModel.Value, StringComparison.OrdinalIgnoreCase);

        internal bool IsSelectedValue(string x) => string.Equals(x, selected.Value, StringComparison.OrdinalIgnoreCase);
    }

    private sealed class WarningVisibilityUpdater {
        public SettingsWindow owner;
        public bool isVisible;

        /// <summary>
        /// Sets the owner's unsupported-model warning visibility to the captured flag and returns
        /// it.
        /// </summary>
        internal bool ApplyVisibility() => owner._unsupportedShotModelWarningText.IsVisible = isVisible;
    }

    private sealed partial class AiModelHotkeyRowUpdater {
        public TextBlock modelText;
        public AiModelHotkeyRow row;
        public TextBlock effortText;
        public TextBlock hotkeyText;
        public List<HotkeyActionConfig> actions;
        public SettingsWindow owner;
        public TextBlock statusText;
        public Panel rows;
        public ComboBox modelCombo;

        /// <summary>
        /// Copies the row's selected model name into the text block and returns the text now shown.
        /// </summary>
        internal string UpdateModelText()
        {
            modelText.Text = row.Selection.AiModel;
            return modelText.Text;
        }
    }
}
