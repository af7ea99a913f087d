/*
 * Checks two training pieces: a playback session decodes a generated clip through to its end, and
 * the tour window's placement is computed beside the owner or below the target.
 */
using System.Diagnostics;
using Avalonia;
using Melvalin.Avalonia.Training;
using Melvalin.Avalonia.Views;
using Xunit;

namespace Melvalin.Tests;

public sealed class TrainingAndRecordingTests
{
    private static string MakeClip()
    {
        var path = Path.Combine(Path.GetTempPath(), $"clip-{Guid.NewGuid():N}.mp4");
        // ffmpeg's test source writes a one-second 64x48 clip at 10 frames per second, so about
        // ten frames are expected; the call blocks until ffmpeg exits.
        var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -f lavfi -i testsrc=size=64x48:rate=10:duration=1 -pix_fmt yuv420p \"{path}\"") { UseShellExecute = false })!;
        ffmpeg.WaitForExit();
        return path;
    }

    [Fact]
    public async Task RecordingPlayer_DecodesFramesAtTheFileSizeAndReachesTheEnd()
    {
        var clip = MakeClip();
        using var session = TutorialVideoPlaybackSessionFactory.Create(clip);
        var frames = new List<TutorialVideoFrame>();
        var positions = new List<double>();
        var ended = new TaskCompletionSource();
        session.FrameReady += frame => { lock (frames) frames.Add(frame); };
        session.ProgressChanged += progress => { lock (positions) positions.Add(progress.NormalizedPosition); };
        session.EndReached += () => ended.TrySetResult();
        session.Start();

        // If the session never raises EndReached, WaitAsync throws after 20 seconds and fails the
        // test.
        await ended.Task.WaitAsync(TimeSpan.FromSeconds(20));
        // The range allows for a frame more or less around the ten encoded, and each frame is 64 ×
        // 48 pixels × 4 BGRA bytes = 12288 bytes.
        Assert.InRange(frames.Count, 8, 12);
        Assert.All(frames, frame => Assert.Equal(64 * 48 * 4, frame.BgraPixels.Length));
        Assert.True(positions.Last() > positions.First());
    }

    [Fact]
    public void TourWindow_GoesBesideTheOwnerAndStaysOnScreen()
    {
        var window = new PixelSize(500, 300);
        var workingArea = new PixelRect(0, 0, 1920, 1080);
        var target = new PixelRect(200, 400, 40, 30);

        // Room on the right of the owner: placed there, centred on the target's height.
        var right = TrainingWindowPlacement.Calculate(window, new PixelRect(100, 100, 600, 800), target, workingArea, 16, 12);
        // 716 is the owner's right edge (100 + 600) plus 16; 265 is the target's centre (400 + 15)
        // minus half the window's height (150).
        Assert.Equal(new PixelPoint(716, 265), right);

        // An owner filling the screen: no side has room, so the window goes below the target.
        var below = TrainingWindowPlacement.Calculate(window, new PixelRect(0, 0, 1920, 1080), target, workingArea, 16, 12);
        // 446 is the target's bottom edge (400 + 30) plus 16.
        Assert.Equal(new PixelPoint(12, 446), below);
    }
}
