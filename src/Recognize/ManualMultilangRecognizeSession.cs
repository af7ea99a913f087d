/*
 * Records audio for one manual recognition request. Chunks from an AudioCaptureManager are copied
 * into memory until StopAsync, wrapped in a WAV file, uploaded through SttRestService, and passed
 * to the chat handler as a final recognition result. A byte cap derived from the configured
 * maximum record time triggers a notice and the stop callback. The flag it sets also marks the
 * result as not requesting an answer. _sync guards the chunk list, byte count and flag shared by
 * the capture callback, Start and StopAsync.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using NAudio.Wave;
using ChatWindow.Localization;

namespace Melvalin.Avalonia.Recognize;

internal sealed class ManualMultilangRecognizeSession : IDisposable
{
    private readonly AvaloniaChatMessageHandler _chatMessageHandler;
    private readonly ITemplateProvider _templateProvider;
    private readonly Action<string>? _recordingStatusUpdater;
    private readonly Action? _recordingStatusHider;
    private readonly Func<string, Task>? _stopSession;
    private readonly SttRestService _sttRestService = new();
    private readonly List<byte[]> _audioChunks = [];
    private readonly object _sync = new();
    private AudioCaptureManager? _audioCaptureManager;
    private long _maxBytes;
    private long _totalBytes;
    private bool _recordTimeout;

    public ManualMultilangRecognizeSession(
        AvaloniaChatMessageHandler chatMessageHandler,
        ITemplateProvider templateProvider,
        Action<string>? recordingStatusUpdater,
        Action? recordingStatusHider,
        Func<string, Task>? stopSession)
    {
        _chatMessageHandler = chatMessageHandler;
        _templateProvider = templateProvider;
        _recordingStatusUpdater = recordingStatusUpdater;
        _recordingStatusHider = recordingStatusHider;
        _stopSession = stopSession;
    }

    /// <summary>
    /// True only between a successful capture start and the next StopCaptureOnly.
    /// </summary>
    public bool IsRunning { get; private set; }

    public void Start(RuntimeConfiguration config)
    {
        StopCaptureOnly();
        lock (_sync)
        {
            _totalBytes = 0;
            _recordTimeout = false;
            _audioChunks.Clear();
            // The cap is at least one second of two-byte samples at 16000 per second. 30 s gives
            // 30*16000*2 = 960000 bytes; zero or negative gives 32000.
            _maxBytes = Math.Max(1, config.MultiLangManualMaxRecordTimeSec) * 16000L * 2L;
        }
        try
        {
            _audioCaptureManager = new AudioCaptureManager(config);
            _audioCaptureManager.AudioChunkAvailable += OnAudioChunkAvailable;
            // Shows the formatted error and, if a stop callback exists, requests a session stop
            // with the same text in the background.
            _audioCaptureManager.Failed += error =>
            {
                _chatMessageHandler.ShowSystemMessage(RecognitionErrorMessageFormatter.Format(error),
                    SystemMessageType.Error);
                if (_stopSession is not null)
                    SafeTask.FireAndForget(() => _stopSession(RecognitionErrorMessageFormatter.Format(error)),
                        "ManualMultilangRecognizeSession.AudioCaptureFailed");
            };
            _audioCaptureManager.Start();
            IsRunning = true;
            _recordingStatusUpdater?.Invoke(TranslationManager.GetUiTranslation("status_recording_audio"));
        }
        catch
        {
            // Releases a half-started capture manager before rethrowing.
            StopCaptureOnly();
            throw;
        }
    }

    /// <summary>
    /// Stops capture first so no chunk lands after the snapshot. An empty recording only hides the
    /// status. Otherwise the WAV is uploaded and a non-blank result is delivered on the UI thread.
    /// Errors are logged and shown, and the status is hidden in every case.
    /// </summary>
    public async Task StopAsync()
    {
        StopCaptureOnly();
        List<byte[]> chunks;
        bool requestAnswer;
        lock (_sync)
        {
            chunks = new List<byte[]>(_audioChunks);
            _audioChunks.Clear();
            _totalBytes = 0;
            // A recording cut off by the length limit does not request an answer.
            requestAnswer = !_recordTimeout;
            _recordTimeout = false;
        }
        if (chunks.Count == 0)
        {
            _recordingStatusHider?.Invoke();
            return;
        }
        _recordingStatusUpdater?.Invoke(TranslationManager.GetUiTranslation("status_recognizing"));
        try
        {
            var wavFile = BuildWavFileFromChunks(chunks);
            var result = await _sttRestService.UploadManualRecognizeAsync(wavFile, _templateProvider)
                .ConfigureAwait(false);
            // A blank result is dropped silently; the finally block still hides the status.
            if (string.IsNullOrWhiteSpace(result)) return;
            _chatMessageHandler.TextFromRecognizeNow = requestAnswer;
            _chatMessageHandler.UseKnowledgeFromRecognizeNow = null;
            await UiSafe.DoAndWaitAsync(() =>
                _chatMessageHandler.HandleSpeechRecognizeFinal(new SpeechRecognizeResultMessage
                {
                    Type = "final",
                    Alternatives = [result]
                }, false)).ConfigureAwait(false);
        }
        catch (Exception error)
        {
            LogHelper.Log("Manual multilang recognize failed: " + error.Message, error);
            _chatMessageHandler.ShowSystemMessage(RecognitionErrorMessageFormatter.Format(error),
                SystemMessageType.Error);
        }
        finally
        {
            _recordingStatusHider?.Invoke();
        }
    }

    public void Dispose()
    {
        StopCaptureOnly();
    }

    /// <summary>
    /// Stores a copy of each chunk rather than the caller's array. The cap fires once per
    /// recording: the flag stops it repeating, the byte count restarts from zero, and later chunks
    /// are still kept until stop.
    /// </summary>
    private void OnAudioChunkAvailable(byte[] chunk)
    {
        if (chunk.Length == 0) return;
        bool timeoutReached = false;
        lock (_sync)
        {
            _audioChunks.Add((byte[])chunk.Clone());
            _totalBytes += chunk.Length;
            if (_totalBytes >= _maxBytes && !_recordTimeout)
            {
                _recordTimeout = true;
                _totalBytes = 0;
                timeoutReached = true;
            }
        }
        // The notice and stop request run outside the lock.
        if (!timeoutReached) return;
        _chatMessageHandler.ShowSystemMessage(TranslationManager.GetUiTranslation("record_auto_stop_by_limit"),
            SystemMessageType.Default);
        if (_stopSession is not null)
            SafeTask.FireAndForget(() => _stopSession("Manual multilang record length limit reached"),
                "ManualMultilangRecognizeSession.StopSession");
    }

    /// <summary>
    /// Unsubscribes before stopping the manager; the collected chunks are left for StopAsync.
    /// </summary>
    private void StopCaptureOnly()
    {
        IsRunning = false;
        if (_audioCaptureManager is null) return;
        _audioCaptureManager.AudioChunkAvailable -= OnAudioChunkAvailable;
        _audioCaptureManager.Stop();
        _audioCaptureManager.Dispose();
        _audioCaptureManager = null;
    }

    /// <summary>
    /// Writes the raw chunks as 16 kHz, 16-bit mono PCM. Flush updates the header sizes before the
    /// bytes are copied out.
    /// </summary>
    private static byte[] BuildWavFileFromChunks(IEnumerable<byte[]> chunks)
    {
        using var ms = new MemoryStream();
        using var writer = new WaveFileWriter(ms, new WaveFormat(16000, 16, 1));
        foreach (var chunk in chunks)
            writer.Write(chunk, 0, chunk.Length);
        writer.Flush();
        return ms.ToArray();
    }
}
