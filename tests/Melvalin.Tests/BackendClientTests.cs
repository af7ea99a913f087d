/*
 * Tests of the client services against a freshly started backend: the start-up server probe,
 * sign-in, the model list, the billing gate, a streamed answer, template sync and its fallback,
 * and a full listening session. Plain Fact tests call the services directly; the AvaloniaFact ones
 * need the headless UI thread. Accounts come from Backend.SignUpAsync, and paid access only from
 * backend.GrantAsync. The listening test builds its audio with espeak-ng and points the app at it
 * through MELVALIN_AUDIO_DEVICES, then restores both the variable and the config.
 */
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.VisualTree;
using Melvalin.Avalonia.Views;
using NAudio.Wave;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Xunit;

using static Melvalin.Tests.TestUi;

namespace Melvalin.Tests;

public sealed class BackendClientTests
{
    [Fact]
    public async Task StartupProbe_FindsTheConfiguredServerAndItsConfig()
    {
        await using var backend = await Backend.StartAsync();
        var result = await StartupServerProbe.FindAvailableServerAsync(ServerUriManager.BeginStartupProbe(backend.Url));
        Assert.NotNull(result);
        Assert.Equal(backend.Url, result!.ServerUri);
        Assert.Equal(1, ServerUriManager.HostsCount);
        Assert.StartsWith("ws://127.0.0.1:", ServerUriManager.GetWebSocketSttServerUri(backend.Url));
    }

    [Fact]
    public async Task SignIn_RegisteredUserLogsInAndAWrongPasswordGetsTheServersMessage()
    {
        await using var backend = await Backend.StartAsync();
        var registered = await Backend.SignUpAsync("login@test.dev");
        var auth = new AuthApiService();

        // The test relies on Backend.SignUpAsync registering the address with the password
        // secret1.
        var ok = await auth.LoginAsync("login@test.dev", "secret1");
        Assert.True(ok.Success);
        Assert.Equal(registered.UserId, ok.UserId);
        Assert.True(JwtTokenHelper.IsTokenValid(ok.Token));

        var wrong = await auth.LoginAsync("login@test.dev", "nope12");
        Assert.False(wrong.Success);
        // Both message fields are joined so the check passes whichever one carries the server's
        // text.
        Assert.False(string.IsNullOrWhiteSpace(wrong.ErrorMessage + wrong.Message));
    }

    [Fact]
    public async Task ModelList_ComesFromTheBackend()
    {
        await using var backend = await Backend.StartAsync();
        var user = await Backend.SignUpAsync("models@test.dev");
        var models = await new AiModelsApiService().GetAnswerModelsAsync(user.UserId, "en");
        Assert.NotEmpty(models);
        Assert.Contains(models, model => model.SupportsShots);
    }

    [Fact]
    public async Task BillingGate_RefusesAnUnpaidAccountUntilBalanceIsGranted()
    {
        await using var backend = await Backend.StartAsync();
        var user = await Backend.SignUpAsync("billing@test.dev");
        // Both gates are checked before and after the grant: the balance check and the refreshed
        // subscription list must agree.
        Assert.False(await BalanceService.Instance.CanStartSession(user.UserId));
        await SubscriptionService.RefreshSubscriptionsAsync(user.UserId);
        Assert.False(SubscriptionService.IsSubscriptionExists(user.UserId, Melvalin.Avalonia.Models.SubscriptionType.COMPLEX));

        // Only a test's own call on the stand-in's test path grants anything.
        await backend.GrantAsync(user.UserId);
        Assert.True(await BalanceService.Instance.CanStartSession(user.UserId));
        await SubscriptionService.RefreshSubscriptionsAsync(user.UserId);
        Assert.True(SubscriptionService.IsSubscriptionExists(user.UserId, Melvalin.Avalonia.Models.SubscriptionType.COMPLEX));
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task TypedQuestion_GetsAStreamedAnswerBuiltFromTheQuestion()
    {
        await using var backend = await Backend.StartAsync();
        await Backend.SignUpAsync("answers@test.dev");
        AppState.ReloadRuntimeConfig(true);
        // The template provider is built from the runtime config loaded on the line before; the
        // null-forgiving operator assumes that load succeeded.
        using var service = new AnswerRequestRestService(new RuntimeTemplateProvider(AppState.RuntimeConfig!));
        var pieces = new List<string>();
        await foreach (var piece in service.RequestAnswerStreamAsync(new List<ChatHistoryMessage>(), "What is a semaphore?",
                           manualRequest: true, retryQuestion: false, screenShot: false, advisorRequest: false,
                           useKnowledge: null, automaticRequest: false, fromInputLine: true))
            pieces.Add(piece);

        // More than one piece shows the answer was streamed, and the joined text must hold a word
        // of the question.
        Assert.True(pieces.Count > 1, "the answer arrives in several pieces");
        Assert.Contains("semaphore", string.Concat(pieces));
    }

    [Fact]
    public async Task Templates_SavedOnTheAccountComeBackOnTheNextSync()
    {
        await using var backend = await Backend.StartAsync();
        await Backend.SignUpAsync("templates@test.dev");
        var sync = new AssistantTemplateSyncService();
        var saved = await sync.SaveTemplateAsync(new TemplateModel { Name = "Backend interview", Description = "Go and SQL" });
        // The saved template gets its Id from the server, and later deletion uses it.
        Assert.NotNull(saved.Template.Id);

        var snapshot = await sync.SynchronizeAsync();
        Assert.True(snapshot.LoadedFromServer);
        Assert.Contains(snapshot.Templates, template => template.Name == "Backend interview");

        var afterDelete = await sync.DeleteTemplateAsync(saved.Template.Id!.Value);
        Assert.DoesNotContain(afterDelete.Templates, template => template.Name == "Backend interview");
    }

    [Fact]
    public async Task TemplateSync_ARefusedSessionFallsBackToTheCacheAndAsksToSignInAgain()
    {
        await using var backend = await Backend.StartAsync();
        var registered = await Backend.SignUpAsync("refused@test.dev");
        // Same claims, broken signature: the client still thinks the token is valid, the server refuses it.
        var token = registered.Token![..^2] + (registered.Token.EndsWith("AA") ? "BB" : "AA");
        UserInfoStore.SaveUserInfo(new UserInfo { UserId = registered.UserId, Email = "refused@test.dev", Token = token });

        var snapshot = await new AssistantTemplateSyncService().SynchronizeAsync();
        Assert.False(snapshot.LoadedFromServer);
        // The fallback reports the default SessionExpiredException message instead of failing the
        // sync.
        Assert.Equal(new SessionExpiredException().Message, snapshot.UserFacingErrorMessage);
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task ListeningSession_StartedFromTheMainWindowShowsTheSpeakersAndTheMicrophonesPhrases()
    {
        await using var backend = await Backend.StartAsync();
        var user = await Backend.SignUpAsync("listen@test.dev");
        await backend.GrantAsync(user.UserId);
        var devices = Directory.CreateTempSubdirectory("melvalin-devices").FullName;
        // Microphone: a spoken word; speaker: a spoken question after it (the app picks the source
        // that has a voice).
        string Speak(string name, string text)
        {
            var path = Path.Combine(devices, name);
            // WaitForExit makes sure the WAV file is fully written before it is read; espeak-ng
            // has to be installed on the machine.
            System.Diagnostics.Process.Start("espeak-ng", ["-w", path, text])!.WaitForExit();
            return path;
        }
        Speak("mic-1.wav", "yes");
        using (var spoken = new WaveFileReader(Speak("spoken.wav", "what is a mutex")))
        using (var writer = new WaveFileWriter(Path.Combine(devices, "speaker-1.wav"), spoken.WaveFormat))
        {
            // AverageBytesPerSecond * 3 / 2 is 1.5 seconds of silence, and / 2 * 2 rounds it down
            // to an even byte count: 22050 gives 66150 / 2 = 33075, then 33075 / 2 * 2 = 33074.
            writer.Write(new byte[spoken.WaveFormat.AverageBytesPerSecond * 3 / 2 / 2 * 2], 0, spoken.WaveFormat.AverageBytesPerSecond * 3 / 2 / 2 * 2);
            spoken.CopyTo(writer);
        }
        // Only mic-1.wav and speaker-1.wav stay in the folder, so the app sees just those two
        // devices.
        File.Delete(Path.Combine(devices, "spoken.wav"));
        Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", devices);
        // KeepConfig returns the action that puts the config back; it runs in the finally block.
        var restore = KeepConfig();
        try
        {
            var config = JsonConfigStore.Load();
            config.SetInt("AudioSourceType", (int)Melvalin.Avalonia.Models.AudioSourceType.SPEAKER_AND_MICROPHONE);
            TestEnvironment.ForgetAudioDevices(config);
            config.Save();
            AppState.ReloadRuntimeConfig(true);
            var window = new MainWindow();
            window.Show();
            Click(window.FindControl<Button>("ToggleStartButton")!);
            await WaitForAsync(() => Chat(window).Contains("sound-"), 200);

            Assert.True(AppState.SessionInProgress);
            // The microphone's phrase and then the speaker's each get their own message (the chat's only ones).
            Border[] Phrases() => window.FindControl<StackPanel>("MessagesPanel")!.Children.OfType<Border>().ToArray();
            await WaitForAsync(() => Phrases().Length >= 2);
            // Exactly two messages: one phrase per source and nothing else in the chat.
            Assert.Equal(2, Phrases().Length);
            // The candidate's and the interviewer's messages are told apart by their colours.
            Assert.NotEqual(Phrases()[0].Background?.ToString(), Phrases()[1].Background?.ToString());
            // A session on both sources cannot leave them.
            Click(window.FindControl<Button>("ToggleAudioSourceButton")!);
            await Task.Delay(300);
            // The saved source type is read back from disk after the click to prove the toggle was
            // refused, not just hidden.
            Assert.Equal(Melvalin.Avalonia.Models.AudioSourceType.SPEAKER_AND_MICROPHONE, AppState.ReloadRuntimeConfig(true).AudioSourceType);
            Click(window.FindControl<Button>("ToggleStartButton")!);
            await UntilAsync(() => !AppState.SessionInProgress);
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", null);
            restore();
        }
    }
}
