/*
 * Builds the part of the settings window that lists hotkeys bound to an AI model and effort pair,
 * and keeps the model and effort pickers in step with those bindings. RefreshAiModelHotkeyRows
 * rebuilds the whole list from the shared actions list, and each row's remove button edits that
 * same list, saves it, then rebuilds the list again. The combo helpers fill their options from the
 * known answer models, the configured default model and the models already bound to hotkeys.
 * SaveAiModelHotkeyActions rejects duplicate bindings before writing, and callers roll back their
 * edit when it returns false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow
{
    /// <summary>
    /// Rebuilds every row from scratch, so callers can change the actions list in any way and then
    /// call this to resync the view.
    /// </summary>
    private void RefreshAiModelHotkeyRows(
        Panel rows,
        List<HotkeyActionConfig> actions,
        ComboBox modelCombo,
        TextBlock statusText)
    {
        rows.Children.Clear();

        // Keeps only actions whose id parses as a model selection and that have a hotkey assigned,
        // sorted case-insensitively by model and then effort; for example "gpt" with "low" sorts
        // after "GPT" with "High".
        var actionRows = actions
            .Select(action => AiModelHotkeyActions.TryGetSelection(action.Id, out var selection)
                ? new AiModelHotkeyRow(action, selection)
                : null)
            .Where(row => row is not null && !string.IsNullOrWhiteSpace(GetHotkeyText(row!.Action)))
            .Select(row => row!)
            .OrderBy(row => row.Selection.AiModel, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.Selection.AiModelEffort, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With nothing to show, only the hint text is added and the header is left out.
        if (actionRows.Count == 0)
        {
            var emptyText = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
            emptyText.Classes.Add("hint-text");
            UiSafe.Do(emptyText, () => emptyText.Text = T("Нет назначенных горячих клавиш"));
            rows.Children.Add(emptyText);
            return;
        }

        rows.Children.Add(BuildAiModelHotkeyHeader());

        foreach (var row in actionRows)
            rows.Children.Add(BuildAiModelHotkeyRow(row, actions, rows, modelCombo, statusText));
    }

    /// <summary>
    /// The column widths must match BuildAiModelHotkeyRow so that the headings line up with the
    /// cells below them.
    /// </summary>
    private Grid BuildAiModelHotkeyHeader()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,140,150,32"),
            Margin = new Thickness(0, 0, 0, 4)
        };
        var modelText = new TextBlock { FontWeight = FontWeight.Bold };
        UiSafe.Do(modelText, () => modelText.Text = T("Модель"));
        grid.Children.Add(modelText);
        var hotkeyText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center
        };
        UiSafe.Do(hotkeyText, () => hotkeyText.Text = T("Горячая клавиша"));
        var effortText = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            TextAlignment = TextAlignment.Center
        };
        UiSafe.Do(effortText, () => effortText.Text = T("Мышление"));
        // Effort goes in column 1 and the hotkey in column 2, the same order the rows use, even
        // though the hotkey heading is created first.
        Grid.SetColumn(effortText, 1);
        grid.Children.Add(effortText);
        Grid.SetColumn(hotkeyText, 2);
        grid.Children.Add(hotkeyText);

        return grid;
    }

    private Grid BuildAiModelHotkeyRow(
        AiModelHotkeyRow row,
        List<HotkeyActionConfig> actions,
        Panel rows,
        ComboBox modelCombo,
        TextBlock statusText)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,140,150,32"),
            Margin = new Thickness(0, 0, 0, 4)
        };
        var modelText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        UiSafe.Do(modelText, () => modelText.Text = row.Selection.AiModel);
        grid.Children.Add(modelText);

        var effortText = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        UiSafe.Do(effortText, () => effortText.Text = FormatAiModelHotkeyEffort(row.Selection.AiModelEffort));
        Grid.SetColumn(effortText, 1);
        grid.Children.Add(effortText);

        var hotkeyText = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        UiSafe.Do(hotkeyText, () => hotkeyText.Text = GetHotkeyText(row.Action));
        Grid.SetColumn(hotkeyText, 2);
        grid.Children.Add(hotkeyText);

        // The icon ignores hit testing so that clicks land on the enclosing button.
        var clearIcon = new global::Avalonia.Controls.Shapes.Path
        {
            Width = 11,
            Height = 11,
            Stretch = Stretch.Uniform,
            Data = Geometry.Parse(HotkeyClearPathData)
        };
        clearIcon.Classes.Add("header-path-icon");
        // The icon colour comes from the foreground of the configured theme, with "Light" used
        // when no theme is set.
        clearIcon.Fill = ApplicationThemeService.CreateBrush(
            ApplicationThemeService.GetPalette(_config.GetString("Theme", "Light")).Foreground,
            "#000000");
        clearIcon.IsHitTestVisible = false;
        clearIcon.HorizontalAlignment = HorizontalAlignment.Center;
        clearIcon.VerticalAlignment = VerticalAlignment.Center;

        var removeButton = new Button
        {
            Width = 28,
            Height = 24,
            Padding = new Thickness(0),
            Content = clearIcon
        };
        // The edit is made in the shared list before saving, and the old position is kept so a
        // failed save can put the action back where it was.
        removeButton.Click += (_, _) =>
        {
            int index = actions.IndexOf(row.Action);
            actions.Remove(row.Action);
            if (!SaveAiModelHotkeyActions(actions, statusText))
            {
                // Clamping keeps the insert in range; for example, a remembered index of 5 with 5
                // items left inserts at the end, and a missing action (index -1) goes in at 0.
                actions.Insert(Math.Clamp(index, 0, actions.Count), row.Action);
                RefreshAiModelHotkeyRows(rows, actions, modelCombo, statusText);
                return;
            }

            // The current model choice is kept if it still exists after the removal, otherwise the
            // removed row's model is tried, and then the first option.
            UpdateAiModelHotkeyModelCombo(modelCombo, actions, (modelCombo.SelectedItem as Option)?.Value ?? row.Selection.AiModel);
            RefreshAiModelHotkeyRows(rows, actions, modelCombo, statusText);
            ShowAiModelHotkeyMessage(statusText, "Горячая клавиша удалена", false);
        };
        Grid.SetColumn(removeButton, 3);
        grid.Children.Add(removeButton);

        return grid;
    }

    /// <summary>
    /// The selected option is matched case-insensitively, with the first option used when there is
    /// no match.
    /// </summary>
    private void UpdateAiModelHotkeyModelCombo(
        ComboBox modelCombo,
        IEnumerable<HotkeyActionConfig> actions,
        string selectedModel)
    {
        var options = BuildAiModelHotkeyModelOptions(actions);
        var selected = options.FirstOrDefault(x => string.Equals(x.Value, selectedModel, StringComparison.OrdinalIgnoreCase))
            ?? options.FirstOrDefault();
        UiSafe.Do(modelCombo, () =>
        {
            modelCombo.ItemsSource = options;
            modelCombo.SelectedItem = selected;
            modelCombo.IsEnabled = options.Count > 0;
            ComboBoxTextFitter.FitSelectedText(modelCombo, 13);
        });
    }

    private void UpdateAiModelHotkeyEffortCombo(
        ComboBox modelCombo,
        ComboBox effortCombo,
        IEnumerable<HotkeyActionConfig> actions,
        string selectedEffort)
    {
        // Effort options depend on the selected model, so the model combo has to be updated before
        // this one.
        string modelValue = (modelCombo.SelectedItem as Option)?.Value ?? string.Empty;
        var options = BuildAiModelHotkeyEffortOptions(actions, modelValue, selectedEffort);
        var selected = options.FirstOrDefault(x => string.Equals(x.Value, selectedEffort, StringComparison.OrdinalIgnoreCase))
            ?? options.FirstOrDefault();
        UiSafe.Do(effortCombo, () =>
        {
            effortCombo.ItemsSource = options;
            effortCombo.SelectedItem = selected;
            effortCombo.IsVisible = true;
            // The combo is disabled when the only option is the no-effort placeholder or when
            // there are no options, as happens when no model is selected.
            effortCombo.IsEnabled = options.Any(option => option.Value != NoAiModelEffortValue);
            ComboBoxTextFitter.FitSelectedText(effortCombo, 13);
        });
    }

    /// <summary>
    /// Model options appear in priority order: answer models first, then the configured default,
    /// then models found only in existing hotkey ids. Non-model actions add an empty string, which
    /// AddDistinctAiModelValues drops.
    /// </summary>
    private IReadOnlyList<Option> BuildAiModelHotkeyModelOptions(IEnumerable<HotkeyActionConfig> actions)
    {
        var values = new List<string>();
        AddDistinctAiModelValues(values, _answerModels.Select(x => x.AiModel));
        AddDistinctAiModelValues(values, new[] { _config.GetString("AiModel", "GPT_4_1") });
        AddDistinctAiModelValues(
            values,
            actions.Select(action => AiModelHotkeyActions.TryGetSelection(action.Id, out var selection)
                ? selection.AiModel
                : string.Empty));

        if (values.Count == 0)
            values.Add("GPT_4_1");

        return values.Select(value => new Option(value, value)).ToList();
    }

    /// <summary>
    /// Efforts come from the matching answer model, then from hotkeys already bound to this model,
    /// then the requested effort, so the current choice stays selectable even when no model lists
    /// it.
    /// </summary>
    private IReadOnlyList<Option> BuildAiModelHotkeyEffortOptions(
        IEnumerable<HotkeyActionConfig> actions,
        string selectedModel,
        string selectedEffort)
    {
        if (string.IsNullOrWhiteSpace(selectedModel))
            return Array.Empty<Option>();

        var values = new List<string>();
        AddDistinctAiModelValues(values, _answerModels.FirstOrDefault(x => string.Equals(x.AiModel, selectedModel, StringComparison.OrdinalIgnoreCase))?.Efforts ?? []);
        AddDistinctAiModelValues(
            values,
            actions.Select(action => AiModelHotkeyActions.TryGetSelection(action.Id, out var selection) &&
                string.Equals(selection.AiModel, selectedModel, StringComparison.OrdinalIgnoreCase)
                ? selection.AiModelEffort
                : string.Empty));
        AddDistinctAiModelValues(values, new[] { selectedEffort });

        var options = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => new Option(value, EffortDisplayName(value)))
            .ToList();
        // When no efforts are known, a single placeholder option is returned, and
        // GetSelectedAiModelHotkeyEffort maps it to an empty effort.
        return options.Count > 0
            ? options
            : [new Option(NoAiModelEffortValue, T("Нет выбора"))];
    }

    /// <summary>
    /// Values are trimmed, null is treated as empty, and duplicates are found ignoring case; the
    /// first spelling wins, so " High" followed by "high" gives one entry "High".
    /// </summary>
    private static void AddDistinctAiModelValues(List<string> target, IEnumerable<string> values)
    {
        foreach (string value in values)
        {
            var normalized = (value ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(normalized) &&
                !target.Any(existing => string.Equals(existing, normalized, StringComparison.OrdinalIgnoreCase)))
                target.Add(normalized);
        }
    }

    /// <summary>
    /// Returns empty when no real model is selected. Otherwise it builds the action id from the
    /// model and the effective effort, which may be empty.
    /// </summary>
    private static string GetSelectedAiModelHotkeyActionId(ComboBox modelCombo, ComboBox effortCombo)
    {
        if (modelCombo.SelectedItem is not Option model || string.IsNullOrWhiteSpace(model.Value))
            return string.Empty;

        return AiModelHotkeyActions.CreateActionId(model.Value, GetSelectedAiModelHotkeyEffort(effortCombo));
    }

    /// <summary>
    /// A hidden combo or the placeholder option both count as no effort.
    /// </summary>
    private static string GetSelectedAiModelHotkeyEffort(ComboBox effortCombo)
    {
        return effortCombo.IsVisible && effortCombo.SelectedItem is Option effort && effort.Value != NoAiModelEffortValue
            ? effort.Value
            : string.Empty;
    }

    private static string FormatAiModelHotkeyEffort(string effort)
    {
        return string.IsNullOrWhiteSpace(effort) ? T("Нет выбора") : EffortDisplayName(effort);
    }

    /// <summary>
    /// Clears both the keyboard and mouse gestures of the draft, along with its text box.
    /// </summary>
    private static void ClearDraftAiModelHotkey(HotkeyActionConfig draftAction, TextBox hotkeyTextBox)
    {
        draftAction.Gesture = string.Empty;
        draftAction.MouseGesture = string.Empty;
        UiSafe.Do(hotkeyTextBox, () => hotkeyTextBox.Text = string.Empty);
    }

    /// <summary>
    /// Compares the normalized gesture with every hotkey value of each action and returns the first
    /// action that matches, or null when none does.
    /// </summary>
    private static bool TryFindAiModelHotkeyDuplicate(
        IEnumerable<HotkeyActionConfig> actions,
        string gesture,
        out HotkeyActionConfig? duplicateAction)
    {
        string normalized = NormalizeHotkeyText(gesture);
        duplicateAction = actions.FirstOrDefault(action => GetHotkeyValues(action)
            .Any(value => NormalizeHotkeyText(value) == normalized));
        return duplicateAction is not null;
    }

    private bool SaveAiModelHotkeyActions(
        IReadOnlyList<HotkeyActionConfig> actions,
        TextBlock statusText)
    {
        // All actions are checked for clashing bindings before anything is written, so a clash
        // never reaches the store.
        var duplicate = FindDuplicateHotkey(actions);
        if (duplicate is not null)
        {
            ShowAiModelHotkeyMessage(
                statusText,
                FormatHotkeyDuplicateMessage(duplicate.Value.Item1, duplicate.Value.Item2),
                true);
            return false;
        }

        try
        {
            // Listeners are notified only after the store has saved successfully.
            HotkeysConfigStore.Save(actions);
            NotifyHotkeysChanged(actions);
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[Settings] Failed to save AI model hotkeys: {ex.Message}", ex);
            ShowAiModelHotkeyMessage(statusText, "Не удалось сохранить горячие клавиши", true);
            return false;
        }
    }

    /// <summary>
    /// The message is passed through T here, so callers supply the untranslated text. Errors are
    /// shown in red and success in green.
    /// </summary>
    private static void ShowAiModelHotkeyMessage(TextBlock statusText, string message, bool isError)
    {
        UiSafe.Do(statusText, () =>
        {
            statusText.Text = T(message);
            statusText.Foreground = ApplicationThemeService.CreateBrush(
                isError ? "#EF4444" : "#22C55E",
                "#000000");
        });
    }

    /// <summary>
    /// Chooses the resource key for the title based on the current client domain.
    /// </summary>
    private static string ShotAiModelTitle =>
        Tr(ClientDomainSettings.CurrentDomain == Models.Domain.VELBEDEX
            ? "ai_model_for_screenshots"
            : "ai_model_for_shots");
}
