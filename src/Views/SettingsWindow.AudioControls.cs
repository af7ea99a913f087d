/*
 * Builds the settings window's input rows. Most helpers read a value from the config store and
 * create a ComboBox, TextBox or Slider that shows it. They then pass Register a callback that
 * writes the control's state back to the same key. The combo helpers first run their options
 * through EnsureOption or EnsureIntOption, so a stored value missing from the list still appears
 * and the list is never empty, which makes their list[0] fallback valid. Row helpers wrap the
 * control with LabeledControl, either beside a fixed-width label or above it. JsonEditor adds to
 * the save list directly so it can report a parse failure as text, and sliders can also persist on
 * every change through SaveSliderValueOnChange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Layout;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow
{
    // =========================================================
    // УНИВЕРСАЛЬНЫЕ SETTINGS ВСПОМОГАТЕЛИ
    // Ниже лежат общие root-методы окна настроек:
    // - BoundCombo*      — comboBox / dropdown helpers
    // - AddCombo*        — ряд "label + combo"
    // - AddIntCombo*     — ряд "label + int combo"
    // - AddText* / Add*  — строковые и числовые TextBox-поля
    // - AddSlider        — ряд "label + slider + % / number"
    // - LabeledControl   — общий lowest-level helper для label над/рядом с control
    // - JsonEditor       — многострочный JSON editor
    // - Divider          — вертикальная/горизонтальная линия
    // - GridRows         — компактный root contracted Grid
    // - DataActionRow    — строка с label + read-only value + optional buttons
    // - EnsureOption*    — добавляет текущее значение, если его ещё нет в списке
    // =========================================================

    /// <summary>
    /// Строит ComboBox с выбором значения.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private ComboBox BoundCombo(string key, IReadOnlyList<Option> options, string defaultValue, double width = 220)
    {
        // Reads the stored value, falling back to defaultValue. EnsureOption then makes sure a
        // non-blank value is in the list, so the case-insensitive match below succeeds (stored
        // "en" selects an option "EN"), and list[0] covers a blank value.
        string currentValue = _config.GetString(key, defaultValue);
        var list = EnsureOption(options, currentValue);
        var combo = new ComboBox
        {
            ItemsSource = list,
            SelectedItem = list.FirstOrDefault(o => string.Equals(o.Value, currentValue, StringComparison.OrdinalIgnoreCase)) ?? list[0],
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The registered callback saves the selected option's Value; with no selection it writes
        // defaultValue rather than leaving the key unchanged.
        Register(() => _config.SetString(key, ((Option?)combo.SelectedItem)?.Value ?? defaultValue));
        return combo;
    }

    /// <summary>
    /// Строит ComboBox со строковыми значениями.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private ComboBox BoundStringCombo(string key, IReadOnlyList<string> values, string defaultValue, double width = 220)
    {
        string current = _config.GetString(key, defaultValue);
        // Each string becomes an option whose value and shown text are the same.
        var options = values.Select(x => new Option(x, x)).ToList();
        // A stored value not found in values goes first, so values [a, b] with stored "c" gives
        // [c, a, b]; the comparison ignores case, so stored "A" adds nothing.
        if (!string.IsNullOrWhiteSpace(current) && options.All(x => !string.Equals(x.Value, current, StringComparison.OrdinalIgnoreCase)))
            options.Insert(0, new Option(current, current));
        // With no values and a blank stored value the list would be empty, so a placeholder with
        // an empty value is added; BoundCombo's EnsureOption then adds nothing further.
        if (options.Count == 0)
            options.Add(new Option(string.Empty, T("Не найдено")));
        return BoundCombo(key, options, defaultValue, width);
    }

    /// <summary>
    /// Device picker that saves the device id under key and its display name under nameKey; both
    /// saved values are passed to FindOptionByIdOrName when the combo is next built.
    /// </summary>
    private ComboBox BoundAudioDeviceCombo(string key, string nameKey, NAudio.CoreAudioApi.DataFlow dataFlow, string defaultValue, double width = 220)
    {
        string savedId = _config.GetString(key, defaultValue);
        string savedName = _config.GetString(nameKey, string.Empty);
        var devices = AudioDeviceService.GetActiveDevices(dataFlow);
        var options = devices.Select(x => new Option(x.Id, x.DisplayName)).ToList();
        // True when either an id or a name was saved; it only affects the result when no active
        // device matches.
        bool hasSavedDeviceId = !string.IsNullOrWhiteSpace(savedId) || !string.IsNullOrWhiteSpace(savedName);
        var selectedDevice = AudioDeviceService.FindOptionByIdOrName(devices, savedId, savedName);
        // Logs only when a non-blank id was saved and matched no active device; a saved name on
        // its own never logs.
        if (!string.IsNullOrWhiteSpace(savedId) && selectedDevice == null)
            LogHelper.Log($"[Settings] Saved {key} is not an active audio device: {savedId}");
        // With no active devices, a single placeholder with an empty value is shown; if it is
        // saved, both keys are cleared.
        if (options.Count == 0)
            options.Add(new Option(string.Empty, T("Не найдено")));
        // A matched device selects its option by id. Otherwise the first option is chosen if
        // something was saved or there are no devices (saved id gone, devices [A, B] selects A).
        // With nothing saved and devices present, nothing is selected.
        var selected = selectedDevice == null
            ? hasSavedDeviceId || devices.Count == 0
                ? options.FirstOrDefault()
                : null
            : options.FirstOrDefault(x => string.Equals(x.Value, selectedDevice.Id, StringComparison.OrdinalIgnoreCase));
        var combo = new ComboBox
        {
            ItemsSource = options,
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The selection is set after construction through UiSafe.Do, not in the initializer.
        UiSafe.Do(combo, () => combo.SelectedItem = selected);
        Register(() =>
        {
            var selectedOption = combo.SelectedItem as Option;
            string selectedId = selectedOption?.Value ?? defaultValue;
            _config.SetString(key, selectedId);
            // With no selection the id falls back to defaultValue. The display name is cleared
            // when that id is blank, otherwise it is taken from the selected option's text.
            _config.SetString(nameKey, string.IsNullOrWhiteSpace(selectedId) ? string.Empty : selectedOption?.Text);
        });
        return combo;
    }

    /// <summary>
    /// Строит ComboBox с целочисленным значением.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private ComboBox BoundIntCombo(string key, IReadOnlyList<IntOption> options, int defaultValue, double width = 220)
    {
        // Same flow as BoundCombo with integers: a stored number absent from options, e.g. 7
        // against [5, 10], is appended as an option labelled "7" and selected.
        int currentValue = _config.GetInt(key, defaultValue);
        var list = EnsureIntOption(options, currentValue);
        var combo = new ComboBox
        {
            ItemsSource = list,
            SelectedItem = list.FirstOrDefault(o => o.Value == currentValue) ?? list[0],
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Register(() => _config.SetInt(key, ((IntOption?)combo.SelectedItem)?.Value ?? defaultValue));
        return combo;
    }

    /// <summary>
    /// Заполняет SHARED COMBO с учётом вариаций.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private static void SetOptionComboItems(ComboBox combo, IReadOnlyList<Option> options, string currentValue)
    {
        // Refills and reselects an existing combo; unlike the Bound helpers it registers no save
        // callback.
        var list = EnsureOption(options, currentValue);
        combo.ItemsSource = list;
        // Same selection rule as the other helpers: a case-insensitive match on Value, else the
        // first item.
        combo.SelectedItem = list.FirstOrDefault(o => string.Equals(o.Value, currentValue, StringComparison.OrdinalIgnoreCase)) ?? list[0];
    }

    /// <summary>
    /// Добавляет COMBO.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private void AddCombo(Panel parent, string key, string label, IReadOnlyList<Option> options, string defaultValue, double labelWidth = 180, double width = 220, bool verticalLabel = false, bool saveAsDouble = false)
    {
        // Only adds ComboRow's result to parent; the save callback is registered inside ComboRow.
        parent.Children.Add(ComboRow(key, label, options, defaultValue, labelWidth, width, verticalLabel, saveAsDouble));
    }

    /// <summary>
    /// Строит SHARED COMBO.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private Control ComboRow(string key, string label, IReadOnlyList<Option> options, string defaultValue, double labelWidth = 180, double width = 220, bool verticalLabel = false, bool saveAsDouble = false)
    {
        // Same option handling as BoundCombo; only the save callback below and the label wrapper
        // differ.
        string currentValue = _config.GetString(key, defaultValue);
        var list = EnsureOption(options, currentValue);

        var combo = new ComboBox
        {
            ItemsSource = list,
            SelectedItem = list.FirstOrDefault(o => string.Equals(o.Value, currentValue, StringComparison.OrdinalIgnoreCase)) ?? list[0],
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        Register(() =>
        {
            var selected = combo.SelectedItem as Option;
            // With saveAsDouble the value text is parsed in invariant culture, so "0.75" stores
            // 0.75; an unparsable value such as an empty one stores nothing and the old number
            // stays.
            if (saveAsDouble)
            {
                if (double.TryParse(selected?.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d))
                    _config.SetDouble(key, d);
            }
            else
            {
                string newValue = selected?.Value ?? defaultValue;
                // For the Language key the old value is read before the overwrite, so
                // UpdateForeignInterviewDefaultsOnLanguageChange receives the previous language
                // alongside the new one.
                if (string.Equals(key, "Language", StringComparison.OrdinalIgnoreCase))
                {
                    string oldValue = _config.GetString(key, defaultValue);
                    _config.SetString(key, newValue);
                    TemplateUtils.UpdateForeignInterviewDefaultsOnLanguageChange(_config, oldValue, newValue);
                }
                else
                    _config.SetString(key, newValue);
            }
        });
        return LabeledControl(label, combo, labelWidth, verticalLabel);
    }

    private void AddIntCombo(Panel parent, string key, string label, IReadOnlyList<IntOption> options, int defaultValue, double labelWidth = 180, double width = 220)
    {
        parent.Children.Add(IntComboRow(key, label, options, defaultValue, labelWidth, width));
    }

    /// <summary>
    /// Строит INT COMBO.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private Control IntComboRow(string key, string label, IReadOnlyList<IntOption> options, int defaultValue, double labelWidth = 180, double width = 220)
    {
        // Same flow as ComboRow for integers, with no double or Language cases and a label that is
        // always beside the control.
        int currentValue = _config.GetInt(key, defaultValue);
        var list = EnsureIntOption(options, currentValue);

        var combo = new ComboBox
        {
            ItemsSource = list,
            SelectedItem = list.FirstOrDefault(o => o.Value == currentValue) ?? list[0],
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        Register(() => _config.SetInt(key, ((IntOption?)combo.SelectedItem)?.Value ?? defaultValue));
        return LabeledControl(label, combo, labelWidth);
    }

    /// <summary>
    /// Добавляет TEXT BOX с UI.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private void AddTextBox(Panel parent, string key, string label, string defaultValue, double width)
    {
        // The text is bound once at build time; the callback stores whatever the box holds when it
        // runs, including an empty string.
        var tb = new TextBox
        {
            Text = _config.GetString(key, defaultValue),
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        Register(() => _config.SetString(key, tb.Text));
        parent.Children.Add(LabeledControl(label, tb));
    }

    /// <summary>
    /// Добавляет INT TEXT.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private void AddIntText(Panel parent, string key, string label, int defaultValue, double width)
    {
        parent.Children.Add(IntRow(key, label, defaultValue, width));
    }

    /// <summary>
    /// Строит INT.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private Control IntRow(string key, string label, int defaultValue, double width)
    {
        // Shown in invariant culture so the invariant parse below reads the same format back.
        var tb = new TextBox
        {
            Text = _config.GetInt(key, defaultValue).ToString(System.Globalization.CultureInfo.InvariantCulture),
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Register(() =>
        {
            // Text that is not a valid integer, such as "12a" or an empty box, is skipped, and the
            // previously stored number stays.
            if (int.TryParse(tb.Text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int x))
                _config.SetInt(key, x);
        });
        return LabeledControl(label, tb);
    }

    /// <summary>
    /// Добавляет DOUBLE TEXT.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private void AddDoubleText(Panel parent, string key, string label, double defaultValue, double width)
    {
        // Shows at most three decimals, so 0.12345 appears as "0.123"; saving the unchanged text
        // stores 0.123.
        var tb = new TextBox
        {
            Text = _config.GetDouble(key, defaultValue).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
            Width = width,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Register(() =>
        {
            // Unparsable text leaves the stored double untouched.
            if (double.TryParse(tb.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double x))
                _config.SetDouble(key, x);
        });
        // Uses a label column 300 wide instead of the default 180.
        parent.Children.Add(LabeledControl(label, tb, 300));
    }

    /// <summary>
    /// Добавляет SLIDER.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private Slider AddSlider(Panel parent, string key, string label, double defaultValue,
        double min, double max, double tick, bool percent = false, bool saveAsInt = false, bool saveOnChange = false,
        double labelWidth = 180, double sliderWidth = 220, double valueWidth = 56, double valueSpacing = 8,
        double sliderLeftOffset = 0, bool verticalLabel = false)
    {
        // Integer keys are read with GetInt, and a fractional defaultValue is truncated by the
        // cast (2.7 becomes 2).
        double value = saveAsInt ? _config.GetInt(key, (int)defaultValue) : _config.GetDouble(key, defaultValue);
        // Clamping keeps the start position inside [min, max] even when the stored value lies
        // outside (stored 1.4 with max 1 starts at 1), and snapping holds the slider to tick
        // steps.
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            TickFrequency = tick,
            IsSnapToTickEnabled = true,
            Width = sliderWidth,
            Margin = new global::Avalonia.Thickness(sliderLeftOffset, 0, 0, 0),
            Value = Math.Clamp(value, min, max)
        };
        var valueText = new TextBlock
        {
            Width = valueWidth,
            Margin = new global::Avalonia.Thickness(valueSpacing, 0, 0, 0),
            TextAlignment = global::Avalonia.Media.TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // In percent mode the value is multiplied by 100 and rounded (0.853 → "85%"). Integer mode
        // rounds to a whole number. Otherwise two decimals are kept with trailing zeros dropped
        // (1.5 → "1.5").
        void UpdateValueText()
        {
            valueText.Text = percent
                ? Math.Round(slider.Value * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%"
                : Math.Round(slider.Value, saveAsInt ? 0 : 2).ToString(saveAsInt ? "0" : "0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
        // The handler is attached after Value was set in the initializer, so that first value
        // raises no event here; the label is filled by the direct call below.
        slider.ValueChanged += (_, _) =>
        {
            UpdateValueText();
            // With saveOnChange every movement is persisted at once, in addition to the registered
            // save callback.
            if (saveOnChange)
                SaveSliderValueOnChange(key, slider.Value, saveAsInt);
        };

        // Подставляем фактическое значение в лейбл
        UpdateValueText();
        Register(() =>
        {
            // Integers are rounded rather than truncated (2.6 → 3); doubles are kept to three
            // decimals (0.12345 → 0.123).
            if (saveAsInt) _config.SetInt(key, (int)Math.Round(slider.Value));
            else _config.SetDouble(key, Math.Round(slider.Value, 3));
        });

        // The slider and its value text sit side by side as one control under or beside the label.
        parent.Children.Add(LabeledControl(label, new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { slider, valueText }
        }, labelWidth, verticalLabel));
        return slider;
    }

    /// <summary>
    /// Immediate persistence for sliders built with saveOnChange. The keys are matched ignoring
    /// case. WindowOpacity and FontSize go to MainVisualSettingsStore and set
    /// MainVisualSettingsSaved; the font size is rounded to an int even when saveAsInt is false.
    /// </summary>
    private void SaveSliderValueOnChange(string key, double value, bool saveAsInt)
    {
        if (string.Equals(key, "WindowOpacity", StringComparison.OrdinalIgnoreCase))
        {
            MainVisualSettingsStore.SaveWindowOpacity(value);
            MainVisualSettingsSaved = true;
            return;
        }

        if (string.Equals(key, "FontSize", StringComparison.OrdinalIgnoreCase))
        {
            MainVisualSettingsStore.SaveFontSize((int)Math.Round(value));
            MainVisualSettingsSaved = true;
            return;
        }

        // Other keys load the config from JsonConfigStore, change one value, save it and publish
        // it as AppState.Config; _config itself is not changed here.
        var cfg = JsonConfigStore.Load();
        if (saveAsInt) cfg.SetInt(key, (int)Math.Round(value));
        else cfg.SetDouble(key, Math.Round(value, 3));
        cfg.Save();
        AppState.Config = cfg;
    }

    /// <summary>
    /// Строит LABELED CONTROL.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private Control LabeledControl(string label, Control control, double labelWidth = 180, bool verticalLabel = false)
    {
        // Vertical mode puts a wrapping label above the control; horizontal mode puts a
        // fixed-width label to its left.
        if (verticalLabel)
        {
            var stackedLabelBlock = new TextBlock
            {
                Margin = new global::Avalonia.Thickness(0, 0, 0, 4),
                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
            };
            UiSafe.Do(stackedLabelBlock, () => stackedLabelBlock.Text = T(label));

            // Bottom spacing is 6 when VelbedexThemeService is enabled, otherwise 8 here and 10
            // for the horizontal layout.
            return new StackPanel
            {
                Orientation = Orientation.Vertical,
                Margin = new global::Avalonia.Thickness(0, 0, 0, Melvalin.Avalonia.Services.VelbedexThemeService.IsEnabled ? 6 : 8),
                Children = { stackedLabelBlock, control }
            };
        }

        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new global::Avalonia.Thickness(0, 0, 0, Melvalin.Avalonia.Services.VelbedexThemeService.IsEnabled ? 6 : 10),
            VerticalAlignment = VerticalAlignment.Center,
            Children = { Label(label, labelWidth), control }
        };
    }

    /// <summary>
    /// Строит SHARED JSON EDITOR.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private Control JsonEditor(string key, string label)
    {
        // Raw JSON for the key, defaulting to an empty array "[]".
        var tb = new TextBox
        {
            Text = _config.GetRawJson(key, "[]"),
            AcceptsReturn = true,
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            Height = 130,
            Width = 460,
            HorizontalAlignment = HorizontalAlignment.Left,
            FontFamily = new global::Avalonia.Media.FontFamily("Consolas"),
            FontSize = 11
        };
        // Added straight to _saveActions because this callback returns a result: null on success,
        // or the label followed by TrySetRawJson's error text when the JSON is rejected.
        _saveActions.Add(() =>
        {
            if (!_config.TrySetRawJson(key, tb.Text, out string error))
                return label + ": " + error;
            return null;
        });

        return new StackPanel
        {
            Orientation = Orientation.Vertical,
            Margin = new global::Avalonia.Thickness(0, 0, 0, Melvalin.Avalonia.Services.VelbedexThemeService.IsEnabled ? 6 : 10),
            Children =
            {
                new TextBlock { Text = T(label), Margin = new global::Avalonia.Thickness(0, 0, 0, 4) },
                tb
            }
        };
    }

    /// <summary>
    /// Вычисляет SHARED DIVIDER.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private static Border Divider()
    {
        // Its look comes entirely from the "divider" style class.
        return new Border { Classes = { "divider" } };
    }

    /// <summary>
    /// Вычисляет SHARED GRID ROWS.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private static Grid GridRows(params Control[] rows)
    {
        // Each control gets its own Auto-height row in argument order, so rows[0] is row 0; with
        // no controls the grid is empty.
        var grid = new Grid();
        for (int i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(rows[i], i);
            grid.Children.Add(rows[i]);
        }
        return grid;
    }

    private static Grid DataActionRow(string label, out TextBlock valueText, string value, Button? button = null)
    {
        // Three columns: a fixed 125-wide label, a value column filling the remaining width, and
        // an Auto column for the optional button.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("125,*,Auto"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new global::Avalonia.Thickness(0, 0, 0, 5)
        };
        var labelBlock = new TextBlock
        {
            Width = 125,
            VerticalAlignment = VerticalAlignment.Center
        };
        UiSafe.Do(labelBlock, () => labelBlock.Text = T(label));
        row.Children.Add(labelBlock);
        // valueText is handed back through out so the caller can change the shown value after the
        // row is built; it wraps and uses a monospace font.
        valueText = new TextBlock
        {
            Text = value,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new global::Avalonia.Media.FontFamily("Consolas"),
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
        };
        Grid.SetColumn(valueText, 1);
        row.Children.Add(valueText);
        // Without a button the Auto column stays empty and takes no width.
        if (button != null)
        {
            Grid.SetColumn(button, 2);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>
    /// Вычисляет SHARED ENSURE OPTION.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private static List<Option> EnsureOption(IReadOnlyList<Option> options, string value)
    {
        // Copies the options, so the caller's list is not modified.
        var list = options.ToList();
        // A non-blank value missing from the list is appended with its raw value as text: [a, b]
        // with "c" gives [a, b, c], while "B" matches b and adds nothing.
        if (!string.IsNullOrWhiteSpace(value) && list.All(o => !string.Equals(o.Value, value, StringComparison.OrdinalIgnoreCase)))
            list.Add(new Option(value, value));
        // Only an empty list with a blank value reaches this fallback: a single option with empty
        // value and text, so callers can always use list[0].
        return list.Count > 0 ? list : new List<Option> { new Option(string.Empty, string.Empty) };
    }

    /// <summary>
    /// Вычисляет SHARED ENSURE INT OPTION.
    /// Вызывается из SettingsWindow для одного конкретного параметра.
    /// </summary>
    private static List<IntOption> EnsureIntOption(IReadOnlyList<IntOption> options, int value)
    {
        var list = options.ToList();
        // Any value not present is appended, so with an empty options list the current value
        // itself becomes the only entry.
        if (list.All(o => o.Value != value))
            list.Add(new IntOption(value, value.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return list.Count > 0 ? list : new List<IntOption> { new IntOption(0, "0") };
    }
}
