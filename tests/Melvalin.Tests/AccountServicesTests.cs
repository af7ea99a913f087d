using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.VisualTree;
using ChatWindow.Localization;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using Melvalin.ServerStub;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

using static Melvalin.Tests.TestUi;

namespace Melvalin.Tests;

/// <summary>
/// The account's side services (payment, knowledge base, Telegram, problem report, update check)
/// against the backend stand-in, and the first-start dialogs.
/// </summary>
public sealed class AccountServicesTests
{
    /// <summary>
    /// Reads the id with `!` because every caller has just started the backend, so sign-up is
    /// expected to return one.
    /// </summary>
    private static async Task<string> SignUpAsync(string email) => (await Backend.SignUpAsync(email)).UserId!;

    /// <summary>
    /// `Single` on the nav button's `Tag` throws if no button, or more than one, carries that page
    /// name, so a renamed tag fails here.
    /// </summary>
    private static SettingsWindow OpenSettingsOn(string page)
    {
        var settings = new SettingsWindow();
        settings.Show();
        Click(settings.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Single(button => (string?)button.Tag == page));
        return settings;
    }

    /// <summary>
    /// Only the page host's visual tree is searched, which leaves out the nav buttons. The query is
    /// lazy, so each poll in `UntilAsync` walks the current tree again.
    /// </summary>
    private static IEnumerable<T> PageControls<T>(Window window) =>
        window.FindControl<ContentControl>("ContentHost")!.GetVisualDescendants().OfType<T>();

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task BalancePage_AnUnknownCouponIsRefusedAndGrantsNothing()
    {
        await using var backend = await Backend.StartAsync();
        var userId = await SignUpAsync("coupon@test.dev");
        (await backend.Http.PostAsJsonAsync($"{backend.Url}/test/billing/{userId}", new { paysByCoupon = true })).EnsureSuccessStatusCode();
        var settings = OpenSettingsOn("Balance");

        // Buttons are matched by translated text, so the lookup follows whatever UI language is
        // active.
        Click(PageControls<Button>(settings).First(button => (string?)button.Content == TranslationManager.TranslateUiText("Приобрести")));
        var prompt = await DialogOfAsync<Window>(settings);
        // The unknown code is padded with spaces, so the refusal covers input that still has
        // spaces around it.
        prompt.GetVisualDescendants().OfType<TextBox>().Single().Text = "  SPRING50 ";
        Click(prompt.GetVisualDescendants().OfType<Button>().Single(button => button.IsDefault));
        var refusal = await DialogOfAsync<MessageDialogWindow>(settings);
        Assert.Contains(TranslationManager.TranslateUiText("Не удалось применить купон."), TextOf(refusal));
        refusal.Close();

        // After the refusal dialog closes, the page's status label must also report that no coupon
        // was applied.
        await UntilAsync(() => PageControls<TextBlock>(settings).Any(block => block.Text == TranslationManager.TranslateUiText("Купон не применен")));
        // Refreshes from the backend first, so the checks below read server state rather than an
        // earlier cache.
        await SubscriptionService.RefreshSubscriptionsAsync(userId);
        Assert.False(SubscriptionService.IsSubscriptionExists(userId, SubscriptionType.COMPLEX));
        Assert.False(await BalanceService.Instance.CanStartSession(userId));
        settings.Close();
    }

    [Fact]
    public async Task KnowledgeBase_UploadedFileIsListedAndDeletedOnce()
    {
        await using var backend = await Backend.StartAsync();
        var userId = await SignUpAsync("knowledge@test.dev");
        // A fresh temp subdirectory keeps the file name fixed at `cv.txt` without clashing with
        // other runs.
        var path = Path.Combine(Directory.CreateTempSubdirectory("melvalin-kb").FullName, "cv.txt");
        await File.WriteAllTextAsync(path, "Go, SQL, Kubernetes");
        var knowledge = new KnowledgeApiService();

        Assert.Equal("NOT_FOUND", (await knowledge.GetStatusAsync(userId)).Status);
        Assert.True((await knowledge.UploadAsync(userId, path)).Success);
        var listed = await knowledge.GetFilesAsync(userId);
        var file = Assert.Single(listed.Files);
        // 19 is the byte length of "Go, SQL, Kubernetes": "Go," is 3, " SQL," is 5 and "
        // Kubernetes" is 11, all ASCII.
        Assert.Equal(("cv.txt", 19L), (file.Filename, file.DataSizeBytes));
        Assert.Equal("FINISHED", (await knowledge.GetStatusAsync(userId)).Status);

        Assert.True((await knowledge.DeleteFileAsync(userId, file.Id))!.Success);
        Assert.Empty((await knowledge.GetFilesAsync(userId)).Files);
        // Deleting the same id again returns a failed result carrying 404 and a message instead of
        // throwing.
        var again = (await knowledge.DeleteFileAsync(userId, file.Id))!;
        Assert.False(again.Success);
        Assert.Equal(404, again.StatusCode);
        Assert.Contains("not found", again.Error);
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task TelegramPage_LinksTheTypedNameKeepsItOnReconnectAndUnlinksItOnceApproved()
    {
        await using var backend = await Backend.StartAsync();
        var userId = await SignUpAsync("telegram@test.dev");
        // A new client on each call reads the link as the backend holds it at that moment.
        async Task<(string Name, bool Approved)> Linked() => await new TelegramApiClient().GetTelegramAsync(userId);
        async Task<(SettingsWindow, TextBox, Button)> OpenPageShowingAsync(string linked)
        {
            var settings = OpenSettingsOn("Telegram");
            var name = PageControls<TextBox>(settings).Single();
            await UntilAsync(() => name.Text == linked); // the page has loaded the account's link
            // The action button is found by its 160 width because its text changes between
            // connect, cooldown and disconnect.
            return (settings, name, PageControls<Button>(settings).Single(button => button.Width == 160));
        }
        // The cooldown label is the `telegram_connect_retry` text formatted with 30; after a click
        // the button must show exactly this.
        var cooldown = TranslationManager.FormatUi("telegram_connect_retry", 30);

        // Links an older name first, so the page opens showing it and the typed name has to
        // replace it.
        await new TelegramApiClient().SetTelegramAsync(userId, "@old_name");
        var (settings, name, button) = await OpenPageShowingAsync("@old_name");
        name.Text = "@melva_user";
        Click(button);
        await UntilAsync(() => (string?)button.Content == cooldown);
        Assert.False(button.IsEnabled); // another link waits for the cooldown
        Assert.Equal(("@melva_user", false), await Linked());
        settings.Close();

        // Not yet approved: Connect again links the same name again rather than unlinking it.
        (settings, _, button) = await OpenPageShowingAsync("@melva_user");
        // With the link still unapproved, the button still offers connect rather than disconnect.
        Assert.Equal(TranslationManager.GetUiTranslation("telegram_connect"), button.Content);
        Click(button);
        await UntilAsync(() => (string?)button.Content == cooldown);
        Assert.Equal(("@melva_user", false), await Linked());
        settings.Close();

        (await backend.Http.PostAsync($"{backend.Url}/test/telegram/{userId}", null)).EnsureSuccessStatusCode();
        (settings, _, button) = await OpenPageShowingAsync("@melva_user");
        // The test endpoint above approves the link, so reopening the page must turn the button
        // into disconnect.
        await UntilAsync(() => (string?)button.Content == TranslationManager.GetUiTranslation("telegram_disconnect"));
        Click(button);
        await UntilAsync(() => (string?)button.Content == TranslationManager.GetUiTranslation("telegram_connect"));
        // Unlinking leaves an empty name and no approval.
        Assert.Equal(("", false), await Linked());
        settings.Close();
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task SupportPage_SendsTheProblemReportAndRefusesAnEmptyOne()
    {
        await using var backend = await Backend.StartAsync();
        var userId = await SignUpAsync("report@test.dev");
        var settings = new SettingsWindow();
        settings.Show();
        // The Support entry opens a problem-report dialog owned by the settings window instead of
        // a page.
        Click(settings.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Single(button => (string?)button.Tag == "Support"));
        var report = await DialogOfAsync<ProblemReportWindow>(settings);
        // The reports list comes from the stub's service container, so stored reports are checked
        // directly.
        var stored = backend.App.Services.GetRequiredService<StubState>().Reports;

        Click(report.FindControl<Button>("SendButton")!);
        // Sending empty text shows the error border at once, with no wait, and stores nothing.
        Assert.True(report.FindControl<Border>("ErrorBorder")!.IsVisible);
        Assert.Empty(stored);

        report.FindControl<TextBox>("ReportTextBox")!.Text = "  The answer stops after the first line.  ";
        Click(report.FindControl<Button>("SendButton")!);
        await UntilAsync(() => !report.IsVisible);
        // The report is stored with the surrounding spaces trimmed.
        Assert.Equal((userId, "The answer stops after the first line."), Assert.Single(stored));
        settings.Close();
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task UpdateNotice_ANewerVersionIsAnnouncedInTheChatOnce()
    {
        await using var backend = await Backend.StartAsync();
        // Clears the shown and ignored version lists, so earlier runs cannot hide the notice. The
        // check below confirms that nothing is offered before a version is published.
        AppState.Config.SetString("ShownUpdateVersions", "");
        AppState.Config.SetString("LastIgnoredUpdateVersion", "");
        AppState.Config.Save();
        Assert.False((await new UpdateCheckService().CheckForUpdatesAsync()).ShouldShow);
        (await backend.Http.PostAsJsonAsync($"{backend.Url}/test/versions", new { versionId = "99.1.0", description = "Faster answers" })).EnsureSuccessStatusCode();

        // The runtime config is reloaded from the saved values before the main window is built.
        AppState.ReloadRuntimeConfig(true);
        var window = new MainWindow();
        window.Show();
        await UntilAsync(() => Chat(window).Contains("99.1.0"));
        Assert.Contains("Faster answers", Chat(window));
        // The update button shows and opens the update dialog for the announced version.
        var update = window.FindControl<Button>("UpdateButton")!;
        Assert.True(update.IsEffectivelyVisible);
        Click(update);
        // The dialog opens as a window owned by the main window, so the test polls `OwnedWindows`
        // for it.
        await UntilAsync(() => window.OwnedWindows.OfType<UpdateInfoWindow>().Any());
        window.OwnedWindows.OfType<UpdateInfoWindow>().Single().Close();
        window.Close();

        // Once the notice has been shown, a new check reports nothing to show; this is the "once"
        // in the test name.
        Assert.False((await new UpdateCheckService().CheckForUpdatesAsync()).ShouldShow);
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task FirstStart_WithNoLanguageSavesTheDetectedOneForTheSignInAndTheMainWindow()
    {
        // `KeepConfig` returns a delegate that puts the config back. The file is overwritten
        // below, so the `finally` block restores it and reinitializes the previous language.
        var restore = KeepConfig();
        var language = TranslationManager.GetCurrentLanguageTag();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(JsonConfigStore.ConfigPath)!);
            // The config holds only `FirstStart`, with no `Language` key.
            File.WriteAllText(JsonConfigStore.ConfigPath, """{"FirstStart":true}""");
            await StartupOnboardingService.PrepareStartupAsync();

            var detected = TranslationManager.DetectSystemLanguage();
            // The "none" default tells a missing key apart from a saved language.
            Assert.Equal(detected, JsonConfigStore.Load().GetString("Language", "none"));
            Assert.Equal(detected, TranslationManager.GetCurrentLanguageTag()); // the sign-in window's
            Assert.Equal(detected, AppState.ReloadRuntimeConfig(true).Language); // the main window's
        }
        finally
        {
            restore();
            TranslationManager.Initialize(language);
        }
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task FirstStart_OffersTheOnboardingDialogsOnceAndNotAfterTheyWereDismissed()
    {
        AppState.Config.SetBool("FirstStart", true);
        AppState.Config.Save();
        AppState.ReloadRuntimeConfig(true);
        var window = new MainWindow();
        window.Show();
        // Dialogs already open are recorded here, so only windows opened by onboarding are
        // counted.
        var before = window.OwnedWindows.ToList();
        var offered = new List<Type>();
        var seen = new HashSet<Window>();

        var onboarding = StartupOnboardingService.RunFirstStartAsync(window);
        // At most 200 passes of 50 ms each, about ten seconds, before giving up.
        for (var waited = 0; waited < 200 && !onboarding.IsCompleted; waited++)
        {
            // A dialog is dismissed on the pass after it appeared, once it has laid itself out.
            foreach (var dialog in window.OwnedWindows.Except(before).Where(dialog => dialog.IsVisible).ToList())
            {
                // `HashSet.Add` is true only the first time a dialog is seen, so each one is
                // recorded once and closed on a later pass.
                if (seen.Add(dialog))
                {
                    offered.Add(dialog.GetType());
                    continue;
                }

                // Closing is enough for most; the appearance window closes only through its button.
                dialog.Close();
                // A dialog still visible after `Close` is the appearance window, which is
                // dismissed through its save button.
                if (dialog.IsVisible)
                    Click(dialog.FindControl<Button>("SaveButton")!);
            }

            await Task.Delay(50);
        }

        // On timeout, the failure message lists the dialog types offered so far.
        Assert.True(onboarding.IsCompleted, string.Join(",", offered));
        // The Bluetooth warning must come first.
        Assert.Equal(typeof(MessageDialogWindow), offered.First()); // the Bluetooth warning
        Assert.Contains(typeof(StartupAppearanceWindow), offered);
        Assert.Contains(typeof(ChatDisplayDirectionChoiceWindow), offered);
        // The saved file must now hold `FirstStart` as false; the `true` default makes a missing
        // key fail too.
        Assert.False(JsonConfigStore.Load().GetBool("FirstStart", true));

        // A second run completes straight away and opens no new visible dialog.
        var again = StartupOnboardingService.RunFirstStartAsync(window);
        Assert.True(again.IsCompleted);
        Assert.Empty(window.OwnedWindows.Except(before).Where(dialog => dialog.IsVisible));
        window.Close();
    }
}
