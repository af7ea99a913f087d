/*
 * Plays a tutorial video through a native macOS AVFoundation bridge that is loaded at run time
 * from the app's plugins folder. Start loads the library on first use, binds its exports to
 * delegates, creates a native session that is handed the frame and event callbacks, and starts
 * that session. SetPaused and Seek then forward to the session, and they do nothing until it has
 * started. The native side reports frames and events back through the callbacks, which turn them
 * into managed events. Dispose destroys the session before freeing the library, and callbacks that
 * arrive after disposal are ignored.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Melvalin.Avalonia.Training;
internal sealed class MacAvFoundationTutorialVideoPlaybackSession : ITutorialVideoPlaybackSession
{
    private const string NativeLibraryRelativePath =
        "plugins/macos/tutorial-video/libMelvalinTutorialVideoPlayback.dylib";

    private readonly string _sourcePath;
    /// <summary>
    /// The callbacks are held in fields so the delegates stay alive while native code holds
    /// function pointers made from them. If the GC collected a delegate, the bridge would call into
    /// freed memory.
    /// </summary>
    private readonly NativeFrameCallback _frameCallback;
    private readonly NativeEventCallback _eventCallback;
    private nint _nativeLibrary;
    private nint _nativeSession;
    private CreateSessionDelegate? _createSession;
    private StartSessionDelegate? _startSession;
    private SetPausedDelegate? _setPaused;
    private SeekDelegate? _seek;
    private DestroySessionDelegate? _destroySession;
    private bool _started;
    private bool _disposed;

    public MacAvFoundationTutorialVideoPlaybackSession(string sourcePath)
    {
        _sourcePath = sourcePath ?? throw new ArgumentNullException(nameof(sourcePath));
        _frameCallback = OnNativeFrame;
        _eventCallback = OnNativeEvent;
    }

    public event Action<TutorialVideoFrame>? FrameReady;
    public event Action<double>? PositionChanged;
    public event Action<VideoPlaybackProgress>? ProgressChanged;
    public event Action? EndReached;
    public event Action<Exception>? PlaybackFailed;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
            throw new InvalidOperationException("Tutorial video playback session is already started.");

        EnsureNativeLibraryLoaded();

        // The null-forgiving calls rely on EnsureNativeLibraryLoaded having either bound every
        // export or thrown.
        _nativeSession = _createSession!(_sourcePath, _frameCallback, _eventCallback);
        if (_nativeSession == IntPtr.Zero)
            throw new InvalidOperationException("AVFoundation tutorial video session could not be created.");

        var result = _startSession!(_nativeSession);
        if (result != 0)
        {
            // A nonzero start code tears down the created session and leaves _started false, so
            // Start can be called again.
            DestroyNativeSession();
            throw new InvalidOperationException(
                $"AVFoundation tutorial video playback could not start. code={result}");
        }

        _started = true;
    }

    public void SetPaused(bool paused)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_started || _nativeSession == IntPtr.Zero)
            return;

        _setPaused!(_nativeSession, paused ? (byte)1 : (byte)0);
    }

    public void Seek(double normalizedPosition)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_started || _nativeSession == IntPtr.Zero)
            return;

        // Positions are fractions of the video's length and are clamped here, so 1.4 becomes 1 and
        // -0.2 becomes 0.
        _seek!(_nativeSession, Math.Clamp(normalizedPosition, 0d, 1d));
    }

    private void EnsureNativeLibraryLoaded()
    {
        if (_nativeLibrary != IntPtr.Zero)
            return;

        var libraryPath = Path.Combine(
            AppContext.BaseDirectory,
            NativeLibraryRelativePath);
        if (!File.Exists(libraryPath))
        {
            throw new FileNotFoundException(
                "The AVFoundation tutorial video bridge was not found.",
                libraryPath);
        }

        _nativeLibrary = NativeLibrary.Load(libraryPath);
        _createSession = GetExport<CreateSessionDelegate>(
            "MelvalinTutorialVideoCreate");
        _startSession = GetExport<StartSessionDelegate>(
            "MelvalinTutorialVideoStart");
        _setPaused = GetExport<SetPausedDelegate>(
            "MelvalinTutorialVideoSetPaused");
        _seek = GetExport<SeekDelegate>(
            "MelvalinTutorialVideoSeek");
        _destroySession = GetExport<DestroySessionDelegate>(
            "MelvalinTutorialVideoDestroy");
    }

    private T GetExport<T>(string name) where T : Delegate
    {
        var export = NativeLibrary.GetExport(_nativeLibrary, name);
        return Marshal.GetDelegateForFunctionPointer<T>(export);
    }

    private void OnNativeFrame(
        IntPtr pixels,
        int width,
        int height,
        int rowBytes,
        double position,
        double duration)
    {
        // Frames are dropped if they have no pixels, no area, or a stride shorter than four bytes
        // per pixel, rather than being read out of range.
        if (_disposed || pixels == IntPtr.Zero || width <= 0 || height <= 0 || rowBytes < width * 4)
            return;

        // The native stride may include padding, so each row is copied into a tightly packed
        // buffer. With width 2 and rowBytes 16, row 1 is read from offset 16 and written at offset
        // 8, taking 8 bytes.
        var packedRowBytes = checked(width * 4);
        var pixelBytes = new byte[checked(packedRowBytes * height)];
        for (var row = 0; row < height; row++)
        {
            Marshal.Copy(
                IntPtr.Add(pixels, checked(row * rowBytes)),
                pixelBytes,
                row * packedRowBytes,
                packedRowBytes);
        }

        FrameReady?.Invoke(new TutorialVideoFrame(
            pixelBytes,
            width,
            height));

        // Progress is reported only for a positive, finite duration. At 30 s of 120 s the position
        // is 0.25, and a position past the end is clamped to the duration.
        if (duration > 0d && double.IsFinite(duration) && double.IsFinite(position))
        {
            PositionChanged?.Invoke(Math.Clamp(position / duration, 0d, 1d));
            ProgressChanged?.Invoke(new VideoPlaybackProgress(
                TimeSpan.FromSeconds(Math.Clamp(position, 0d, duration)),
                TimeSpan.FromSeconds(duration)));
        }
    }

    private void OnNativeEvent(int eventKind, IntPtr message)
    {
        if (_disposed)
            return;

        switch (eventKind)
        {
            // Kind 1 raises EndReached and kind 2 raises a failure with an optional UTF-8 message;
            // any other kind is ignored.
            case 1:
                EndReached?.Invoke();
                break;
            case 2:
                var text = message == IntPtr.Zero
                    ? "AVFoundation tutorial video playback failed."
                    : Marshal.PtrToStringUTF8(message);
                PlaybackFailed?.Invoke(new InvalidOperationException(text));
                break;
        }
    }

    private void DestroyNativeSession()
    {
        if (_nativeSession == IntPtr.Zero)
            return;

        _destroySession?.Invoke(_nativeSession);
        // Clearing _started as well makes SetPaused and Seek no-ops until a new Start.
        _nativeSession = IntPtr.Zero;
        _started = false;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // The session is destroyed before the library is freed, because the destroy function
        // pointer lives inside that library.
        DestroyNativeSession();
        _disposed = true;

        if (_nativeLibrary != IntPtr.Zero)
        {
            NativeLibrary.Free(_nativeLibrary);
            _nativeLibrary = IntPtr.Zero;
        }
    }

    /// <summary>
    /// All exports use the C calling convention, and the source path is passed as a UTF-8 string.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CreateSessionDelegate(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sourcePath,
        NativeFrameCallback frameCallback,
        NativeEventCallback eventCallback);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int StartSessionDelegate(nint session);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetPausedDelegate(nint session, byte paused);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SeekDelegate(nint session, double normalizedPosition);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DestroySessionDelegate(nint session);

    /// <summary>
    /// Pixels point to rows of rowBytes each; position and duration are in seconds, as their
    /// conversion with TimeSpan.FromSeconds shows.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeFrameCallback(
        nint pixels,
        int width,
        int height,
        int rowBytes,
        double position,
        double duration);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeEventCallback(
        int eventKind,
        nint message);
}
