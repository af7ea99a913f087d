/*
 * Builds the teleprompter, templates and tutorials parts of the settings window, along with the
 * small control factories the other settings panels share. The teleprompter panel writes each
 * change to disk at once through the SaveTeleprompter* helpers. Before each write, those helpers
 * copy the teleprompter window bounds from the stored config into _config. Most other checkboxes
 * only register closures in _saveActions, and these read control values later, when the save
 * actions run. Section puts its title at child index 0, and WrapContentInFrame's default
 * startIndex of 1 relies on that.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class SettingsWindow : ProtectedWindow
{
    private Control BuildTeleprompterPanel()
    {
        // Children added from here on sit after the title, so WrapContentInFrame at the end moves
        // all of them, settingsPanel included, into one framed block.
        StackPanel panel = Section(Tr("nav_teleprompter"));
        // AddCheckBox also registers a save action through CheckRow, so this value is written both
        // here and whenever the window's save actions run.
        CheckBox enableCheckBox = AddCheckBox(panel, "TelePrompterEnabled", Tr("teleprompter_enable"), false);
        StackPanel settingsPanel = Vertical();
        panel.Children.Add(settingsPanel);

        Button showButton = new()
        {
            Content = Tr("show_teleprompter"),
            Height = 26,
            Margin = new Thickness(0, 0, 0, 6),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        TextBlock showTeleprompterHint = Hint(Tr("teleprompter_resize_hint"));
        showTeleprompterHint.Foreground = Brushes.Green;
        showTeleprompterHint.IsVisible = false;
        showButton.Click += (_, _) => ShowTeleprompterPreview();
        // This second handler runs after the preview is requested; the hint stays visible from the
        // first click on, because nothing hides it again.
        showButton.Click += (_, _) => showTeleprompterHint.IsVisible = true;
        settingsPanel.Children.Add(showButton);
        settingsPanel.Children.Add(showTeleprompterHint);
        CheckBox hideCodeCheckBox = AddCheckBox(settingsPanel, "TelePrompterHideCode", Tr("hide_code_in_teleprompter"), false);
        Slider opacitySlider = AddSlider(settingsPanel, "TelePrompterWindowOpacity", Tr("teleprompter_transparency"), 0.7, 0.1, 1, 0.05);
        // Font size and speed are read with (int), which truncates; their steps of 1 and 5 keep
        // the values whole on the slider grid.
        Slider fontSizeSlider = AddSlider(settingsPanel, "TelePrompterFontSize", Tr("teleprompter_font_size"), 32, 8, 64, 1, false, true);
        Slider speedSlider = AddSlider(settingsPanel, "TelePrompterScrollSpeed", Tr("teleprompter_speed"), 70, 10, 200, 5, false, true);
        Slider initialPauseSlider = AddSlider(settingsPanel, "TelePrompterInitialPause", Tr("teleprompter_initial_pause"), 3.0, 1.0, 10.0, 0.5);
        settingsPanel.Children.Add(Hint(Tr("teleprompter_mouse_hover_hint")));
        settingsPanel.Children.Add(Hint(Tr("teleprompter_mouse_wheel_hint")));

        enableCheckBox.IsCheckedChanged += (_, _) =>
        {
            // The ! is lifted over bool?, so an unset checkbox gives null, and ?? turns that into
            // false, which leaves the teleprompter enabled.
            bool disabled = !enableCheckBox.IsChecked ?? false;
            TeleprompterManager.Disabled = disabled;
            SaveTeleprompterBool("TelePrompterEnabled", enableCheckBox.IsChecked ?? false);
            settingsPanel.IsVisible = CheckBoxValue(enableCheckBox);
        };

        hideCodeCheckBox.IsCheckedChanged += (_, _) =>
            SaveTeleprompterBool("TelePrompterHideCode", hideCodeCheckBox.IsChecked ?? false);
        opacitySlider.ValueChanged += (_, _) => SaveTeleprompterDouble("TelePrompterWindowOpacity", opacitySlider.Value);
        fontSizeSlider.ValueChanged += (_, _) => SaveTeleprompterInt("TelePrompterFontSize", (int)fontSizeSlider.Value);
        speedSlider.ValueChanged += (_, _) => SaveTeleprompterInt("TelePrompterScrollSpeed", (int)speedSlider.Value);
        // The open teleprompter (the preview) takes the three values at once.
        opacitySlider.ValueChanged += (_, _) => TeleprompterManager.UpdateOpacity(opacitySlider.Value);
        fontSizeSlider.ValueChanged += (_, _) => TeleprompterManager.UpdateFontSize((int)fontSizeSlider.Value);
        speedSlider.ValueChanged += (_, _) => TeleprompterManager.UpdateScrollSpeed((int)speedSlider.Value);
        // Only the pause is rounded before storing: with the 0.5 step, 2.5 becomes 2 and 3.5
        // becomes 4, because Math.Round rounds halves to even. The pause is saved but not pushed
        // to the open teleprompter.
        initialPauseSlider.ValueChanged += (_, _) =>
            SaveTeleprompterInt("TelePrompterInitialPause", (int)Math.Round(initialPauseSlider.Value));

        // Visibility is set from the checkbox state at build time; the enable handler above
        // keeps it in step on each change.
        settingsPanel.IsVisible = CheckBoxValue(enableCheckBox);

        WrapContentInFrame(panel);
        return panel;
    }

    private void ShowTeleprompterPreview()
    {
        // Disabled is cleared even when the enable checkbox is off, so the preview can show in
        // that case too.
        TeleprompterManager.Disabled = false;
        // The sample text replaces any current text, appears at once and does not start scrolling.
        // Repeat mode is on and outside clicks do not close it, so the window stays up while the
        // user moves and resizes it.
        TeleprompterManager.UpdateText(GetTeleprompterPreviewText(), clear: true, start: false, instant: true);
        TeleprompterManager.SetCloseOnOutsideClick(false);
        TeleprompterManager.SetRepeatMode(true);
    }

    private void SaveTeleprompterBool(string key, bool value)
    {
        // The bounds sync comes before _config.Save, so the saved file keeps the teleprompter's
        // stored size and position rather than older values held in _config.
        SyncTeleprompterWindowBounds();
        _config.SetBool(key, value);
        _config.Save();
        AppState.Config = _config;
    }

    private void SaveTeleprompterInt(string key, int value)
    {
        SyncTeleprompterWindowBounds();
        _config.SetInt(key, value);
        _config.Save();
        AppState.Config = _config;
    }

    private void SaveTeleprompterDouble(string key, double value)
    {
        SyncTeleprompterWindowBounds();
        _config.SetDouble(key, value);
        _config.Save();
        AppState.Config = _config;
    }

    private void SyncTeleprompterWindowBounds()
    {
        // SaveBounds runs first so that the Load in the next method reads the bounds just stored.
        // If the order were swapped, older bounds would be copied.
        TeleprompterManager.SaveBounds();
        SyncTeleprompterWindowBoundsFromSavedConfig();
    }

    private void SyncTeleprompterWindowBoundsFromSavedConfig()
    {
        JsonConfigStore saved = JsonConfigStore.Load();
        // When a key is absent, these defaults apply: 390 by 310, and -1 for left and top.
        _config.SetInt("TelePrompterWindowWidth", saved.GetInt("TelePrompterWindowWidth", 390));
        _config.SetInt("TelePrompterWindowHeight", saved.GetInt("TelePrompterWindowHeight", 310));
        _config.SetDouble("TelePrompterWindowLeft", saved.GetDouble("TelePrompterWindowLeft", -1));
        _config.SetDouble("TelePrompterWindowTop", saved.GetDouble("TelePrompterWindowTop", -1));
    }

    private static string GetTeleprompterPreviewText()
    {
        // A fixed multi-line sample shown in the preview, so the user can judge font size, speed
        // and window size against realistic text.
        return """
        Настройте размеры телесуфлёра, позицию окна, а также другие параметры.
        Позицию можно будет менять во время сессии.

        Пример вопроса-ответа:
        Как бы вы определили ключевые показатели эффективности (KPI) для нового веб-приложения, и какие методы анализа данных применили бы для их мониторинга и оптимизации?

        Для определения KPI я начинаю с постановки целей бизнеса и задач приложения. Если цель - увеличение числа активных пользователей, важными KPI будут DAU/MAU, retention rate, среднее время сессии и воронка конверсии по основным действиям.

        Для мониторинга я настрою автоматический сбор данных через системы аналитики, а для оптимизации буду использовать когортный анализ, A/B-тестирование, сегментацию пользователей и регулярный поиск узких мест в воронке.
        """;
    }

    private async Task OpenAssistantTemplatesAsync()
    {
        try
        {
            LogHelper.Log("[UserAction] Assistant templates clicked");
            var owner = ResolveMainWindow();

            // The dialog is positioned on this window's screen. Synchronized snapshots are applied
            // through UiSafe.Do on this window while the dialog is still open.
            var window = new AssistantTemplatesWindow(null);
            DialogScreenPlacement.FitToOwnerScreen(window, this);
            window.TemplatesSynchronized += snapshot => UiSafe.Do(this, () => ApplyAssistantTemplateSnapshot(snapshot, owner));
            await OwnedDialogHelper.ShowDialogAsync<bool?>(window, this);
            // After the dialog returns, closing is posted to the UI thread. CancelAndClose is
            // called only if this window is still visible and its lifetime token has not been
            // cancelled.
            Dispatcher.UIThread.Post(() =>
            {
                if (IsVisible && !_windowLifetimeCancellation.IsCancellationRequested)
                {
                    CancelAndClose();
                }
            });
        }
        catch (Exception ex)
        {
            // Any exception from opening or running the dialog, or from the post, ends here and is
            // shown as a message under the templates title.
            await ShowMessageAsync(
                Tr("nav_templates"),
                TemplateEditorWindow.FormatServerError(ex, "templates_open_failed"));
        }
    }

    private void ApplyAssistantTemplateSnapshot(AssistantTemplateSyncResult snapshot, MainWindow? mainWindow)
    {
        // Templates and the selected index come from the snapshot. The migration flags and last
        // sync time come from AppState.Config, defaulting to false and an empty string. This keeps
        // _config from carrying older values for those keys into a later save.
        JsonConfigStore current = AppState.Config;
        _config.SetList("Templates", snapshot.Templates);
        _config.SetInt("SelectedAssistantTemplateIndex", snapshot.SelectedIndex);
        _config.SetBool("AssistantTemplatesMigratedToServer", current.GetBool("AssistantTemplatesMigratedToServer", false));
        _config.SetBool("AssistantTemplateShotPromptsMigratedToServer", current.GetBool("AssistantTemplateShotPromptsMigratedToServer", false));
        _config.SetString("AssistantTemplatesLastSyncUtc", current.GetString("AssistantTemplatesLastSyncUtc", ""));

        // The main window reloads templates only when the sync reported no user-facing error. With
        // a null main window nothing is refreshed.
        if (snapshot.UserFacingErrorMessage is null)
        {
            mainWindow?.RefreshAssistantTemplatesFromSavedConfig();
        }
    }

    private Control BuildTemplatesPanel()
    {
        StackPanel panel = Section("Промпты");

        panel.Children.Add(Hint(Tr("templates_settings_hint")));
        // The control receives this window's _config, so template edits made there land in the
        // same config object the save actions write.
        panel.Children.Add(new AssistantTemplatesSettingsControl(_config, this));

        return panel;
    }

    private Task OpenTutorialsAsync()
    {
        return TutorialsWebLinkService.OpenAsync(this, ResolveMainWindow());
    }

    private StackPanel Section(string title)
    {
        StackPanel panel = Vertical();
        TextBlock titleText = SectionTitle(title, 16);
        panel.Children.Add(titleText);
        return panel;
    }

    private static StackPanel Vertical(double bottom = 0) => new()
    {
        Orientation = Orientation.Vertical,
        Margin = new Thickness(0, 0, 0, bottom),
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    private static TextBlock SectionTitle(string text, double fontSize = 14)
    {
        TextBlock title = new()
        {
            FontSize = fontSize,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, VelbedexThemeService.IsEnabled ? 6 : 10)
        };
        // Unlike Hint, SectionTitle and Label set their text through UiSafe.Do rather than in the
        // initializer.
        UiSafe.Do(title, () => title.Text = T(text));
        return title;
    }

    /// <summary>
    /// Frame and CompactFrame differ only in the extra "compact" style class. Children go into a
    /// vertical stack in the order given.
    /// </summary>
    private static Border Frame(params Control[] children)
    {
        StackPanel content = Vertical();
        foreach (Control child in children)
        {
            content.Children.Add(child);
        }
        return new Border
        {
            Child = content,
            Classes = { "settings-frame" }
        };
    }

    private static Border CompactFrame(params Control[] children)
    {
        StackPanel content = Vertical();
        foreach (Control child in children)
        {
            content.Children.Add(child);
        }

        return new Border
        {
            Child = content,
            Classes = { "settings-frame", "compact" }
        };
    }

    private static void WrapContentInFrame(StackPanel panel, int startIndex = 1)
    {
        // A panel holding only its title, or nothing, is left as it is.
        if (panel.Children.Count <= startIndex)
        {
            return;
        }

        // The children are copied to an array first, then removed, and only then added to the
        // frame, because an Avalonia control cannot be added while it still has a parent. Removing
        // from the end keeps the remaining indices valid. For example, a title plus four rows
        // becomes the title plus one Border holding those four rows.
        Control[] content = panel.Children.Skip(startIndex).ToArray();
        for (int i = panel.Children.Count - 1; i >= startIndex; i--)
        {
            panel.Children.RemoveAt(i);
        }

        panel.Children.Add(Frame(content));
    }

    private static TextBlock Label(string text, double width = 180)
    {
        TextBlock label = new()
        {
            Width = width > 0 ? width : double.NaN,
            Margin = new Thickness(0, 0, width > 0 ? 10 : 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        UiSafe.Do(label, () => label.Text = T(text));
        return label;
    }

    private static TextBlock Hint(string text, double left = 0) => new()
    {
        Text = T(text),
        Margin = new Thickness(left, 2, 0, VelbedexThemeService.IsEnabled ? 6 : 10),
        Classes = { "hint-text" }
    };

    private static Control BuildAdvancedSettingsSection(Control content)
    {
        global::Avalonia.Controls.Shapes.Path chevron = new()
        {
            Data = Geometry.Parse(ChevronRightPathData),
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        chevron.Classes.Add("settings-chevron");

        // Advanced content starts collapsed; each click flips it.
        Border contentHost = new()
        {
            Child = content,
            IsVisible = false,
            Margin = new Thickness(0, 6, 0, 0)
        };

        Button toggle = new()
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    chevron,
                    new TextBlock
                    {
                        Text = T("Тонкая настройка"),
                        FontSize = 13,
                        FontWeight = FontWeight.SemiBold,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
            },
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Height = 28,
            MinHeight = 28,
            Padding = new Thickness(8, 0),
            Margin = new Thickness(0, 8, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            BorderThickness = new Thickness(1)
        };
        toggle.Classes.Add("advanced-toggle");
        toggle.Click += (_, _) =>
        {
            // The new state is computed once, so the visibility and the chevron shape (down when
            // open, right when closed) always agree.
            bool visible = !contentHost.IsVisible;
            UiSafe.Do(contentHost, () => contentHost.IsVisible = visible);
            UiSafe.Do(chevron, () => chevron.Data = Geometry.Parse(visible ? ChevronDownPathData : ChevronRightPathData));
        };

        return new StackPanel
        {
            Children =
            {
                toggle,
                contentHost
            }
        };
    }

    private static Button TemplateIconButton(string pathData, double leftMargin = 4)
    {
        Button button = new()
        {
            Width = 20,
            Height = 20,
            Margin = new Thickness(leftMargin, 0, 0, 0),
            Content = new global::Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(pathData), Classes = { "header-path-icon" } }
        };
        button.Classes.Add("header-icon");
        return button;
    }

    private static void SetTemplateIconState(Button button, string pathData)
    {
        UiSafe.Do(button, () =>
        {
            // Only Path content, as created by TemplateIconButton, gets new geometry; any other
            // content is left unchanged.
            if (button.Content is global::Avalonia.Controls.Shapes.Path path)
            {
                path.Data = Geometry.Parse(pathData);
            }
        });
    }

    private void Register(Action action)
    {
        // Wraps the action in the delegate shape _saveActions stores, returning null as its
        // result.
        _saveActions.Add(() =>
        {
            action();
            return null;
        });
    }

    private CheckBox AddCheckBox(Panel parent, string key, string text, bool defaultValue = false, double left = 0)
    {
        CheckBox checkBox = CheckRow(key, text, defaultValue, left);
        parent.Children.Add(checkBox);
        return checkBox;
    }

    private CheckBox AddAlwaysUseVirtualCursorForRegionShotCheckBox(Panel parent)
    {
        // registerSave is false because several of these checkboxes share one key; the single save
        // action below covers them all.
        CheckBox checkBox = CheckRow(
            AlwaysUseVirtualCursorForRegionShotKey,
            Tr("shot_always_use_virtual_cursor_region"),
            defaultValue: false,
            registerSave: false);
        _alwaysUseVirtualCursorForRegionShotCheckBoxes.Add(checkBox);
        RegisterAlwaysUseVirtualCursorForRegionShotSaveAction();
        // Every copy forwards its changes to the others, so all copies show the same state.
        checkBox.IsCheckedChanged += (_, _) => SyncAlwaysUseVirtualCursorForRegionShotCheckBoxes(checkBox);
        parent.Children.Add(checkBox);
        return checkBox;
    }

    private void RegisterAlwaysUseVirtualCursorForRegionShotSaveAction()
    {
        // The flag ensures that one save action exists, however many copies of the checkbox are
        // built.
        if (_alwaysUseVirtualCursorForRegionShotSaveRegistered)
        {
            return;
        }

        _alwaysUseVirtualCursorForRegionShotSaveRegistered = true;
        Register(() =>
        {
            // The first registered copy stands for all, since syncing keeps them equal. With no
            // copies, the current config value is written back unchanged.
            CheckBox? primaryCheckBox = _alwaysUseVirtualCursorForRegionShotCheckBoxes.FirstOrDefault();
            _config.SetBool(
                AlwaysUseVirtualCursorForRegionShotKey,
                primaryCheckBox?.IsChecked ?? _config.GetBool(AlwaysUseVirtualCursorForRegionShotKey, false));
        });
    }

    private void SyncAlwaysUseVirtualCursorForRegionShotCheckBoxes(CheckBox source)
    {
        // Setting IsChecked on the other copies raises their IsCheckedChanged, which calls back
        // here. The flag makes those nested calls return at once.
        if (_syncingAlwaysUseVirtualCursorForRegionShotCheckBoxes)
        {
            return;
        }

        bool value = source.IsChecked ?? false;
        _syncingAlwaysUseVirtualCursorForRegionShotCheckBoxes = true;
        try
        {
            // The config is updated immediately, not only when save actions run; a null state
            // counts as false.
            _config.SetBool(AlwaysUseVirtualCursorForRegionShotKey, value);
            foreach (CheckBox checkBox in _alwaysUseVirtualCursorForRegionShotCheckBoxes)
            {
                if (!ReferenceEquals(checkBox, source))
                {
                    UiSafe.Do(checkBox, () => checkBox.IsChecked = value);
                }
            }
        }
        finally
        {
            // The reset sits in finally, so an exception during the loop cannot leave later syncs
            // blocked.
            _syncingAlwaysUseVirtualCursorForRegionShotCheckBoxes = false;
        }
    }

    private CheckBox CheckRow(string key, string text, bool defaultValue, double left = 0, bool registerSave = true)
    {
        CheckBox checkBox = new()
        {
            IsChecked = _config.GetBool(key, defaultValue),
            Margin = new Thickness(left, 0, 0, VelbedexThemeService.IsEnabled ? 3 : 5)
        };
        UiSafe.Do(checkBox, () => checkBox.Content = T(text));
        if (registerSave)
        {
            // The closure reads the checkbox when the save actions run, so it writes the latest
            // state; a null state is stored as false.
            Register(() => _config.SetBool(key, checkBox.IsChecked ?? false));
        }

        return checkBox;
    }

    private CheckBox AddGridCheck(Grid grid, string key, string text, bool defaultValue, int row, int column)
    {
        CheckBox checkBox = CheckRow(key, text, defaultValue);
        // Row and column are set before the checkbox is added to the grid; like CheckRow, this
        // registers a save action for the key.
        Grid.SetRow(checkBox, row);
        Grid.SetColumn(checkBox, column);
        grid.Children.Add(checkBox);
        return checkBox;
    }
}
