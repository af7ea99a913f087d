/*
 * Builds the appearance section of the settings window and keeps its controls, the config store
 * and the rest of the application in step. Most combos, sliders and check rows write to `_config`
 * through shared helpers. Colour rows keep their text boxes in `_appearanceColorTextBoxes`, and
 * the interface-colour rows keep their refresh actions in `_refreshInterfaceColorInputs`, so a
 * theme change can repaint them all from config. Two flags, `_updatingInterfaceColorSliders` and
 * `_updatingAppearanceColorTextBoxes`, stop the handlers from reacting to changes the code makes
 * itself. Saved changes are announced through the `MainFontFamilyChanged`,
 * `MainChromeColorsChanged` and `ChatBackgroundColorsChanged` events.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Controls;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using static ChatWindow.Localization.TranslationManager;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    private Control BuildAppearancePanel()
    {
        // Each build adds new refresh closures, so old ones must be cleared first; otherwise a
        // theme change would also refresh controls from an earlier build.
        _refreshInterfaceColorInputs.Clear();
        StackPanel appearancePanel = Section("Настройки внешнего вида");
        StackPanel appearanceContent = Vertical();
        // The stored theme is normalized and written back before any control is bound, so the
        // combo, the palette defaults and the text-rendering default all see the same value.
        string selectedTheme = NormalizeAppearanceTheme(_config.GetString("Theme", "Light"));
        _config.SetString("Theme", selectedTheme);
        ComboBox themeCombo = BoundCombo("Theme", new[]
        {
            new Option("Dark", GetUiTranslation("theme_dark")),
            new Option("Light", GetUiTranslation("theme_light"))
        }, selectedTheme, 200);
        appearanceContent.Children.Add(LabeledControl("Тема", themeCombo, 180));

        AddIntCombo(appearanceContent, "CodeColorTheme", "Тема блоков кода:", new[]
        {
            new IntOption(0, "A11yDark"),
            new IntOption(1, "A11yLight"),
            new IntOption(2, "Agate"),
            new IntOption(3, "Androidstudio"),
            new IntOption(4, "AtomOneDark"),
            new IntOption(5, "Github"),
            new IntOption(6, "Monokai"),
            new IntOption(7, "Vs"),
            new IntOption(8, "Vs2015")
        }, 0, 180, 200);

        // When mode selection is unavailable, no combo is shown and `ApplyConstraint` adjusts the
        // stored mode instead.
        if (InterfaceModeSettings.IsSelectionAvailable)
        {
            AddCombo(appearanceContent, "InterfaceMode", "Режим интерфейса:", new[]
            {
                new Option("Standard", "Стандартный"),
                new Option("Mini", "Мини")
            }, "Standard", 180, 200);
        }
        else
        {
            InterfaceModeSettings.ApplyConstraint(_config);
        }

        ComboBox fontFamilyCombo = BoundCombo("FontFamily", GetFontFamilyOptions(), DefaultFontFamilyName, 260);
        fontFamilyCombo.SelectionChanged += (_, _) => ApplySelectedFontFamily(fontFamilyCombo);
        appearanceContent.Children.Add(LabeledControl("Шрифт:", fontFamilyCombo, 180));

        Grid appearanceGrid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(0, 0, 0, 2)
        };
        StackPanel transparencyColumn = Vertical();
        AddSlider(transparencyColumn, "WindowOpacity", "Прозрачность окна:", 1, 0.2, 1.0, 0.05, true, false, true, 180, 210, 44, -8, -14, true);
        StackPanel fontColumn = Vertical();
        // The upper bound of the font-size slider comes from config, with 26 as the fallback when
        // `MaxFontSize` is absent.
        AddSlider(fontColumn, "FontSize", "Размер шрифта чата:", 16, 8, _config.GetInt("MaxFontSize", 26), 1, false, true, true, 180, 210, 44, 8, 0, true);
        Grid.SetColumn(fontColumn, 1);
        appearanceGrid.Children.Add(transparencyColumn);
        appearanceGrid.Children.Add(fontColumn);
        appearanceContent.Children.Add(appearanceGrid);

        Option[] textRenderingModeOptions = new[]
        {
            new Option("Alias", "Alias"),
            new Option("Antialias", "Antialias"),
            new Option("SubpixelAntialias", "SubpixelAntialias")
        };
        ComboBox textRenderingModeCombo = BoundCombo(
            "TextRenderingMode",
            textRenderingModeOptions,
            ApplicationThemeService.GetDefaultTextRenderingMode(selectedTheme),
            200);
        appearanceContent.Children.Add(LabeledControl("Режим рендера текста:", textRenderingModeCombo, 180));
        // This handler is attached only after `textRenderingModeCombo` exists, because a theme
        // change resets that combo to the theme's default mode.
        themeCombo.SelectionChanged += (_, _) => ApplySelectedAppearanceThemeDefaults(themeCombo, textRenderingModeCombo, textRenderingModeOptions);

        Grid checkboxGrid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            Margin = new Thickness(0, 0, 0, 5)
        };
        CheckBox showPopupHints = CheckRow("ShowPopupHints", Tr("show_popup_hints"), true);
        CheckBox showTransparencySlider = CheckRow("ShowTransparencySlider", "Показывать слайдер прозрачности", true);
        Grid.SetColumn(showTransparencySlider, 1);
        checkboxGrid.Children.Add(showPopupHints);
        checkboxGrid.Children.Add(showTransparencySlider);
        appearanceContent.Children.Add(checkboxGrid);

        appearanceContent.Children.Add(ColorHeader());
        AddColor(appearanceContent, "VoiceMessageBackgroundColor", "VoiceMessageTextColor", "Голосовые сообщения (динамики)", "#FFE9C8", "#000000");
        AddColor(appearanceContent, "MicrophoneVoiceMessageBackgroundColor", "MicrophoneVoiceMessageTextColor", "Голосовые сообщения (микрофон)", "#FFD799", "#000000");
        // The AI-response and chat-background defaults come from the palette of the theme selected
        // when the panel was built, not from fixed hex values.
        AddColor(appearanceContent, "AiResponseBackgroundColor", "AiResponseTextColor", "Ответы ИИ", ApplicationThemeService.GetPalette(selectedTheme).AiMessageBackground, "#000000");
        AddColor(appearanceContent, "TranslationMessageBackgroundColor", "TranslationMessageTextColor", "Сообщения перевода", "#DFF3EA", "#123C2A");
        AddColor(appearanceContent, "SystemMessageBackgroundColor", "SystemMessageTextColor", "Системные сообщения", "#C93F3F", "#FFFFFF");
        AddColor(appearanceContent, "ChatBackgroundColor", null, Tr("chat_background_color"), ApplicationThemeService.GetPalette(selectedTheme).ChatBackground, null);
        appearanceContent.Children.Add(Hint("Диалоги настройки цветов будут видимы на демонстрации экрана"));
        appearancePanel.Children.Add(Frame(appearanceContent));
        StackPanel helperButtonsContent = Vertical();
        helperButtonsContent.Children.Add(SectionTitle("Блок вспомогательных кнопок"));
        AddCombo(helperButtonsContent, "HelperButtonsPlacement", "Размещение:", new[]
        {
            new Option("BottomRightHorizontal", "Справа снизу, горизонтально"),
            new Option("BottomRightVertical", "Справа снизу, вертикально"),
            new Option("Hidden", "Скрыты")
        }, "BottomRightVertical", 180, 260);
        AddSlider(helperButtonsContent, "HelperButtonsOpacity", "Прозрачность кнопок:", 0.5, 0.1, 1.0, 0.05, true, false, false, 180, 220, 56, 8, 0, false);
        appearancePanel.Children.Add(Frame(helperButtonsContent));
        // The interface-colour section with hue sliders is built only when unified colour design
        // is enabled, so `_refreshInterfaceColorInputs` stays empty otherwise.
        if (ApplicationAppearanceSettings.UseUnifiedColorDesign)
        {
            StackPanel interfaceColorsContent = Vertical();
            interfaceColorsContent.Children.Add(SectionTitle("Цвета интерфейса"));
            interfaceColorsContent.Children.Add(BuildInterfaceColorSlider(
                "Выбор цвета рамки",
                "InterfaceBorderColor",
                ApplicationThemeService.GetConfiguredBorderColor(_config)));
            interfaceColorsContent.Children.Add(BuildInterfaceColorSlider(
                "Выбор цвета иконок",
                "MainWindowIconColor",
                ApplicationThemeService.GetConfiguredMainIconColor(_config)));
            appearancePanel.Children.Add(Frame(interfaceColorsContent));
        }
        return appearancePanel;
    }

    /// <summary>
    /// The default font always comes first. System fonts with the same name, compared
    /// case-insensitively, are dropped so the default is not listed twice.
    /// </summary>
    private static IReadOnlyList<Option> GetFontFamilyOptions()
    {
        List<Option> options = [new(DefaultFontFamilyName, "По умолчанию")];
        options.AddRange(GetSystemFontNames()
            .Where(name => !string.Equals(name, DefaultFontFamilyName, StringComparison.OrdinalIgnoreCase))
            .Select(name => new Option(name, name)));
        return options;
    }

    /// <summary>
    /// Returns system font names with blanks removed, duplicates merged case-insensitively and the
    /// rest sorted by the current culture. An empty result, or an exception while enumerating,
    /// falls back to a list holding only the default font, so the combo never ends up empty.
    /// </summary>
    private static IReadOnlyList<string> GetSystemFontNames()
    {
        try
        {
            List<string> names = FontManager.Current.SystemFonts
                .Select(fontFamily => fontFamily.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (names.Count > 0)
            {
                return names;
            }
        }
        catch (Exception ex)
        {
            LogHelper.Log("[Settings] Failed to enumerate system fonts: " + ex.Message, ex);
        }

        return [DefaultFontFamilyName];
    }

    /// <summary>
    /// With no option selected, the default font name is saved. The flag is set and the event
    /// raised after the store call, so listeners only hear of a font that has been persisted.
    /// </summary>
    private void ApplySelectedFontFamily(ComboBox fontFamilyCombo)
    {
        string fontFamily = (fontFamilyCombo.SelectedItem as Option)?.Value ?? DefaultFontFamilyName;
        MainVisualSettingsStore.SaveFontFamily(fontFamily);
        MainVisualSettingsSaved = true;
        MainFontFamilyChanged?.Invoke(fontFamily);
    }

    /// <summary>
    /// Builds one row of label, hue slider, swatch and hex text box for a single config key.
    /// Dragging the slider only previews the colour; releasing it, or typing a valid hex value,
    /// commits it. A refresh action is also registered so the row can be reloaded from config after
    /// a theme change.
    /// </summary>
    private Control BuildInterfaceColorSlider(string label, string configKey, string currentColor)
    {
        Grid row = new()
        {
            ColumnDefinitions = new ColumnDefinitions("235,210,38,72"),
            Margin = new Thickness(0, 0, 0, 8),
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBlock labelText = Label(label);
        labelText.Margin = new Thickness(0, 0, 10, 0);
        row.Children.Add(labelText);

        HueColorSlider slider = new()
        {
            Width = 200,
            Height = 150,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        slider.SetColor(ParseColor(currentColor));
        Grid.SetColumn(slider, 1);
        row.Children.Add(slider);

        Border swatch = new()
        {
            Width = 28,
            Height = 22,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = ApplicationThemeService.CreateBrush(currentColor),
            BorderBrush = ApplicationThemeService.CreateBrush("#80FFFFFF"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };
        Grid.SetColumn(swatch, 2);
        row.Children.Add(swatch);

        TextBox valueText = new()
        {
            Width = 68,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(4, 2)
        };
        UiSafe.Do(valueText, () => valueText.Text = currentColor);
        Grid.SetColumn(valueText, 3);
        row.Children.Add(valueText);

        // `ApplyInterfaceColor` sets the slider and the text box itself, which raises these events
        // again. The flag check stops that echo from running a second apply.
        slider.ColorChanged += (_, _) =>
        {
            if (_updatingInterfaceColorSliders)
            {
                return;
            }
            // `commit: false` while dragging updates only the swatch and the text. Config and
            // chrome colours change only when `ChangeCommitted` fires.
            ApplyInterfaceColor(configKey, ApplicationThemeService.ToOpaqueHex(slider.SelectedColor), slider, swatch, valueText, false, false);
        };
        slider.ChangeCommitted += (_, _) => ApplyInterfaceColor(configKey, ApplicationThemeService.ToOpaqueHex(slider.SelectedColor), slider, swatch, valueText, false, true);
        valueText.TextChanged += (_, _) =>
        {
            if (_updatingInterfaceColorSliders)
            {
                return;
            }
            // Invalid input only turns the border red. Config, slider and swatch keep their last
            // valid colour until the text parses again.
            if (!ApplicationThemeService.TryNormalizeOpaqueHex(valueText.Text, out string normalized))
            {
                UiSafe.Do(valueText, () => valueText.BorderBrush = ApplicationThemeService.CreateBrush("#C23B3B"));
                return;
            }
            // Typed input must move the slider too, so `updateSlider` is true here, unlike in the
            // slider handlers.
            ApplyInterfaceColor(configKey, normalized, slider, swatch, valueText, updateSlider: true, commit: true);
        };
        // The refresh action rereads the configured colour, chosen by key, and redraws the row
        // without committing, since the value already came from config.
        _refreshInterfaceColorInputs.Add(() => ApplyInterfaceColor(
            configKey,
            configKey == "InterfaceBorderColor"
                ? ApplicationThemeService.GetConfiguredBorderColor(_config)
                : ApplicationThemeService.GetConfiguredMainIconColor(_config),
            slider,
            swatch,
            valueText,
            updateSlider: true,
            commit: false));
        return row;
    }

    /// <summary>
    /// Updates the slider (optional), config (optional), swatch and text for one colour. For
    /// example, dragging calls it with `commit` false, so only the swatch and text change;
    /// releasing calls it with `commit` true, which writes `configKey` and then reapplies the
    /// interface colours.
    /// </summary>
    private void ApplyInterfaceColor(string configKey, string selectedColor, HueColorSlider slider, Border swatch, TextBox valueText, bool updateSlider, bool commit)
    {
        // The flag is reset in `finally` so that a failure inside cannot leave both row handlers
        // muted for good.
        _updatingInterfaceColorSliders = true;
        try
        {
            if (updateSlider)
            {
                slider.SetColor(ParseColor(selectedColor));
            }
            if (commit)
            {
                _config.SetString(configKey, selectedColor);
            }
            UiSafe.Do(swatch, () => swatch.Background = ApplicationThemeService.CreateBrush(selectedColor));
            UiSafe.Do(valueText, () =>
            {
                valueText.Text = selectedColor;
                // Resetting the border brush clears any red error border left by invalid typing.
                valueText.BorderBrush = ApplicationThemeService.CreateConfiguredBorderBrush();
            });
        }
        finally
        {
            _updatingInterfaceColorSliders = false;
        }

        // `RefreshInterfaceColors` runs after the flag is cleared, so any events it raises are
        // handled normally.
        if (commit)
        {
            RefreshInterfaceColors();
        }
    }

    private void RefreshInterfaceColors()
    {
        ApplicationThemeService.ApplyInterfaceColorsFromConfig(_config);
        MainChromeColorsChanged?.Invoke(_config);
    }

    /// <summary>
    /// Relies on `CreateBrush` returning a `SolidColorBrush`; any other brush type makes the cast
    /// throw.
    /// </summary>
    private static Color ParseColor(string color)
    {
        return ((SolidColorBrush)ApplicationThemeService.CreateBrush(color)).Color;
    }

    /// <summary>
    /// Lays out six columns: label, background text and swatch, text-colour text and swatch, then
    /// the no-background check box. If `textKey` or `textDefault` is null, columns three and four
    /// stay empty, as in the chat-background row.
    /// </summary>
    private void AddColor(Panel parent, string backgroundKey, string? textKey, string label, string backgroundDefault, string? textDefault)
    {
        Grid row = new()
        {
            ColumnDefinitions = new ColumnDefinitions("235,82,44,82,44,44"),
            Margin = new Thickness(0, 0, 0, 5),
            VerticalAlignment = VerticalAlignment.Center
        };
        TextBlock labelText = Label(label);
        labelText.Margin = new Thickness(0, 0, 10, 0);
        row.Children.Add(labelText);
        var backgroundText = ColorBox(backgroundKey, backgroundDefault);
        Grid.SetColumn(backgroundText.textBox, 1);
        Grid.SetColumn(backgroundText.swatch, 2);
        row.Children.Add(backgroundText.textBox);
        row.Children.Add(backgroundText.swatch);

        if (textKey != null && textDefault != null)
        {
            var textText = ColorBox(textKey, textDefault);
            Grid.SetColumn(textText.textBox, 3);
            Grid.SetColumn(textText.swatch, 4);
            row.Children.Add(textText.textBox);
            row.Children.Add(textText.swatch);
        }

        CheckBox noBackgroundCheckBox = new()
        {
            IsChecked = !ChatBackgroundSettings.IsEnabled(_config, backgroundKey),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        Grid.SetColumn(noBackgroundCheckBox, 5);
        row.Children.Add(noBackgroundCheckBox);
        // Each toggle stores the flag and at once sends a payload built from the whole config, so
        // listeners can redraw every chat background.
        noBackgroundCheckBox.IsCheckedChanged += (object? _, RoutedEventArgs _) =>
        {
            ChatBackgroundSettings.SetEnabled(_config, backgroundKey, noBackgroundCheckBox.IsChecked != true);
            ChatBackgroundColorsChanged?.Invoke(new ChatBackgroundColorsPayload(_config));
        };

        parent.Children.Add(row);
    }

    /// <summary>
    /// Creates a text box and swatch bound to one config key. The text box is registered under that
    /// key, and a later call with the same key replaces the earlier box.
    /// </summary>
    private (TextBox textBox, Border swatch) ColorBox(string key, string defaultValue)
    {
        TextBox textBox = new()
        {
            Text = _config.GetString(key, defaultValue),
            Width = 78,
            Margin = new Thickness(0, 0, 4, 0)
        };
        _appearanceColorTextBoxes[key] = textBox;
        Border swatch = new()
        {
            Width = 38,
            Height = 25,
            BorderBrush = Brushes.DimGray,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = VelbedexThemeService.InteractionCursor
        };
        textBox.TextChanged += (sender, _) =>
        {
            // A blank or unparseable entry shows a white swatch instead of throwing while the user
            // types.
            swatch.Background = TryBrush(((TextBox)sender!).Text ?? "", Brushes.White);
        };
        // Refilling every registered box from config raises `TextChanged` on this new box, which
        // paints its swatch for the first time.
        UpdateAppearanceColorInputsFromConfig();
        swatch.PointerPressed += (_, _) =>
        {
            // The dialog is shown from an async callback on the UI thread so the polling loop
            // below can await between checks without blocking input.
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                ColorsDialog dialog = new(_config);
                // Starting from the current text means a dialog colour equal to it is treated as
                // unchanged and not written again.
                string lastSelectedColor = textBox.Text ?? _config.GetString(key, defaultValue);

                // Ignores blank colours and colours equal to the last one applied, compared
                // case-insensitively. Each new colour goes to the text box, the swatch and config,
                // but is not saved to disk yet.
                void UpdatePreview(string color)
                {
                    if (string.IsNullOrWhiteSpace(color) || string.Equals(lastSelectedColor, color, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }
                    UiSafe.Do(textBox, () => textBox.Text = color);
                    UiSafe.Do(swatch, () => swatch.Background = TryBrush(color, Brushes.White));
                    _config.SetString(key, color);
                    lastSelectedColor = color;
                }

                Task dialogTask = dialog.ShowDialog(this);
                // While the dialog is open, its static `LatestColor` is polled every 50 ms, giving
                // a live preview without waiting for it to close.
                while (dialog.IsVisible)
                {
                    string? color = ColorsDialog.LatestColor;
                    if (!string.IsNullOrWhiteSpace(color))
                    {
                        UpdatePreview(color);
                    }
                    await Task.Delay(50);
                }
                // After the dialog closes, its last colour is applied once more, in case it
                // changed after the final poll. Config is then saved, even if no colour changed.
                await dialogTask;
                string? finalColor = ColorsDialog.LatestColor;
                if (!string.IsNullOrWhiteSpace(finalColor))
                {
                    UpdatePreview(finalColor);
                }
                _config.Save();
            });
        };
        return (textBox, swatch);
    }

    /// <summary>
    /// Runs when the theme combo changes. Nothing is done while colour boxes are being refilled.
    /// Otherwise the stored theme and its default chat colours are applied, the rendering mode is
    /// reset to the theme default, and every colour input is reloaded from config.
    /// </summary>
    private void ApplySelectedAppearanceThemeDefaults(ComboBox themeCombo, ComboBox textRenderingModeCombo, IReadOnlyList<Option> textRenderingModeOptions)
    {
        if (_updatingAppearanceColorTextBoxes)
        {
            return;
        }

        // A null selection falls back to the stored theme, so normalization always gets a value.
        string selectedTheme = NormalizeAppearanceTheme((themeCombo.SelectedItem as Option)?.Value
            ?? _config.GetString("Theme", "Light"));
        ApplicationThemeService.ApplyThemeAndDefaultChatColors(_config, selectedTheme);
        string textRenderingMode = ApplicationThemeService.GetDefaultTextRenderingMode(selectedTheme);
        UiSafe.Do(textRenderingModeCombo, () =>
        {
            // `First` throws if the theme's default rendering mode is not one of the three listed
            // options, so those options must cover every mode `GetDefaultTextRenderingMode` can
            // return.
            Option defaultOption = textRenderingModeOptions
                .First(option => string.Equals(option.Value, textRenderingMode, StringComparison.Ordinal));
            textRenderingModeCombo.SelectedItem = defaultOption;
            return defaultOption;
        });
        UpdateAppearanceColorInputsFromConfig();
        // The interface-colour rows reload after the theme's config values are written, so they
        // show the new configured colours.
        foreach (Action refresh in _refreshInterfaceColorInputs)
        {
            refresh();
        }
        RefreshInterfaceColors();
    }

    /// <summary>
    /// Only keys in the current theme's default list that also have a registered text box are
    /// updated. Each box gets the stored value, or the theme default when the key is missing. The
    /// flag stays set throughout, so `ApplySelectedAppearanceThemeDefaults` returns early if it is
    /// reached during the refill.
    /// </summary>
    private void UpdateAppearanceColorInputsFromConfig()
    {
        _updatingAppearanceColorTextBoxes = true;
        try
        {
            foreach ((string key, string defaultValue) in GetDefaultAppearanceColors(_config.GetString("Theme", "Light")))
            {
                if (_appearanceColorTextBoxes.TryGetValue(key, out TextBox? textBox))
                {
                    UiSafe.Do(textBox, () => textBox.Text = _config.GetString(key, defaultValue));
                }
            }
        }
        finally
        {
            _updatingAppearanceColorTextBoxes = false;
        }
    }

    private static string NormalizeAppearanceTheme(string? theme)
    {
        return ApplicationThemeService.NormalizeTheme(theme);
    }

    private static IReadOnlyList<(string Key, string DefaultValue)> GetDefaultAppearanceColors(string? theme)
    {
        return ApplicationThemeService.GetDefaultChatColorValues(theme);
    }

    /// <summary>
    /// Returns `fallback` for null or whitespace text and for any text `Color.Parse` rejects, such
    /// as "not a color". Otherwise it returns a new solid brush of the parsed colour.
    /// </summary>
    private static IBrush TryBrush(string? text, IBrush fallback)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                return new SolidColorBrush(Color.Parse(text));
            }
        }
        catch
        {
            return fallback;
        }

        return fallback;
    }
}
