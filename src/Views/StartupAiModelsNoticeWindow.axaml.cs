/*
 * Shows a localized startup notice about AI models that can be dismissed only after the
 * acknowledgement box is ticked and OK is pressed, which closes it with a true result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using ChatWindow.Localization;
namespace Melvalin.Avalonia.Views;
public partial class StartupAiModelsNoticeWindow : ProtectedWindow
{
    private bool _acknowledged;

    public StartupAiModelsNoticeWindow()
    {
        InitializeComponent();
        UiSafe.Do(this, () =>
        {
            Title = TranslationManager.GetUiTranslation("startup_ai_models_notice_title");
            TitleText.Text = Title;
            MessageText.Text = TranslationManager.GetUiTranslation("startup_ai_models_notice_message");
            AcknowledgementText.Text = TranslationManager.GetUiTranslation("startup_ai_models_notice_acknowledgement");
            OkButton.Content = TranslationManager.GetUiTranslation("intro_ok");
        });
        Opened += (_, _) => Activate();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // Only undefined or user-requested closes are blocked; other reasons, such as application
        // shutdown, still close the window.
        if (!_acknowledged && e.CloseReason is WindowCloseReason.Undefined or WindowCloseReason.WindowClosing)
            e.Cancel = true;
    }

    private void OkButton_Click(object? sender, RoutedEventArgs e)
    {
        // Null, the indeterminate state, counts as unchecked.
        if (AcknowledgementCheckBox.IsChecked != true)
            return;
        // Set before Close so that OnClosing does not cancel this close.
        _acknowledged = true;
        Close(true);
    }
}
