/*
 * Contracts for tutorial video playback: a volume setter, and a disposable session that, once
 * started, raises frame, position, progress, end and failure events and can pause or seek to a
 * normalized position.
 */
using System.Runtime.ExceptionServices;
using Avalonia;
using Avalonia.Media;

namespace Melvalin.Avalonia.Training;

internal interface IWindowsVideoPlaybackVolumeControl
{
    void SetVolume(double volume);
}

internal interface ITutorialVideoPlaybackSession : IDisposable
{
    event Action<TutorialVideoFrame> FrameReady;
    event Action<double> PositionChanged;
    event Action<VideoPlaybackProgress> ProgressChanged;
    event Action EndReached;
    event Action<Exception> PlaybackFailed;

    void Start();
    void SetPaused(bool paused);
    void Seek(double normalizedPosition);
}
