/*
 * Dialog that asks for a session name and whether to show this prompt at startup, reading both
 * from SessionNameService and writing them back. The constructor fills the translated labels,
 * loads the current values and lets OK be clicked only for a trimmed name of 1 to 200 characters.
 * Skip saves only the startup choice and closes with false. OK stores the name, then the startup
 * choice, and closes with true.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class SessionNameWindow : ProtectedWindow
{
    public SessionNameWindow()
    {
        InitializeComponent();

        ApplyTexts();
        UiSafe.Do(this, () =>
        {
            SessionNameTextBox.Text = SessionNameService.CurrentName;
            // The checkbox means "do not show", so it holds the negation of
            // ShouldShowStartupPrompt.
            DoNotShowAtStartupCheckBox.IsChecked = !SessionNameService.ShouldShowStartupPrompt;
            // The TextChanged handler is attached only after this, so this call sets the button
            // state for the loaded name.
            UpdateOkButtonState();
        });

        SessionNameTextBox.TextChanged += (_, _) => UpdateOkButtonState();
        Opened += (_, _) =>
        {
            Activate();
            SessionNameTextBox.Focus();
            // Selecting all means typing replaces the loaded name.
            SessionNameTextBox.SelectAll();
        };
    }

    private void ApplyTexts()
    {
        UiSafe.Do(this, () =>
        {
            Title = TranslationManager.GetUiTranslation("session_name_dialog_title");
            HeaderText.Text = Title;
            DescriptionText.Text = TranslationManager.GetUiTranslation("session_name_dialog_description");
            DurationText.Text = TranslationManager.GetUiTranslation("session_name_dialog_duration");
            NameLabelText.Text = TranslationManager.GetUiTranslation("session_name_dialog_label");
            SessionNameTextBox.Watermark = TranslationManager.GetUiTranslation("session_name_dialog_watermark");
            DoNotShowAtStartupCheckBox.Content = TranslationManager.GetUiTranslation("session_name_dialog_do_not_show");
            SkipButton.Content = TranslationManager.GetUiTranslation("session_name_dialog_skip");
            OkButton.Content = TranslationManager.GetUiTranslation("session_name_dialog_ok");
        });
    }

    private void UpdateOkButtonState()
    {
        UiSafe.Do(OkButton, () =>
        {
            // Null text counts as 0, and "  ab  " counts as 2.
            var length = SessionNameTextBox.Text?.Trim().Length ?? 0;
            OkButton.IsEnabled = length > 0 && length <= 200;
        });
    }

    private void SkipButton_Click(object? sender, RoutedEventArgs e)
    {
        SaveStartupPreference();
        Close(false);
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        var value = SessionNameTextBox.Text?.Trim() ?? string.Empty;
        // Applies the same bounds again, so a name that is empty or longer than 200 after trimming
        // is never stored.
        if (value.Length is <= 0 or > 200)
            return;

        SessionNameService.SetCurrentName(value);
        SaveStartupPreference();
        Close(true);
    }

    private void SaveStartupPreference()
    {
        // IsChecked is nullable, and only true suppresses the prompt.
        SessionNameService.SetSuppressStartupPrompt(DoNotShowAtStartupCheckBox.IsChecked == true);
    }
}
