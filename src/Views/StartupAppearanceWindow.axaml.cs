/*
 * Runs a startup dialog where the user picks a theme and an interface mode, each written to the
 * shared AppState.Config as soon as it changes. The constructor translates the labels, normalizes
 * the stored values, fills both combo boxes and applies the theme from config. Only after that
 * does the selection handler act on changes. A change counts only when it differs from the
 * normalized stored value, and only then is config saved and the main window refreshed. The window
 * refuses to close until Save is clicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Melvalin.Avalonia.Views;

public partial class StartupAppearanceWindow : ProtectedWindow
{
    /// <summary>
    /// Pairs a stored config value with its translated label; ToString returns the label, so a
    /// combo box without a template shows that text.
    /// </summary>
    private sealed record SelectionOption(string Value, string Text)
    {
        public override string ToString() => Text;
    }

    private MainWindow? _mainWindow;
    /// <summary>
    /// Set only by SaveButton_Click; until then the Closing handler cancels every close attempt.
    /// </summary>
    private bool _allowClose;
    /// <summary>
    /// Stays false while the boxes are filled, so SelectionChanged events raised by setting
    /// ItemsSource and SelectedItem do not write config.
    /// </summary>
    private bool _initialized;

    public StartupAppearanceWindow()
    {
        InitializeComponent();

        ApplyTexts();
        InitializeComboBoxes();

        Opened += (_, _) =>
        {
            Activate();
        };
        Closing += StartupAppearanceWindow_Closing;
    }

    public StartupAppearanceWindow(MainWindow mainWindow)
        : this()
    {
        // With the parameterless constructor this stays null: changes are still saved, but no
        // window is refreshed.
        _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
    }

    private void ApplyTexts()
    {
        UiSafe.Do(this, () =>
        {
            Title = TranslationManager.GetUiTranslation("startup_appearance_title");

            TitleText.Text = Title;
            ThemeLabelText.Text = TranslationManager.GetUiTranslation("startup_appearance_theme_label");
            InterfaceLabelText.Text = TranslationManager.GetUiTranslation("startup_appearance_interface_label");
            InterfaceModeRow.IsVisible = InterfaceModeSettings.IsSelectionAvailable;
            SaveButton.Content = TranslationManager.GetUiTranslation("startup_appearance_save");
        });
    }

    private void InitializeComboBoxes()
    {
        string theme = NormalizeTheme(AppState.Config.GetString("Theme", "Light"));
        string interfaceMode = InterfaceModeSettings.Normalize(AppState.Config.GetString(
            "InterfaceMode",
            InterfaceModeSettings.DefaultMode));

        // Writes the normalized values back without calling Save; SaveButton_Click later persists
        // them even if the user changes nothing.
        AppState.Config.SetString("Theme", theme);
        AppState.Config.SetString("InterfaceMode", interfaceMode);

        var themeOptions = new[]
        {
            new SelectionOption("Dark", TranslationManager.GetUiTranslation("theme_dark")),
            new SelectionOption("Light", TranslationManager.GetUiTranslation("theme_light"))
        };
        var interfaceOptions = new[]
        {
            new SelectionOption("Standard", TranslationManager.GetUiTranslation("startup_appearance_interface_standard")),
            new SelectionOption("Mini", TranslationManager.GetUiTranslation("startup_appearance_interface_mini"))
        };

        UiSafe.Do(this, () =>
        {
            ThemeComboBox.ItemsSource = themeOptions;
            ThemeComboBox.SelectedItem = FindOption(themeOptions, theme);
            InterfaceComboBox.ItemsSource = interfaceOptions;
            InterfaceComboBox.SelectedItem = FindOption(interfaceOptions, interfaceMode);
        });

        _initialized = true;
        ApplicationThemeService.ApplyFromConfig(AppState.Config);
    }

    private void ComboBox_SelectionChanged(object? sender, global::Avalonia.Controls.SelectionChangedEventArgs e)
    {
        ApplySelectedSettings();
    }

    private void ApplySelectedSettings()
    {
        // Returns while still initializing or when no theme is selected; a missing interface
        // selection is instead passed to Normalize as null.
        if (!_initialized ||
            ThemeComboBox.SelectedItem is not SelectionOption selectedTheme)
        {
            return;
        }

        string theme = NormalizeTheme(selectedTheme.Value);
        string interfaceMode = InterfaceModeSettings.Normalize(
            (InterfaceComboBox.SelectedItem as SelectionOption)?.Value);

        bool changed = false;
        // The theme goes through ApplyThemeAndDefaultChatColors rather than a plain SetString, and
        // the comparison ignores case.
        if (!string.Equals(NormalizeTheme(AppState.Config.GetString("Theme", "Light")),
            theme,
            StringComparison.OrdinalIgnoreCase))
        {
            ApplicationThemeService.ApplyThemeAndDefaultChatColors(AppState.Config, theme);
            changed = true;
        }

        if (!string.Equals(InterfaceModeSettings.Normalize(AppState.Config.GetString(
                "InterfaceMode",
                InterfaceModeSettings.DefaultMode)),
            interfaceMode,
            StringComparison.OrdinalIgnoreCase))
        {
            AppState.Config.SetString("InterfaceMode", interfaceMode);
            changed = true;
        }

        // Nothing differs from config, so no save and no main-window refresh.
        if (!changed)
        {
            return;
        }

        AppState.Config.Save();
        _mainWindow?.RefreshLocalSettingsFromSavedConfig();
    }

    private void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        SttModelSelector.SaveSelectedSettings();
        ApplySelectedSettings();
        // Saves again even when ApplySelectedSettings returned early, so the values written during
        // initialization are stored.
        AppState.Config.Save();
        _allowClose = true;
        // _allowClose must be set first, or the Closing handler would cancel this close.
        Close(true);
    }

    private void StartupAppearanceWindow_Closing(object? sender, WindowClosingEventArgs e)
    {
        e.Cancel = !_allowClose;
    }

    private static string NormalizeTheme(string? theme)
    {
        return ApplicationThemeService.NormalizeTheme(theme);
    }

    private static SelectionOption FindOption(
        IEnumerable<SelectionOption> options,
        string? value)
    {
        // An unmatched or null value selects the first option, e.g. an unknown theme shows "Dark";
        // First cannot throw here because both option arrays have two entries.
        return options.FirstOrDefault(x =>
            string.Equals(x.Value, value, StringComparison.OrdinalIgnoreCase))
            ?? options.First();
    }
}
