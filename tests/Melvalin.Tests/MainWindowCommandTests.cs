/*
 * Headless UI tests that drive the main window through its buttons, popups and owned windows
 * against a backend started inside the test, then check what the chat shows and what reaches the
 * JSON config. SignInAsync registers a user and can grant a shot balance. Open writes settings
 * through TestUi.OpenMainWindow and returns a restore action that each test calls after closing
 * its window. AskAsync submits a question and waits for one more answer and an idle processor.
 * Static state such as AppState, SessionNameService, NotesStore and the config file carries over
 * between tests, so several tests reset it themselves or wait out a load an earlier test left
 * running.
 */
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using Xunit;

using static Melvalin.Tests.TestUi;

namespace Melvalin.Tests;

public sealed class MainWindowCommandTests
{
    /// <summary>
    /// Each answer in these tests contains this text, so its count in the chat is the answer count.
    /// It has no regex metacharacters, so Regex.Count matches it literally.
    /// </summary>
    private const string AnswerMark = "Answer of the backend stand-in";

    /// <summary>
    /// Signs up through the static Backend.SignUpAsync; the backend instance is used only to grant
    /// Backend.WithShots when shots is true. The user id must be non-null.
    /// </summary>
    private static async Task<string> SignInAsync(Backend backend, string email, bool shots = false)
    {
        var userId = (await Backend.SignUpAsync(email)).UserId!;
        if (shots)
            await backend.GrantAsync(userId, Backend.WithShots);
        return userId;
    }

    /// <summary>Opens the main window with the given settings; the returned action puts the settings file back.</summary>
    private static (MainWindow Window, Action Restore) Open(params (string Key, object Value)[] settings)
    {
        // Each setting is routed by the runtime type of its value: bool to SetBool, double to
        // SetDouble, anything else cast to string. A literal such as 1.0 therefore lands in
        // SetDouble, while an int value would fail the string cast.
        return TestUi.OpenMainWindow(config =>
        {
            foreach (var (key, value) in settings)
            {
                if (value is bool flag) config.SetBool(key, flag);
                else if (value is double number) config.SetDouble(key, number);
                else config.SetString(key, (string)value);
            }
        });
    }

    private static int Answers(MainWindow window) => System.Text.RegularExpressions.Regex.Count(Chat(window), AnswerMark);

    private static async Task AskAsync(MainWindow window, string question)
    {
        // The count is taken first, so the wait below works even when the chat already holds
        // answers.
        var before = Answers(window);
        window.FindControl<TextBox>("QuestionInputTextBox")!.Text = question;
        Click(window.FindControl<Button>("PrimaryActionButton")!);
        // Waiting for an idle processor as well as a new answer keeps the next question from being
        // sent while this one is still running.
        await WaitForAsync(() => Answers(window) > before && !AppState.AnswerProcessor.IsProcessing);
    }

    [AvaloniaFact]
    public async Task ModelPopup_ListsTheServersModelsAndSavesTheChoice()
    {
        await using var backend = await Backend.StartAsync();
        await SignInAsync(backend, "model-popup@test.dev");
        // A load an earlier test left running against its stopped server ends empty; wait for this server's list.
        var language = AppState.ReloadRuntimeConfig(true).Language;
        // Retries up to 50 times with a 200 ms pause (about 10 s) until the cache returns at least
        // one answer model for this user and language.
        for (var tries = 0; tries < 50 && (await AiModelsCache.EnsureLoadedAsync(AppState.UserId, language)).AnswerModels.Count == 0; tries++)
            await Task.Delay(200);
        // Starts from a known saved model, so picking another one shows as a change in both the
        // runtime config and the file.
        var (window, restore) = Open(("AiModel", "GPT_4_1"), ("AiModelEffort", ""));
        var button = window.FindControl<Button>("QuestionInputAiModelButton")!;
        // The model button turns enabled only once the model list has loaded.
        await WaitForAsync(() => button.IsEnabled);

        Click(button);
        var popup = window.FindControl<Popup>("QuestionInputAiModelPopup")!;
        await UntilAsync(() => popup.IsOpen);
        // Model choices are the buttons carrying the answer-model-choice class anywhere under the
        // groups panel; this backend yields exactly four.
        var models = window.FindControl<Grid>("QuestionInputAiModelGroupsPanel")!.GetLogicalDescendants().OfType<Button>()
            .Where(model => model.Classes.Contains("answer-model-choice")).ToList();
        Assert.Equal(4, models.Count);
        // Single fails unless exactly one choice has a text block containing that name.
        Click(models.Single(model => model.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text?.Contains("Claude") == true)));

        // One click closes the popup, updates the runtime config and saves the choice to the file
        // on disk.
        Assert.False(popup.IsOpen);
        Assert.Equal("CLAUDE_SONNET_4", AppState.RuntimeConfig!.AiModel);
        Assert.Equal("CLAUDE_SONNET_4", JsonConfigStore.Load().GetString("AiModel", ""));
        window.Close();
        // Restore runs after Close, so the settings file is put back once the window is gone.
        restore();
    }

    [AvaloniaFact]
    public async Task ModelPopup_ModelsThatFailedToLoadWhileTheServerWasDownAreLoadedOnceItIsBack()
    {
        var language = AppState.ReloadRuntimeConfig(true).Language;
        // The user is signed up on a backend that is disposed at the end of this statement, so
        // later model requests have no server to reach.
        await using (var stopped = await Backend.StartAsync())
            await SignInAsync(stopped, "model-retry@test.dev");
        // With the server gone, loading the models ends with an empty answer-model list.
        Assert.Empty((await AiModelsCache.EnsureLoadedAsync(AppState.UserId, language)).AnswerModels);

        await using var backend = await Backend.StartAsync();
        var (window, restore) = Open(("AiModel", "GPT_4_1"), ("AiModelEffort", ""));
        var button = window.FindControl<Button>("QuestionInputAiModelButton")!;
        // The button enabling against the new server shows that the empty result was not kept and
        // the load was retried.
        await UntilAsync(() => button.IsEnabled);
        window.Close();
        restore();
    }

    [AvaloniaFact]
    public async Task ClarificationButton_AsksItsPromptAboutTheLastAnswer()
    {
        await using var backend = await Backend.StartAsync();
        await SignInAsync(backend, "clarify@test.dev");
        // The settings page stores the clarifications; these are the code's own defaults.
        var config = JsonConfigStore.Load();
        config.SetList("AnswerClarifications", AnswerClarificationModel.CreateDefaults());
        config.Save();
        // FROM_DOWN is one of the two chat display directions these tests use.
        var (window, restore) = Open(("ChatDisplayDirection", "FROM_DOWN"));
        try
        {
            await AskAsync(window, "What is a mutex?");
            // The first clarification button stores its prompt in Tag; the chat must later echo
            // that prompt as a question.
            var clarification = window.FindControl<WrapPanel>("AnswerClarificationsPanel")!.Children.OfType<Button>().First();
            var prompt = (string)clarification.Tag!;
            Click(clarification);
            await WaitForAsync(() => Chat(window, shownOnly: true).Contains("Question: " + prompt) && !AppState.AnswerProcessor.IsProcessing);

            Assert.Contains("Question: " + prompt, Chat(window, shownOnly: true));
            // Two answers: one for the typed question and one for the clarification.
            Assert.Equal(2, Answers(window));
        }
        finally
        {
            window.Close();
            config = JsonConfigStore.Load();
            // The stored clarification list is cleared and saved again, so later tests do not
            // start with the defaults written above.
            config.SetString("AnswerClarifications", null);
            config.Save();
            restore();
        }
    }

    [AvaloniaFact]
    public async Task AnswerPaging_GoesBackAndForthAndClearChatEmptiesIt()
    {
        await using var backend = await Backend.StartAsync();
        await SignInAsync(backend, "paging@test.dev");
        // With FROM_TOP and shownOnly, only the page of the newest answer is checked, so after two
        // questions the first one is out of view.
        var (window, restore) = Open(("ChatDisplayDirection", "FROM_TOP"));
        await AskAsync(window, "What is a mutex?");
        await AskAsync(window, "What is a semaphore?");
        var back = window.FindControl<Button>("AnswerHistoryBackButton")!;
        var forward = window.FindControl<Button>("AnswerHistoryForwardButton")!;
        Assert.DoesNotContain("mutex", Chat(window, shownOnly: true));

        // Back shows the previous answer page. Forward then becomes enabled and returns to the
        // newest page.
        Click(back);
        Assert.Contains("mutex", Chat(window, shownOnly: true));
        Assert.DoesNotContain("semaphore", Chat(window, shownOnly: true));
        Assert.True(forward.IsEnabled);
        Click(forward);
        Assert.Contains("semaphore", Chat(window, shownOnly: true));
        Assert.DoesNotContain("mutex", Chat(window, shownOnly: true));

        Click(window.FindControl<Button>("ClearChatButton")!);
        // Clear chat removes every message control from MessagesPanel.
        Assert.Empty(window.FindControl<StackPanel>("MessagesPanel")!.Children);
        window.Close();
        restore();
    }

    [AvaloniaFact]
    public async Task SessionNameButton_SetsTheNameAndShowsIt()
    {
        // The boolean setting makes the session name button part of the header.
        var (window, restore) = Open(("ShowSessionNameButton", true));
        Click(window.FindControl<Button>("SessionNameButton")!);
        await WaitForAsync(() => window.OwnedWindows.OfType<SessionNameWindow>().Any());
        // Assert.Single also proves that one click opened only one dialog.
        var dialog = Assert.Single(window.OwnedWindows.OfType<SessionNameWindow>());

        dialog.FindControl<TextBox>("SessionNameTextBox")!.Text = "Acme backend interview";
        Click(dialog.FindControl<Button>("OkButton")!);
        // OK hides the dialog; its text becomes the static current session name and appears in the
        // button's caption.
        await WaitForAsync(() => !dialog.IsVisible);

        Assert.Equal("Acme backend interview", SessionNameService.CurrentName);
        Assert.Contains("Acme backend interview", window.FindControl<TextBlock>("SessionNameButtonText")!.Text);
        window.Close();
        restore();
    }

    [AvaloniaFact]
    public void NotesTab_KeepsTypedNotesAcrossARestart()
    {
        // The notes are saved before the test and written back at the end, so the user's own notes
        // survive it.
        var before = NotesStore.Load();
        var (window, restore) = Open();
        var tabButton = window.FindControl<Button>("HeaderTabSwitchButton")!;
        // The header tab button switches between the chat and the notes panel; the second click
        // below switches back before the window closes.
        Click(tabButton);
        var notes = window.FindControl<TextBox>("NotesEditor")!;
        Assert.True(window.FindControl<Grid>("NotesPanel")!.IsVisible);
        Assert.False(notes.IsReadOnly);
        notes.Text = "Ask about the on-call rota";
        Click(tabButton);
        window.Close();

        // A new MainWindow stands for the restart. Its editor must show the text typed into the
        // first window, read back from the notes store.
        var reopened = new MainWindow();
        reopened.Show();
        Assert.Equal("Ask about the on-call rota", reopened.FindControl<TextBox>("NotesEditor")!.Text);
        reopened.Close();
        NotesStore.Save(before);
        restore();
    }

    [AvaloniaFact]
    public async Task ShotButtons_ClipboardTextIsAnsweredAsAShotAnImageAloneIsNotSentAndScreenshotSaysWindowsOnly()
    {
        await using var backend = await Backend.StartAsync();
        await SignInAsync(backend, "paste@test.dev", shots: true);
        // Authentication is set and the account status loaded so that the granted shot balance can
        // enable the shot buttons.
        AppState.IsAuthenticated = true;
        var (window, restore) = Open(("ChatDisplayDirection", "FROM_DOWN"));
        await window.LoadAccountStatusAsync();

        await window.Clipboard!.SetTextAsync("def add(a, b): return a + b");
        Click(window.FindControl<Button>("PasteFromClipboardButton")!);
        // The shot message reports the clipboard text's length: "def add(a, b): return a + b" is
        // 27 characters.
        const string shot = "Text of the shot (27 characters): def add(a, b): return a + b";
        await WaitForAsync(() => Chat(window, shownOnly: true).Contains(shot));
        Assert.Contains(shot, Chat(window, shownOnly: true));

        var screenshot = window.FindControl<Button>("ScreenshotButton")!;
        // The next paste waits until the screenshot button is enabled again.
        await WaitForAsync(() => screenshot.IsEnabled);

        // The paste reads text only: an image alone on the clipboard gets the code's "clipboard empty" message, no request.
        using (var image = new WriteableBitmap(new PixelSize(64, 48), new Vector(96, 96)))
            await window.Clipboard!.SetBitmapAsync(image);
        Click(window.FindControl<Button>("PasteFromClipboardButton")!);
        await WaitForAsync(() => screenshot.IsEnabled && Chat(window, shownOnly: true).Contains(ChatWindow.Localization.TranslationManager.GetTranslation("clipboard_empty")));
        Assert.Contains(ChatWindow.Localization.TranslationManager.GetTranslation("clipboard_empty"), Chat(window, shownOnly: true));
        // Still one answer: the image-only paste added the message but sent nothing.
        Assert.Equal(1, Answers(window));

        Click(screenshot);
        // The wait only looks for "Windows"; the assertion then checks the exact localized
        // message.
        await WaitForAsync(() => Chat(window, shownOnly: true).Contains("Windows"));
        Assert.Contains("Скриншоты поддерживаются только на Windows.", Chat(window, shownOnly: true));
        window.Close();
        restore();
    }

    [AvaloniaFact]
    public async Task ShotButtons_WithoutShotBalanceAreDisabledAndSendNothing()
    {
        await using var backend = await Backend.StartAsync();
        await SignInAsync(backend, "unpaid-shot@test.dev");
        AppState.IsAuthenticated = true;
        var (window, restore) = Open(("ChatDisplayDirection", "FROM_DOWN"));
        await window.LoadAccountStatusAsync();
        var paste = window.FindControl<Button>("PasteFromClipboardButton")!;
        // The user was not granted shots, so the balance reads "0" and both shot buttons are
        // disabled.
        Assert.Equal("0", window.FindControl<TextBlock>("ShotBalanceText")!.Text);
        Assert.False(paste.IsEnabled);
        Assert.False(window.FindControl<Button>("ScreenshotButton")!.IsEnabled);

        await window.Clipboard!.SetTextAsync("def add(a, b): return a + b");
        Click(paste);
        // A fixed delay stands in for a condition here, since the check is that no answer ever
        // appears.
        await Task.Delay(1500);
        Assert.Equal(0, Answers(window));
        window.Close();
        restore();
    }

    [AvaloniaFact]
    public async Task AskedQuestionsWindow_ListsTheQuestionsAndChoosingOneJumpsToIt()
    {
        await using var backend = await Backend.StartAsync();
        await SignInAsync(backend, "asked@test.dev");
        // The asked-questions list starts hidden, so the first toggle click shows it.
        var (window, restore) = Open(("ChatDisplayDirection", "FROM_TOP"), ("ShowAskedQuestionsWindow", false));
        await AskAsync(window, "What is a mutex?");
        await AskAsync(window, "What is a semaphore?");

        Click(window.FindControl<Button>("AskedQuestionsToggleButton")!);
        var asked = Assert.Single(window.OwnedWindows.OfType<AskedQuestionsWindow>());
        Assert.True(asked.IsVisible);
        // Showing the window resizes it; with cursor protection off the chat gets no hotkeys-only resize notice.
        Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain(ChatWindow.Localization.TranslationManager.GetUiTranslation("cursor_preservation_resize_hotkeys_only"), Chat(window));
        // Question entries are the buttons whose Tag is an int; other buttons in the window do not
        // match.
        var questions = asked.GetLogicalDescendants().OfType<Button>().Where(button => button.Tag is int).ToList();
        Assert.Equal(2, questions.Count);
        var mutex = Assert.Single(questions, button => button.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text == "What is a mutex?"));
        Assert.Contains(questions, button => button.GetLogicalDescendants().OfType<TextBlock>().Any(text => text.Text == "What is a semaphore?"));

        // Choosing an entry moves the chat to that question's page, so only the mutex answer is
        // shown.
        Click(mutex);
        Assert.Contains("mutex", Chat(window, shownOnly: true));
        Assert.DoesNotContain("semaphore", Chat(window, shownOnly: true));
        // The list, which the user's close only hides, closes with the main window.
        window.Close();
        Assert.False(window.IsVisible);
        // Closing the main window also closes its owned list, which the user's own close would
        // only hide.
        Assert.False(asked.IsVisible);
        restore();
    }

    [AvaloniaFact]
    public void AskedQuestionsWindow_KeepsItsSizeWhenHiddenAndShownAgainAndSavesItsBoundsWithItsOwnersClose()
    {
        var (window, restore) = Open(("ShowAskedQuestionsWindow", false));
        var toggle = window.FindControl<Button>("AskedQuestionsToggleButton")!;
        Click(toggle);
        var asked = Assert.Single(window.OwnedWindows.OfType<AskedQuestionsWindow>());
        // The size is set directly; after every hide and show the window must keep 320 x 450.
        asked.Width = 320;
        asked.Height = 450;
        // Three hide-and-show rounds, each followed by an 18 px smaller report (320 - 302 and 450
        // - 432), check that the reported size never replaces the one the window had.
        for (var shows = 0; shows < 3; shows++)
        {
            Click(toggle);
            Click(toggle);
            // As X11 does, the platform reports the window shown again 18 px smaller (its drawn border).
            ReportPlatformResize(asked, new Size(302, 432));
            Dispatcher.UIThread.RunJobs();
        }
        Assert.Equal(new Size(320, 450), asked.ClientSize);

        asked.Position = new PixelPoint(700, 100);
        window.Close();
        var config = JsonConfigStore.Load();
        // Closing the owner saves width, height, left and top. GetInt falls back to 0, so a
        // missing key fails the comparison.
        Assert.Equal((320, 450, 700, 100), (config.GetInt("AskedQuestionsWindowWidth", 0), config.GetInt("AskedQuestionsWindowHeight", 0),
            config.GetInt("AskedQuestionsWindowLeft", 0), config.GetInt("AskedQuestionsWindowTop", 0)));
        restore();
    }

    [AvaloniaFact]
    public void WindowChrome_TransparencySliderFadesTheSurfaceAndResizeButtonTogglesResizing()
    {
        var (window, restore) = Open(("WindowOpacity", 1.0));
        window.FindControl<Slider>("HeaderTransparencySlider")!.Value = 0.5;
        // Running the dispatcher jobs applies the slider change before the brush is read.
        Dispatcher.UIThread.RunJobs();

        var surface = (global::Avalonia.Media.ISolidColorBrush)window.FindControl<Border>("MainFrameBorder")!.Background!;
        // The visible alpha is the brush opacity times its colour alpha over 255, so the fade may
        // come from either one: opacity 1 with alpha 128 gives 0.502, which matches 0.5 to two
        // digits.
        Assert.Equal(0.5, surface.Opacity * surface.Color.A / 255, 2);
        Assert.Equal(0.5, JsonConfigStore.Load().GetDouble("WindowOpacity", 1), 3);

        var resize = window.FindControl<Button>("ResizeButton")!;
        // Resizing starts off, and each click of the resize button flips CanResize.
        Assert.False(window.CanResize);
        Click(resize);
        Assert.True(window.CanResize);
        Click(resize);
        Assert.False(window.CanResize);
        window.Close();
        restore();
    }
}
