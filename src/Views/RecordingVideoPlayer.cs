/*
 * Plays a recording file inside an Avalonia control. Open resolves the path, tears down any
 * earlier session, creates a playback session from a factory, wires its events and starts it.
 * Session callbacks may arrive off the UI thread, so the frame, progress, end and failure handlers
 * post work to the UI dispatcher. They drop any callback whose session or version no longer
 * matches the current one. Frames are copied row by row into a reused BGRA bitmap, with at most
 * one frame waiting on the dispatcher at a time, while a single state field drives the overlays,
 * the PlaybackStateChanged event and what a left click does.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using Melvalin.Avalonia.Services;
using Melvalin.Avalonia.Training;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Views;

/// <summary>Embedded recording player with pointer controls.</summary>
internal sealed partial class RecordingVideoPlayer : UserControl, IDisposable
{
    /// <summary>
    /// Shown in the state overlay: SetState picks the replay icon for Ended and the play icon
    /// otherwise, and the overlay is visible only for Paused or Ended.
    /// </summary>
    private static readonly Geometry PlayIcon = Geometry.Parse("M7,4 L20,12 L7,20 Z");
    private static readonly Geometry ReplayIcon = Geometry.Parse(
        "M12,5 V2 L7,7 L12,12 V9 C15.3,9 18,11.7 18,15 C18,18.3 15.3,21 12,21 C8.7,21 6,18.3 6,15 H3 C3,20 7,24 12,24 C17,24 21,20 21,15 C21,10 17,6 12,6 Z");

    /// <summary>
    /// Null after Clear, after a failure and after Dispose; handlers compare against it by
    /// reference to ignore callbacks from replaced sessions.
    /// </summary>
    private ITutorialVideoPlaybackSession? _playbackSession;
    /// <summary>
    /// Reused for every frame while the dimensions stay the same, and recreated when a frame's size
    /// differs.
    /// </summary>
    private WriteableBitmap? _videoBitmap;
    private string? _sourcePath;
    /// <summary>
    /// Last reported progress; SeekBy computes its targets from the Position and Duration stored
    /// here.
    /// </summary>
    private VideoPlaybackProgress _progress;
    private RecordingVideoPlaybackState _state = RecordingVideoPlaybackState.Empty;
    /// <summary>
    /// Kept without a session so Open can apply it to each new session.
    /// </summary>
    private double _volume = VideoPlaybackVolume.Default;
    /// <summary>
    /// Set to 1 while a frame is posted to the UI thread and not yet presented; frames that arrive
    /// meanwhile are dropped, not queued.
    /// </summary>
    private int _framePending;
    /// <summary>
    /// Bumped by each Open and each StopPlaybackSession; handlers capture the value when they are
    /// wired, so stale callbacks fail IsCurrentPlayback.
    /// </summary>
    private int _playbackVersion;
    private bool _disposed;

    public RecordingVideoPlayer()
    {
        InitializeComponent();
        ApplyLocalizedText();
        // Attached to the whole control, so a left click anywhere toggles playback.
        PointerPressed += VideoSurface_PointerPressed;
    }

    public event Action<RecordingVideoPlaybackState>? PlaybackStateChanged;
    public event Action<VideoPlaybackProgress>? PlaybackProgressChanged;

    public RecordingVideoPlaybackState State => _state;
    public VideoPlaybackProgress Progress => _progress;
    public bool HasSource => !string.IsNullOrWhiteSpace(_sourcePath);
    public bool SupportsVolumeControl => OperatingSystem.IsWindows();
    public double Volume => _volume;

    public void Open(string sourcePath)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);

        string fullPath = Path.GetFullPath(sourcePath);
        // Stopping first bumps the version, so a PresentFrame already queued returns before it
        // touches the bitmap that ResetFrame disposes.
        StopPlaybackSession();
        ResetFrame();
        _sourcePath = fullPath;
        SetProgress(default);
        SetState(RecordingVideoPlaybackState.Loading);

        // A missing file goes straight to Failed without creating a session.
        if (!File.Exists(fullPath))
        {
            ShowPlaybackFailure(new FileNotFoundException("Video recording was not found.", fullPath));
            return;
        }

        // Every handler closure gets this value and compares it with the live counter.
        int playbackVersion = Interlocked.Increment(ref _playbackVersion);
        try
        {
            ITutorialVideoPlaybackSession playbackSession =
                TutorialVideoPlaybackSessionFactory.Create(fullPath);
            playbackSession.FrameReady += frame =>
                PlaybackSession_FrameReady(playbackSession, playbackVersion, frame);
            playbackSession.ProgressChanged += progress =>
                PlaybackSession_ProgressChanged(playbackSession, playbackVersion, progress);
            playbackSession.EndReached += () =>
                PlaybackSession_EndReached(playbackSession, playbackVersion);
            playbackSession.PlaybackFailed += exception =>
                PlaybackSession_PlaybackFailed(playbackSession, playbackVersion, exception);

            // Stored before Start so that callbacks raised during Start pass IsCurrentPlayback.
            _playbackSession = playbackSession;
            // Volume is applied only when the session implements the Windows volume interface.
            if (playbackSession is IWindowsVideoPlaybackVolumeControl volumeControl)
                volumeControl.SetVolume(_volume);
            playbackSession.Start();
        }
        catch (Exception exception)
        {
            // If the session was already stored, ShowPlaybackFailure disposes it.
            ShowPlaybackFailure(exception);
        }
    }

    public void Clear()
    {
        // Unlike Open and SetVolume, a disposed player returns quietly here instead of throwing.
        if (_disposed)
            return;

        _sourcePath = null;
        StopPlaybackSession();
        ResetFrame();
        SetProgress(default);
        SetState(RecordingVideoPlaybackState.Empty);
    }

    public void TogglePlayback()
    {
        if (_disposed)
            return;

        // Empty and Loading fall through and do nothing; Ended and Failed reopen the file from the
        // start.
        switch (_state)
        {
            case RecordingVideoPlaybackState.Playing:
                _playbackSession?.SetPaused(true);
                SetState(RecordingVideoPlaybackState.Paused);
                break;
            case RecordingVideoPlaybackState.Paused:
                _playbackSession?.SetPaused(false);
                SetState(RecordingVideoPlaybackState.Playing);
                break;
            case RecordingVideoPlaybackState.Ended:
            case RecordingVideoPlaybackState.Failed:
                Restart();
                break;
        }
    }

    public void Restart()
    {
        if (_disposed || string.IsNullOrWhiteSpace(_sourcePath))
            return;

        // Builds a new session instead of seeking the old one, because a failed session has
        // already been disposed.
        Open(_sourcePath);
    }

    public void Seek(double normalizedPosition)
    {
        // Only the Playing and Paused states reach the session.
        if (_disposed ||
            _playbackSession == null ||
            _state is RecordingVideoPlaybackState.Empty or
                      RecordingVideoPlaybackState.Loading or
                      RecordingVideoPlaybackState.Ended or
                      RecordingVideoPlaybackState.Failed)
        {
            return;
        }

        _playbackSession.Seek(Math.Clamp(normalizedPosition, 0d, 1d));
    }

    public void SeekBy(TimeSpan offset)
    {
        if (_progress.Duration <= TimeSpan.Zero)
            return;

        // Example: at Position 10s of a 30s Duration, an offset of -15s clamps to 0 and calls
        // Seek(0), while +25s clamps to 30 and calls Seek(1.0).
        double position = Math.Clamp(
            _progress.Position.TotalSeconds + offset.TotalSeconds,
            0d,
            _progress.Duration.TotalSeconds);
        Seek(position / _progress.Duration.TotalSeconds);
    }

    public void SetVolume(double volume)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The normalized value is stored even without a session and is reused by the next Open.
        _volume = VideoPlaybackVolume.Normalize(volume);
        if (_playbackSession is IWindowsVideoPlaybackVolumeControl volumeControl)
            volumeControl.SetVolume(_volume);
    }

    private void PlaybackSession_FrameReady(
        ITutorialVideoPlaybackSession playbackSession,
        int playbackVersion,
        TutorialVideoFrame frame)
    {
        if (!IsCurrentPlayback(playbackSession, playbackVersion))
            return;
        // Claims the pending flag atomically; if a frame is already posted, this one is skipped.
        if (Interlocked.CompareExchange(ref _framePending, 1, 0) != 0)
            return;

        Dispatcher.UIThread.Post(
            () => PresentFrame(playbackSession, frame, playbackVersion),
            DispatcherPriority.Render);
    }

    private void PresentFrame(
        ITutorialVideoPlaybackSession playbackSession,
        TutorialVideoFrame frame,
        int playbackVersion)
    {
        try
        {
            // Checked again on the UI thread, because the session may have been replaced between
            // the post and this run.
            if (!IsCurrentPlayback(playbackSession, playbackVersion))
                return;

            if (_videoBitmap == null ||
                _videoBitmap.PixelSize.Width != frame.Width ||
                _videoBitmap.PixelSize.Height != frame.Height)
            {
                _videoBitmap?.Dispose();
                _videoBitmap = new WriteableBitmap(
                    new PixelSize(frame.Width, frame.Height),
                    new Vector(96, 96),
                    PixelFormat.Bgra8888,
                    AlphaFormat.Opaque);
                VideoImage.Source = _videoBitmap;
            }

            // Lock gives direct access to the bitmap's pixel memory until it is disposed at the
            // end of the using block.
            using (ILockedFramebuffer framebuffer = _videoBitmap.Lock())
            {
                // Copied row by row because the bitmap's RowBytes stride can exceed width*4, while
                // the source is read as tightly packed: a width of 1280 gives 5120 bytes per
                // source row. The checked multiplication throws on overflow.
                int rowLength = checked(frame.Width * 4);
                for (int row = 0; row < frame.Height; row++)
                {
                    Marshal.Copy(
                        frame.BgraPixels,
                        row * rowLength,
                        IntPtr.Add(framebuffer.Address, row * framebuffer.RowBytes),
                        rowLength);
                }
            }

            VideoImage.InvalidateVisual();
            // The first presented frame moves the player from Loading to Playing.
            if (_state == RecordingVideoPlaybackState.Loading)
                SetState(RecordingVideoPlaybackState.Playing);
        }
        finally
        {
            // Runs on early return and on exceptions too, so later frames can still be posted.
            Interlocked.Exchange(ref _framePending, 0);
        }
    }

    private void PlaybackSession_ProgressChanged(
        ITutorialVideoPlaybackSession playbackSession,
        int playbackVersion,
        VideoPlaybackProgress progress)
    {
        // Every update is posted, and the staleness check runs on the UI thread.
        Dispatcher.UIThread.Post(() =>
        {
            if (IsCurrentPlayback(playbackSession, playbackVersion))
                SetProgress(progress);
        });
    }

    private void PlaybackSession_EndReached(ITutorialVideoPlaybackSession playbackSession, int playbackVersion)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsCurrentPlayback(playbackSession, playbackVersion))
                return;

            // Moves the position to the full duration so progress reads complete, and is skipped
            // when the duration is unknown.
            if (_progress.Duration > TimeSpan.Zero)
                SetProgress(new VideoPlaybackProgress(_progress.Duration, _progress.Duration));
            SetState(RecordingVideoPlaybackState.Ended);
        });
    }

    private void PlaybackSession_PlaybackFailed(
        ITutorialVideoPlaybackSession playbackSession,
        int playbackVersion,
        Exception exception)
    {
        // Logged on the calling thread before the staleness check, so failures from replaced
        // sessions are logged as well.
        LogHelper.Log($"[Recordings] Video playback failed. path={_sourcePath}: {exception.Message}", exception);
        Dispatcher.UIThread.Post(() =>
        {
            if (!IsCurrentPlayback(playbackSession, playbackVersion))
                return;
            ShowPlaybackFailure(exception);
        });
    }

    /// <summary>
    /// All three must hold: the player is not disposed, this is the stored session, and no stop or
    /// reopen has happened since the handler was wired.
    /// </summary>
    private bool IsCurrentPlayback(
        ITutorialVideoPlaybackSession playbackSession,
        int playbackVersion) =>
        !_disposed &&
        ReferenceEquals(playbackSession, _playbackSession) &&
        playbackVersion == Volatile.Read(in _playbackVersion);

    private void ShowPlaybackFailure(Exception exception)
    {
        // Disposing and clearing the session makes Seek a no-op and lets TogglePlayback restart.
        StopPlaybackSession();
        SetState(RecordingVideoPlaybackState.Failed, exception.Message);
    }

    private void StopPlaybackSession()
    {
        // The version is bumped first to invalidate queued callbacks, and the field is cleared
        // before Dispose so events raised during disposal see no current session.
        Interlocked.Increment(ref _playbackVersion);
        ITutorialVideoPlaybackSession? playbackSession = _playbackSession;
        _playbackSession = null;
        playbackSession?.Dispose();
        // Reset so the next session can post its first frame even if an older PresentFrame is
        // still queued.
        Interlocked.Exchange(ref _framePending, 0);
    }

    private void ResetFrame()
    {
        // The Image stops referencing the bitmap before that bitmap is disposed.
        UiSafe.Do(VideoImage, () => VideoImage.Source = null);
        _videoBitmap?.Dispose();
        _videoBitmap = null;
    }

    private void SetProgress(VideoPlaybackProgress progress)
    {
        _progress = progress;
        // Raised on the caller's thread; from the session handlers this is the UI thread.
        PlaybackProgressChanged?.Invoke(progress);
    }

    private void SetState(RecordingVideoPlaybackState state, string? failureDetails = null)
    {
        // The field is updated before the overlay work and the event, so handlers of
        // PlaybackStateChanged read the new State.
        _state = state;
        UiSafe.Do(this, () =>
        {
            EmptyOverlay.IsVisible = state == RecordingVideoPlaybackState.Empty;
            LoadingOverlay.IsVisible = state == RecordingVideoPlaybackState.Loading;
            FailureOverlay.IsVisible = state == RecordingVideoPlaybackState.Failed;
            PlaybackStateOverlay.IsVisible = state is RecordingVideoPlaybackState.Paused or
                                                   RecordingVideoPlaybackState.Ended;
            PlaybackStatePath.Data = state == RecordingVideoPlaybackState.Ended
                ? ReplayIcon
                : PlayIcon;
            // Other states leave the previous text in place, but FailureOverlay is hidden then.
            if (state == RecordingVideoPlaybackState.Failed)
                FailureDescriptionText.Text = failureDetails ?? string.Empty;
        });

        PlaybackStateChanged?.Invoke(state);
    }

    private void ApplyLocalizedText()
    {
        // The strings are looked up only once, when the constructor runs.
        UiSafe.Do(this, () =>
        {
            EmptyTitleText.Text = TranslationManager.GetUiTranslation(
                "recording_library_select_title");
            EmptyDescriptionText.Text = TranslationManager.GetUiTranslation(
                "recording_library_select_description");
            LoadingText.Text = TranslationManager.GetUiTranslation(
                "recording_library_loading_video");
            FailureTitleText.Text = TranslationManager.GetUiTranslation(
                "recording_library_playback_failed");
        });
    }

    private void VideoSurface_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Other buttons are ignored and left unhandled.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        e.Handled = true;
        TogglePlayback();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Setting the flag first makes IsCurrentPlayback reject any callbacks still queued; no
        // state or progress events are raised.
        _disposed = true;
        _sourcePath = null;
        StopPlaybackSession();
        _videoBitmap?.Dispose();
        _videoBitmap = null;
    }
}
