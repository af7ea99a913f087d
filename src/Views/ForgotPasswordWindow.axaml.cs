/*
 * Runs a forgot-password dialog. The send handler checks the typed email locally, then asks the
 * auth API for a reset and shows the reply in either an error or a success panel. The _isLoading
 * flag is set through SetLoading before the request and cleared in the finally block, so repeated
 * clicks cannot start overlapping requests. Input changes hide both panels. After a success, the
 * email box and send button stay disabled, leaving only back or close.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using System;
using System.Text.RegularExpressions;

namespace Melvalin.Avalonia.Views;

public partial class ForgotPasswordWindow : ProtectedWindow
{
    /// <summary>
    /// One service instance per window, reused by every submit.
    /// </summary>
    private readonly AuthApiService _authApiService = new();
    private bool _isLoading;

    public ForgotPasswordWindow()
    {
        InitializeComponent();
        ChatWindow.Localization.TranslationManager.ApplyTranslations(this);
        UiSafe.Do(ForgotPasswordCopyrightText, () =>
            ForgotPasswordCopyrightText.Text = ChatWindow.Localization.TranslationManager.GetUiTranslation("copyright"));

        Opened += (_, _) => Services.LogHelper.Log("[UserAction] Forgot password window opened");
    }

    private void WindowHeader_PointerPressed(object? sender, global::Avalonia.Input.PointerPressedEventArgs e)
    {
        // Only left-button presses start a window drag, and presses on a Button or inside one are
        // skipped so the header's buttons still get their clicks.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            var source = e.Source as Control;
            if (source != null && source is not Button && source.FindAncestorOfType<Button>() == null)
            {
                BeginMoveDrag(e);
            }
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Services.LogHelper.Log("[UserAction] Forgot password window close clicked");
        Close();
    }

    private void BackButton_Click(object? sender, RoutedEventArgs e)
    {
        Services.LogHelper.Log("[UserAction] Forgot password back clicked");
        Close();
    }

    private void Input_Changed(object? sender, RoutedEventArgs e)
    {
        HideMessages();
    }

    /// <summary>
    /// An async void event handler, so failures are caught and shown below rather than left to
    /// escape.
    /// </summary>
    private async void SendButton_Click(object? sender, RoutedEventArgs e)
    {
        // Ignores clicks that arrive while a request is still pending.
        if (_isLoading) return;

        HideMessages();

        var email = EmailTextBox.Text?.Trim() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(email))
        {
            LogHelper.Log("[UserAction] Forgot password validation failed: empty email");
            ShowError(ChatWindow.Localization.TranslationManager.GetUiTranslation("forgot_enter_email"));
            return;
        }

        if (!Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase))
        {
            LogHelper.Log($"[UserAction] Forgot password validation failed: invalid email. email={LogSanitizer.MaskEmail(email)}");
            ShowError(ChatWindow.Localization.TranslationManager.GetUiTranslation("forgot_invalid_email"));
            return;
        }

        LogHelper.Log($"[UserAction] Forgot password submitted. email={LogSanitizer.MaskEmail(email)}");
        SetLoading(true);

        try
        {
            var response = await _authApiService.RequestPasswordResetAsync(email);

            if (response.Success)
            {
                LogHelper.Log($"[UserAction] Forgot password succeeded. email={LogSanitizer.MaskEmail(email)}");
                ShowSuccess(response.Message.Or(ChatWindow.Localization.TranslationManager.GetUiTranslation("forgot_success_message")));
                // Disabling the email box here is the signal the finally block reads to keep the
                // send button off after a success.
                EmailTextBox.IsEnabled = false;
                SendButton.IsEnabled = false;
                return;
            }

            LogHelper.Log($"[UserAction] Forgot password failed. email={LogSanitizer.MaskEmail(email)}, message={LogSanitizer.Truncate(response.Message, 200)}");
            ShowError(response.Message.Or(ChatWindow.Localization.TranslationManager.GetUiTranslation("forgot_error_send")));
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[UserAction] Forgot password flow failed. email={LogSanitizer.MaskEmail(email)}", ex);
            ShowError(ChatWindow.Localization.TranslationManager.GetUiTranslation("forgot_error_try_later"));
        }
        finally
        {
            // Clears the flag directly rather than calling SetLoading(false), which would
            // re-enable the send button even after a success.
            _isLoading = false;
            UiSafe.Do(SendButton, () =>
            {
                BackButton.IsEnabled = true;
                SendButton.Content = ChatWindow.Localization.TranslationManager.GetUiTranslation("send");
                // The email box is disabled only by the success path, so the send button comes
                // back only after a failure or exception.
                if (EmailTextBox.IsEnabled)
                {
                    SendButton.IsEnabled = true;
                }
            });
        }
    }

    /// <summary>
    /// Stores the flag and, in one UI step, toggles both buttons and swaps the send label between
    /// its sending and normal texts.
    /// </summary>
    private void SetLoading(bool isLoading)
    {
        _isLoading = isLoading;

        UiSafe.Do(SendButton, () =>
        {
            SendButton.IsEnabled = !isLoading;
            BackButton.IsEnabled = !isLoading;
            SendButton.Content = isLoading
                ? ChatWindow.Localization.TranslationManager.GetUiTranslation("forgot_sending")
                : ChatWindow.Localization.TranslationManager.GetUiTranslation("send");
        });
    }

    /// <summary>
    /// The error and success panels are kept mutually exclusive, since showing one always hides the
    /// other.
    /// </summary>
    private void ShowError(string message)
    {
        UiSafe.Do(ErrorText, () =>
        {
            ErrorText.Text = message;
            ErrorBorder.IsVisible = true;
            SuccessBorder.IsVisible = false;
        });
    }

    private void ShowSuccess(string message)
    {
        UiSafe.Do(SuccessText, () =>
        {
            SuccessText.Text = message;
            SuccessBorder.IsVisible = true;
            ErrorBorder.IsVisible = false;
        });
    }

    private void HideMessages()
    {
        UiSafe.Do(ErrorBorder, () =>
        {
            ErrorBorder.IsVisible = false;
            SuccessBorder.IsVisible = false;
        });
    }
}
