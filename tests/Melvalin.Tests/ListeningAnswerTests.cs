/*
 * Drives the main window headlessly to check the listening-and-answer path against a backend
 * started in each test. Recognized finals are either fed straight into the window's chat handler
 * or produced from WAV files in a folder named by MELVALIN_AUDIO_DEVICES. The tests then check the
 * streamed answers, the translations and the sessions saved to local history. The config file,
 * AppState and environment variables are shared by the whole process, so tests keep the config
 * with TestUi.KeepConfig and clear the device variable when they end. OpenMainWindow writes the
 * settings before the window is built, so the window reads them at start; StopSessionAsync and
 * UseAudioDevices are shared with other test classes.
 */
using System.Net.Http.Json;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using NAudio.Wave;
using Xunit;

using static Melvalin.Tests.TestUi;

namespace Melvalin.Tests;

/// <summary>
/// Every test builds a fresh MainWindow over the shared config and closes it before restoring that
/// config.
/// </summary>
public sealed class ListeningAnswerTests
{
    /// <summary>
    /// The backend's answers carry this text, so its presence in the chat marks an answer, and
    /// splitting the chat on it counts answers: two pieces mean one answer.
    /// </summary>
    private const string AnswerMark = "Answer of the backend stand-in";

    /// <summary>
    /// Signs up and grants the new user a balance through the backend; starting a session without
    /// one is refused, as Start_WithoutPaidBalanceIsRefusedWithTheCodesMessage shows.
    /// </summary>
    private static async Task<string> SignInWithBalanceAsync(Backend backend, string email)
    {
        var userId = (await Backend.SignUpAsync(email)).UserId!;
        await backend.GrantAsync(userId);
        return userId;
    }

    /// <summary>
    /// TestEnvironment.ForgetAudioDevices runs before the given pairs are written, so a pair can
    /// still set a device. The settings are saved and the runtime config reloaded before the window
    /// is constructed, which is what lets the window start with them.
    /// </summary>
    private static MainWindow OpenMainWindow(params (string Key, string Value)[] settings)
    {
        var config = JsonConfigStore.Load();
        TestEnvironment.ForgetAudioDevices(config);
        foreach (var (key, value) in settings)
            config.SetString(key, value);
        config.Save();
        AppState.ReloadRuntimeConfig(true);
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// Reads the window's private chat handler by reflection so that tests can push recognition
    /// results past the audio path; if the field is missing, GetValue on the null FieldInfo throws.
    /// </summary>
    private static AvaloniaChatMessageHandler ChatOf(MainWindow window) => (AvaloniaChatMessageHandler)typeof(MainWindow)
        .GetField("_chatMessageHandler", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;

    /// <summary>Stops the session; the stop goes on after SessionInProgress drops (recognizer, saved session), so its end is waited for.</summary>
    internal static async Task StopSessionAsync(MainWindow window)
    {
        Click(window.FindControl<Button>("ToggleStartButton")!);
        // All three flags must settle, because a session that has left SessionInProgress can still
        // be writing its history or finishing an answer.
        await WaitForAsync(() => !AppState.SessionInProgress && !AppState.SessionHistoryFinalizing && !AppState.AnswerProcessor!.IsProcessing, 100);
    }

    /// <summary>A WAV folder as the audio devices: the speaker's tone, then silence; a silent microphone.</summary>
    internal static void UseAudioDevices(int toneSamples, int totalSamples)
    {
        // A new temporary folder per call, so files left by one test never mix with another's.
        var devices = Directory.CreateTempSubdirectory("melvalin-devices").FullName;
        foreach (var (name, amplitude) in new[] { ("speaker-1.wav", 8000), ("mic-1.wav", 0) })
        {
            // Each file is 16 kHz, 16-bit mono. WriteSample takes floats, so dividing by 32768
            // maps a 16-bit amplitude: 8000 peaks near 0.244, and sin(n*0.2) is about 509 Hz at
            // this rate. The microphone's amplitude 0 keeps it silent throughout.
            using var writer = new WaveFileWriter(Path.Combine(devices, name), new WaveFormat(16000, 16, 1));
            for (var n = 0; n < totalSamples; n++)
                writer.WriteSample(n < toneSamples ? (float)(amplitude * Math.Sin(n * 0.2) / 32768) : 0f);
        }
        // The variable stays set after this returns; callers clear it in their finally blocks.
        Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", devices);
    }

    [AvaloniaFact]
    public async Task AutoMode_AnswersTheInterviewersQuestionAndManualModeChosenInThePopupWaitsForTheButton()
    {
        await using var backend = await Backend.StartAsync();
        await SignInWithBalanceAsync(backend, "auto@test.dev");
        var restore = TestUi.KeepConfig();
        // AUTO answers without the button; FROM_TOP sets the chat's display direction.
        var window = OpenMainWindow(("RecognizeMode", nameof(RecognizeMode.AUTO)), ("SttModel", nameof(SttModel.MULTI_LANG_STREAM)), ("ChatDisplayDirection", "FROM_TOP"));
        var chat = ChatOf(window);

        // A speaker final sent directly, as the recognizer would deliver it.
        chat.HandleSpeechRecognizeFinal(new SpeechRecognizeResultMessage { Source = AudioSourceType.SPEAKER, Type = "final", Alternatives = ["What is a mutex?"] });
        // The answer streams to its end (its code block comes last) before the remark is heard.
        await WaitForAsync(() => Chat(window).Contains("4 mutex") && !AppState.AnswerProcessor!.IsProcessing, 200);
        Assert.True(Chat(window).Contains(AnswerMark), Chat(window));
        // A remark that is no question gets no answer, and the last answer stays shown.
        chat.HandleSpeechRecognizeFinal(new SpeechRecognizeResultMessage { Source = AudioSourceType.SPEAKER, Type = "final", Alternatives = ["Thanks, good."] });
        await WaitForAsync(() => !AppState.AnswerProcessor!.IsProcessing && Chat(window, shownOnly: true).Contains("Thanks"));
        // The pause gives a late answer time to appear and displace the last one before the check.
        await Task.Delay(500);
        Assert.Contains(AnswerMark, Chat(window, shownOnly: true));

        // MANUAL chosen in the header's popup after a session start, which reads the settings anew
        // (RecognizeService.StartAsync), reaches the chat: the next question waits for the button.
        AppState.ReloadRuntimeConfig(true);
        Click(window.FindControl<Button>("SpeakerRequestModePopupButton")!);
        Assert.Equal(RecognizeMode.MANUAL, AppState.RuntimeConfig!.RecognizeMode);
        // Counts the pieces of the chat split on the answer mark; one answer more would add one
        // piece.
        var answers = Chat(window).Split(AnswerMark).Length;
        chat.HandleSpeechRecognizeFinal(new SpeechRecognizeResultMessage { Source = AudioSourceType.SPEAKER, Type = "final", Alternatives = ["What is a deadlock?"] });
        await WaitForAsync(() => Chat(window).Contains("deadlock"), 200);
        // Leaves time for an answer that MANUAL mode should hold back.
        await Task.Delay(1500);
        Assert.Equal(answers, Chat(window).Split(AnswerMark).Length);
        window.Close();
        restore();
    }

    [AvaloniaFact]
    public async Task AutoMode_AnswersAQuestionSpokenInTheSpeakerWavFromTheStart()
    {
        await using var backend = await Backend.StartAsync();
        await SignInWithBalanceAsync(backend, "spoken@test.dev");
        var devices = Directory.CreateTempSubdirectory("melvalin-devices").FullName;
        // espeak-ng must be on the PATH. WaitForExit makes sure the WAV is fully written before
        // the app reads the folder.
        System.Diagnostics.Process.Start("espeak-ng", ["-v", "en-us", "-s", "120", "-w", Path.Combine(devices, "speaker-1.wav"), "Why do you want this job"])!.WaitForExit();
        Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", devices);
        var restore = TestUi.KeepConfig();
        try
        {
            var window = OpenMainWindow(("RecognizeMode", nameof(RecognizeMode.AUTO)), ("AudioSourceType", nameof(AudioSourceType.SPEAKER)));
            Click(window.FindControl<Button>("ToggleStartButton")!);
            // Clicking start has the recognizer read the spoken file, and AUTO mode answers it
            // without a button.
            await WaitForAsync(() => Chat(window).Contains(AnswerMark), 300);
            // The phrase's words, heard by the recognizer, are the question the answer restates.
            Assert.True(Chat(window).Contains("why do you want"), Chat(window));
            await StopSessionAsync(window);
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", null);
            restore();
        }
    }

    [AvaloniaFact]
    public async Task SpeakerFinals_ARepeatOfTheLastIsDroppedAndOneThatGoesOnIsKept()
    {
        var restore = TestUi.KeepConfig();
        var window = OpenMainWindow(("RecognizeMode", nameof(RecognizeMode.MANUAL)));
        var chat = ChatOf(window);
        // Collects the contents of the user-side messages among the last 20 in history, in order.
        List<string> Phrases() => chat.GetLastChatHistory(20).Where(message => message.Role.IsUserSide()).Select(message => message.Content).ToList();

        // A final that repeats the last one and goes on is new text; the same final again, whole or in part, is not.
        foreach (var text in new[] { "Tell me about threads.", "Tell me about threads. And processes?", "Tell me about threads. And processes?", "Tell me about threads.", "Thanks." })
            chat.HandleSpeechRecognizeFinal(new SpeechRecognizeResultMessage { Source = AudioSourceType.SPEAKER, Type = "final", Alternatives = [text] });
        // Waiting for the last final means every earlier one has been handled. The trace runs: the
        // first is kept, the second extends it and is kept, the third equals the last and is
        // dropped, the fourth is a prefix of the last and is dropped, and the fifth is new.
        await WaitForAsync(() => Phrases().Contains("Thanks."));
        Assert.Equal(["Tell me about threads.", "Tell me about threads. And processes?", "Thanks."], Phrases());
        window.Close();
        restore();
    }

    [AvaloniaFact]
    public async Task TemplateTranslatingRecognizedText_ShowsEachPhrasesTranslationInTheChat()
    {
        await using var backend = await Backend.StartAsync();
        // No grant is made here: translating recognized phrases goes ahead without a balance.
        await Backend.SignUpAsync("translate@test.dev");
        var restore = TestUi.KeepConfig();
        try
        {
            var config = JsonConfigStore.Load();
            // A single template whose phrase translation language is set; index 0 below selects
            // it.
            config.SetList("Templates", new[] { new TemplateModel { Name = "Interview", RecognizedPhrasesTranslationLanguage = "Русский" } });
            config.Save();
            var window = OpenMainWindow(("SelectedAssistantTemplateIndex", "0"), ("RecognizeMode", nameof(RecognizeMode.MANUAL)));
            var chat = ChatOf(window);

            // A phrase that comes without the recognizer's own translation (no segment id) is translated by the backend.
            chat.HandleSpeechRecognizeFinal(new SpeechRecognizeResultMessage { Source = AudioSourceType.SPEAKER, Type = "final", Alternatives = ["What is a mutex?"] });
            // The translated line shows the target language in parentheses before the translated
            // text.
            await WaitForAsync(() => Chat(window).Contains("(Русский) What is a mutex?"), 100);
            Assert.True(Chat(window).Contains("(Русский) What is a mutex?"), Chat(window));
            window.Close();
        }
        finally
        {
            // The unsynchronized template would be refused by the answers of later tests.
            restore();
        }
    }

    [AvaloniaFact]
    public async Task TypedQuestion_ItsAnswerIsKeptInTheSavedSession()
    {
        await using var backend = await Backend.StartAsync();
        await Backend.SignUpAsync("kept@test.dev");
        var restore = TestUi.KeepConfig();
        var window = OpenMainWindow();
        // A typed question goes through the same answer path as a recognized one.
        window.FindControl<TextBox>("QuestionInputTextBox")!.Text = "What is a spinlock?";
        Click(window.FindControl<Button>("PrimaryActionButton")!);
        await WaitForAsync(() => Chat(window).Contains(AnswerMark) && !AppState.AnswerProcessor!.IsProcessing, 200);

        // The session is saved after the answer ends, so the saved files are read until they hold it.
        bool Saved() => SessionHistoryReader.ReadAsync(LocalSessionHistoryStore.FindFiles()).GetAwaiter().GetResult().Sessions
            .SelectMany(s => s.Session.Entries).Any(entry => entry.Speaker == SessionHistorySpeaker.Ai && entry.Text!.Contains("What is a spinlock?"));
        // UntilAsync polls Saved, which blocks on each read of the saved files and looks for an Ai
        // entry restating the question.
        await UntilAsync(Saved);
        window.Close();
        restore();
    }

    [AvaloniaFact]
    public async Task OneSourceSession_KeepsEachFinishedPhraseWhole()
    {
        await using var backend = await Backend.StartAsync();
        await SignInWithBalanceAsync(backend, "onesource@test.dev");
        // Each device says one phrase of two stretches of sound: 0.4 s, a 0.3 s pause, 0.4 s.
        var devices = Directory.CreateTempSubdirectory("melvalin-devices").FullName;
        foreach (var name in new[] { "speaker-1.wav", "mic-1.wav" })
        {
            using var writer = new WaveFileWriter(Path.Combine(devices, name), new WaveFormat(16000, 16, 1));
            // 48000 samples make 3 s. The tone fills samples 0–6399 (0.4 s), silence fills
            // 6400–11199 (4800 samples, 0.3 s), the tone fills 11200–17599 (0.4 s), and silence
            // runs to the end.
            for (var n = 0; n < 16000 * 3; n++)
                writer.WriteSample(n < 6400 || n >= 11200 && n < 17600 ? (float)(8000 * Math.Sin(n * 0.2) / 32768) : 0f);
        }
        Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", devices);
        var restore = TestUi.KeepConfig();
        try
        {
            // The same check runs once per source, each in its own window and session.
            foreach (var source in new[] { AudioSourceType.SPEAKER, AudioSourceType.MICROPHONE })
            {
                var window = OpenMainWindow(("RecognizeMode", nameof(RecognizeMode.MANUAL)), ("AudioSourceType", source.ToString()));
                var chat = ChatOf(window);
                List<ChatHistoryMessage> Phrases() => chat.GetLastChatHistory(20).Where(message => message.Role.IsUserSide()).ToList();
                Click(window.FindControl<Button>("ToggleStartButton")!);
                // Waits for a two-word phrase; Assert.Single then also rules out a second phrase
                // made from one of the stretches.
                await WaitForAsync(() => Phrases().Any(phrase => phrase.Content.Split(' ').Length == 2), 100);
                // The phrase is kept once, with both of its words.
                Assert.Equal(2, Assert.Single(Phrases()).Content.Split(' ').Length);
                await StopSessionAsync(window);
                window.Close();
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", null);
            restore();
        }
    }

    [AvaloniaTheory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ClosingTheWindowDuringASession_StopsTheSessionAndSavesItBeforeTheWindowCloses(bool stoppedFirst)
    {
        await using var backend = await Backend.StartAsync();
        await SignInWithBalanceAsync(backend, "close@test.dev");
        // 9600 samples of tone are 0.6 s within 3 s, giving one phrase.
        UseAudioDevices(toneSamples: 9600, totalSamples: 16000 * 3);
        var restore = TestUi.KeepConfig();
        try
        {
            var window = OpenMainWindow(("RecognizeMode", nameof(RecognizeMode.MANUAL)), ("AudioSourceType", nameof(AudioSourceType.SPEAKER)));
            Click(window.FindControl<Button>("ToggleStartButton")!);
            // A user-side message shows the session has heard its phrase before the window is
            // closed.
            await WaitForAsync(() => ChatOf(window).GetLastChatHistory(20).Any(message => message.Role.IsUserSide()), 100);
            // Formats the start the way the history store writes it, so this session's saved
            // record can be found by its Start value.
            var start = LocalSessionHistoryStore.FormatTimestamp(AppState.SessionStartedAt);
            bool? closedSaved = null;
            // Reads the saved files at the moment Closed fires, so the result tells whether the
            // save had finished before the window closed.
            window.Closed += (_, _) => closedSaved = SessionHistoryReader.ReadAsync(LocalSessionHistoryStore.FindFiles()).GetAwaiter().GetResult()
                .Sessions.Any(saved => saved.Session.Start == start);

            // The close stops the session, or waits for the user's stop, which saves it with its
            // phrase; the window closes only then.
            if (stoppedFirst)
                Click(window.FindControl<Button>("ToggleStartButton")!);
            window.Close();
            // closedSaved stays null until Closed has run.
            await UntilAsync(() => closedSaved != null);
            Assert.True(closedSaved);
            Assert.False(AppState.SessionInProgress);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", null);
            restore();
        }
    }

    [AvaloniaFact]
    public async Task RecognizeNow_OnTheMultiLanguageModelEndsThePhraseAndAnswersIt()
    {
        await using var backend = await Backend.StartAsync();
        await SignInWithBalanceAsync(backend, "now@test.dev");
        // The speaker talks without a pause for 20 s, so only "recognize now" ends the phrase.
        UseAudioDevices(toneSamples: 16000 * 20, totalSamples: 16000 * 20);
        var restore = TestUi.KeepConfig();
        try
        {
            var window = OpenMainWindow(("RecognizeMode", nameof(RecognizeMode.MANUAL)), ("SttModel", nameof(SttModel.MULTI_LANG)),
                ("AudioSourceType", nameof(AudioSourceType.SPEAKER_AND_MICROPHONE)));
            Click(window.FindControl<Button>("ToggleStartButton")!);
            // Partial text reaches the chat, but MANUAL mode gives no answer yet.
            await WaitForAsync(() => Chat(window).Contains("sound-"), 200);
            Assert.DoesNotContain(AnswerMark, Chat(window));

            // The primary action button, pressed while this session runs, is what ends the phrase.
            Click(window.FindControl<Button>("PrimaryActionButton")!);
            await WaitForAsync(() => Chat(window).Contains(AnswerMark), 200);
            Assert.True(Chat(window).Contains(AnswerMark), Chat(window));
            await StopSessionAsync(window);
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", null);
            restore();
        }
    }

    [AvaloniaFact]
    public async Task ManualMultiLanguageRecording_IsRecognizedWhenStoppedAndAnswered()
    {
        await using var backend = await Backend.StartAsync();
        await SignInWithBalanceAsync(backend, "manual@test.dev");
        UseAudioDevices(toneSamples: 9600, totalSamples: 16000 * 3);
        var restore = TestUi.KeepConfig();
        try
        {
            var window = OpenMainWindow(("RecognizeMode", nameof(RecognizeMode.MANUAL)), ("SttModel", nameof(SttModel.MULTI_LANG)),
                ("MULTILANG_MODEL_MODE", nameof(MultilLangModelMode.MANUAL)), ("AudioSourceType", nameof(AudioSourceType.SPEAKER)));
            Click(window.FindControl<Button>("ToggleStartButton")!);
            await WaitForAsync(() => AppState.SessionInProgress, 100);
            // Records for 1.5 s, during which nothing may reach the chat.
            await Task.Delay(1500);
            // Nothing is sent while recording; stopping uploads the clip, whose tone the recognizer hears as "oh".
            Assert.Equal("", Chat(window).Trim());

            // The second click stops the recording and triggers its recognition.
            Click(window.FindControl<Button>("ToggleStartButton")!);
            await WaitForAsync(() => Chat(window).Contains(AnswerMark), 200);
            Assert.StartsWith("oh ", Chat(window));
            Assert.True(Chat(window).Contains(AnswerMark), Chat(window));
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", null);
            restore();
        }
    }

    [AvaloniaFact]
    public async Task Start_WithoutPaidBalanceIsRefusedWithTheCodesMessage()
    {
        await using var backend = await Backend.StartAsync();
        await Backend.SignUpAsync("unpaid@test.dev");
        var window = OpenMainWindow();
        Click(window.FindControl<Button>("ToggleStartButton")!);
        // The expected text is read through the same translation key as the UI, so it follows
        // whichever language is set.
        var refused = ChatWindow.Localization.TranslationManager.GetUiTranslation("session_start_zero_balance");
        await WaitForAsync(() => Chat(window).Contains(refused), 100);

        Assert.Contains(refused, Chat(window));
        Assert.False(AppState.SessionInProgress);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AudioSettings_ListTheDevicesOfTheWavFolderAndOkSavesTheChosenMicrophone()
    {
        // A tone of 0 samples gives 0.1 s of silence per device; the file copied below adds a
        // second microphone.
        UseAudioDevices(toneSamples: 0, totalSamples: 1600);
        var devices = Environment.GetEnvironmentVariable("MELVALIN_AUDIO_DEVICES")!;
        File.Copy(Path.Combine(devices, "mic-1.wav"), Path.Combine(devices, "mic-2.wav"));
        var restore = TestUi.KeepConfig();
        try
        {
            var settings = new SettingsWindow();
            settings.Show();
            // The Audio page is reached through the navigation button tagged "Audio".
            var audio = settings.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Single(button => button.Tag is "Audio");
            Click(audio);
            var combos = settings.FindControl<ContentControl>("ContentHost")!.GetVisualDescendants().OfType<ComboBox>().ToList();
            string Items(ComboBox combo) => string.Join(" ", combo.Items.Select(item => item?.ToString()));
            // The combo boxes are told apart by the device names in their items, and each must
            // match exactly one.
            var speakers = Assert.Single(combos, combo => Items(combo).Contains("speaker-1"));
            var microphones = Assert.Single(combos, combo => Items(combo).Contains("mic-1"));
            Assert.DoesNotContain("mic-", Items(speakers));
            Assert.Equal(2, microphones.ItemCount);

            // Picks the second microphone, which the saved setting below must name as mic-2.
            microphones.SelectedIndex = 1;
            Click(settings.FindControl<Button>("OkButton")!);
            // Result becomes non-null once OK has been handled, and the config file is read only
            // after that.
            await UntilAsync(() => settings.Result is not null);
            Assert.Contains("mic-2", JsonConfigStore.Load().GetString("MicrophoneSourceName"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", null);
            restore();
        }
    }

    [AvaloniaFact]
    public async Task StartupDeviceCheck_WarnsInTheChatOnlyWhenADeviceIsMissing()
    {
        // Opened before this test sets any device folder, so a missing device is expected.
        var window = OpenMainWindow(("AudioSourceType", nameof(AudioSourceType.SPEAKER_AND_MICROPHONE)));
        // Read in the language the window took from the settings.
        var warning = ChatWindow.Localization.TranslationManager.GetUiTranslation("error_voice_recognition");
        await WaitForAsync(() => Chat(window).Contains(warning));
        Assert.Contains(warning, Chat(window));
        window.Close();

        UseAudioDevices(toneSamples: 0, totalSamples: 1600);
        var restore = TestUi.KeepConfig();
        try
        {
            // No device chosen yet: the first of each direction is taken.
            window = OpenMainWindow();
            // Gives the startup device check time to post a warning, if it would post one.
            await Task.Delay(1500);
            Assert.DoesNotContain(warning, Chat(window));
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", null);
            restore();
        }
    }
}
