/*
 * Keeps the header's session-name button in step with SessionNameService and opens the name editor
 * when it is clicked. The window subscribes to the service's Changed event at setup and
 * unsubscribes when it closes. Editing clears question-input capture, awaits the prompt, and then
 * refreshes the button and restores interactivity even if the prompt fails.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using Melvalin.Avalonia.Services;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Views;

public partial class MainWindow
{
    private void InitializeSessionNameUi()
    {
        // The button is filled once before subscribing, so it shows the current name without
        // waiting for a change.
        UpdateSessionNameButton();
        SessionNameService.Changed += UpdateSessionNameButton;
        // The same method group is used for adding and removing, so the removal matches the
        // earlier subscription.
        Closed += (_, _) => SessionNameService.Changed -= UpdateSessionNameButton;
        // The click handler starts the edit without awaiting it, and the label identifies the task
        // to SafeTask.
        SessionNameButton.Click += (_, _) => SafeTask.FireAndForget(
            EditSessionNameAsync,
            "MainWindow.EditSessionName");
    }

    private async Task EditSessionNameAsync()
    {
        LogHelper.Log("[UserAction] Edit session name clicked");
        ClearQuestionInputCapture();
        try
        {
            await SessionNamePromptService.ShowEditorAsync(this);
        }
        finally
        {
            // Runs on success and on failure, so the button and window are never left in their
            // dialog state.
            UpdateSessionNameButton();
            RestoreMainWindowInteractivityAfterDialog();
        }
    }

    private void UpdateSessionNameButton()
    {
        UiSafe.Do(SessionNameButton, () =>
        {
            // Visibility is re-evaluated from the config on every update. An empty or whitespace
            // name uses the "empty" text, and any other name is formatted into the button text.
            SessionNameButton.IsVisible = MainFormVisibilityPolicy.IsSessionNameButtonEnabled(AppState.Config);
            SessionNameButtonText.Text = string.IsNullOrWhiteSpace(SessionNameService.CurrentName)
                ? TranslationManager.GetUiTranslation("session_name_button_empty")
                : TranslationManager.FormatUi("session_name_button_format", SessionNameService.CurrentName);
        });
    }
}
