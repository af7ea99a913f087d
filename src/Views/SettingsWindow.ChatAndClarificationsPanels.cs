/*
 * Builds the chat and clarifications sections of the settings window and ties their controls to
 * `_config`. The chat panel turns two combo boxes into three config values: the display direction,
 * plus a scroll target that is either the "END" marker (stored as `AutoScrollToEnd`) or a numeric
 * ratio (stored as `ScreenCenterRatio`). The clarifications panel loads the list through
 * `RuntimeConfiguration` and keeps the matching hotkey actions in sync with it. It also validates
 * and adds new entries with an optional hotkey, and rebuilds the row list after each change.
 * Neither panel writes its settings while the user edits; both hand callbacks to `Register` or
 * `_saveActions` that write them to `_config`.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Layout;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Generic;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    private Control BuildChatPanel()
    {
        var panel = Section("Настройки чата");
        var content = Vertical();
        content.Children.Add(SectionTitle("Отображение новых сообщений с ответом", 14));

        var directionOptions = new[]
        {
            new Option("FROM_DOWN", "Снизу"),
            new Option("FROM_TOP", "Сверху")
        };
        _chatDirectionCombo = new ComboBox
        {
            ItemsSource = directionOptions,
            SelectedItem = SelectExistingOption(directionOptions, _config.GetString("ChatDisplayDirection", "FROM_DOWN"), "FROM_DOWN"),
            Width = 220,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The handler is attached after `SelectedItem` is set in the initializer, so it does not
        // run for that first selection.
        _chatDirectionCombo.SelectionChanged += (_, _) => UpdateChatSettingsVisibility();
        content.Children.Add(LabeledControl("Тип отображения:", _chatDirectionCombo, 180));

        // The values here are read back by `SaveChatDisplaySettings`: "END" is a marker, and any
        // other value must parse as an invariant-culture double, or saving skips the scroll
        // settings.
        var shiftOptions = new[]
        {
            new Option("0.5", Tr("chat_middle")),
            new Option("0.1", Tr("chat_top")),
            new Option("END", "Конца сообщения")
        };
        _chatShiftCombo = new ComboBox
        {
            ItemsSource = shiftOptions,
            SelectedItem = SelectExistingOption(shiftOptions, GetInitialChatShiftValue(), "0.1"),
            Width = 220,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _chatShiftPanel = LabeledControl("Скроллить сообщение до:", _chatShiftCombo, 180);
        content.Children.Add(_chatShiftPanel);
        _chatFromTopHintText = Hint("Во время показа сообщения история исчезнет, но появится кнопка для возврата истории.");
        content.Children.Add(_chatFromTopHintText);
        content.Children.Add(Divider());
        AddCheckBox(content, "ShowAskedQuestionsWindow", "Показывать окно заданных вопросов", false);
        // `SaveChatDisplaySettings` reads `_chatDirectionCombo` and `_chatShiftCombo`, so it is
        // registered only after both exist.
        Register(SaveChatDisplaySettings);
        // Called once by hand because `SelectionChanged` has not fired yet, so the shift row and
        // hint match the loaded direction from the start.
        UpdateChatSettingsVisibility();

        panel.Children.Add(Frame(content));
        return panel;
    }

    /// <summary>
    /// Maps the two stored scroll settings onto one combo value. `AutoScrollToEnd` wins over any
    /// ratio. Otherwise the ratio is matched within 0.01, so 0.505 gives "0.5". A value matching
    /// neither, such as 0.3, also gives "0.1", so the `0.1` branch and the final return give the
    /// same result.
    /// </summary>
    private string GetInitialChatShiftValue()
    {
        var autoScrollToEnd = _config.GetBool("AutoScrollToEnd", false);
        if (autoScrollToEnd)
        {
            return "END";
        }

        var ratio = _config.GetDouble("ScreenCenterRatio", 0.5);
        if (Math.Abs(ratio - 0.5) < 0.01)
        {
            return "0.5";
        }

        if (Math.Abs(ratio - 0.1) < 0.01)
        {
            return "0.1";
        }

        return "0.1";
    }

    /// <summary>
    /// The null checks let this run before the controls exist. A missing selection counts as
    /// "FROM_DOWN", and the comparison ignores case.
    /// </summary>
    private void UpdateChatSettingsVisibility()
    {
        var direction = (_chatDirectionCombo?.SelectedItem as Option)?.Value ?? "FROM_DOWN";
        var isFromDown = string.Equals(direction, "FROM_DOWN", StringComparison.OrdinalIgnoreCase);
        if (_chatShiftPanel != null)
        {
            // The scroll-target row is shown only for bottom-up display; the hint below is shown
            // only in the other case, so exactly one of them is visible.
            UiSafe.Do(_chatShiftPanel, () => _chatShiftPanel.IsVisible = isFromDown);
        }

        if (_chatFromTopHintText != null)
        {
            UiSafe.Do(_chatFromTopHintText, () => _chatFromTopHintText.IsVisible = !isFromDown);
        }
    }

    /// <summary>
    /// The direction is always written. For "END" only `AutoScrollToEnd` is set, and the old
    /// `ScreenCenterRatio` stays as it was. For a ratio, both keys are written.
    /// </summary>
    private void SaveChatDisplaySettings()
    {
        var direction = (_chatDirectionCombo?.SelectedItem as Option)?.Value ?? "FROM_DOWN";
        _config.SetString("ChatDisplayDirection", direction);

        var shift = (_chatShiftCombo?.SelectedItem as Option)?.Value ?? "0.1";
        if (string.Equals(shift, "END", StringComparison.OrdinalIgnoreCase))
        {
            _config.SetBool("AutoScrollToEnd", true);
            return;
        }

        // If the value does not parse, neither `AutoScrollToEnd` nor `ScreenCenterRatio` is
        // changed.
        if (double.TryParse(shift, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var ratio))
        {
            _config.SetBool("AutoScrollToEnd", false);
            _config.SetDouble("ScreenCenterRatio", ratio);
        }
    }

    private Control BuildClarificationsPanel()
    {
        // `_answerClarifications` is the in-memory list that the add button and the rows change;
        // it reaches config only through the save action registered at the end.
        _answerClarifications = RuntimeConfiguration.LoadAnswerClarifications(_config);
        var hotkeyActions = GetHotkeyActions();
        // Syncs before any hotkey box is built, so every loaded clarification has its hotkey
        // action in `hotkeyActions` when duplicates are checked.
        SyncClarificationHotkeyActions(hotkeyActions);

        var panel = Vertical();
        var title = new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 10),
            FontSize = 16,
            FontWeight = FontWeight.Bold
        };
        UiSafe.Do(title, () => title.Text = Tr("nav_clarifications"));
        panel.Children.Add(title);

        var settingsContent = Vertical();
        var showButtonsCheckBox = new CheckBox
        {
            IsChecked = _config.GetBool("AnswerClarificationsEnabled", true),
            Margin = new Thickness(0, 0, 0, 8)
        };
        UiSafe.Do<object>(showButtonsCheckBox, () => showButtonsCheckBox.Content = T("Показывать кнопки уточнений в окне программы"));
        settingsContent.Children.Add(showButtonsCheckBox);

        AddSlider(
            settingsContent,
            "AnswerClarificationsOpacity",
            "Прозрачность кнопок:",
            0.5,
            0.05,
            1.0,
            0.05,
            false,
            false,
            false,
            210,
            220,
            56,
            8,
            0,
            false);

        // The placement is normalized and written back first, so the value stored under this key
        // is already in normalized form when `AddCombo` is called with it.
        _config.SetString(
            "AnswerClarificationsPlacement",
            RuntimeConfiguration.NormalizeAnswerClarificationsPlacement(_config.GetString("AnswerClarificationsPlacement", "Center")));
        AddCombo(
            settingsContent,
            "AnswerClarificationsPlacement",
            "Позиция блока:",
            BuildAnswerClarificationPlacementOptions(),
            "Center",
            210,
            130,
            false,
            false);
        panel.Children.Add(Frame(settingsContent));

        var listContent = Vertical();
        var statusText = new TextBlock
        {
            MinHeight = 20,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };

        // These `MaxLength` limits (15 and 100) match the length checks in the add handler, so
        // typed input can only fail those checks on the low side or through whitespace.
        var titleTextBox = new TextBox
        {
            Width = 130,
            MaxLength = 15,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        UiSafe.Do(titleTextBox, () => titleTextBox.Watermark = T("Название"));
        var promptTextBox = new TextBox
        {
            Width = 240,
            MaxLength = 100,
            Margin = new Thickness(8, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        UiSafe.Do(promptTextBox, () => promptTextBox.Watermark = T("Текст запроса"));
        // The draft action holds the gesture typed before any clarification exists. On add it is
        // copied to the real action and then cleared.
        var draftHotkeyAction = new HotkeyActionConfig
        {
            Category = "Уточнения",
            DisplayName = AnswerClarificationHotkeyActions.CreateDisplayName(string.Empty)
        };
        // The draft is given the full `hotkeyActions` list, and the add handler below checks the
        // gesture against it for duplicates.
        var hotkeyTextBox = CreateHotkeyTextBox(draftHotkeyAction, hotkeyActions, 118, 28, false);
        hotkeyTextBox.Margin = new Thickness(8, 0, 0, 0);
        var addButton = new Button
        {
            Width = 32,
            Height = 28,
            Margin = new Thickness(8, 0, 0, 0)
        };
        UiSafe.Do<object>(addButton, () => addButton.Content = "+");

        // Four columns by two rows: labels for title, prompt and hotkey sit in row 0, their inputs
        // in row 1, and the "+" button takes column 3 of row 1.
        var addGrid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 8),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        var titleLabel = new TextBlock
        {
            Margin = new Thickness(0, 0, 0, 4),
            FontWeight = FontWeight.Bold
        };
        UiSafe.Do(titleLabel, () => titleLabel.Text = T("Название"));
        addGrid.Children.Add(titleLabel);
        var promptLabel = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 4),
            FontWeight = FontWeight.Bold
        };
        UiSafe.Do(promptLabel, () => promptLabel.Text = T("Текст запроса"));
        Grid.SetColumn(promptLabel, 1);
        addGrid.Children.Add(promptLabel);
        var hotkeyLabel = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 4),
            FontWeight = FontWeight.Bold
        };
        UiSafe.Do(hotkeyLabel, () => hotkeyLabel.Text = T("Горячая клавиша"));
        Grid.SetColumn(hotkeyLabel, 2);
        addGrid.Children.Add(hotkeyLabel);
        Grid.SetRow(titleTextBox, 1);
        addGrid.Children.Add(titleTextBox);
        Grid.SetColumn(promptTextBox, 1);
        Grid.SetRow(promptTextBox, 1);
        addGrid.Children.Add(promptTextBox);
        Grid.SetColumn(hotkeyTextBox, 2);
        Grid.SetRow(hotkeyTextBox, 1);
        addGrid.Children.Add(hotkeyTextBox);
        Grid.SetColumn(addButton, 3);
        Grid.SetRow(addButton, 1);
        addGrid.Children.Add(addButton);

        var listTitle = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 8),
            FontWeight = FontWeight.Bold
        };
        UiSafe.Do(listTitle, () => listTitle.Text = T("Список уточнений"));

        var rows = Vertical();
        // Fills the list once at build time; the add handler calls it again after each successful
        // add.
        RefreshClarificationRows(rows, statusText, hotkeyActions);

        addButton.Click += (_, _) =>
        {
            // The title is trimmed before the check, so "  ab  " counts as 2 characters and is
            // rejected.
            var clarificationTitle = (titleTextBox.Text ?? string.Empty).Trim();
            if (clarificationTitle.Length < 3 || clarificationTitle.Length > 15)
            {
                ShowClarificationStatus(statusText, T("Название должно быть от 3 до 15 символов"), true);
                return;
            }

            var promptText = (promptTextBox.Text ?? string.Empty).Trim();
            // A prompt of only spaces trims to empty and is rejected; the upper limit of 100
            // matches the box's `MaxLength`.
            if (string.IsNullOrWhiteSpace(promptText) || promptText.Length > 100)
            {
                ShowClarificationStatus(statusText, T("Текст запроса должен быть от 1 до 100 символов"), true);
                return;
            }

            var gesture = GetHotkeyText(draftHotkeyAction);
            // An empty gesture skips the duplicate check, so a clarification can be added with no
            // hotkey. On a duplicate, nothing is added, and the hotkey box is restored from the
            // draft.
            if (!string.IsNullOrWhiteSpace(gesture) && TryFindDuplicateHotkey(hotkeyActions, draftHotkeyAction, gesture, out var duplicate))
            {
                ShowClarificationStatus(statusText, FormatHotkeyDuplicateMessage(gesture, duplicate), true);
                RestoreHotkeyTextBox(hotkeyTextBox, draftHotkeyAction);
                return;
            }

            var clarification = new AnswerClarificationModel
            {
                Title = clarificationTitle,
                PromptText = promptText
            };
            clarification.Normalize();
            // `Normalize` runs before the entry joins the list, so the list only holds normalized
            // entries.
            _answerClarifications.Add(clarification);

            // The entry must already be in `_answerClarifications` here. The draft's keyboard and
            // mouse gestures are copied trimmed, and listeners are notified only when the new
            // action really has a hotkey.
            var clarificationHotkeyAction = GetOrAddClarificationHotkeyAction(clarification, hotkeyActions);
            clarificationHotkeyAction.Gesture = draftHotkeyAction.Gesture.Trim();
            clarificationHotkeyAction.MouseGesture = draftHotkeyAction.MouseGesture.Trim();
            if (!string.IsNullOrWhiteSpace(GetHotkeyText(clarificationHotkeyAction)))
            {
                NotifyHotkeysChanged(hotkeyActions);
            }

            UiSafe.Do(titleTextBox, () => titleTextBox.Text = string.Empty);
            UiSafe.Do(promptTextBox, () => promptTextBox.Text = string.Empty);
            // Resets the draft and its text box, so the next add starts with no hotkey and is not
            // flagged as a duplicate of the one just saved.
            ClearHotkeyAction(draftHotkeyAction, hotkeyTextBox, hotkeyActions);
            // The rows are rebuilt from the updated list, so the new entry gets its index and
            // hotkey row.
            RefreshClarificationRows(rows, statusText, hotkeyActions);
            ShowClarificationStatus(statusText, T("Уточнение добавлено"), false);
        };

        listContent.Children.Add(addGrid);
        listContent.Children.Add(statusText);
        listContent.Children.Add(listTitle);
        listContent.Children.Add(rows);
        panel.Children.Add(Frame(listContent));
        _saveActions.Add(() =>
        {
            // An unchecked or indeterminate (null) checkbox is saved as false.
            _config.SetBool("AnswerClarificationsEnabled", showButtonsCheckBox.IsChecked == true);
            SaveClarificationsToConfig();
            return null;
        });
        return panel;
    }

    /// <summary>
    /// Rebuilds the whole list from `_answerClarifications`, syncing hotkey actions first so each
    /// row finds its action. An empty list shows only a hint, with no header. `rows` and
    /// `statusText` are passed to each row, so a row's own handlers can report status and rebuild
    /// the list.
    /// </summary>
    private void RefreshClarificationRows(Panel rows, TextBlock statusText, List<HotkeyActionConfig> hotkeyActions)
    {
        SyncClarificationHotkeyActions(hotkeyActions);
        rows.Children.Clear();
        if (_answerClarifications.Count == 0)
        {
            var emptyText = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
            emptyText.Classes.Add("hint-text");
            UiSafe.Do(emptyText, () => emptyText.Text = T("Уточнения пока не добавлены"));
            rows.Children.Add(emptyText);
            return;
        }

        rows.Children.Add(BuildClarificationHeader());
        for (var index = 0; index < _answerClarifications.Count; index++)
        {
            rows.Children.Add(BuildClarificationRow(index, rows, statusText, hotkeyActions));
        }
    }

    private Grid BuildClarificationHeader()
    {
        // The fifth 32-wide column gets no header text; the order column is 64 wide and the prompt
        // column takes the rest of the width.
        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 0, 4),
            ColumnDefinitions = new ColumnDefinitions("64,130,*,150,32")
        };

        var orderText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center
        };
        UiSafe.Do(orderText, () => orderText.Text = T("Порядок"));
        grid.Children.Add(orderText);

        var title = new TextBlock
        {
            Margin = new Thickness(12, 0, 0, 0),
            FontWeight = FontWeight.Bold
        };
        UiSafe.Do(title, () => title.Text = T("Название"));
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        var prompt = new TextBlock
        {
            Margin = new Thickness(8, 0, 0, 0),
            FontWeight = FontWeight.Bold
        };
        UiSafe.Do(prompt, () => prompt.Text = T("Текст запроса"));
        Grid.SetColumn(prompt, 2);
        grid.Children.Add(prompt);

        var hotkey = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center
        };
        UiSafe.Do(hotkey, () => hotkey.Text = T("Горячая клавиша"));
        Grid.SetColumn(hotkey, 3);
        grid.Children.Add(hotkey);

        return grid;
    }
}
