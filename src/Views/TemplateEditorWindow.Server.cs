/*
 * Sets up the template editor for server-side templates by rearranging the shared layout,
 * relabelling fields and wiring prompt counters and the Enter key in the audio language box. A
 * cancellation source lives for as long as the window does and is cancelled and disposed on close.
 * While a server operation is busy and no ServerSnapshot exists, the user cannot close the window.
 * Each edit to any of the three prompts rechecks their lengths against ServerPromptLimit, and that
 * result decides whether Save is enabled.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

internal partial class TemplateEditorWindow
{
    /// <summary>
    /// Has a private setter; once it is non-null, the closing guard lets the window close even
    /// while _serverBusy is still set.
    /// </summary>
    internal AssistantTemplateSyncResult? ServerSnapshot { get; private set; }

    private void InitializeServerEditor()
    {
        // The source is kept in a local so the Closed handler cancels and disposes this exact
        // instance, even if the field is later pointed elsewhere.
        var lifetime = _serverLifetime = new CancellationTokenSource();
        Closing += (_, e) =>
        {
            // Only a user-started close (WindowClosing) is cancelled; other close reasons pass
            // through even while busy.
            if (_serverBusy && ServerSnapshot == null
                && e.CloseReason == WindowCloseReason.WindowClosing)
            {
                e.Cancel = true;
            }
        };
        Closed += (_, _) =>
        {
            // Set first, so that ShowError ignores errors that arrive from pending work after the
            // window has closed.
            _serverClosed = true;
            // Cancel must come before Dispose, because cancelling a disposed
            // CancellationTokenSource throws.
            lifetime.Cancel();
            lifetime.Dispose();
            _selectedCvFile?.Dispose();
        };

        UiSafe.Do(this, () =>
        {
            AutomationProperties.SetName(CloseButton, Tr("close"));
            Width = 1040;
            Height = 820;
            EditorContent.Margin = new Thickness(4, 4, 12, 6);

            NameTextBox.MaxLength = 255;
            DescriptionLabel.Text = Tr("templates_prompt_title");
            DescriptionCounterText.ClearValue(TextBlock.ForegroundProperty);
            DescriptionCounterText.Classes.Add("prompt-counter");
            DescriptionTextBox.Height = 200;
            DescriptionTextBox.Watermark = Tr("templates_main_placeholder");
            QuestionModePanel.IsVisible = true;
            // Item order matters: GetQuestionAnswerMode reads index 1 as LAST_QUESTION and any
            // other index as ALL_UNANSWERED.
            AnswerTypeComboBox.ItemsSource = new[]
            {
                Tr("templates_answer_standard"),
                Tr("templates_answer_short")
            };
            QuestionModeComboBox.ItemsSource = new[]
            {
                QuestionModeLabel(TemplateQuestionAnswerMode.ALL_UNANSWERED),
                QuestionModeLabel(TemplateQuestionAnswerMode.LAST_QUESTION)
            };
            CvSection.Classes.Add("server-cv-section");
            CvTitle.Text = Tr("templates_cv_title");
            CvHint.IsVisible = true;
            CvTextSizeLabel.IsVisible = false;
            CvTextSizeComboBox.IsVisible = false;
            // The two buttons take their natural widths and the file path text fills the rest of
            // the row.
            CvControls.ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*");
            Grid.SetColumn(SelectCvFileButton, 0);
            Grid.SetColumn(GenerateCvDescriptionButton, 1);
            Grid.SetColumn(CvFilePathTextBlock, 2);
            CvGenerationProgressBar.Margin = new Thickness(0, 8, 0, 0);
            ShotPromptsPanel.IsVisible = true;
            LegacyLimitHints.IsVisible = false;
            // Moves the foreign settings section from its current position to the last child of
            // EditorContent.
            EditorContent.Children.Move(
                EditorContent.Children.IndexOf(ForeignSettingsSection),
                EditorContent.Children.Count - 1);
            ForeignSettingsSection.Margin = new Thickness(0, 10, 0, 0);
            ForeignSettingsSeparator.IsVisible = false;
            ForeignSettingsToggle.Classes.Add("server-section");
            ForeignSettingsToggle.IsChecked = true;
            SaveButton.Classes.Add("server-save");
            CancelButton.IsCancel = true;
        });

        // Editing any of the three prompts reruns the full check, so the Save state always
        // reflects the latest text.
        DescriptionTextBox.TextChanged += (_, _) => UpdateServerPromptCounters();
        ShotPromptTextBox.TextChanged += (_, _) => UpdateServerPromptCounters();
        ReviewPromptTextBox.TextChanged += (_, _) => UpdateServerPromptCounters();
        // Marking Enter as handled stops other handlers from also acting on the key that added the
        // language.
        AudioLanguageTextBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter)
                return;
            e.Handled = true;
            AddAudioLanguage();
        };
    }

    /// <summary>
    /// Uses fixed literal defaults, while CreateDefaultTemplate reads its languages from config.
    /// </summary>
    private static TemplateModel CreateServerTemplate() => new()
    {
        SourceLanguage = "Русский",
        AudioLanguages = ["Русский", "Английский"],
        TranslateAnswerToSourceLanguage = true
    };

    private TemplateQuestionAnswerMode GetQuestionAnswerMode()
    {
        // Index -1 (nothing selected) also yields ALL_UNANSWERED.
        return QuestionModeComboBox.SelectedIndex == 1
            ? TemplateQuestionAnswerMode.LAST_QUESTION
            : TemplateQuestionAnswerMode.ALL_UNANSWERED;
    }

    internal static string QuestionModeLabel(TemplateQuestionAnswerMode mode) => Tr(
        mode == TemplateQuestionAnswerMode.LAST_QUESTION
            ? "templates_question_last"
            : "templates_question_all_unanswered");

    /// <summary>
    /// Returns true when every prompt is within ServerPromptLimit.
    /// </summary>
    private bool UpdateServerPromptCounters()
    {
        return UiSafe.Do(this, () =>
        {
            var main = UpdatePromptCounter(DescriptionCounterText, DescriptionTextBox.Text);
            var shot = UpdatePromptCounter(ShotPromptCounterText,
                ShotPromptTextBox.Text);
            var review = UpdatePromptCounter(ReviewPromptCounterText,
                ReviewPromptTextBox.Text);
            // All three counters are computed into locals before they are combined, so each
            // counter refreshes even when an earlier one is already over the limit.
            var invalid = main || shot || review;
            PromptLengthErrorText.IsVisible = invalid;
            if (invalid)
            {
                // Only the first over-limit field is named, in the order main, shot, review; if
                // both shot and review are too long, the message names the shot prompt.
                var field = main ? "templates_prompt_title"
                    : shot ? "templates_shot_prompt" : "templates_review_prompt";
                PromptLengthErrorText.Text = Tf(
                    "templates_prompt_too_long", Tr(field),
                    ServerPromptLimit);
            }
            // Save stays disabled while a server operation or CV generation is running, even when
            // every prompt is valid.
            SaveButton.IsEnabled = !invalid && !_serverBusy && !_generatingServerCv;
            return !invalid;
        });
    }

    private static bool UpdatePromptCounter(TextBlock counter, string? text)
    {
        // Null text counts as zero; only a length strictly above the limit is flagged, so text
        // exactly at the limit is valid.
        var length = text?.Length ?? 0;
        var overLimit = length > ServerPromptLimit;
        counter.Classes.Set("over-limit", overLimit);
        counter.Text = Tf("templates_prompt_counter", length,
            ServerPromptLimit);
        return overLimit;
    }
}
