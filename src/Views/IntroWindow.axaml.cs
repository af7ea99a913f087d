/*
 * Shows a localized intro window with a link to the instructions page, a theme picker and an OK
 * button. The constructor fills in the texts, then selects the stored theme in the combo box and
 * applies it. Changing the selection stores, applies and saves the new theme. ShowStandaloneAsync
 * opens the window without a modal owner and returns a task that finishes when it closes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Views
{
    public partial class IntroWindow : ProtectedWindow
    {
        /// <summary>
        /// Selecting the stored theme during setup raises SelectionChanged; this flag makes the
        /// handler ignore that change.
        /// </summary>
        private bool _themeInitialized;

        private static string InstructionsBaseUrl => Const.SITE_SERVER_URI;

        /// <summary>
        /// Set by ApplyTexts; both the link text and the click handler read it.
        /// </summary>
        private string _instructionsUrl = string.Empty;

        public IntroWindow()
        {
            InitializeComponent();
            ApplyTexts();
            InitializeThemeComboBox();
            Opened += (_, _) => Activate();
        }

        public static Task ShowStandaloneAsync()
        {
            var completion = new TaskCompletionSource();
            var window = new IntroWindow();
            window.Closed += (_, _) => completion.TrySetResult();
            window.Show();
            return completion.Task;
        }

        private void ApplyTexts()
        {
            var tag = TranslationManager.GetCurrentLanguageTag();
            // Example: tag "de" gives {base}/de/instructions, while an empty tag or "ru" gives
            // {base}/instructions.
            _instructionsUrl = string.IsNullOrWhiteSpace(tag) || string.Equals(tag, "ru", StringComparison.OrdinalIgnoreCase)
                ? $"{InstructionsBaseUrl}/instructions"
                : $"{InstructionsBaseUrl}/{tag}/instructions";

            UiSafe.Do(this, () =>
            {
                Title = TranslationManager.GetUiTranslation("intro_title");
                IntroMessageText.Text = TranslationManager.GetUiTranslation("intro_message");
                IntroWarningText.Text = TranslationManager.GetUiTranslation("intro_warning_bt");
                InstructionsLinkText.Text = _instructionsUrl;
                ThemeLabelText.Text = TranslationManager.GetUiTranslation("app_theme_label");
                DarkThemeItem.Content = TranslationManager.GetUiTranslation("theme_dark");
                LightThemeItem.Content = TranslationManager.GetUiTranslation("theme_light");
                OkButton.Content = TranslationManager.GetUiTranslation("intro_ok");
            });
        }

        private void InitializeThemeComboBox()
        {
            var currentTheme = NormalizeTheme(AppState.Config.GetString("Theme", "Light"));
            // Writes the normalized value back, so the handler's later comparison with the config
            // sees the same form.
            AppState.Config.SetString("Theme", currentTheme);

            // Picks the first ComboBoxItem whose Tag matches, ignoring case; other entries are
            // skipped.
            for (var i = 0; i < ThemeComboBox.Items.Count; i++)
            {
                if (ThemeComboBox.Items[i] is not ComboBoxItem item)
                {
                    continue;
                }

                if (string.Equals(item.Tag as string, currentTheme, StringComparison.OrdinalIgnoreCase))
                {
                    ThemeComboBox.SelectedIndex = i;
                    break;
                }
            }

            if (ThemeComboBox.SelectedIndex < 0)
            {
                // If no tag matched, the second item is selected.
                ThemeComboBox.SelectedIndex = 1;
            }

            // Set before applying, so any later selection change is treated as a user choice.
            _themeInitialized = true;
            ApplicationThemeService.ApplyFromConfig(AppState.Config);
        }

        private void ThemeComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            if (!_themeInitialized || ThemeComboBox.SelectedItem is not ComboBoxItem item || item.Tag is not string theme)
            {
                return;
            }

            theme = NormalizeTheme(theme);
            // Leaves an unchanged theme alone, so it is neither reapplied nor saved again.
            if (string.Equals(AppState.Config.GetString("Theme", "Light"), theme, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            AppState.Config.SetString("Theme", theme);
            // The theme is applied after the config change and saved last, so the applied state
            // and the stored value agree.
            ApplicationThemeService.ApplyThemeAndDefaultChatColors(AppState.Config, theme);
            AppState.Config.Save();
        }

        private void InstructionsLinkText_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _instructionsUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A failed launch is only logged; the window stays open and the exception is not
                // rethrown.
                LogHelper.Log($"{TranslationManager.GetUiTranslation("error_open_link")}: {ex.Message}", ex);
            }

            // Marked handled even when the launch fails.
            e.Handled = true;
        }

        private void OkButton_Click(object? sender, RoutedEventArgs e)
        {
            // The true result is not read by ShowStandaloneAsync, which only waits for Closed.
            Close(true);
        }

        private static string NormalizeTheme(string? theme)
        {
            return ApplicationThemeService.NormalizeTheme(theme);
        }
    }
}
