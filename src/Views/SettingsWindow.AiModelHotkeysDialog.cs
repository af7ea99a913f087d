/*
 * Builds and shows a modal dialog in which the user picks an AI model and a thinking-effort level,
 * records a key combination, and adds it to a list of assigned hotkeys. The two combo boxes and
 * the capture text box share one draft HotkeyActionConfig, and every selection change rebuilds its
 * Id from both combos. The model and effort combos are filled at once from the known hotkey
 * actions. A background load of models starts after the window is built, and the method then waits
 * until the dialog, owned by this settings window, closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Services;
using System;
using System.Threading.Tasks;
using ShapePath = Avalonia.Controls.Shapes.Path;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    private async Task ShowAiModelHotkeysDialogAsync()
    {
        // The theme name from config, defaulting to "Light", picks the palette used below for the
        // title bar, close icon, border and window background.
        var palette = ApplicationThemeService.GetPalette(_config.GetString("Theme", "Light"));
        var actions = GetHotkeyActions();
        // The saved model is only the initial selection, with "GPT_4_1" used when nothing is
        // stored.
        var selectedModel = _config.GetString("AiModel", "GPT_4_1");

        var modelCombo = new ComboBox
        {
            Width = 210,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        ScreenCaptureProtection.ProtectComboBoxFromCapture(modelCombo);
        // Filled synchronously from the current actions; the fire-and-forget load near the end of
        // the method runs later.
        UpdateAiModelHotkeyModelCombo(modelCombo, actions, selectedModel);

        var effortCombo = new ComboBox
        {
            Width = 120,
            Margin = new Thickness(10, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            IsVisible = true
        };
        ScreenCaptureProtection.ProtectComboBoxFromCapture(effortCombo);
        // The effort list depends on the chosen model, so it must be filled after modelCombo; the
        // stored effort is passed as the preferred selection.
        UpdateAiModelHotkeyEffortCombo(modelCombo, effortCombo, actions, _config.GetString("AiModelEffort", ""));

        // The draft's Id is not fixed: the selection handlers below overwrite it whenever either
        // combo changes.
        var draftAction = new HotkeyActionConfig
        {
            Id = GetSelectedAiModelHotkeyActionId(modelCombo, effortCombo),
            Category = "Модели ИИ",
            DisplayName = "Горячая клавиша модели ИИ"
        };

        var statusText = new TextBlock
        {
            MinHeight = 20,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 8),
            TextWrapping = TextWrapping.Wrap
        };

        // Besides the draft, the box gets a delegate that reads both combos when it is called, so
        // it sees the selection current at that moment rather than the one at creation.
        var hotkeyTextBox = CreateAiModelHotkeyTextBox(
            draftAction,
            actions,
            () => GetSelectedAiModelHotkeyActionId(modelCombo, effortCombo),
            statusText);
        hotkeyTextBox.Margin = new Thickness(10, 0, 0, 0);

        modelCombo.SelectionChanged += (_, _) =>
        {
            ComboBoxTextFitter.FitSelectedText(modelCombo, 13);
            // An empty preference drops the previous effort choice when the model changes. The Id
            // is recomputed only after the refill because it reads effortCombo.
            UpdateAiModelHotkeyEffortCombo(modelCombo, effortCombo, actions, string.Empty);
            draftAction.Id = GetSelectedAiModelHotkeyActionId(modelCombo, effortCombo);
        };
        effortCombo.SelectionChanged += (_, _) =>
        {
            ComboBoxTextFitter.FitSelectedText(effortCombo, 13);
            draftAction.Id = GetSelectedAiModelHotkeyActionId(modelCombo, effortCombo);
        };

        var addButton = new Button { Width = 90, Height = 28, Margin = new Thickness(10, 0, 0, 0) };
        UiSafe.Do<object>(addButton, () => addButton.Content = "Добавить");

        var assignedRows = Vertical(0);
        // The list is filled once here; the add handler receives the same panel so it can rebuild
        // the rows after a change.
        RefreshAiModelHotkeyRows(assignedRows, actions, modelCombo, statusText);
        addButton.Click += (_, _) =>
            AddOrUpdateAiModelHotkey(modelCombo, effortCombo, draftAction, hotkeyTextBox, actions, assignedRows, statusText);

        // Labels go in row 0 and inputs in row 1, with columns for model, effort, hotkey and the
        // add button.
        var inputGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto"),
            Margin = new Thickness(0, 0, 0, 12)
        };

        var modelLabel = new TextBlock { FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 4) };
        UiSafe.Do(modelLabel, () => modelLabel.Text = "Модель");
        inputGrid.Children.Add(modelLabel);

        var effortLabel = new TextBlock { FontWeight = FontWeight.Bold, Margin = new Thickness(10, 0, 0, 4) };
        UiSafe.Do(effortLabel, () => effortLabel.Text = "Мышление");
        Grid.SetColumn(effortLabel, 1);
        inputGrid.Children.Add(effortLabel);

        Grid.SetRow(modelCombo, 1);
        inputGrid.Children.Add(modelCombo);
        Grid.SetColumn(effortCombo, 1);
        Grid.SetRow(effortCombo, 1);
        inputGrid.Children.Add(effortCombo);
        Grid.SetColumn(hotkeyTextBox, 2);
        Grid.SetRow(hotkeyTextBox, 1);
        inputGrid.Children.Add(hotkeyTextBox);
        Grid.SetColumn(addButton, 3);
        Grid.SetRow(addButton, 1);
        inputGrid.Children.Add(addButton);

        var listTitle = new TextBlock { FontWeight = FontWeight.Bold, Margin = new Thickness(0, 0, 0, 8) };
        UiSafe.Do(listTitle, () => listTitle.Text = "Назначенные горячие клавиши");

        var closeButton = new Button
        {
            Width = 100,
            Height = 30,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        UiSafe.Do<object>(closeButton, () => closeButton.Content = "Закрыть");

        // Rows hold the inputs, the status line, the list title, the scrolling list that takes the
        // remaining height, and the close button.
        var contentGrid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(16)
        };
        contentGrid.Children.Add(inputGrid);
        Grid.SetRow(statusText, 1);
        contentGrid.Children.Add(statusText);
        Grid.SetRow(listTitle, 2);
        contentGrid.Children.Add(listTitle);

        var scroll = new ScrollViewer
        {
            Content = assignedRows,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Grid.SetRow(scroll, 3);
        contentGrid.Children.Add(scroll);
        Grid.SetRow(closeButton, 4);
        contentGrid.Children.Add(closeButton);

        var closeIconButton = new Button
        {
            Width = 36,
            Height = 28,
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        // The glyph is drawn from HotkeyClearPathData. Because the path is not hit-testable,
        // clicks on the glyph reach the button.
        closeIconButton.Content = new ShapePath
        {
            Data = Geometry.Parse(HotkeyClearPathData),
            Width = 13,
            Height = 13,
            Stretch = Stretch.Uniform,
            Fill = ApplicationThemeService.CreateBrush(palette.MutedForeground, "#000000"),
            IsHitTestVisible = false
        };

        var titleText = new TextBlock
        {
            FontSize = 12,
            FontWeight = FontWeight.SemiBold,
            Foreground = ApplicationThemeService.CreateBrush(palette.Foreground, "#000000"),
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        UiSafe.Do(titleText, () => titleText.Text = "Горячие клавиши для ИИ моделей");

        var titleBar = new Grid
        {
            Height = 28,
            Background = ApplicationThemeService.CreateBrush(palette.HeaderBackground, "#000000"),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        titleBar.Children.Add(titleText);
        Grid.SetColumn(closeIconButton, 1);
        titleBar.Children.Add(closeIconButton);

        var root = new Grid { RowDefinitions = new RowDefinitions("28,*") };
        root.Children.Add(titleBar);
        Grid.SetRow(contentGrid, 1);
        root.Children.Add(contentGrid);

        // Topmost is copied from the settings window. With no system decorations, the title bar
        // built above is the only way to drag or close the window with the mouse.
        var window = new ProtectedWindow
        {
            Width = 620,
            Height = 440,
            MinWidth = 560,
            MinHeight = 360,
            ShowInTaskbar = false,
            Topmost = Topmost,
            WindowDecorations = WindowDecorations.None,
            Background = ApplicationThemeService.CreateBrush(palette.WindowBackground, "#000000"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new Border
            {
                BorderBrush = ApplicationThemeService.CreateBrush(palette.ButtonBorder, "#000000"),
                BorderThickness = new Thickness(1),
                Background = ApplicationThemeService.CreateBrush(palette.WindowBackground, "#000000"),
                Child = root
            }
        };
        UiSafe.Do(window, () => window.Title = "Горячие клавиши для ИИ моделей");

        // The close button returns true, while the title-bar icon and Escape return false.
        closeButton.Click += (_, _) => window.Close(true);
        closeIconButton.Click += (_, _) => window.Close(false);
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                window.Close(false);
                e.Handled = true;
            }
        };
        // A move-drag starts only on a left press that does not begin on a Button or TextBox
        // source, so a press on the close icon still reaches its click handler.
        titleBar.PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(window).Properties.IsLeftButtonPressed
                && e.Source is not Button
                && e.Source is not TextBox)
            {
                window.BeginMoveDrag(e);
            }
        };
        // Focus goes to the capture box once the window is open, so the next keys the user presses
        // are recorded as the hotkey.
        window.Opened += (_, _) =>
        {
            window.Activate();
            hotkeyTextBox.Focus();
        };

        // The load is started without awaiting it, so the dialog opens without waiting for the
        // model list; the string passed in names the task.
        SafeTask.FireAndForget(
            () => LoadAiModelsForHotkeyDialogAsync(modelCombo, effortCombo, actions),
            "SettingsWindow.LoadAiModelsForHotkeyDialogAsync");

        // Execution continues only after the dialog closes; the owner is this settings window.
        await OwnedDialogHelper.ShowDialogAsync<bool?>(window, this);
    }
}
