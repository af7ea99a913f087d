using System.Net.Http.Json;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using NAudio.Wave;
using Xunit;

namespace Melvalin.Tests;

public sealed class ListeningAnswerTests
{
    private const string AnswerMark = "Answer of the backend stand-in";

    private static async Task<string> SignInWithBalanceAsync(Backend backend, string email)
    {
        var registered = await new AuthApiService().RegisterAsync(email, "secret1", "secret1");
        UserInfoStore.SaveUserInfo(new UserInfo { UserId = registered.UserId, Email = email, Token = registered.Token });
        AppState.UserId = registered.UserId;
        (await backend.Http.PostAsJsonAsync($"{backend.Url}/test/billing/{registered.UserId}",
            new { subscriptionType = "COMPLEX", days = 30, balanceSeconds = 600 })).EnsureSuccessStatusCode();
        return registered.UserId;
    }

    private static readonly string[] SettingKeys = ["RecognizeMode", "SttModel", "AudioSourceType"];

    /// <summary>The answer settings as they were before a test, put back when it ends.</summary>
    private static Action KeepSettings()
    {
        var config = JsonConfigStore.Load();
        var before = SettingKeys.Select(key => (key, config.GetString(key, ""))).ToList();
        return () =>
        {
            var after = JsonConfigStore.Load();
            foreach (var (key, value) in before)
                after.SetString(key, value);
            after.Save();
            AppState.ReloadRuntimeConfig(true);
        };
    }

    private static MainWindow OpenMainWindow(params (string Key, string Value)[] settings)
    {
        var config = JsonConfigStore.Load();
        foreach (var (key, value) in settings)
            config.SetString(key, value);
        config.Save();
        AppState.ReloadRuntimeConfig(true);
        var window = new MainWindow();
        window.Show();
        return window;
    }

    private static string Chat(MainWindow window) => string.Join(" ", window.FindControl<StackPanel>("MessagesPanel")!
        .GetVisualDescendants().OfType<TextBlock>()
        .Select(block => block.Text ?? string.Concat(block.Inlines?.OfType<global::Avalonia.Controls.Documents.Run>().Select(run => run.Text) ?? [])));

    private static async Task WaitForAsync(Func<bool> condition, int tries = 100)
    {
        for (var waited = 0; waited < tries && !condition(); waited++)
            await Task.Delay(200);
    }

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task AutoMode_AnswersTheInterviewersQuestionAndManualModeWaitsForTheButton()
    {
        await using var backend = await Backend.StartAsync();
        await SignInWithBalanceAsync(backend, "auto@test.dev");
        var restore = KeepSettings();
        var window = OpenMainWindow(("RecognizeMode", nameof(RecognizeMode.AUTO)), ("SttModel", nameof(SttModel.MULTI_LANG_STREAM)));
        var chat = (AvaloniaChatMessageHandler)typeof(MainWindow)
            .GetField("_chatMessageHandler", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;

        chat.HandleSpeechRecognizeFinal(new SpeechRecognizeResultMessage { Source = AudioSourceType.SPEAKER, Type = "final", Alternatives = ["What is a mutex?"] });
        await WaitForAsync(() => Chat(window).Contains(AnswerMark));
        Assert.True(Chat(window).Contains(AnswerMark), Chat(window));
        window.Close();

        window = OpenMainWindow(("RecognizeMode", nameof(RecognizeMode.MANUAL)));
        chat = (AvaloniaChatMessageHandler)typeof(MainWindow)
            .GetField("_chatMessageHandler", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(window)!;
        chat.HandleSpeechRecognizeFinal(new SpeechRecognizeResultMessage { Source = AudioSourceType.SPEAKER, Type = "final", Alternatives = ["What is a deadlock?"] });
        await WaitForAsync(() => Chat(window).Contains("deadlock"));
        await Task.Delay(1500);
        Assert.DoesNotContain(AnswerMark, Chat(window));
        window.Close();
        restore();
    }

    [AvaloniaFact]
    public async Task RecognizeNow_OnTheMultiLanguageModelEndsThePhraseAndAnswersIt()
    {
        await using var backend = await Backend.StartAsync();
        await SignInWithBalanceAsync(backend, "now@test.dev");
        var devices = Directory.CreateTempSubdirectory("melvalin-devices").FullName;
        // The speaker talks without a pause for 20 s, so only "recognize now" ends the phrase.
        foreach (var (name, amplitude) in new[] { ("speaker-1.wav", 8000), ("mic-1.wav", 0) })
        {
            using var writer = new WaveFileWriter(Path.Combine(devices, name), new WaveFormat(16000, 16, 1));
            for (var n = 0; n < 16000 * 20; n++)
                writer.WriteSample((float)(amplitude * Math.Sin(n * 0.2) / 32768));
        }
        Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", devices);
        var restore = KeepSettings();
        try
        {
            var window = OpenMainWindow(("RecognizeMode", nameof(RecognizeMode.MANUAL)), ("SttModel", nameof(SttModel.MULTI_LANG)),
                ("AudioSourceType", nameof(AudioSourceType.SPEAKER_AND_MICROPHONE)));
            Click(window.FindControl<Button>("ToggleStartButton")!);
            await WaitForAsync(() => Chat(window).Contains("sound-"));
            Assert.DoesNotContain(AnswerMark, Chat(window));

            Click(window.FindControl<Button>("PrimaryActionButton")!);
            await WaitForAsync(() => Chat(window).Contains(AnswerMark));
            Assert.True(Chat(window).Contains(AnswerMark), Chat(window));
            Click(window.FindControl<Button>("ToggleStartButton")!);
            await WaitForAsync(() => !AppState.SessionInProgress, 50);
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", null);
            restore();
        }
    }
}
