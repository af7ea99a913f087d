/*
 * Headless Avalonia and xUnit tests that each start a fresh backend, register an account through
 * SignUpAsync and then drive the app's windows and services as that user. SignUpAsync is the
 * shared setup: it registers the address, can grant a COMPLEX subscription for a number of days,
 * and runs the start-up authentication gate so that later windows and calls act for that account.
 * The tests click controls found by name, wait for the dialogs or text that follow, and compare
 * what is shown with server messages or with translations read through Tr. The two tests that
 * change PATH or the config file put them back in finally blocks.
 */
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using ChatWindow.Localization;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using Xunit;

using static Melvalin.Tests.TestUi;

namespace Melvalin.Tests;

/// <summary>
/// The account around sign-in against the backend stand-in: forgotten password, what follows the
/// sign-in (login report, restore offer), the main window's account status, the account's web
/// pages and answers with the user's own API key.
/// </summary>
public sealed class AccountStartTests
{
    /// <summary>
    /// Registers the address and returns its user id. A non-null paidDays becomes the days of a
    /// granted COMPLEX subscription, so a negative value such as -2 gives one that ended two days
    /// ago, and null leaves the account unpaid. Asserting the gate here makes a test fail at setup
    /// if the new account is not accepted as the signed-in user.
    /// </summary>
    private static async Task<string> SignUpAsync(Backend backend, string email, int? paidDays = null)
    {
        var registered = await Backend.SignUpAsync(email);
        if (paidDays is { } days)
            await backend.GrantAsync(registered.UserId!, new { subscriptionType = "COMPLEX", days });
        // The start-up gate takes the stored user, as the app does before opening the main window.
        Assert.True(await AuthStartupService.EnsureAuthenticatedAsync());
        return registered.UserId;
    }

    /// <summary>
    /// Passes a label through TranslateUiText so lookups by label match the text the window shows
    /// in the configured language.
    /// </summary>
    private static string Ui(string russian) => TranslationManager.TranslateUiText(russian);

    /// <summary>
    /// Expected texts come from the same translation table the windows use, so the assertions hold
    /// in any interface language.
    /// </summary>
    private static string Tr(string key) => TranslationManager.GetUiTranslation(key);

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task ForgotPassword_FromTheSignInWindowShowsTheServersResultAndAnUnknownAddressGetsItsMessage()
    {
        await using var backend = await Backend.StartAsync();
        await SignUpAsync(backend, "forgot@test.dev");
        var login = new LoginWindow();
        login.Show();
        // Headless text has no glyph area to hit, so the press is raised on the link itself.
        var link = login.FindControl<TextBlock>("ForgotPasswordLink")!;
        link.RaiseEvent(new PointerPressedEventArgs(link, new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true), login, new Point(4, 4),
            0, new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
        // The dialog is looked up as one opened by the sign-in window after the press on the link.
        var dialog = await DialogOfAsync<ForgotPasswordWindow>(login);
        var email = dialog.FindControl<TextBox>("EmailTextBox")!;
        var send = dialog.FindControl<Button>("SendButton")!;

        // An address with no account goes first: the dialog must show the server's error and still
        // accept a second try.
        email.Text = "nobody@test.dev";
        Click(send);
        await UntilAsync(() => dialog.FindControl<Border>("ErrorBorder")!.IsVisible);
        Assert.Equal("No account is registered for nobody@test.dev.", dialog.FindControl<TextBlock>("ErrorText")!.Text);

        // The surrounding spaces are deliberate: the success text names the address without them,
        // so the input is trimmed before it is sent or shown.
        email.Text = " forgot@test.dev ";
        Click(send);
        await UntilAsync(() => dialog.FindControl<Border>("SuccessBorder")!.IsVisible);
        Assert.Equal("A password reset link was sent to forgot@test.dev.", dialog.FindControl<TextBlock>("SuccessText")!.Text);
        Assert.False(send.IsEnabled); // the form locks after a sent link
        dialog.Close();
        login.Close();
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task AfterSignIn_ASavedSessionTheServerRejectsSendsTheStartBackToSignIn()
    {
        await using var backend = await Backend.StartAsync();
        await SignUpAsync(backend, "kicked@test.dev");
        var window = new MainWindow();
        window.Show();
        // The freshly registered user is known to the server, so start-up goes on.
        Assert.Equal(StartupLoginResult.Continue, await LoginTelemetryService.SendStartupLoginAsync(window));

        // The saved user has no account on this server (as after the account was deleted).
        AppState.UserId = "u-gone";
        // Only the saved user id has changed since the first call, so the server's rejection alone
        // turns the result into AuthenticationRequired.
        Assert.Equal(StartupLoginResult.AuthenticationRequired, await LoginTelemetryService.SendStartupLoginAsync(window));
        window.Close();
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task AfterSignIn_AnEndedSubscriptionIsOfferedARestoreWhichYesGrantsOnce()
    {
        await using var backend = await Backend.StartAsync();
        // With the subscription ended two days ago, the status reads inactive before the start-up
        // sign-in runs.
        await SignUpAsync(backend, "restore@test.dev", paidDays: -2);
        var window = new MainWindow();
        window.Show();
        await window.LoadAccountStatusAsync(showStartupSubscriptionMessage: true);
        var status = window.FindControl<TextBlock>("ResetDateText")!;
        Assert.Equal(Tr("account_status_inactive"), status.Text);

        // Start-up still continues; the restore offer then opens as a dialog owned by the main
        // window.
        Assert.Equal(StartupLoginResult.Continue, await LoginTelemetryService.SendStartupLoginAsync(window));
        var offer = await DialogOfAsync<MessageDialogWindow>(window);
        Assert.Contains("Restore access for 3 days?", TextOf(offer));
        Click(offer.FindControl<Button>("OkButton")!);
        // After the dialog closes, the status is polled because it refreshes asynchronously; the
        // expected text is the active label plus today plus 3 days in the dd MMMM yyyy format of
        // the current culture.
        await UntilAsync(() => !offer.IsVisible);

        // The main window shows the restored subscription with its new end date.
        await UntilAsync(() => status.Text == $"{Tr("account_status_active")}: {DateTime.Now.AddDays(3):dd MMMM yyyy}");

        // The next sign-in finds an active subscription and offers nothing.
        Assert.Equal(StartupLoginResult.Continue, await LoginTelemetryService.SendStartupLoginAsync(window));
        // A fixed one-second pause gives a second offer time to open; checking straight away could
        // pass before any dialog appeared.
        await Task.Delay(1000);
        Assert.DoesNotContain(window.OwnedWindows, owned => owned is MessageDialogWindow && owned.IsVisible);
        window.Close();
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task AccountStatus_IsInactiveForAnUnpaidAccountAndShowsTheEndDateOfTheNextSignedInPaidOne()
    {
        await using var backend = await Backend.StartAsync();
        await SignUpAsync(backend, "unpaid-status@test.dev");
        AppState.ReloadRuntimeConfig(true);
        var window = new MainWindow();
        window.Show();
        await window.LoadAccountStatusAsync(showStartupSubscriptionMessage: true);
        var status = window.FindControl<TextBlock>("ResetDateText")!;
        Assert.Equal(Tr("account_status_inactive"), status.Text);
        Assert.True(status.IsEffectivelyVisible);
        // The startup subscription message is also written into the chat because
        // showStartupSubscriptionMessage is true.
        Assert.Contains(Tr("startup_no_active_subscription_chat_message"), Chat(window));
        window.Close();

        // Another account signs in, granted 30 days: its own status is shown, not the first one's.
        await SignUpAsync(backend, "paid-status@test.dev", paidDays: 30);
        // A new window reads the account signed in last, so the expected date is today plus 30
        // days.
        window = new MainWindow();
        window.Show();
        await window.LoadAccountStatusAsync(showStartupSubscriptionMessage: true);
        Assert.Equal($"{Tr("account_status_active")}: {DateTime.Now.AddDays(30):dd MMMM yyyy}", window.FindControl<TextBlock>("ResetDateText")!.Text);
        window.Close();
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task PersonalAccountButton_HandsTheSitePageWithASignInTicketToTheDesktopOpener()
    {
        await using var backend = await Backend.StartAsync();
        await SignUpAsync(backend, "lk@test.dev");
        // The test expects the program found through PATH to write the URL it was given into the
        // opened file; bin is put in front of PATH with a colon, the Unix separator, so it is
        // found before any system opener.
        var (bin, opened) = TestUi.RecordingOpener();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            var settings = new SettingsWindow();
            settings.Show();
            // The settings page is chosen by the nav button whose Tag is PersonalAccount.
            Click(settings.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Single(button => (string?)button.Tag == "PersonalAccount"));
            await UntilAsync(() => File.Exists(opened) && File.ReadAllText(opened).Trim().Length > 0);

            // Language falls back to "ru" when unset and is escaped the same way the server
            // address is.
            var language = Uri.EscapeDataString(AppState.Config.GetString("Language", "ru"));
            // The whole line must be the escaped fixed prefix with server and lang, followed by a
            // ticket of exactly 32 uppercase hexadecimal characters and nothing else.
            Assert.Matches($"^{System.Text.RegularExpressions.Regex.Escape($"{backend.Url}/lk?server={Uri.EscapeDataString(backend.Url)}&lang={language}&ticket=")}[0-9A-F]{{32}}$",
                File.ReadAllText(opened).Trim());
            settings.Close();
        }
        finally
        {
            // PATH is put back even when an assertion fails, so later tests do not resolve the
            // recorder.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task CustomApiKey_SavedOnTheAiPageSendsTheQuestionThroughTheServerToTheUsersProviderAndModel()
    {
        // The config file is saved aside first; a null before means it did not exist, and the
        // finally block then deletes it instead of rewriting it.
        var configPath = JsonConfigStore.ConfigPath;
        var before = File.Exists(configPath) ? File.ReadAllText(configPath) : null;
        try
        {
            await using var backend = await Backend.StartAsync();
            await SignUpAsync(backend, "own-key@test.dev");
            AppState.ReloadRuntimeConfig(true);
            var main = new MainWindow();
            main.Show();
            Click(main.FindControl<Button>("SettingsButton")!);
            var settings = await DialogOfAsync<SettingsWindow>(main);
            Click(settings.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Single(button => (string?)button.Tag == "AiModels"));
            var page = (Control)settings.FindControl<ContentControl>("ContentHost")!.Content!;
            // Finds the TextBlock whose text is the translated label, goes up to its logical
            // parent and returns the first control of type T below it, so fields are found by the
            // label beside them; a label with no such control makes First throw.
            T Field<T>(string label) where T : Control => page.GetLogicalDescendants().OfType<TextBlock>().Where(block => block.Text == Ui(label))
                .SelectMany(block => ((ILogical)block).GetLogicalParent()!.GetLogicalDescendants().OfType<T>()).First();

            page.GetLogicalDescendants().OfType<CheckBox>().Single(box => (box.Content as string) == Ui("Использовать собственный API ключ для ответов и шотов")).IsChecked = true;
            var provider = Field<ComboBox>("Провайдер:");
            // The provider is chosen by the item whose ToString is OpenAI, whatever the item type
            // is.
            provider.SelectedItem = provider.Items.Cast<object>().Single(item => item.ToString() == "OpenAI");
            Field<TextBox>("API ключ:").Text = "sk-user-9876";
            Field<TextBox>("Модель:").Text = "gpt-4o-mini";
            Field<TextBox>("Объем контекста (сообщения):").Text = "10";
            Click(settings.FindControl<Button>("OkButton")!);
            // Result becomes true only after OK is handled; the config is then reloaded from disk
            // to prove the mode was saved, not just held in the window.
            await UntilAsync(() => settings.Result == true);
            Assert.Equal(CustomApiExecutionMode.ViaServer, AppState.ReloadRuntimeConfig(true).CustomApiExecutionMode);

            main.FindControl<TextBox>("QuestionInputTextBox")!.Text = "What is a mutex?";
            Click(main.FindControl<Button>("PrimaryActionButton")!);
            // The answer is awaited by the model name, then checked for the provider and the last
            // four characters of the key, 9876 from sk-user-9876.
            await UntilAsync(() => Chat(main).Contains("gpt-4o-mini"));
            Assert.Contains("OpenAI with the user's key …9876", Chat(main));
            Assert.Contains("What is a mutex?", Chat(main));
            main.Close();
        }
        finally
        {
            if (before is null) File.Delete(configPath);
            else File.WriteAllText(configPath, before);
            // The in-memory config is reloaded too, so later tests do not keep the custom key
            // settings written by this one.
            AppState.Config = JsonConfigStore.Load();
            AppState.ReloadRuntimeConfig(true);
        }
    }
}
