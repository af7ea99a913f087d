/*
 * Shows a login dialog that checks an email and password, sends them to the auth API and, on
 * success, stores the returned user and token before closing with true. Editing a field, following
 * the forgot-password link or clicking register hides any error shown. The _isLoading flag blocks
 * a second submission while a request is still awaited. The register button opens a web
 * registration page and hands this window and the resolved main window to an
 * ExternalPageParkingSession, which is ended before any new one starts. Callers can read the
 * outcome from Result or from the value passed to Close.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ChatWindow.Localization;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Views;

public partial class LoginWindow : ProtectedWindow
{
    private readonly AuthApiService _authApiService = new();
    /// <summary>
    /// Holds at most one session. It is cleared when restored from here or when that same session
    /// raises Restored.
    /// </summary>
    private ExternalPageParkingSession? _registrationPageParkingSession;
    /// <summary>
    /// Set only by SetLoading. It makes LoginButton_Click return early while RunLoginAsync is still
    /// awaiting the API.
    /// </summary>
    private bool _isLoading;

    /// <summary>
    /// Stays null unless CloseWithResult runs. It is true after a successful login and false after
    /// the close button, so it is also null when the window closes any other way.
    /// </summary>
    public bool? Result { get; private set; }

    public LoginWindow()
    {
        InitializeComponent();
        TranslationManager.ApplyTranslations(this);
        ApplyBrandTexts();

        Opened += (_, _) =>
        {
            // Prefills the email saved by SaveAuthenticatedUser after the last successful login,
            // or leaves it empty. Only a masked form is logged.
            EmailTextBox.Text = AppState.Config.GetString("LastLoginEmail", string.Empty);
            LogHelper.Log($"[UserAction] Login window opened. savedEmail={LogSanitizer.MaskEmail(EmailTextBox.Text)}");
        };
    }

    private void ApplyBrandTexts()
    {
        UiSafe.Do(this, () =>
        {
            var title = TranslationManager.GetUiTranslation("login_window_title");
            Title = title;
            LoginTitleText.Text = title;
            LoginCopyrightText.Text = TranslationManager.GetUiTranslation("copyright");
        });
    }

    private void WindowHeader_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A press on a button, or on anything inside one, is left to the button, so clicking the
        // close button does not start a move.
        if (e.Source is not Control source || source is Button || source.FindAncestorOfType<Button>() is not null)
        {
            return;
        }

        BeginMoveDrag(e);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Login window close clicked");
        CloseWithResult(false);
    }

    private void Input_Changed(object? sender, RoutedEventArgs e)
    {
        HideError();
    }

    private async void ForgotPasswordLink_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        LogHelper.Log("[UserAction] Forgot password link clicked");
        HideError();
        var dialog = new ForgotPasswordWindow();
        // Awaiting ShowDialog keeps the forgot-password dialog modal over this window until it
        // closes.
        await dialog.ShowDialog(this);
    }

    private void RegisterButton_Click(object? sender, RoutedEventArgs e)
    {
        LogHelper.Log("[UserAction] Register from login window clicked");
        HideError();

        try
        {
            // If building the URL, parking or opening the page throws, the catch ends any parked
            // session and shows the message after a translated prefix.
            var registerUrl = RegistrationWebLinkService.BuildUrl();
            ParkRegistrationPageWindows();
            AuthenticatedWebLinkService.OpenUrl(registerUrl);
        }
        catch (Exception ex)
        {
            RestoreRegistrationPageWindows();
            LogHelper.Log($"[Registration] Open web registration failed: {ex.Message}", ex);
            ShowError($"{TranslationManager.GetUiTranslation("register_error_prefix")}: {ex.Message}");
        }
    }

    private void ParkRegistrationPageWindows()
    {
        // Ends any earlier session first, so two sessions never run at once.
        RestoreRegistrationPageWindows();

        var session = new ExternalPageParkingSession(this, ResolveMainWindow(), showReturnActions: true);
        session.Restored += (_, _) =>
        {
            // The reference check stops a late Restored event from an older session from clearing
            // a newer one.
            if (ReferenceEquals(_registrationPageParkingSession, session))
            {
                _registrationPageParkingSession = null;
            }
        };

        _registrationPageParkingSession = session;
        session.Start();
    }

    private void RestoreRegistrationPageWindows()
    {
        var session = _registrationPageParkingSession;
        if (session is null)
        {
            return;
        }

        // Clearing the field before Restore means the Restored handler finds nothing left to
        // clear. A repeated call then returns early.
        _registrationPageParkingSession = null;
        session.Restore();
    }

    private MainWindow? ResolveMainWindow()
    {
        // Prefers an owner that is a MainWindow, then the desktop lifetime's main window. It
        // returns null under any other lifetime, or when neither window is a MainWindow.
        if (Owner is MainWindow directOwner)
        {
            return directOwner;
        }

        return global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.MainWindow as MainWindow
            : null;
    }

    private async void LoginButton_Click(object? sender, RoutedEventArgs e)
    {
        if (_isLoading)
        {
            return;
        }

        HideError();

        // The email is trimmed but the password is not. Both become empty when the box text is
        // null.
        var email = EmailTextBox.Text?.Trim() ?? string.Empty;
        var password = PasswordTextBox.Text ?? string.Empty;

        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
        {
            LogHelper.Log($"[UserAction] Login validation failed: empty fields. email={LogSanitizer.MaskEmail(email)}");
            ShowError(TranslationManager.GetUiTranslation("login_fill_all_fields"));
            return;
        }

        if (!IsValidEmail(email))
        {
            LogHelper.Log($"[UserAction] Login validation failed: invalid email. email={LogSanitizer.MaskEmail(email)}");
            ShowError(TranslationManager.GetUiTranslation("login_invalid_email"));
            return;
        }

        await RunLoginAsync(email, password);
    }

    private async Task RunLoginAsync(string email, string password)
    {
        LogHelper.Log($"[UserAction] Login submitted. email={LogSanitizer.MaskEmail(email)}");
        // Loading is switched on before the await. The finally block switches it off and restores
        // the login caption whether the request succeeds, fails or throws.
        SetLoading(true, TranslationManager.GetUiTranslation("login_button_loading"));

        try
        {
            var result = await _authApiService.LoginAsync(email, password);

            if (!result.Success)
            {
                LogHelper.Log($"[UserAction] Login failed. email={LogSanitizer.MaskEmail(email)}, message={LogSanitizer.Truncate(result.ErrorMessage.Or(result.Message), 200)}");
                // Uses ErrorMessage first, then Message, then the translated generic login error.
                ShowError(result.ErrorMessage.Or(result.Message).Or(TranslationManager.GetUiTranslation("login_error")));
                return;
            }

            SaveAuthenticatedUser(result.UserId, result.Email, result.Token);
            LogHelper.Log($"[UserAction] Login succeeded. email={LogSanitizer.MaskEmail(result.Email)}, userId={LogSanitizer.ShortId(result.UserId)}");
            CloseWithResult(true);
        }
        catch (Exception ex)
        {
            LogHelper.Log($"[UserAction] Login flow failed. email={LogSanitizer.MaskEmail(email)}", ex);
            ShowError($"{TranslationManager.GetUiTranslation("login_error_prefix")}: {ex.Message}");
        }
        finally
        {
            SetLoading(false, TranslationManager.GetUiTranslation("login"));
        }
    }

    private static void SaveAuthenticatedUser(string userId, string email, string token)
    {
        // Saves a fixed nickname of "---" together with the returned id, email and token, then
        // copies them into AppState. LastLoginEmail is persisted for the Opened handler to read
        // next time.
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

    private void SetLoading(bool isLoading, string loginText)
    {
        _isLoading = isLoading;
        UiSafe.Do(LoginButton, () =>
        {
            LoginButton.IsEnabled = !isLoading;
            // The register button is disabled too, so registration cannot start while a login is
            // still pending.
            RegisterButton.IsEnabled = !isLoading;
            LoginButton.Content = loginText;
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

    private void HideError()
    {
        UiSafe.Do(ErrorText, () =>
        {
            ErrorBorder.IsVisible = false;
            ErrorText.Text = string.Empty;
        });
    }

    private static bool IsValidEmail(string email)
    {
        return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase);
    }

    private void CloseWithResult(bool result)
    {
        Result = result;
        // Result is set to the same value passed to Close, so callers reading either one see the
        // same outcome.
        Close(result);
    }
}
