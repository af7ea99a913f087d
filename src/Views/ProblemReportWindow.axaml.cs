/*
 * Collects a free-text problem report in a dialog and sends it with the current user id through
 * the API service. The dialog closes with true after a successful send and with false on cancel,
 * the X button or Escape. Each text change clears any shown error and refreshes the length
 * counter. While a send is in progress, every input is disabled and the send button shows a
 * sending label. Control updates go through UiSafe.Do.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ChatWindow.Localization;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class ProblemReportWindow : ProtectedWindow
{
    /// <summary>
    /// Checked against the trimmed message in SubmitAsync, while the counter shows the raw length.
    /// </summary>
    private const int MaxMessageLength = 10000;

    private readonly ProblemReportApiService _apiService;

    public ProblemReportWindow()
    {
        _apiService = new ProblemReportApiService();

        InitializeComponent();

        ApplyText();
        WireEvents();
        UpdateCounter();

        // Focus is set on Opened so the user can type as soon as the dialog appears.
        Opened += delegate
        {
            Activate();
            ReportTextBox.Focus();
        };
    }

    private void ApplyText()
    {
        UiSafe.Do(this, () =>
        {
            Title = TranslationManager.GetUiTranslation("problem_report_title");
            TitleText.Text = Title;
            ReportTextBox.Watermark = TranslationManager.GetUiTranslation("problem_report_placeholder");
            CancelButton.Content = TranslationManager.GetUiTranslation("cancel");
            SendButton.Content = TranslationManager.GetUiTranslation("send");
            ErrorText.Text = string.Empty;
        });
    }

    private void HeaderBarOnPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Drag only starts on a left press that did not begin on a Button or TextBox, so clicks
        // and text selection still reach those controls.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
            e.Source is not Button &&
            e.Source is not TextBox)
        {
            BeginMoveDrag(e);
        }
    }

    private void CancelButtonOnClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void CloseXButtonOnClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void ReportTextBoxOnTextChanged(object? sender, TextChangedEventArgs e)
    {
        HideError();
        UpdateCounter();
    }

    private void WindowOnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close(false);
            e.Handled = true;
        }
    }

    private async void SendButtonOnClick(object? sender, RoutedEventArgs e)
    {
        await SubmitAsync();
    }

    private async System.Threading.Tasks.Task SubmitAsync()
    {
        HideError();

        // A null Text counts as empty, and trimming removes outer whitespace, so "  abc  " is sent
        // as "abc" with length 3.
        var message = ReportTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(message))
        {
            ShowError(TranslationManager.GetUiTranslation("problem_report_empty"));
            return;
        }

        // For example, a trimmed message of 10001 characters shows the too-long error and sends no
        // request.
        if (message.Length > MaxMessageLength)
        {
            ShowError(TranslationManager.FormatUi("problem_report_too_long", MaxMessageLength));
            return;
        }

        SetSubmittingState(true);
        var submitted = false;

        try
        {
            // ConfigureAwait(false) lets the rest of this method resume off the UI thread, so the
            // close and the error display that follow go through UiSafe.Do.
            await _apiService.SendAsync(AppState.UserId, message).ConfigureAwait(false);
            submitted = true;

            UiSafe.Do(this, () => Close(true));
        }
        catch (Exception exception)
        {
            LogHelper.Log("[ProblemReport] Failed to send problem report.", exception);
            ShowError(TranslationManager.GetUiTranslation("problem_report_send_failed"));
        }
        finally
        {
            // After a successful send the window is closing, so the controls are re-enabled only
            // when the send failed.
            if (!submitted)
            {
                SetSubmittingState(false);
            }
        }
    }

    private void SetSubmittingState(bool submitting)
    {
        UiSafe.Do(this, () =>
        {
            ReportTextBox.IsEnabled = !submitting;
            CancelButton.IsEnabled = !submitting;
            CloseXButton.IsEnabled = !submitting;
            SendButton.IsEnabled = !submitting;
            SendButton.Content = submitting
                ? TranslationManager.GetUiTranslation("problem_report_sending")
                : TranslationManager.GetUiTranslation("send");
        });
    }

    private void HideError()
    {
        UiSafe.Do(ErrorBorder, () => ErrorBorder.IsVisible = false);
    }

    private void ShowError(string message)
    {
        UiSafe.Do(ErrorBorder, () =>
        {
            ErrorText.Text = message;
            ErrorBorder.IsVisible = true;
        });
    }

    private void UpdateCounter()
    {
        // This is the untrimmed length, so the counter can pass the limit while the trimmed
        // message still fits.
        var length = ReportTextBox.Text?.Length ?? 0;
        UiSafe.Do(CounterText, () => CounterText.Text = $"{length} / {MaxMessageLength}");
    }
}
