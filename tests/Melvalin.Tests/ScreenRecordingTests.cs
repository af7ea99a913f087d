using System.Diagnostics;
using System.Net.Http.Json;
using Avalonia.Controls;
using Avalonia.VisualTree;
using ChatWindow.Localization;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Views;
using NAudio.Wave;
using Xunit;

using static Melvalin.Tests.TestUi;

namespace Melvalin.Tests;

public sealed class ScreenRecordingTests
{
    /// <summary>
    /// An X display of its own for ffmpeg's x11grab, the size of the headless screen; Xvfb picks a
    /// free display number and writes it to its standard output.
    /// </summary>
    private static (Process Xvfb, string Display) StartXvfb()
    {
        var xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1920x1280x24 -nolisten tcp")
            { UseShellExecute = false, RedirectStandardOutput = true })!;
        return (xvfb, ":" + xvfb.StandardOutput.ReadLine());
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task InterviewRecording_StartsWithTheSessionAndSavesTheCompanysMp4WithItsSoundWhenItStops()
    {
        await using var backend = await Backend.StartAsync();
        await backend.GrantAsync((await Backend.SignUpAsync("recording@test.dev")).UserId!);
        var devices = Directory.CreateTempSubdirectory("melvalin-devices").FullName;
        // Ten seconds of a tone each, longer than the recording, so the sound has bits to fill.
        foreach (var (name, hz) in new[] { ("speaker-1.wav", 440), ("mic-1.wav", 660) })
            using (var writer = new WaveFileWriter(Path.Combine(devices, name), new WaveFormat(16000, 16, 1)))
                writer.WriteSamples(Enumerable.Range(0, 160000).Select(i => 0.3f * MathF.Sin(2 * MathF.PI * hz * i / 16000)).ToArray(), 0, 160000);
        var output = Directory.CreateTempSubdirectory("melvalin-recordings").FullName;
        // Put back in the file and in AppState.Config, whose later saves would otherwise bring the
        // auto-start template back into other tests' sessions.
        var restore = KeepConfig();
        var config = JsonConfigStore.Load();
        config.SetString("AudioSourceType", nameof(AudioSourceType.SPEAKER_AND_MICROPHONE));
        TestEnvironment.ForgetAudioDevices(config);
        config.SetList("InterviewRecordingTemplates", new[]
        {
            new InterviewRecordingTemplateModel { Name = "Interview", AutoStartRecording = true, FrameRate = 10, AudioBitrateKbps = 64, OutputDirectory = output }
        });
        config.Save();
        AppState.ReloadRuntimeConfig(true);
        SessionNameService.SetCurrentName("Acme");
        var (xvfb, display) = StartXvfb();
        var previousDisplay = Environment.GetEnvironmentVariable("DISPLAY");
        Environment.SetEnvironmentVariable("DISPLAY", display);
        Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", devices);
        try
        {
            var window = new MainWindow();
            window.Show();
            var start = window.FindControl<Button>("ToggleStartButton")!;
            Click(start);
            await WaitForAsync(() => Directory.EnumerateFiles(output).Any());
            // The red dot shows while it records.
            var indicator = window.FindControl<StackPanel>("ScreenRecordingIndicatorPanel")!;
            await UntilAsync(() => indicator.IsVisible);
            await Task.Delay(1500);
            Click(start);
            // The program says in the chat when the recording is saved.
            var saved = TranslationManager.GetUiTranslation("interview_recording_saved");
            bool Saved() => window.FindControl<StackPanel>("MessagesPanel")!.GetVisualDescendants()
                .OfType<TextBlock>().Any(block => Equals(block.Tag, saved));
            await UntilAsync(Saved, 200);
            await UntilAsync(() => !indicator.IsVisible);
            window.Close();

            var recording = new FileInfo(Assert.Single(Directory.GetFiles(output)));
            Assert.Matches(@"^Acme_\d{2}_\d{2}_\d{4}_\d{2}_\d{2}_\d{2}\.mp4$", recording.Name);
            Assert.True(recording.Length > 0);
            // The speakers and microphone are mixed into one AAC stream at the template's bitrate.
            var ffprobe = new ProcessStartInfo("ffprobe") { RedirectStandardOutput = true };
            foreach (var argument in new[] { "-v", "error", "-select_streams", "a", "-show_entries", "stream=codec_name,bit_rate", "-of", "csv=p=0", recording.FullName })
                ffprobe.ArgumentList.Add(argument);
            using var probe = Process.Start(ffprobe)!;
            var audio = (await probe.StandardOutput.ReadToEndAsync()).Trim().Split(',');
            Assert.Equal("aac", audio[0]);
            Assert.InRange(int.Parse(audio[1]), 48000, 80000);
        }
        finally
        {
            Environment.SetEnvironmentVariable("DISPLAY", previousDisplay);
            Environment.SetEnvironmentVariable("MELVALIN_AUDIO_DEVICES", null);
            restore();
            // SIGTERM, so Xvfb removes its lock file and socket.
            Process.Start("kill", xvfb.Id.ToString())!.WaitForExit();
            xvfb.WaitForExit();
        }
    }
}
