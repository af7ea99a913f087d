/*
 * Runs the account registration dialog. The constructor fills localized texts, and the register
 * button checks the inputs locally, in a fixed order, before calling the auth API. The window
 * closes with true only when the server returns a token and the user has been saved to the local
 * store and AppState; back, close and token-less success all close with false. `_isLoading` is
 * shared between the click handler and `SetLoading` so that a second click is ignored while a
 * request is in flight. Error text is shown by `ShowError` and cleared by `HideError` whenever an
 * input changes or a new attempt starts.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ChatWindow.Localization;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Views
{
    public partial class RegisterWindow : ProtectedWindow
    {
        private readonly AuthApiService _authApiService = new();
        /// <summary>
        /// Set only through SetLoading; true from just before the API call until the finally block,
        /// so repeated clicks during a request return immediately.
        /// </summary>
        private bool _isLoading;

        public RegisterWindow()
        {
            InitializeComponent();
            // Translations run after InitializeComponent because they write into the named
            // controls it creates.
            TranslationManager.ApplyTranslations(this);
            ApplyBrandTexts();
            ApplyAgreementTranslations();
            Opened += (_, _) => LogHelper.Log("[UserAction] Register window opened");
        }

        private void ApplyBrandTexts()
        {
            UiSafe.Do(this, () =>
            {
                var title = TranslationManager.GetUiTranslation("register_window_title");
                Title = title;
                RegisterTitleText.Text = title;
                RegisterCopyrightText.Text = TranslationManager.GetUiTranslation("copyright");
            });
        }

        private void WindowHeader_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Only a left-button press starts a window drag.
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                return;

            // Presses on a Button or anything inside one are ignored so the header buttons still
            // receive their clicks instead of starting a drag.
            if (e.Source is not Control sourceControl || sourceControl is Button || sourceControl.FindAncestorOfType<Button>() != null)
                return;

            BeginMoveDrag(e);
        }

        private void CloseButton_Click(object? sender, RoutedEventArgs e)
        {
            LogHelper.Log("[UserAction] Register window close clicked");
            // Closing with false tells the caller no account was signed in.
            Close(false);
        }

        private void BackButton_Click(object? sender, RoutedEventArgs e)
        {
            LogHelper.Log("[UserAction] Register back clicked");
            Close(false);
        }

        private void Input_Changed(object? sender, RoutedEventArgs e)
        {
            HideError();
        }

        /// <summary>
        /// `async void` because it is an event handler; every exception after validation is caught
        /// below so none escapes to the UI thread.
        /// </summary>
        private async void RegisterButton_Click(object? sender, RoutedEventArgs e)
        {
            if (_isLoading)
                return;

            HideError();

            // Only the email is trimmed; passwords are taken exactly as typed.
            var email = EmailTextBox.Text?.Trim() ?? string.Empty;
            var password = PasswordTextBox.Text ?? string.Empty;
            var confirmationPassword = ConfirmPasswordTextBox.Text ?? string.Empty;

            // The checks stop at the first failure, in this order: email presence, email format,
            // password presence, length, digit, letter, confirmation match, agreement. For
            // example, "abc12" fails on length (5 < 6), and "abcdef" passes length but fails the
            // digit check.
            if (string.IsNullOrWhiteSpace(email))
            {
                LogHelper.Log("[UserAction] Register validation failed: empty email");
                ShowError(TranslationManager.GetUiTranslation("register_enter_email"));
                return;
            }

            if (!IsValidEmail(email))
            {
                LogHelper.Log($"[UserAction] Register validation failed: invalid email. email={LogSanitizer.MaskEmail(email)}");
                ShowError(TranslationManager.GetUiTranslation("register_invalid_email"));
                return;
            }

            // A password made only of spaces is rejected here as empty.
            if (string.IsNullOrWhiteSpace(password))
            {
                LogHelper.Log($"[UserAction] Register validation failed: empty password. email={LogSanitizer.MaskEmail(email)}");
                ShowError(TranslationManager.GetUiTranslation("register_enter_password"));
                return;
            }

            if (password.Length < 6)
            {
                LogHelper.Log($"[UserAction] Register validation failed: password too short. email={LogSanitizer.MaskEmail(email)}");
                ShowError(TranslationManager.GetUiTranslation("register_password_min_length"));
                return;
            }

            if (!password.Any(char.IsDigit))
            {
                LogHelper.Log($"[UserAction] Register validation failed: password has no digit. email={LogSanitizer.MaskEmail(email)}");
                ShowError(TranslationManager.GetUiTranslation("register_password_digit_required"));
                return;
            }

            if (!password.Any(char.IsLetter))
            {
                LogHelper.Log($"[UserAction] Register validation failed: password has no letter. email={LogSanitizer.MaskEmail(email)}");
                ShowError(TranslationManager.GetUiTranslation("register_password_letter_required"));
                return;
            }

            // Ordinal comparison, so case or culture differences count as a mismatch.
            if (!string.Equals(password, confirmationPassword, StringComparison.Ordinal))
            {
                LogHelper.Log($"[UserAction] Register validation failed: passwords mismatch. email={LogSanitizer.MaskEmail(email)}");
                ShowError(TranslationManager.GetUiTranslation("register_passwords_mismatch"));
                return;
            }

            // The checkbox value may be null (indeterminate); that is treated as not accepted.
            if (!(AgreementCheckBox.IsChecked ?? false))
            {
                LogHelper.Log($"[UserAction] Register validation failed: agreement is not accepted. email={LogSanitizer.MaskEmail(email)}");
                ShowError(TranslationManager.GetUiTranslation("register_agree_required"));
                return;
            }

            LogHelper.Log($"[UserAction] Register submitted. email={LogSanitizer.MaskEmail(email)}");
            SetLoading(true);

            try
            {
                // Both password fields are sent to the server, even though they were already
                // compared locally.
                var response = await _authApiService.RegisterAsync(email, password, confirmationPassword);
                if (!response.Success)
                {
                    LogHelper.Log($"[UserAction] Register failed. email={LogSanitizer.MaskEmail(email)}, message={LogSanitizer.Truncate(response.Message, 200)}");
                    // The server message is shown when present; otherwise the generic localized
                    // error is used.
                    ShowError(response.Message.Or(TranslationManager.GetUiTranslation("register_error")));
                    return;
                }

                // Success without a token means the account was created but not signed in. The
                // user sees a confirmation and the window closes with false.
                if (string.IsNullOrWhiteSpace(response.Token))
                {
                    LogHelper.Log($"[UserAction] Register completed without auth token. email={LogSanitizer.MaskEmail(email)}, message={LogSanitizer.Truncate(response.Message, 200)}");
                    await ShowRegistrationConfirmationAsync(response.Message.Or(TranslationManager.GetUiTranslation("register_success_message")));
                    Close(false);
                    return;
                }

                // The user is stored before the window closes, so the caller can read AppState as
                // soon as it gets the true result.
                SaveAuthenticatedUser(response.UserId, response.Email, response.Token);
                LogHelper.Log($"[UserAction] Register succeeded. email={LogSanitizer.MaskEmail(response.Email)}, userId={LogSanitizer.ShortId(response.UserId)}");

                var detectedServerUri = ServerUriManager.RestServerUri;
                // The current REST server URI is saved as the detected server unless it contains
                // the fixed host name, compared without regard to case.
                if (!detectedServerUri.Contains("api1.melvalin.example", StringComparison.OrdinalIgnoreCase))
                    AppState.Config.TrySaveDetectedServer(detectedServerUri);

                Close(true);
            }
            catch (Exception ex)
            {
                LogHelper.Log($"[UserAction] Register flow failed. email={LogSanitizer.MaskEmail(email)}", ex);
                // Unexpected failures such as network errors show the localized prefix followed by
                // the raw exception message.
                ShowError($"{TranslationManager.GetUiTranslation("register_error_prefix")}: {ex.Message}");
            }
            finally
            {
                // Runs on every path, including the early returns inside try, so the buttons are
                // always re-enabled.
                SetLoading(false);
            }
        }

        /// <summary>
        /// Persists the user through UserInfoStore, then mirrors the values into AppState and the
        /// config. The nickname is always the literal "---", and the email stored as LastLoginEmail
        /// is the one returned by the server.
        /// </summary>
        private static void SaveAuthenticatedUser(string? userId, string? email, string? token)
        {
            var userInfo = new UserInfo
            {
                UserId = userId,
                Nickname = "---",
                Email = email,
                Token = token
            };

            UserInfoStore.SaveUserInfo(userInfo);
            AppState.UserId = userInfo.UserId;
            AppState.NickName = userInfo.Nickname;
            AppState.Email = userInfo.Email;
            AppState.Config.SetString("LastLoginEmail", email);
            AppState.Config.Save();
        }

        /// <summary>
        /// The flag is set outside the UI lambda so the re-entry guard takes effect immediately.
        /// Back is disabled too, so the window cannot be closed through it mid-request.
        /// </summary>
        private void SetLoading(bool isLoading)
        {
            _isLoading = isLoading;
            UiSafe.Do(RegisterButton, () =>
            {
                RegisterButton.IsEnabled = !isLoading;
                BackButton.IsEnabled = !isLoading;
                RegisterButton.Content = isLoading
                    ? TranslationManager.GetUiTranslation("register_loading")
                    : TranslationManager.GetUiTranslation("register_button_text");
            });
        }

        private void ShowError(string message)
        {
            UiSafe.Do(ErrorText, () =>
            {
                ErrorText.Text = message;
                ErrorBorder.IsVisible = true;
            });
        }

        /// <summary>
        /// Called on every input change, so an old error disappears as soon as the user edits a
        /// field.
        /// </summary>
        private void HideError()
        {
            UiSafe.Do(ErrorText, () =>
            {
                ErrorBorder.IsVisible = false;
                ErrorText.Text = string.Empty;
            });
        }

        /// <summary>
        /// Waits until the user dismisses the owned dialog; the caller only closes this window
        /// after that.
        /// </summary>
        private async Task ShowRegistrationConfirmationAsync(string message)
        {
            var dialog = MessageDialogWindow.CreateWithText(
                TranslationManager.GetUiTranslation("register_success_title"),
                message);
            await OwnedDialogHelper.ShowDialogAsync<bool?>(dialog, this);
        }

        private void ApplyAgreementTranslations()
        {
            UiSafe.Do(AgreementPrefixText, () =>
            {
                AgreementPrefixText.Text = TranslationManager.GetUiTranslation("agreement_text");
                TermsLinkText.Text = TranslationManager.GetUiTranslation("terms_of_use");
                AgreementAndText.Text = TranslationManager.GetUiTranslation("and");
                PrivacyLinkText.Text = TranslationManager.GetUiTranslation("privacy_policy");
            });
        }

        private void TermsLink_Click(object? sender, RoutedEventArgs e)
        {
            // Marks the event handled so it does not bubble further up to parent controls.
            e.Handled = true;
            OpenAgreementLink("terms");
        }

        private void PrivacyLink_Click(object? sender, RoutedEventArgs e)
        {
            e.Handled = true;
            OpenAgreementLink("privacy");
        }

        /// <summary>
        /// Builds "{site}/{page}?lang={tag}" with the language tag escaped. UseShellExecute lets
        /// the operating system open the URL in its default handler. Failures are only logged, so a
        /// missing browser never breaks registration.
        /// </summary>
        private static void OpenAgreementLink(string page)
        {
            try
            {
                var lang = Uri.EscapeDataString(TranslationManager.GetCurrentLanguageTag());
                Process.Start(new ProcessStartInfo($"{Const.SITE_SERVER_URI}/{page}?lang={lang}") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogHelper.Log("Error opening agreement link.", ex);
            }
        }

        private static bool IsValidEmail(string email)
        {
            return System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }
    }
}
