/*
 * Headless tests for the recording library window and its video player, both reached the way a
 * user reaches them, plus the training tour started from the main window. MakeRecording has ffmpeg
 * write a short test-pattern video with a company-and-time file name and matching file time.
 * OpenLibraryAsync clears the recording templates, types the folder into the settings page and
 * opens the library from it. The tests then check listing, ordering and search, the player's
 * failure state, play, seek, pause and skip keys, and opening the folder through a command found
 * on PATH. The tour test steps through every training step and checks its text, ring and popup.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia;
using Avalonia.VisualTree;
using ChatWindow.Localization;
using Melvalin.Avalonia;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Training;
using Melvalin.Avalonia.Views;
using Xunit;

using static Melvalin.Tests.TestUi;

namespace Melvalin.Tests;

public sealed class RecordingLibraryTests
{
    /// <summary>A test-pattern mp4 named as the program names a company's recording.</summary>
    private static string MakeRecording(string folder, string company, DateTime recordedAt, int seconds)
    {
        // The name is the company, an underscore, and the time as day, month, year, hour, minute
        // and second joined by underscores, with the .mp4 extension.
        var path = Path.Combine(folder, $"{company}_{recordedAt:dd_MM_yyyy_HH_mm_ss}.mp4");
        // ffmpeg's lavfi testsrc writes a 64x48, 10 fps pattern for the given number of seconds.
        // WaitForExit makes sure the file is complete before it is used.
        Process.Start(new ProcessStartInfo("ffmpeg",
            $"-v error -f lavfi -i testsrc=size=64x48:rate=10:duration={seconds} -pix_fmt yuv420p \"{path}\"") { UseShellExecute = false })!
            .WaitForExit();
        // The file's write time is set to the same time its name carries.
        File.SetLastWriteTime(path, recordedAt);
        return path;
    }

    /// <summary>
    /// Opens the library the way the user does: Settings, the interview recording page, the folder
    /// typed in, then the library button.
    /// </summary>
    private static async Task<(SettingsWindow Settings, RecordingLibraryWindow Library)> OpenLibraryAsync(string folder)
    {
        // No recording template yet, so the page shows the default folder.
        var config = Melvalin.Avalonia.Services.JsonConfigStore.Load();
        config.SetList("InterviewRecordingTemplates", Array.Empty<InterviewRecordingTemplateModel>());
        config.Save();
        var settings = new SettingsWindow();
        settings.Show();
        // The page is chosen by the navigation button whose Tag is InterviewRecording.
        Click(settings.FindControl<StackPanel>("NavPanel")!.Children.OfType<Button>().Single(button => Equals(button.Tag, "InterviewRecording")));
        var page = settings.FindControl<ContentControl>("ContentHost")!;
        // Single needs exactly one text box holding the default output folder; its text is
        // replaced with the test folder.
        page.GetVisualDescendants().OfType<TextBox>()
            .Single(box => box.Text == InterviewRecordingTemplateModel.GetDefaultOutputDirectory()).Text = folder;
        // The library button is found by its recording-library-action class, and the library opens
        // as a window owned by Settings.
        Click(page.GetVisualDescendants().OfType<Button>().Single(button => button.Classes.Contains("recording-library-action")));
        await UntilAsync(() => settings.OwnedWindows.OfType<RecordingLibraryWindow>().Any());
        return (settings, settings.OwnedWindows.OfType<RecordingLibraryWindow>().Single());
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task Library_ListsTheFolderRecordingsWithCompanyAndTime_AndTheSearchFiltersThem()
    {
        var folder = Directory.CreateTempSubdirectory("melvalin-library").FullName;
        MakeRecording(folder, "Acme", new DateTime(2026, 3, 5, 14, 30, 0), 1);
        MakeRecording(folder, "Globex", new DateTime(2026, 3, 6, 10, 0, 0), 1);
        var broken = Path.Combine(folder, "Umbrella_01_03_2026_09_00_00.mp4");
        // A file with a valid recording name but text contents, so the library lists it but the
        // player cannot play it.
        File.WriteAllText(broken, "not a video");
        File.SetLastWriteTime(broken, new DateTime(2026, 3, 1, 9, 0, 0));
        var (settings, library) = await OpenLibraryAsync(folder);
        var list = library.FindControl<ListBox>("RecordingListBox")!;
        // All three files are listed, including the one that is not a video.
        await UntilAsync(() => list.ItemCount == 3);

        string[] RowTexts() => list.GetVisualDescendants().OfType<TextBlock>().Select(block => block.Text ?? "").ToArray();
        await UntilAsync(() => RowTexts().Contains("Globex"));
        Assert.Contains("Acme", RowTexts());
        // The row shows the time in the current culture's short "g" format.
        Assert.Contains(new DateTime(2026, 3, 6, 10, 0, 0).ToString("g"), RowTexts());
        // Newest first, and shown in the player heading.
        Assert.Equal("Globex", library.FindControl<TextBlock>("SelectedCompanyNameText")!.Text);

        // "acm" matches only Acme regardless of case, and the selection follows the remaining row
        // into the player heading.
        library.FindControl<TextBox>("SearchTextBox")!.Text = "acm";
        await UntilAsync(() => list.ItemCount == 1);
        Assert.Equal("Acme", library.FindControl<TextBlock>("SelectedCompanyNameText")!.Text);
        library.FindControl<TextBox>("SearchTextBox")!.Text = "nobody";
        await UntilAsync(() => list.ItemCount == 0);
        // With no matches the empty-list overlay is shown.
        Assert.True(library.FindControl<Border>("EmptyListOverlay")!.IsVisible);

        // Picking a file that is no video shows the player's failure, not frames.
        library.FindControl<TextBox>("SearchTextBox")!.Text = "";
        await UntilAsync(() => list.ItemCount == 3);
        // Newest first puts Globex, then Acme, then the broken Umbrella file, whose time is the
        // oldest, at index 2.
        list.SelectedIndex = 2;
        Assert.Equal("Umbrella", library.FindControl<TextBlock>("SelectedCompanyNameText")!.Text);
        var player = library.FindControl<RecordingVideoPlayer>("VideoPlayer")!;
        Assert.Equal(RecordingVideoPlaybackState.Failed, player.State);
        Assert.True(player.FindControl<Border>("FailureOverlay")!.IsVisible);

        library.Close();
        settings.Close();
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task Player_PlaysSeeksPausesSkipsAndOpensTheFolder()
    {
        var folder = Directory.CreateTempSubdirectory("melvalin-player").FullName;
        MakeRecording(folder, "Initech", DateTime.Now, 20);
        var (settings, library) = await OpenLibraryAsync(folder);
        var player = library.FindControl<RecordingVideoPlayer>("VideoPlayer")!;
        var slider = library.FindControl<Slider>("PlaybackSlider")!;

        // Frames arrive and change.
        await UntilAsync(() => player.State == RecordingVideoPlaybackState.Playing);
        var image = player.FindControl<Image>("VideoImage")!;
        // Copies the locked bitmap's bytes, RowBytes times the pixel height, so two frames can be
        // compared byte by byte.
        byte[] Pixels()
        {
            var bitmap = (WriteableBitmap)image.Source!;
            using var buffer = bitmap.Lock();
            var bytes = new byte[buffer.RowBytes * buffer.Size.Height];
            System.Runtime.InteropServices.Marshal.Copy(buffer.Address, bytes, 0, bytes.Length);
            return bytes;
        }
        var first = Pixels();
        await UntilAsync(() => !Pixels().SequenceEqual(first));
        await UntilAsync(() => slider.Value > 0);

        // Dragging the seek slider moves playback there.
        Assert.True(slider.IsEnabled);
        // The slider is a fraction of the duration: 0.5 of this 20 s video is 10 s.
        slider.Value = 0.5;
        await UntilAsync(() => player.Progress.Position >= TimeSpan.FromSeconds(10) && slider.Value >= 0.5);
        // Right and Left skip five seconds.
        library.KeyPressQwerty(PhysicalKey.ArrowRight, RawInputModifiers.None);
        // From 10 s or more, Right moves to 15 s or more. Left then goes back below 13 s.
        await UntilAsync(() => player.Progress.Position >= TimeSpan.FromSeconds(15));
        library.KeyPressQwerty(PhysicalKey.ArrowLeft, RawInputModifiers.None);
        await UntilAsync(() => player.Progress.Position < TimeSpan.FromSeconds(13));
        // A space typed in the search box is text, not a pause.
        library.FindControl<TextBox>("SearchTextBox")!.Focus();
        library.KeyPressQwerty(PhysicalKey.Space, RawInputModifiers.None);
        Assert.Equal(RecordingVideoPlaybackState.Playing, player.State);
        // Focus moves to the first list row, so the next Space reaches the player rather than a
        // text box.
        Assert.True(library.FindControl<ListBox>("RecordingListBox")!.ContainerFromIndex(0)!.Focus());
        // Space pauses: the position stays.
        library.KeyPressQwerty(PhysicalKey.Space, RawInputModifiers.None);
        Assert.Equal(RecordingVideoPlaybackState.Paused, player.State);
        // The first delay lets playback stop; the position is then read twice, 700 ms apart, and
        // must not change.
        await Task.Delay(300);
        var paused = player.Progress.Position;
        await Task.Delay(700);
        Assert.Equal(paused, player.Progress.Position);
        // Right while paused shows the frame five seconds on and stays paused.
        var pausedFrame = Pixels();
        library.KeyPressQwerty(PhysicalKey.ArrowRight, RawInputModifiers.None);
        // The 4.9 s bound leaves room for a seek that lands just short of five seconds; the frame
        // must change even though playback stays paused.
        await UntilAsync(() => player.Progress.Position >= paused + TimeSpan.FromSeconds(4.9) && !Pixels().SequenceEqual(pausedFrame));
        Assert.Equal(RecordingVideoPlaybackState.Paused, player.State);
        var seeked = player.Progress.Position;
        library.KeyPressQwerty(PhysicalKey.Space, RawInputModifiers.None);
        await UntilAsync(() => player.Progress.Position > seeked);

        // Open folder hands the folder to the desktop's opener.
        var (bin, opened) = TestUi.RecordingOpener();
        var path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // With PATH pointing at an empty folder no opener can be found, and the library shows
            // its error text.
            Environment.SetEnvironmentVariable("PATH", Directory.CreateTempSubdirectory("melvalin-empty").FullName);
            Click(library.FindControl<Button>("OpenFolderButton")!);
            Assert.True(library.FindControl<TextBlock>("LibraryErrorText")!.IsVisible);
            // The opener's folder is put first on a colon-separated PATH. The opener then receives
            // the library folder, and the error text is hidden again.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            Click(library.FindControl<Button>("OpenFolderButton")!);
            await UntilAsync(() => File.Exists(opened) && File.ReadAllText(opened).Trim() == folder);
            Assert.False(library.FindControl<TextBlock>("LibraryErrorText")!.IsVisible);
        }
        finally
        {
            // PATH is put back even if an assertion above fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        library.Close();
        settings.Close();
    }

    [global::Avalonia.Headless.XUnit.AvaloniaFact]
    public async Task Tour_FromItsButtonStepsThroughItsTextsAndRingsEachControlItNames()
    {
        // Loads the runtime config before the main window is built.
        AppState.ReloadRuntimeConfig(true);
        var main = new MainWindow();
        main.Show();
        Click(main.FindControl<Button>("TrainingButton")!);
        await UntilAsync(() => main.OwnedWindows.OfType<TrainingWindow>().Any());
        var tour = main.OwnedWindows.OfType<TrainingWindow>().Single();
        // A second click brings the open tour forward instead of starting another.
        Click(main.FindControl<Button>("TrainingButton")!);
        await Task.Delay(200);
        // Still one tour window after the fixed 200 ms wait.
        Assert.Single(main.OwnedWindows.OfType<TrainingWindow>());
        var answerModes = main.FindControl<global::Avalonia.Controls.Primitives.Popup>("AnswerModePopup")!;
        var text = tour.FindControl<TextBlock>("StepTextBlock")!;
        var next = tour.FindControl<Button>("NextButton")!;
        var ring = main.FindControl<Border>("TrainingHighlightOverlay")!;
        var content = main.FindControl<Grid>("ContentPanel")!;
        // The step text may be built from Runs; when it has inlines their texts are joined,
        // otherwise Text is used.
        string Shown() => text.Inlines is { Count: > 0 } runs ? string.Concat(runs.OfType<global::Avalonia.Controls.Documents.Run>().Select(run => run.Text)) : text.Text ?? "";

        var steps = TrainingSteps.GetSteps();
        foreach (var step in steps)
        {
            var translation = TranslationManager.GetUiTranslation(step.TextKey);
            // Only the translation's part before its first '{' is matched. The check below then
            // requires that no '{' is left in the shown text.
            await UntilAsync(() => Shown().StartsWith(translation.Split('{')[0], StringComparison.Ordinal));
            Assert.DoesNotContain("{", Shown());
            if (main.FindControl<Control>(step.TargetButtonId!) is { IsEffectivelyVisible: true } target)
            {
                // The ring sits over the named control.
                var centre = target.TranslatePoint(new Point(target.Bounds.Width / 2, target.Bounds.Height / 2), content)!.Value;
                await UntilAsync(() => ring.IsVisible && new Rect(ring.Margin.Left, ring.Margin.Top, ring.Width, ring.Height).Contains(centre));
            }
            // Every control the tour names is ringed, also those it names by another id; the
            // clarification buttons show only after an answer.
            if (step.TargetButtonId != "AnswerClarificationsPanel")
            {
                await UntilAsync(() => ring.IsVisible);
                Assert.True(ring.IsVisible, step.TargetButtonId);
            }

            // The answer-mode step opens its popup; the next step closes it again.
            Assert.Equal(step.TargetButtonId == "AnswerModeHeaderButton", answerModes.IsOpen);
            // The last step's button reads intro_ok; every other step reads training_next_button.
            Assert.Equal(TranslationManager.GetUiTranslation(step == steps[^1] ? "intro_ok" : "training_next_button"), next.Content);
            Click(next);
        }

        await UntilAsync(() => !tour.IsVisible);
        // After the last click the tour window hides and the ring is gone.
        Assert.False(ring.IsVisible);
        main.Close();
    }
}
