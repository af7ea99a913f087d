/*
 * Wires several settings controls to the configuration and to their dialogs, and builds in code a
 * modal dialog that assigns keyboard or mouse hotkeys to an AI model and reasoning-effort pair.
 * The hotkey dialog works on two things: the action list from GetHotkeyActions and a draft
 * HotkeyActionConfig. The model and effort combo boxes keep the draft's Id current, and the hotkey
 * text box edits its gesture. The Add button passes this shared state to AddOrUpdateAiModelHotkey,
 * and RefreshAiModelHotkeyRows redraws the list of assigned hotkeys. UI text is set through
 * UiSafe.Do and translated with T, Tr or Tf. The mouse-cursor FPS field adds a validator to
 * _saveActions instead of writing the value at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow {
    /// <summary>
    /// The string passed to T already contains Const.APP_NAME, because interpolation runs before
    /// translation.
    /// </summary>
    private void ApplyWindowTakesFocusInfoText(TextBlock textBlock) {
        UiSafe.Do(textBlock, () => textBlock.Text = T(
            "Включайте, если у вас наблюдается проблема, когда при запуске некоторых программ окно " +
            $"{Const.APP_NAME} перестает реагировать на клики. Но учтите, что тогда окно {Const.APP_NAME} " +
            "будет забирать на себя фокус при работе с ним."));
    }

    /// <summary>
    /// Returns silently if any of the three controls is missing. The checkbox applies its new value
    /// at once through ApplyWindowTakesFocusLive and does not wait for the window's save.
    /// </summary>
    private void InitializeWindowTakesFocusSetting() {
        var checkBox =
            this.FindControl<CheckBox>("WindowTakesFocusCheckBox");
        var infoButton =
            this.FindControl<Button>("WindowTakesFocusInfoButton");
        var popup =
            this.FindControl<Popup>("WindowTakesFocusPopup");

        if (checkBox == null || infoButton == null || popup == null)
        {
            return;
        }

        // The stored value is loaded before the handler is attached, so this assignment does not
        // trigger ApplyWindowTakesFocusLive.
        checkBox.IsChecked = _config.GetWindowTakesFocus();
        ApplyMacOsPlatformStateVisibility();

        checkBox.IsCheckedChanged += (_, _) => {
            ApplyWindowTakesFocusLive(checkBox.IsChecked == true);
        };

        infoButton.Click += (_, _) =>
        {
            // Toggles the popup, so a second click on the info button closes it.
            UiSafe.Do(popup, () => popup.IsOpen = !popup.IsOpen);
        };
    }

    /// <summary>
    /// The three controls are fetched with the null-forgiving operator, so the method expects them
    /// to exist in the XAML.
    /// </summary>
    private void InitializeMouseCursorProtectionSetting() {
        CheckBox autoChangeMouseCursorCheckBox =
            this.FindControl<CheckBox>("AutoChangeMouseCursorCheckBox")!;
        StackPanel panel =
            this.FindControl<StackPanel>("MouseCursorProtectionPanel")!;
        TextBox fpsTextBox =
            this.FindControl<TextBox>("MouseCursorProtectionFpsTextBox")!;

        // A null IsChecked counts as unchecked, so the panel stays hidden in the indeterminate
        // state.
        void UpdateMouseCursorPanel() {
            UiSafe.Do(panel, () =>
                panel.IsVisible =
                    autoChangeMouseCursorCheckBox.IsChecked == true);
        }

        bool autoChangeMouseCursorEnabled = _config.GetAutoChangeStealthMouseCursor();

        autoChangeMouseCursorCheckBox.IsChecked = autoChangeMouseCursorEnabled;

        // This handler only changes the panel's visibility; the checked state is not written to
        // the configuration here.
        autoChangeMouseCursorCheckBox.IsCheckedChanged += (_, _) => UpdateMouseCursorPanel();

        // Runs at save time and returns an error message, or null on success. The trimmed text is
        // parsed as an invariant-culture integer and must lie in 1..30 inclusive. For example, "
        // 12 " stores 12, while "0", "31", "1.5" or an empty box return the message and store
        // nothing.
        string? SaveMouseCursorProtectionFps() {
            if (!int.TryParse(
                    fpsTextBox.Text?.Trim(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out int fps) ||
                fps < 1 ||
                fps > 30) {
                return T("FPS должен быть числом от 1 до 30");
            }

            _config.SetInt("MouseCursorProtectionMirrorFps", fps);
            return null;
        }

        // Called once by hand because IsChecked was set before the handler was attached, so the
        // panel would not yet match the loaded state.
        UpdateMouseCursorPanel();
        // Only the delegate is registered; it reads fpsTextBox when saving runs, so the text
        // filled in below is what it will see.
        _saveActions.Add(SaveMouseCursorProtectionFps);

        fpsTextBox.Text =
            _config.GetMouseCursorProtectionMirrorFps().ToString(
                CultureInfo.InvariantCulture);
    }

    private void InitializeAiModelHotkeysButton(Button button) {
        UiSafe.Do(button, () => button.Content = "Горячие клавиши для ИИ моделей");

        button.Click += async (_, _) => await ShowAiModelHotkeysWindowAsync();
    }

    /// <summary>
    /// Builds the whole hotkey dialog in code, loads the model list, and then shows it modally over
    /// this window. The method finishes when the dialog closes. The actions list and draftAction
    /// are captured by every handler, so all edits made in the dialog act on the same objects.
    /// </summary>
    private async Task ShowAiModelHotkeysWindowAsync() {
        List<HotkeyActionConfig> actions = GetHotkeyActions();
        // The draft is not in actions. Its Id comes from the combo selections and its gesture from
        // the text box, and the Add button hands it to AddOrUpdateAiModelHotkey.
        HotkeyActionConfig draftAction = new();
        // Passing actions lets the text box reject a gesture already bound to another action.
        TextBox hotkeyTextBox = CreateHotkeyTextBox(draftAction, actions);

        StackPanel assignedRows =
            new() {
                Spacing = 6
            };

        ComboBox modelCombo = new() {
            MinHeight = 34,
            Padding = new Thickness(8, 4),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        ComboBox effortCombo = new() {
            Width = 140,
            MinHeight = 34,
            Padding = new Thickness(8, 4),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        // Order matters: the effort combo is rebuilt for the new model, with an empty preferred
        // value, before the Id is recomputed. Otherwise the Id would pair the new model with the
        // previous model's effort.
        modelCombo.SelectionChanged += (_, _) => {
            ComboBoxTextFitter.FitSelectedText(modelCombo, 13);

            UpdateAiModelHotkeyEffortCombo(
                modelCombo,
                effortCombo,
                actions,
                string.Empty);

            draftAction.Id = GetSelectedAiModelHotkeyActionId(
                modelCombo,
                effortCombo);
        };

        // A change of effort leaves the model alone and only recomputes the draft's Id from both
        // selections.
        effortCombo.SelectionChanged += (_, _) => {
            ComboBoxTextFitter.FitSelectedText(effortCombo, 13);

            draftAction.Id = GetSelectedAiModelHotkeyActionId(
                modelCombo,
                effortCombo);
        };

        Button addButton = new() {
            Width = 105,
            MinHeight = 32
        };

        UiSafe.Do(addButton, () => addButton.Content = "Добавить");

        TextBlock statusText =
            new() {
                FontSize = 12
            };

        // The handler gets every piece of shared state so it can update the list, redraw the rows
        // and report problems in statusText.
        addButton.Click += (_, _) => AddOrUpdateAiModelHotkey(
            modelCombo,
            effortCombo,
            draftAction,
            hotkeyTextBox,
            actions,
            assignedRows,
            statusText);
        // Fills the list from the existing actions before the window opens. The model list is
        // loaded only later, in the call below.
        RefreshAiModelHotkeyRows(assignedRows, actions, modelCombo, statusText);

        TextBlock modelLabel =
            new() {
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 5)
            };

        UiSafe.Do(modelLabel, () => modelLabel.Text = "Модель");

        TextBlock effortLabel =
            new() {
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 5)
            };

        UiSafe.Do(effortLabel, () => effortLabel.Text = "Мышление");

        TextBlock listTitle =
            new() {
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 0, 0, 8)
            };

        UiSafe.Do(listTitle, () => listTitle.Text = "Назначенные горячие клавиши");

        Button closeButton =
            new() {
                Width = 96,
                MinHeight = 32,
                HorizontalAlignment = HorizontalAlignment.Left
            };

        UiSafe.Do(closeButton, () => closeButton.Content = "Закрыть");

        TextBlock titleText =
            new() {
                FontSize = 24,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };

        UiSafe.Do(titleText, () => titleText.Text = "Горячие клавиши для ИИ моделей");

        ProtectedWindow window = new() {
            CanResize = true,
            SizeToContent = SizeToContent.Manual,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            MinWidth = 650,
            MinHeight = 455,
            Width = 940,
            Height = 510
        };

        UiSafe.Do(window, () => window.Title = "Горячие клавиши для ИИ моделей");

        // Close gives the dialog a true result, while Cancel and Escape give false.
        closeButton.Click += (_, _) => window.Close(true);

        Button cancelButton =
            new() {
                Content = "Отмена",
                Width = 96,
                MinHeight = 32,
                HorizontalAlignment = HorizontalAlignment.Right
            };

        cancelButton.Click += (_, _) => window.Close(false);

        // Escape closes with false and is marked handled so no other handler acts on it.
        window.KeyDown += (_, e) => {
            if (e.Key != Key.Escape) {
                return;
            }

            window.Close(false);
            e.Handled = true;
        };

        // Dragging is limited to clicks outside buttons, text boxes and drop-downs. The hotkey text
        // box records mouse buttons as gestures, and a drop-down opens on the release, so a drag
        // started there would swallow that click.
        window.PointerPressed += (_, e) => {
            // FindLogicalAncestorOfType with true also tests the source itself, so a press on the
            // combo box or on any part inside it is excluded.
            if (e.GetCurrentPoint(window).Properties.IsLeftButtonPressed &&
                e.Source is not Button &&
                e.Source is not TextBox &&
                (e.Source as ILogical)?.FindLogicalAncestorOfType<ComboBox>(true) is null) {
                window.BeginMoveDrag(e);
            }
        };

        TextBlock hotkeyLabel =
            new() {
                Text = "Горячая клавиша",
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 5)
            };

        // The model column is star-sized and takes the leftover width, while effort, hotkey and
        // the button have fixed widths. Row 0 holds the labels, row 1 the inputs and row 2 the
        // status line across all four columns.
        Grid inputGrid =
            new() {
                ColumnDefinitions = new ColumnDefinitions("*,150,330,112"),
                ColumnSpacing = 12,
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto"),
                RowSpacing = 4,
                Margin = new Thickness(0, 0, 0, 12)
            };

        Grid.SetColumn(effortLabel, 1);
        Grid.SetColumn(hotkeyLabel, 2);

        Grid.SetRow(modelCombo, 1);
        Grid.SetRow(effortCombo, 1);
        Grid.SetColumn(effortCombo, 1);
        Grid.SetRow(hotkeyTextBox, 1);
        Grid.SetColumn(hotkeyTextBox, 2);
        Grid.SetRow(addButton, 1);
        Grid.SetColumn(addButton, 3);

        Grid.SetRow(statusText, 2);
        Grid.SetColumnSpan(statusText, 4);

        inputGrid.Children.Add(modelLabel);
        inputGrid.Children.Add(effortLabel);
        inputGrid.Children.Add(hotkeyLabel);
        inputGrid.Children.Add(modelCombo);
        inputGrid.Children.Add(effortCombo);
        inputGrid.Children.Add(hotkeyTextBox);
        inputGrid.Children.Add(addButton);
        inputGrid.Children.Add(statusText);

        // The assigned list has a fixed 220 height and scrolls only vertically. With horizontal
        // scrolling disabled, the rows are measured against the available width.
        ScrollViewer assignedRowsScrollViewer =
            new() {
                Height = 220,
                Content = assignedRows,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

        Grid.SetRow(assignedRowsScrollViewer, 1);

        Border listBorder =
            new() {
                BorderThickness = new Thickness(1),
                BorderBrush = Brushes.Gray,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12),
                Child = new Grid {
                    RowDefinitions = new RowDefinitions("Auto,*"),
                    Children = {
                        listTitle,
                        assignedRowsScrollViewer
                    }
                }
            };

        TextBlock subtitleText =
            new() {
                Text = "Выберите модель и мышление, затем нажмите клавишу или сочетание.",
                FontSize = 16,
                Opacity = 0.78,
                Margin = new Thickness(0, 0, 0, 14),
                TextWrapping = TextWrapping.Wrap
            };

        StackPanel buttonsPanel =
            new() {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 6, 0, 0),
                Children = {
                    closeButton,
                    cancelButton
                }
            };

        Grid.SetRow(subtitleText, 1);
        Grid.SetRow(inputGrid, 2);
        Grid.SetRow(listBorder, 3);
        Grid.SetRow(buttonsPanel, 4);

        // The outer grid has five rows, and only the list border is in the star row. If the
        // WindowBackgroundBrush resource is missing or is not an IBrush, the background is null.
        window.Content = new Border {
            Background = Application.Current?.Resources["WindowBackgroundBrush"] as IBrush,
            Padding = new Thickness(20),
            Child = new ScrollViewer {
                Content = new Grid {
                    RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
                    RowSpacing = 12,
                    Children = {
                        titleText,
                        subtitleText,
                        inputGrid,
                        listBorder,
                        buttonsPanel
                    }
                }
            }
        };

        // Focuses the hotkey box on open, so the first key the user presses is recorded as a
        // gesture.
        window.Opened += (_, _) => {
            window.Activate();
            hotkeyTextBox.Focus();
        };

        // The model list is loaded and awaited before the dialog appears, so the combo boxes are
        // filled when the user first sees them.
        await Dispatcher.UIThread.InvokeAsync(
            () => LoadAiModelsForHotkeyDialogAsync(
                modelCombo,
                effortCombo,
                actions));

        // Called after the content tree is complete, so every control of the dialog is in the tree
        // it receives.
        ChatWindow.Localization.TranslationManager.ApplyTranslations(window);
        // Awaiting ShowDialog keeps this method pending until the dialog closes; the returned
        // result is not read here.
        await window.ShowDialog(this);
    }

    /// <summary>
    /// A non-null displayNameOverride wins over GetHotkeyDisplayName. Because of NoWrap and the 250
    /// width cap, a long name is cut off instead of wrapping.
    /// </summary>
    private static TextBlock CreateHotkeyActionText(
        HotkeyActionConfig action,
        string? displayNameOverride) {
        TextBlock actionText =
            new() {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                MaxWidth = 250
            };

        UiSafe.Do(actionText, () =>
            actionText.Text = displayNameOverride ?? GetHotkeyDisplayName(action));

        return actionText;
    }

    /// <summary>
    /// Records a gesture for one action in three ways: from a key press, from a mouse press, or
    /// from text still in the box when it loses focus. Each way checks actions for duplicates
    /// first. A keyboard gesture and a mouse gesture are never stored together: setting one clears
    /// the other.
    /// </summary>
    private TextBox CreateHotkeyTextBox(
        HotkeyActionConfig action,
        IReadOnlyList<HotkeyActionConfig> actions) {
        TextBox gestureText =
            new() {
                MinHeight = 34,
                Padding = new Thickness(8, 6),
                VerticalAlignment = VerticalAlignment.Center
            };

        UiSafe.Do(gestureText, () =>
            gestureText.Watermark = Tr("hotkeys_toggle_hotkey_short"));

        // Shows the action's current gesture before any input arrives.
        RestoreHotkeyTextBox(gestureText, action);

        gestureText.KeyDown +=
            (_, e) => {
            // Backspace and Delete clear the binding instead of being recorded, so these two keys
            // cannot be assigned through this box.
            if (e.Key is Key.Back or Key.Delete)
            {
                ClearHotkeyAction(
                    action,
                    gestureText,
                    actions);

                e.Handled = true;
                return;
            }

            string gesture =
                FormatKeyGesture(e);

            // A blank result means the key is not recordable. The event stays unhandled, so normal
            // text-box handling goes on.
            if (string.IsNullOrWhiteSpace(gesture))
            {
                return;
            }

            // On a duplicate the user is told, the box goes back to the stored gesture, and the
            // key is marked handled so it is not typed into the box.
            if (TryFindDuplicateHotkey(
                    actions,
                    action,
                    gesture,
                    out HotkeyActionConfig? existing))
            {
                ShowHotkeyDuplicateMessage(
                    gesture,
                    existing);

                RestoreHotkeyTextBox(
                    gestureText,
                    action);

                e.Handled = true;
                return;
            }

            // Storing a keyboard gesture clears any mouse gesture on the same action.
            action.Gesture = gesture;
            action.MouseGesture =
                string.Empty;

            UiSafe.Do(gestureText,
                () => gestureText.Text = gesture);

            // Other boxes showing the same action are synced first, and listeners are told about
            // the change afterwards.
            SyncHotkeyTextBoxes(
                action,
                gestureText);

            NotifyHotkeysChanged(actions);
            e.Handled = true;
        };

        gestureText.PointerPressed +=
            (_, e) => {
            // FormatMouseGesture gets the text box as its reference element. A blank result leaves
            // the press unhandled, so it works as a normal click.
            string gesture = FormatMouseGesture(e, gestureText);

            if (string.IsNullOrWhiteSpace(gesture)) {
                return;
            }

            if (TryFindDuplicateHotkey(
                    actions,
                    action,
                    gesture,
                    out HotkeyActionConfig? existing)) {
                ShowHotkeyDuplicateMessage(
                    gesture,
                    existing);

                RestoreHotkeyTextBox(
                    gestureText,
                    action);

                e.Handled = true;
                return;
            }

            // The mirror of the keyboard path: a mouse gesture clears the keyboard one.
            action.Gesture = string.Empty;
            action.MouseGesture = gesture;

            UiSafe.Do(gestureText,
                () => gestureText.Text = gesture);

            SyncHotkeyTextBoxes(
                action,
                gestureText);

            NotifyHotkeysChanged(actions);
            e.Handled = true;
        };

        // Checks whatever text remains when focus leaves. Blank text clears the binding. Text that
        // matches the stored mouse gesture, ignoring case, while no keyboard gesture is set, is
        // left alone. Any other text is checked for duplicates and then stored as a keyboard
        // gesture.
        gestureText.LostFocus +=
            (_, _) => {
            string currentGesture =
                (gestureText.Text ?? string.Empty)
                .Trim();

            if (string.IsNullOrWhiteSpace(
                currentGesture))
            {
                ClearHotkeyAction(
                    action,
                    gestureText,
                    actions);
                return;
            }

            // Without this check, the displayed mouse gesture would be saved again as a keyboard
            // gesture and the mouse binding would be cleared.
            if (string.Equals(
                    currentGesture,
                    action.MouseGesture,
                    StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrWhiteSpace(
                    action.Gesture))
            {
                return;
            }

            // Unlike the key and pointer paths, there is no event to mark handled here; a
            // duplicate only restores the previous text.
            if (TryFindDuplicateHotkey(
                    actions,
                    action,
                    currentGesture,
                    out HotkeyActionConfig? existing)) {
                ShowHotkeyDuplicateMessage(
                    currentGesture,
                    existing);

                RestoreHotkeyTextBox(
                    gestureText,
                    action);

                return;
            }

            action.Gesture =
                currentGesture;

            if (!string.IsNullOrWhiteSpace(
                currentGesture))
            {
                action.MouseGesture =
                    string.Empty;
            }

            SyncHotkeyTextBoxes(
                action,
                gestureText);

            NotifyHotkeysChanged(actions);
        };

        return gestureText;
    }

    /// <summary>
    /// Sets the three translated texts and opens the recording library on click.
    /// </summary>
    private void InitializeRecordingLibrarySection(
        TextBlock title,
        TextBlock description,
        Button libraryButton) {
        UiSafe.Do(title, () =>
            title.Text = Tr("interview_recording_library_section_title"));

        UiSafe.Do(description, () =>
            description.Text = Tr("interview_recording_library_section_description"));

        UiSafe.Do(libraryButton, () =>
            libraryButton.Content = Tr("interview_recording_library_button"));

        libraryButton.Click += async (_, _) => await OpenRecordingLibraryAsync();
    }

    private static void SetGlyphText(TextBlock textBlock, string glyph) {
        UiSafe.Do(textBlock, () => textBlock.Text = glyph);
    }

    /// <summary>
    /// The button shows "..." and starts the folder chooser on click.
    /// </summary>
    private void InitializeInterviewRecordingFolderButton(Button browseButton) {
        UiSafe.Do(browseButton, () => browseButton.Content = "...");

        browseButton.Click += async (_, _) => await ChooseInterviewRecordingFolderAsync();
    }

    /// <summary>
    /// Unlike the focus setting, a missing control here throws InvalidOperationException instead of
    /// returning quietly.
    /// </summary>
    private void InitializeKnowledgeSetting()
    {
        Button knowledgeBaseButton =
            this.FindControl<Button>("KnowledgeBaseButton") ??
            throw new InvalidOperationException("Control KnowledgeBaseButton was not found.");

        TextBlock warningText =
            this.FindControl<TextBlock>("KnowledgeWarningTextBlock") ??
            throw new InvalidOperationException("Control KnowledgeWarningTextBlock was not found.");

        // Changing the show-button checkbox re-runs UpdateKnowledgeSettingsState.
        _showKnowledgeButtonCheckBox.IsCheckedChanged +=
            delegate {
                UpdateKnowledgeSettingsState();
            };

        UiSafe.Do(warningText, () =>
            warningText.Text = Tr("knowledge_warning"));

        UiSafe.Do(_showKnowledgeButtonCheckBox, () =>
            _showKnowledgeButtonCheckBox.Content = Tr("knowledge_show_button"));

        UiSafe.Do(knowledgeBaseButton, () =>
            knowledgeBaseButton.Content = Tr("nav_knowledge"));

        knowledgeBaseButton.Click +=
            async (_, _) =>
            {
                await OpenKnowledgeBaseAsync();
            };
    }

    /// <summary>
    /// Posts its work to the UI thread, so it may be called from a background continuation. A null
    /// status reads as not in progress, shows the no-data text and uses the green brush.
    /// </summary>
    private void LoadKnowledgeStatus(
        KnowledgeStatusResponse? status
    ) {
        Dispatcher.UIThread.Post(() => {
            // The flag compares with OrdinalIgnoreCase, while the switch below matches exact
            // strings.
            _knowledgeUploadInProgress =
                string.Equals(
                    status?.Status,
                    "IN_PROGRESS",
                    StringComparison.OrdinalIgnoreCase
                );

            // NOT_FOUND and every unknown or null status show the same no-data text. FINISHED
            // formats DataSizeBytes, using 0 when the value is absent.
            _knowledgeStatusText.Text =
                status?.Status switch
                {
                    "IN_PROGRESS" =>
                        Tr("knowledge_processing_long"),

                    "FINISHED" =>
                        Tf(
                            "knowledge_processing_finished",
                            FormatMegabytes(status?.DataSizeBytes ?? 0)
                        ),

                    "ERROR" =>
                        Tr("knowledge_processing_error"),

                    "NOT_FOUND" =>
                        Tr("knowledge_no_data"),

                    _ =>
                        Tr("knowledge_no_data")
                };

            // Only ERROR is shown in dark red; every other status, including NOT_FOUND and
            // IN_PROGRESS, is shown in green.
            _knowledgeStatusText.Foreground =
                string.Equals(
                    status?.Status,
                    "ERROR",
                    StringComparison.OrdinalIgnoreCase
                )
                    ? Brushes.DarkRed
                    : Brushes.Green;
        });
    }
}
