/*
 * Headlessly checks main-window actions: local hotkeys, multishot and clipboard shots, the
 * question count, window buttons and bounds, hover shots, the answer-mode popup, the help page,
 * the CPU badge and the recording counter. Windows open through TestUi.OpenMainWindow, which
 * applies a config callback and returns a restore action; each test runs that action after closing
 * its window. Tests that talk to the backend start one and grant shots or balance before opening
 * the window. Where a step cannot run headlessly, such as screen capture off Windows, the test
 * reaches private members by reflection or checks the message the app shows instead.
 */
using System.Net.Http.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using Xunit;

using static Melvalin.Tests.TestUi;

namespace Melvalin.Tests;

public sealed class MainWindowActionsTests
{
    /// <summary>
    /// Returns the window together with the action that puts the shared config back.
    /// </summary>
    private static (MainWindow Window, Action Restore) Open(Action<JsonConfigStore> settings) => TestUi.OpenMainWindow(settings);

    /// <summary>
    /// Marks the app as signed in directly in AppState, then grants shots so the shot buttons can
    /// become enabled.
    /// </summary>
    private static async Task SignInWithShotsAsync(Backend backend, string email)
    {
        var registered = await Backend.SignUpAsync(email);
        AppState.IsAuthenticated = true;
        await backend.GrantAsync(registered.UserId!, Backend.WithShots);
    }

    [AvaloniaFact]
    public void LocalHotkeys_TheListsModelGestureSwitchesTheModelAndAltWSwitchesToNotes()
    {
        var (window, restore) = Open(config =>
        {
            config.SetString("AiModel", "GPT_4_1");
            // One hotkey entry binds Ctrl+Alt+2 to switching the model to CLAUDE_SONNET_4, while
            // the starting model is GPT_4_1.
            config.SetHotkeyActions([new HotkeyActionConfig(AiModelHotkeyActions.CreateActionId("CLAUDE_SONNET_4"),
                AiModelHotkeyActions.Category, AiModelHotkeyActions.CreateDisplayName("CLAUDE_SONNET_4"), "Ctrl+Alt+2")]);
        });
        try
        {
            // The deferred services are started, and the queued dispatcher work is run, before any
            // key is pressed.
            window.StartDeferredStartupServices();
            Dispatcher.UIThread.RunJobs();
            // A digit is written "2", as the hotkey box writes it.
            window.KeyPress(Key.D2, RawInputModifiers.Control | RawInputModifiers.Alt, PhysicalKey.Digit2, "2");
            // The switch reaches both the runtime config and the saved file.
            Assert.Equal("CLAUDE_SONNET_4", AppState.RuntimeConfig!.AiModel);
            Assert.Equal("CLAUDE_SONNET_4", JsonConfigStore.Load().GetString("AiModel", ""));

            // No SwitchTab entry in the list: the code's default Alt+W switches to the notes tab and back.
            window.KeyPress(Key.W, RawInputModifiers.Alt, PhysicalKey.W, "w");
            Assert.True(window.FindControl<Grid>("NotesPanel")!.IsVisible);
            window.KeyPress(Key.W, RawInputModifiers.Alt, PhysicalKey.W, "w");
            Assert.False(window.FindControl<Grid>("NotesPanel")!.IsVisible);
        }
        finally
        {
            window.Close();
            restore();
        }
    }

    [AvaloniaFact]
    public async Task CodeReview_RightClickStartsMultishotWhichTakesOnlyScreenImagesAndTheirCaptureIsWindowsOnly()
    {
        await using var backend = await Backend.StartAsync();
        await SignInWithShotsAsync(backend, "multishot@test.dev");
        var (window, restore) = Open(config => config.SetString("ChatDisplayDirection", "FROM_DOWN"));
        try
        {
            // The button is enabled only once the account status, with its shots, has been loaded.
            await window.LoadAccountStatusAsync();
            var codeReview = window.FindControl<Button>("CodeReviewButton")!;
            await WaitForAsync(() => codeReview.IsEnabled);

            // A left click tries a screen capture, which fails here with the Windows-only message.
            Click(codeReview);
            await WaitForAsync(() => Chat(window).Contains("Windows"));
            Assert.Contains("Ошибка обработки шота: Скриншоты поддерживаются только на Windows.", Chat(window));

            // Converts a point 4 px inside the button to window coordinates so the right click
            // lands on it.
            var point = codeReview.TranslatePoint(new Point(4, 4), window)!.Value;
            window.MouseDown(point, MouseButton.Right);
            window.MouseUp(point, MouseButton.Right);
            await WaitForAsync(() => Chat(window).Contains("Включен режим мультишотов"));
            Assert.Contains("Включен режим мультишотов в одном запросе", Chat(window));

            // A clipboard text shot is not queued: the multishot guard takes only screen images, and nothing is sent.
            await window.Clipboard!.SetTextAsync("def add(a, b): return a + b");
            Click(window.FindControl<Button>("PasteFromClipboardButton")!);
            await WaitForAsync(() => Chat(window).Contains("только изображения"));
            Assert.Contains("В режиме мультишотов можно добавлять только изображения.", Chat(window));
            // Text shots produce answers containing this text, so its absence shows that nothing
            // was sent.
            Assert.DoesNotContain("Text of the shot", Chat(window));
        }
        finally
        {
            window.Close();
            restore();
        }
    }

    [AvaloniaFact]
    public async Task QuestionsCount_CountsTheAskedQuestionsAndClearingTheChatResetsIt()
    {
        await using var backend = await Backend.StartAsync();
        await SignInWithShotsAsync(backend, "count@test.dev");
        var (window, restore) = Open(_ => { });
        try
        {
            var label = window.FindControl<TextBlock>("ShotLabelText")!;
            // The count is the process's (AppState): an earlier test's questions are cleared first.
            Click(window.FindControl<Button>("ClearChatButton")!);
            for (var asked = 1; asked <= 2; asked++)
            {
                window.FindControl<TextBox>("QuestionInputTextBox")!.Text = $"What is lock number {asked}?";
                Click(window.FindControl<Button>("PrimaryActionButton")!);
                // The label ends with the count, " 1" after the first question and " 2" after the
                // second.
                await UntilAsync(() => label.Text!.EndsWith($" {asked}") && !AppState.AnswerProcessor!.IsProcessing);
            }

            Click(window.FindControl<Button>("ClearChatButton")!);
            // Clearing the chat sets the count back to zero.
            Assert.EndsWith(" 0", label.Text);
        }
        finally
        {
            window.Close();
            restore();
        }
    }

    [AvaloniaFact]
    public async Task Multishot_GetAnswerSendsTheQueuedShotsAsOneScreenshotRequest()
    {
        await using var backend = await Backend.StartAsync();
        await SignInWithShotsAsync(backend, "batch@test.dev");
        var (window, restore) = Open(_ => { });
        try
        {
            await window.LoadAccountStatusAsync();
            var screenshot = window.FindControl<Button>("ScreenshotButton")!;
            var point = screenshot.TranslatePoint(new Point(4, 4), window)!.Value;
            window.MouseDown(point, MouseButton.Right);
            window.MouseUp(point, MouseButton.Right);
            await WaitForAsync(() => Chat(window).Contains("Включен режим мультишотов"));
            // Screen capture is Windows-only: the captured image is put in the queue as the capture does.
            var service = AppState.ScreenShotService!;
            // Builds the service's private PendingShotItem by reflection and adds it to the
            // private _pendingShots list, as a capture would.
            var itemType = typeof(ScreenShotService).GetNestedType("PendingShotItem", System.Reflection.BindingFlags.NonPublic)!;
            var item = Activator.CreateInstance(itemType)!;
            itemType.GetProperty("ImageBytes")!.SetValue(item, Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
            ((System.Collections.IList)typeof(ScreenShotService).GetField("_pendingShots", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .GetValue(service)!).Add(item);
            // One queued image is enough for a pending multishot request.
            Assert.True(service.HasPendingMultiShotRequest);

            Click(window.FindControl<Button>("PrimaryActionButton")!);
            // The queued shots go out as one screenshot request, and sending them also turns
            // multishot mode off.
            await WaitForAsync(() => Chat(window).Contains("Screenshots: 1 image(s)"), 100);
            Assert.Contains("Screenshots: 1 image(s)", Chat(window));
            Assert.False(service.IsMultiShotModeEnabled);
        }
        finally
        {
            window.Close();
            restore();
        }
    }

    [AvaloniaFact]
    public void WindowButtons_RestoreFillsTheWorkingAreaAndBackCloseClosesAndTopmostFollowsItsSetting()
    {
        var (window, restore) = Open(config => config.SetBool("IsTopMost", false));
        try
        {
            Assert.False(window.Topmost);
            // The size before restoring, which the second click must bring back.
            var size = window.Bounds.Size;
            var screen = window.Screens.Primary!;
            var restoreButton = window.FindControl<Button>("RestoreButton")!;

            Click(restoreButton);
            // The working area is in pixels and the window size is in device-independent units: at
            // scaling 1.5, 1920 px gives 1280.
            Assert.Equal(screen.WorkingArea.Width / screen.Scaling, window.Width);
            Assert.Equal(screen.WorkingArea.Height / screen.Scaling, window.Height);
            Click(restoreButton);
            Assert.Equal(size.Width, window.Width);
            Assert.Equal(size.Height, window.Height);

            var closed = false;
            window.Closed += (_, _) => closed = true;
            // The assertion right after the click shows that the window has closed by the time
            // Click returns.
            Click(window.FindControl<Button>("CloseButton")!);
            Assert.True(closed);
        }
        finally
        {
            window.Close();
            restore();
        }

        (window, restore) = Open(config => config.SetBool("IsTopMost", true));
        // A second window opened with the setting on starts topmost.
        Assert.True(window.Topmost);
        window.Close();
        restore();
    }

    [AvaloniaFact]
    public async Task WindowBounds_AMovedAndResizedWindowOpensThereNextTime()
    {
        var (window, restore) = Open(_ => { });
        try
        {
            window.Position = new PixelPoint(120, 80);
            window.Width = 700;
            // Polls the config file until both the left edge and the width have been saved, since
            // saving follows the move.
            bool Saved() => JsonConfigStore.Load() is var saved && saved.GetDouble("WindowLeft", -1) == 120 && saved.GetDouble("WindowWidth", 0) == 700;
            await UntilAsync(Saved);
            window.Close();

            // A new window built without reloading the config must take the saved position and
            // width.
            window = new MainWindow();
            window.Show();
            Assert.Equal(new PixelPoint(120, 80), window.Position);
            Assert.Equal(700, window.Width);
        }
        finally
        {
            window.Close();
            restore();
        }
    }

    [AvaloniaFact]
    public async Task HoverShot_RestingOnThePasteButtonSendsTheClipboardShotOnceOnlyWhenItIsOn()
    {
        await using var backend = await Backend.StartAsync();
        await SignInWithShotsAsync(backend, "hover@test.dev");
        // Runs once with hover shots off and once with them on, each in its own window.
        foreach (var enabled in new[] { false, true })
        {
            var (window, restore) = Open(config => config.SetBool("HoverShotEnabled", enabled));
            try
            {
                await window.LoadAccountStatusAsync();
                await window.Clipboard!.SetTextAsync("SELECT 1 FROM dual");
                var paste = window.FindControl<Button>("PasteFromClipboardButton")!;
                // Rests the pointer on the middle of the paste button, converted to window
                // coordinates.
                window.MouseMove(paste.TranslatePoint(new Point(paste.Bounds.Width / 2, paste.Bounds.Height / 2), window)!.Value);
                await WaitForAsync(() => Chat(window).Contains("Text of the shot"));
                // The shot disables the button and enables it again under the resting pointer: still one shot.
                await WaitForAsync(() => { AvaloniaHeadlessPlatform.ForceRenderTimerTick(); return false; }, enabled ? 45 : 0);
                // Counts occurrences of the shot's answer: one with the setting on, none with it
                // off.
                Assert.Equal(enabled ? 1 : 0, System.Text.RegularExpressions.Regex.Count(Chat(window), "Text of the shot"));
            }
            finally
            {
                window.Close();
                restore();
            }
        }
    }

    [AvaloniaFact]
    public void AnswerModePopup_OpensFromTheHeaderSwitchesTheModeAndAClickOnTheHeaderClosesIt()
    {
        var (window, restore) = Open(config => config.SetString("RecognizeMode", nameof(RecognizeMode.MANUAL)));
        try
        {
            var header = window.FindControl<Button>("AnswerModeHeaderButton")!;
            var popup = window.FindControl<global::Avalonia.Controls.Primitives.Popup>("AnswerModePopup")!;
            Click(header);
            Assert.True(popup.IsOpen);

            // Starting from MANUAL, the popup's button switches to AUTO; ReloadRuntimeConfig
            // returns the config read anew.
            Click(window.FindControl<Button>("SpeakerRequestModePopupButton")!);
            Assert.Equal(RecognizeMode.AUTO, AppState.ReloadRuntimeConfig(true).RecognizeMode);

            // The press on the header while the popup is open closes it; the click does not reopen it.
            var point = header.TranslatePoint(new Point(3, 3), window)!.Value;
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
            // Runs the dispatcher's queued work so the close has taken effect before it is
            // checked.
            Dispatcher.UIThread.RunJobs();
            Assert.False(popup.IsOpen);
        }
        finally
        {
            window.Close();
            restore();
        }
    }

    [AvaloniaFact]
    public async Task HelpButton_AfterConfirmingHandsTheInstructionsPageToTheOpener()
    {
        await using var backend = await Backend.StartAsync();
        // The test's opener lives in bin and writes each address it is handed into the opened
        // file.
        var (bin, opened) = TestUi.RecordingOpener();
        var path = Environment.GetEnvironmentVariable("PATH");
        var (window, restore) = Open(_ => { });
        try
        {
            // Prepends bin with the Unix separator so the app finds the recording opener first;
            // the finally block puts the old PATH back.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            Click(window.FindControl<Button>("HelpButton")!);
            await WaitForAsync(() => window.OwnedWindows.OfType<MessageDialogWindow>().Any());
            // Help asks for confirmation first; OK on its single dialog hands the page over.
            Click(Assert.Single(window.OwnedWindows.OfType<MessageDialogWindow>()).FindControl<Button>("OkButton")!);
            await WaitForAsync(() => File.Exists(opened) && File.ReadAllText(opened).Trim().Length > 0);

            // The page address is under the backend's own URL.
            Assert.StartsWith(backend.Url + "/instructions", File.ReadAllText(opened).Trim());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            window.Close();
            restore();
        }
    }

    [AvaloniaFact]
    public async Task CpuBadge_ShowsItsReadingWhenItsSettingIsOn()
    {
        var (window, restore) = Open(config => config.SetBool("ShowCpuUsage", true));
        try
        {
            Assert.True(window.FindControl<Border>("CpuUsagePanel")!.IsVisible);
            // A wait that never succeeds, leaving time for several readings before the text is
            // checked.
            await WaitForAsync(() => false, 15);
            // Processor times are read from Windows only; elsewhere the badge keeps the code's unknown reading.
            Assert.Equal("--%", window.FindControl<TextBlock>("CpuUsageText")!.Text);
        }
        finally
        {
            window.Close();
            restore();
        }

        (window, restore) = Open(config => config.SetBool("ShowCpuUsage", false));
        // With the setting off, the badge's panel is hidden.
        Assert.False(window.FindControl<Border>("CpuUsagePanel")!.IsVisible);
        window.Close();
        restore();
    }

    [AvaloniaFact]
    public async Task RecordingCounter_RunsInTheHeadersRecordingPanelAndGoesWithItWhenTheSessionStops()
    {
        await using var backend = await Backend.StartAsync();
        await backend.GrantAsync((await Backend.SignUpAsync("counter@test.dev")).UserId!);
        // A silent second on the speaker, enough for a session to run.
        ListeningAnswerTests.UseAudioDevices(toneSamples: 0, totalSamples: 16000);
        var (window, restore) = Open(config =>
        {
            // Done inside the callback, so the device folder set above decides the devices.
            TestEnvironment.ForgetAudioDevices(config);
            config.SetString("SttModel", nameof(SttModel.MULTI_LANG));
            config.SetString("AudioSourceType", nameof(AudioSourceType.SPEAKER));
        });
        try
        {
            var panel = window.FindControl<Border>("RecordingStatusPanel")!;
            var counter = window.FindControl<TextBlock>("RecordingSecondsTextBlock")!;
            Click(window.FindControl<Button>("ToggleStartButton")!);
            // The counter counts the seconds (the stop waits past the start button's one-second debounce); a late
            // tick may go from 00:00 straight to 00:02.
            await UntilAsync(() => AppState.SessionInProgress && panel.IsVisible && System.Text.RegularExpressions.Regex.IsMatch(counter.Text ?? "", @"00:(0[1-9]|[1-5]\d)$"));
            // The panel shown while recording holds the counter (not an empty box beside it).
            Assert.Contains(counter.Text!, TextOf(panel));

            await ListeningAnswerTests.StopSessionAsync(window);
            await UntilAsync(() => !panel.IsVisible);
            // The counter sits inside the hidden panel, so it is no longer effectively visible.
            Assert.False(counter.IsEffectivelyVisible);
        }
        finally
        {
            window.Close();
            Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", null);
            restore();
        }
    }
}
