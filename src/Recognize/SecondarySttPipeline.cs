using System.Threading.Channels;
using Avalonia.Threading;
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Recognize;

/// <summary>
/// The microphone half of the combined source when source PCM is not in use: its own STT connection
/// (the secondary microphone settings), its own capture and send loop, and results labelled as the
/// microphone. A disconnect is reported through the service's handler, which rebuilds both halves.
/// </summary>
internal sealed class SecondarySttPipeline
{
    private readonly AvaloniaChatMessageHandler _chatMessageHandler;
    private readonly Action<string> _recordingStatusUpdater;
    private readonly Func<Task> _requestAnswerWithoutUpdatingTime;
    private readonly ITemplateProvider _templateProvider;
    private readonly Channel<byte[]> _chunks = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    private readonly CancellationTokenSource _stop = new();
    private RecognizeClient? _client;
    private Action<RecognizeClient, string>? _disconnectedHandler;
    private AudioCaptureManager? _captureManager;

    public SecondarySttPipeline(AvaloniaChatMessageHandler chatMessageHandler, Action<string> recordingStatusUpdater,
        Func<Task> requestAnswerWithoutUpdatingTime, ITemplateProvider templateProvider)
    {
        _chatMessageHandler = chatMessageHandler;
        _recordingStatusUpdater = recordingStatusUpdater;
        _requestAnswerWithoutUpdatingTime = requestAnswerWithoutUpdatingTime;
        _templateProvider = templateProvider;
    }

    public bool IsRunning { get; private set; }

    public async Task<bool> StartAsync(RuntimeConfiguration config, Action<RecognizeClient, string>? disconnectedHandler,
        SessionController sessionController, string? sonioxTranslationLanguage)
    {
        var micConfig = config.CreateSecondaryMicrophoneConfig();
        var client = new RecognizeClient(_chatMessageHandler, _templateProvider, sonioxTranslationLanguage);
        _client = client;
        _disconnectedHandler = disconnectedHandler;
        try
        {
            if (!await client.ConnectAsync(micConfig, AudioSourceType.MICROPHONE, _stop.Token).ConfigureAwait(false))
            {
                Stop();
                return false;
            }

            var processor = new AudioMessageProcessor(_chatMessageHandler, _recordingStatusUpdater,
                _requestAnswerWithoutUpdatingTime, AudioSourceType.MICROPHONE);
            processor.SetSessionController(sessionController);
            processor.PartialMessageReceived += parsed => UiSafe.Do(() => _chatMessageHandler.HandleSpeechRecognizePartial(parsed), default(DispatcherPriority));
            processor.FinalMessageReceived += parsed => UiSafe.Do(() => _chatMessageHandler.HandleSpeechRecognizeFinal(parsed, false), default(DispatcherPriority));
            client.MessageReceived += processor.ProcessServerMessage;
            if (disconnectedHandler != null)
                client.OnDisconnected += disconnectedHandler;
            client.StartReceiving();
            SafeTask.FireAndForget(SendChunksAsync(client), nameof(SecondarySttPipeline) + ".SendChunks");

            _captureManager = new AudioCaptureManager(micConfig, AudioSourceType.MICROPHONE);
            _captureManager.AudioChunkAvailable += chunk => _chunks.Writer.TryWrite(chunk);
            _captureManager.Failed += OnCaptureFailed;
            _captureManager.Start();
            IsRunning = true;
            LogHelper.Log("[SecondarySttPipeline] Microphone STT pipeline started");
            return true;
        }
        catch (Exception ex)
        {
            LogHelper.Log("[SecondarySttPipeline] Start failed: " + ex.Message, ex);
            _chatMessageHandler.ShowSystemMessage(RecognitionErrorMessageFormatter.Format(ex), SystemMessageType.Error);
            Stop();
            return false;
        }
    }

    private async Task SendChunksAsync(RecognizeClient client)
    {
        try
        {
            await foreach (var chunk in _chunks.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
                await client.SendAudioAsync(chunk, _stop.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // A send failure means the connection is gone; the receive loop reports the disconnect.
            LogHelper.Log("[SecondarySttPipeline] Sending microphone audio failed: " + ex.Message, ex);
        }
    }

    private void OnCaptureFailed(Exception error)
    {
        LogHelper.Log("[SecondarySttPipeline] Microphone capture failed: " + error.Message, error);
        _chatMessageHandler.ShowSystemMessage(RecognitionErrorMessageFormatter.Format(error), SystemMessageType.Error);
        Stop();
    }

    /// <summary>
    /// Unsubscribes the disconnect handler first, so closing this connection does not start a
    /// reconnect; the close itself runs in the background.
    /// </summary>
    public void Stop()
    {
        IsRunning = false;
        if (!_stop.IsCancellationRequested) _stop.Cancel();
        _chunks.Writer.TryComplete();
        var captureManager = Interlocked.Exchange(ref _captureManager, null);
        try { captureManager?.Dispose(); }
        catch (Exception ex) { LogHelper.Log("[SecondarySttPipeline] Capture cleanup failed: " + ex.Message, ex); }

        var client = Interlocked.Exchange(ref _client, null);
        if (client == null) return;
        if (_disconnectedHandler != null) client.OnDisconnected -= _disconnectedHandler;
        SafeTask.FireAndForget(async () =>
        {
            try { await client.CloseAsync().ConfigureAwait(false); }
            finally { client.Dispose(); }
        }, nameof(SecondarySttPipeline) + ".Close");
    }
}
