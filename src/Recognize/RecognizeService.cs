/*
 * Runs one speech-recognition session. StartAsync loads the runtime configuration and opens an STT
 * WebSocket through RecognizeClient. Audio then reaches the server either through a combined
 * source-PCM pipeline, or through local capture plus a send queue drained by a background loop,
 * with a secondary microphone pipeline in speaker-and-microphone mode. Server messages pass
 * through the current AudioMessageProcessor to the chat handler, and a per-connection disconnect
 * delegate starts a gate-serialized failover that tears the pipelines down, reconnects and
 * rebuilds them. The _isStopping and IsRecognizing flags are shared by every path and are set
 * before teardown, so background callbacks that run late stop acting.
 */
using Avalonia.Interactivity;
using Avalonia.Logging;
using Avalonia.Threading;
using ChatWindow.Localization;
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Chat;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Recognize
{
    /// <summary>
    /// Распознавание голоса с учётом настроек:
    /// - sttModel
    /// - audioSource
    /// </summary>
    internal sealed class RecognizeService : IDisposable
    {
        private const bool SendToServer = true;

        /// <summary>
        /// Signals the send queue loop that a chunk is available.
        /// </summary>
        private readonly SemaphoreSlim _queueSignal = new SemaphoreSlim(0);

        /// <summary>
        /// Serializes failover reconnects so only one STT recovery flow runs at a time.
        /// </summary>
        private readonly SemaphoreSlim _reconnectGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Receives recognition output, system messages and speech-translation preview calls from
        /// every pipeline this service builds.
        /// </summary>
        private readonly AvaloniaChatMessageHandler _chatMessageHandler;
        /// <summary>
        /// Used only by SendFinishManualRecognize.
        /// </summary>
        private readonly SttRestService _sttRestService = new();
        private readonly ITemplateProvider _templateProvider;
        /// <summary>
        /// The status updater, hider and answer request delegates are passed on to the message
        /// processors, the secondary pipeline and the manual multilang session rather than called
        /// here.
        /// </summary>
        private readonly Action<string> _recordingStatusUpdater;
        private readonly Action _recordingStatusHider;
        private readonly Func<Task> _requestAnswerWithoutUpdatingTime;
        private readonly SessionController _sessionController;
        /// <summary>
        /// One monitor instance is shared by the local send queue and by every combined pipeline,
        /// so queue-lag and connection warnings come from one place across reconnects.
        /// </summary>
        private readonly AudioSendQueueLagMonitor _sendQueueLagMonitor;
        /// <summary>
        /// Replaced on every failover reconnect; message and send paths compare against or read
        /// this field so that an old client's traffic is ignored.
        /// </summary>
        private RecognizeClient? _recognizeClient;
        /// <summary>
        /// Null means synchronous translation is not requested; it is recomputed at start and on
        /// each reconnect.
        /// </summary>
        private string? _sonioxTranslationLanguage;
        private AudioCaptureManager? _audioCaptureManager;
        private AudioMessageProcessor? _primaryMessageProcessor;
        private SecondarySttPipeline? _secondaryPipeline;
        private CombinedSttPipeline? _combinedPipeline;
        /// <summary>
        /// Created lazily on the first manual multilang start and reused by later starts.
        /// </summary>
        private ManualMultilangRecognizeSession? _manualMultilangSession;
        /// <summary>
        /// Optional injected capture source; StartAsync refuses to run with it unless the source
        /// PCM protocol is both allowed by configuration and negotiated by the server.
        /// </summary>
        private IAudioPacketCaptureFactory? _captureFactory;

        // ---------- Буфер для сохранения полного аудио ----------
        private readonly WaveFormat _waveFormat = new WaveFormat(16000, 16, 1);
        /// <summary>
        /// Filled only while SaveAudioSessions is on; cleared at each start and emptied when
        /// SaveAudioSessions writes the WAV.
        /// </summary>
        private readonly List<byte[]> _allAudioChunks = new List<byte[]>();
        private readonly object _audioChunksLock = new object();

        /// <summary>
        /// At 16000 samples per second, 2 bytes per sample and one channel, 30 seconds of this
        /// format is 16000 × 2 × 30 = 960000 bytes of PCM.
        /// </summary>
        private AudioRingBuffer? _ringBuffer;     // буфер на последние 30 сек

        // ---------- Очередь отправки на сервер ----------
        private readonly Queue<byte[]> _sendQueue = new Queue<byte[]>();
        /// <summary>
        /// Holds the UTC tick time of each chunk in the same order as _sendQueue; both queues
        /// change only under the _sendQueue lock, so they stay aligned.
        /// </summary>
        private readonly Queue<long> _sendQueueEnqueuedAtTicks = new Queue<long>();
        /// <summary>
        /// Running byte total of the queued chunks, guarded by the _sendQueue lock and fed to the
        /// lag monitor.
        /// </summary>
        private long _queuedAudioBytes;
        /// <summary>
        /// A new source is made for each queue processor run, so cancelling it ends only the loop
        /// started with its token.
        /// </summary>
        private CancellationTokenSource? _sendQueueCts;

        /// <summary>
        /// Delegate for the current connection generation; the same instance is handed to the
        /// secondary and combined pipelines, so they all share its one-shot flag.
        /// </summary>
        private Action<RecognizeClient, string>? _disconnectedHandler;
        /// <summary>
        /// Set by StopAsync, Dispose and failed starts, and reset only at the start of StartAsync;
        /// recovery, send errors and device notifications check it to stand down.
        /// </summary>
        private bool _isStopping;

        // Событие для внешней подписки
        public event Action<Exception>? OnError;
        /// <summary>
        /// True after a successful start, including manual multilang mode; cleared before any
        /// teardown step runs.
        /// </summary>
        public bool IsRecognizing { get; private set; }

        /// <summary>
        /// False when there is no client, including in manual multilang mode.
        /// </summary>
        internal bool IsSynchronousTranslationConfirmed => _recognizeClient?.SonioxTranslationConfirmed == true;

        public RecognizeService(AvaloniaChatMessageHandler chatMessageHandler, ITemplateProvider templateProvider, Action<string> recordingStatusUpdater, Action recordingStatusHider, Func<Task> requestAnswerWithoutUpdatingTime,
            SessionController sessionController)
        {
            _chatMessageHandler = chatMessageHandler;
            _templateProvider = templateProvider;
            _recordingStatusUpdater = recordingStatusUpdater;
            _recordingStatusHider = recordingStatusHider;
            _requestAnswerWithoutUpdatingTime = requestAnswerWithoutUpdatingTime;
            _sessionController = sessionController;
            _sendQueueLagMonitor = new AudioSendQueueLagMonitor(chatMessageHandler, nameof(RecognizeService));
            // The handler is attached to a static event, which keeps a reference to this instance
            // until Dispose detaches it.
            AudioDeviceSelectionService.AutomaticallySelected += OnAutomaticAudioDeviceSelected;
        }

        /// <summary>
        /// Only allowed while idle; there is no call here that resets the factory to null once set.
        /// </summary>
        internal void SetAudioCaptureFactory(IAudioPacketCaptureFactory captureFactory)
        {
            if (IsRecognizing)
            {
                throw new InvalidOperationException("Stop recognition before changing the audio input.");
            }

            _captureFactory = captureFactory ?? throw new ArgumentNullException(nameof(captureFactory));
        }

        // -------------------------------------------------------------
        //  Запуск: подключаемся к WebSocket, создаём запись (медиа)
        // -------------------------------------------------------------
        public async Task<bool> StartAsync()
        {
            try
            {
                // A repeated start reports success without touching the running session.
                if (IsRecognizing)
                {
                    LogHelper.Log("RecognizeService already running");
                    return true;
                }

                // Drops audio from any earlier session that was not saved.
                lock (_audioChunksLock)
                {
                    _allAudioChunks.Clear();
                }

                // Clears the flag that an earlier stop or failed start left set, so recovery and
                // send paths become active again.
                _isStopping = false;

                // 1) Загружаем конфигурацию
                RuntimeConfiguration config = AppState.ReloadRuntimeConfig(true);
                // Shows the translation warning only here; reconnects resolve the language
                // silently.
                _sonioxTranslationLanguage = ResolveSonioxTranslationLanguage(config, showRecordingWarning: true);
                // Checked before connecting so an injected input never starts on a configuration
                // that cannot carry source PCM.
                if (_captureFactory != null && !SourcePcmAudioProtocol.CanUse(config, AppState.ApplicationMode))
                {
                    throw new InvalidOperationException("An injected audio input requires the combined source PCM protocol.");
                }
                // In speaker-and-microphone mode the primary connection carries the speaker, and
                // the microphone goes through the secondary pipeline or the combined pipeline.
                var isCombined = config.AudioSourceType == AudioSourceType.SPEAKER_AND_MICROPHONE;
                var primarySource = isCombined ? AudioSourceType.SPEAKER : config.AudioSourceType;
                LogHelper.Log($"[RecognizeService] StartAsync. " +
                          $"sttModel={config.SttModel}, audioSource={config.AudioSourceType}, primarySource={primarySource}, combined={isCombined}");

                // Manual multilang mode hands the whole session to
                // ManualMultilangRecognizeSession; no client, capture or send queue is created,
                // and its stop callback ends the session through the session controller.
                if (IsManualMultilang(config))
                {
                    LogHelper.Log("[RecognizeService] Starting manual multilang session");
                    _manualMultilangSession ??= new ManualMultilangRecognizeSession(_chatMessageHandler, _templateProvider, _recordingStatusUpdater, _recordingStatusHider, reason => _sessionController.StopAsync(true, reason));
                    _manualMultilangSession.Start(config);
                    IsRecognizing = true;
                    return true;
                }

                // 2) Создаём RecognizeClient и подключаем WebSocket
                _recognizeClient = new RecognizeClient(_chatMessageHandler, _templateProvider, _sonioxTranslationLanguage);
                // The handler is created before connecting, so the same delegate can later be
                // given to the secondary and combined pipelines.
                CreateDisconnectedHandler();
                _recognizeClient.OnDisconnected += _disconnectedHandler;

                // No cancellation token is supplied, so the start waits for ConnectAsync to finish
                // on its own.
                bool connected = await _recognizeClient.ConnectAsync(
                                     config,
                                     audioSourceOverride: isCombined ? AudioSourceType.SPEAKER : null,
                                     cancellationToken: default,
                                     requestSourcePcm: SourcePcmAudioProtocol.CanUse(config, AppState.ApplicationMode))
                                 .ConfigureAwait(false);
                // A failed connection is undone by hand and returns false without the error
                // message or OnError that the catch block would produce.
                if (!connected)
                {
                    LogHelper.Log("[RecognizeService] STT WebSocket connection failed");
                    if (_disconnectedHandler != null)
                    {
                        _recognizeClient.OnDisconnected -= _disconnectedHandler;
                        _disconnectedHandler = null;
                    }
                    _recognizeClient.Dispose();
                    _recognizeClient = null;
                    IsRecognizing = false;
                    return false;
                }

                // Warns when a translation language was requested but the connected client does
                // not confirm it.
                ReportSonioxTranslationAvailability(_recognizeClient);
                _primaryMessageProcessor = CreatePrimaryMessageProcessor(primarySource);
                // The server may decline source PCM even when it was requested, and an injected
                // input cannot fall back to local capture.
                if (_captureFactory != null && !_recognizeClient.UsesSourcePcm)
                {
                    throw new InvalidOperationException("The server did not negotiate source PCM for the injected audio input.");
                }

                // The message handler is attached and receiving begins before any audio is sent,
                // so early results are not lost.
                AttachPrimaryMessageHandler(_recognizeClient);
                _recognizeClient.StartReceiving();
                IsRecognizing = true;

                // A fresh ring buffer per start; GetLastThirtySecondsWav returns null before the
                // first start and after a failed one.
                _ringBuffer = new AudioRingBuffer(_waveFormat, TimeSpan.FromSeconds(30));

                // In source PCM mode the combined pipeline sends audio itself, so the send queue
                // and local capture are not started.
                if (_recognizeClient?.UsesSourcePcm == true)
                {
                    StartCombinedPipeline(config, _recognizeClient);
                    LogHelper.Log("[RecognizeService] Combined source PCM pipeline started");
                    return true;
                }

                // The consumer loop starts before capture so queued chunks are drained from the
                // first one; it also ends once the client is no longer connected.
                StartSendQueueProcessor();
                StartPrimaryCaptureManager(config, isCombined ? AudioSourceType.SPEAKER : null);
                // A failed secondary pipeline is only logged; the session continues with the
                // speaker stream alone.
                if (isCombined)
                {
                    LogHelper.Log("[RecognizeService] Starting secondary microphone pipeline");
                    _secondaryPipeline = new SecondarySttPipeline(_chatMessageHandler, _recordingStatusUpdater, _requestAnswerWithoutUpdatingTime, _templateProvider);
                    var secondaryStarted = await _secondaryPipeline.StartAsync(config, _disconnectedHandler, _sessionController, _sonioxTranslationLanguage).ConfigureAwait(false);
                    if (!secondaryStarted)
                    {
                        LogHelper.Log("Failed to start secondary microphone STT pipeline");
                    }
                }

                LogHelper.Log("[RecognizeService] StartAsync completed successfully");
                return true;
            }
            catch (Exception ex)
            {
                // Tears down whatever part of the start succeeded before reporting, so
                // IsRecognizing is false when OnError subscribers run.
                CleanupAfterStartFailure();
                ShowRecognitionError(ex);
                if (RecognitionErrorMessageFormatter.ShouldReportToServer(ex))
                {
                    await ClientErrorReporter.SendClientErrorWithLogAsync(AppState.UserId,
                        "[RecognizeService.StartAsync] " + ex).ConfigureAwait(false);
                }

                OnError?.Invoke(ex);
                return false;
            }
        }

        /// <summary>
        /// Each step tolerates a part that was never created, because a start can fail at any
        /// point.
        /// </summary>
        private void CleanupAfterStartFailure()
        {
            // Marks the service as stopping so any disconnect or recovery already scheduled
            // returns early.
            _isStopping = true;
            IsRecognizing = false;
            _primaryMessageProcessor = null;
            _ringBuffer = null;

            CancelSendQueue();
            StopCombinedPipelineSafely();
            StopPrimaryCaptureManagerSafely();
            StopSecondaryPipelineSafely();
            DisposeRecognizeClientSafely();
            _chatMessageHandler.ClearSpeechTranslationPreviews();
        }

        /// <summary>
        /// Returns a language code only when the selected template enables synchronous translation,
        /// the model is MULTI_LANG_STREAM and the template language maps to a code. For example,
        /// translation enabled with any other model returns null and, at start, shows the "requires
        /// soniox" message.
        /// </summary>
        private string? ResolveSonioxTranslationLanguage(RuntimeConfiguration config, bool showRecordingWarning = false)
        {
            var selectedTemplate = _templateProvider.GetSelectedTemplateModelOrEmpty();
            if (!selectedTemplate.SynchronousTranslationEnabled)
            {
                return null;
            }

            var isMultilang = config.SttModel == SttModel.MULTI_LANG_STREAM;
            var language = isMultilang
                ? SonioxTranslationLanguages.GetCode(selectedTemplate.RecognizedPhrasesTranslationLanguage)
                : null;
            if (language == null && showRecordingWarning)
            {
                var key = isMultilang
                    ? "template_soniox_translation_language_invalid"
                    : "template_translation_requires_soniox";
                _chatMessageHandler.ShowSystemMessage(TranslationManager.GetUiTranslation(key), SystemMessageType.Default);
            }

            return language;
        }

        private void ShowRecognitionError(Exception ex)
        {
            _chatMessageHandler.ShowSystemMessage(
                RecognitionErrorMessageFormatter.Format(ex),
                SystemMessageType.Error);
        }

        /// <summary>
        /// Shown only when a language was requested; a null language never produces this message.
        /// </summary>
        private void ReportSonioxTranslationAvailability(RecognizeClient client)
        {
            if (_sonioxTranslationLanguage != null && !client.SonioxTranslationConfirmed)
            {
                _chatMessageHandler.ShowSystemMessage(
                    TranslationManager.GetUiTranslation("stt_soniox_translation_not_confirmed"),
                    SystemMessageType.Default);
            }
        }

        // -------------------------------------------------------------
        //  Остановка
        // -------------------------------------------------------------
        public async Task StopAsync(bool isManual = true)
        {
            // Read from the current configuration without reloading, so the mode in effect while
            // the session ran decides the final message.
            bool isManualMultilang = IsManualMultilang(AppState.RuntimeConfig);
            // Both flags are cleared first so the disconnect handler, recovery, the send loop and
            // device notifications stop acting while teardown is in progress.
            _isStopping = true;
            IsRecognizing = false;

            LogHelper.Log($"RecognizeService StopAsync called. isManual={isManual}, isManualMultilang={isManualMultilang}");

            // Capture and pipelines stop before the queue is cancelled and previews are finalized,
            // so no new audio or partial text arrives afterwards.
            await StopCombinedPipelineAsync().ConfigureAwait(false);
            StopPrimaryCaptureManagerSafely();
            _secondaryPipeline?.Stop();
            _secondaryPipeline = null;
            _primaryMessageProcessor = null;

            CancelSendQueue();
            await _chatMessageHandler.FinalizeSpeechTranslationPreviewsAsync().ConfigureAwait(false);

            // A running manual multilang session stops here and returns before the client close,
            // the WAV save and the closing message.
            if (_manualMultilangSession?.IsRunning == true)
            {
                await _manualMultilangSession.StopAsync().ConfigureAwait(false);
                return;
            }

            if (_recognizeClient != null)
            {
                // Detached before closing, so a disconnect raised by the close cannot reach the
                // failover handler.
                if (_disconnectedHandler != null)
                {
                    _recognizeClient.OnDisconnected -= _disconnectedHandler;
                    _disconnectedHandler = null;
                }
                await _recognizeClient.CloseAsync(default).ConfigureAwait(false);
                _recognizeClient.Dispose();
                _recognizeClient = null;
            }

            // Сохраняем WAV (если нужно)
            await SaveAudioToFile().ConfigureAwait(false);

            // The user message is shown only for a manual stop outside manual multilang mode.
            if (isManual && !isManualMultilang)
            {
                _chatMessageHandler.ShowSystemMessage(TranslationManager.GetUiTranslation("session_closed_by_user"), SystemMessageType.Success);
            }
        }
        // Optional helper if you want to call REST directly from here
        public async Task SendFinishManualRecognize()
        {
            await _sttRestService.RecognizeNowAsync(_templateProvider).ConfigureAwait(false);
        }

        /// <summary>
        /// Возвращает последние 30 секунд WAV (или null, если буфера нет)
        /// </summary>
        public byte[]? GetLastThirtySecondsWav() => _ringBuffer?.GetLastDurationWav();

        /// <summary>
        /// Synchronous teardown: the client is disposed without CloseAsync and no WAV is saved,
        /// unlike StopAsync.
        /// </summary>
        public void Dispose()
        {
            AudioDeviceSelectionService.AutomaticallySelected -= OnAutomaticAudioDeviceSelected;
            _isStopping = true;
            IsRecognizing = false;
            StopCombinedPipelineSafely();
            StopPrimaryCaptureManagerSafely();
            _secondaryPipeline?.Stop();
            _manualMultilangSession?.Dispose();
            if (_recognizeClient != null && _disconnectedHandler != null)
            {
                _recognizeClient.OnDisconnected -= _disconnectedHandler;
                _disconnectedHandler = null;
            }
            _recognizeClient?.Dispose();
            CancelSendQueue();
            _reconnectGate.Dispose();
            _primaryMessageProcessor = null;
        }

        /// <summary>
        /// Null configuration counts as not manual multilang.
        /// </summary>
        private static bool IsManualMultilang(RuntimeConfiguration? config)
        {
            return config != null
                   && config.SttModel == SttModel.MULTI_LANG
                   && config.MultiLangModelMode == MultilLangModelMode.MANUAL;
        }

        // -------------------------------------------------------------
        //  Вспомогательный метод – горячее обновление источника
        // -------------------------------------------------------------
        public async Task ReloadAudioSourcesFromConfigAsync(AudioSourceType? targetSourceOverride = null)
        {
            try
            {
                // Does nothing unless a session is running with either local capture or a combined
                // pipeline, so manual multilang sessions are left alone.
                if (!IsRecognizing || (_audioCaptureManager == null && _combinedPipeline == null))
                {
                    // Если распознавание не запущено, нет смысла перезагружать источники
                    return;
                }

                // With an override the current configuration is reused without reloading; the
                // chosen source is then written into that configuration object itself.
                RuntimeConfiguration config = targetSourceOverride.HasValue
                    ? AppState.RuntimeConfig
                    : AppState.ReloadRuntimeConfig(true);
                if (config == null)
                {
                    return;
                }
                var targetSource = targetSourceOverride ?? config.AudioSourceType;
                config.AudioSourceType = targetSource;

                // While source PCM is still negotiated and allowed, a source change only restarts
                // the combined pipeline on the existing client.
                if (_recognizeClient?.UsesSourcePcm == true
                    && SourcePcmAudioProtocol.CanUse(config, AppState.ApplicationMode))
                {
                    await StopCombinedPipelineAsync().ConfigureAwait(false);
                    StartCombinedPipeline(config, _recognizeClient);
                    return;
                }

                // If the combined pipeline can no longer be used, it is stopped and the local send
                // queue takes over before capture is rebuilt.
                if (_combinedPipeline != null)
                {
                    await StopCombinedPipelineAsync().ConfigureAwait(false);
                    StartSendQueueProcessor();
                }

                // Speaker-and-microphone keeps the speaker on the primary connection with an
                // explicit override and starts the secondary microphone pipeline only if one is
                // not already running.
                if (targetSource == AudioSourceType.SPEAKER_AND_MICROPHONE)
                {
                    EnsurePrimaryCaptureManager(config, AudioSourceType.SPEAKER, useOverride: true);
                    // Each switch creates a new processor, which also begins a new recognition
                    // stream in the chat handler.
                    _primaryMessageProcessor = CreatePrimaryMessageProcessor(AudioSourceType.SPEAKER);

                    if (_secondaryPipeline?.IsRunning != true)
                    {
                        _secondaryPipeline = new SecondarySttPipeline(_chatMessageHandler, _recordingStatusUpdater, _requestAnswerWithoutUpdatingTime, _templateProvider);
                        var secondaryStarted = await _secondaryPipeline.StartAsync(config, _disconnectedHandler, _sessionController, _sonioxTranslationLanguage).ConfigureAwait(false);
                        if (!secondaryStarted)
                        {
                            LogHelper.Log("[RecognizeService] Failed to start secondary microphone STT pipeline during audio source switch");
                        }
                    }

                    return;
                }

                // A single-source switch stops the microphone pipeline and lets the capture
                // manager take its source from the configuration.
                StopSecondaryPipeline();
                EnsurePrimaryCaptureManager(config, targetSource, useOverride: false);
                _primaryMessageProcessor = CreatePrimaryMessageProcessor(targetSource);
                LogHelper.Log($"[RecognizeService] Switched audio source to {targetSource}");
            }
            catch (Exception ex)
            {
                LogHelper.Log("[RecognizeService] Error in ReloadAudioSourcesFromConfigAsync: " + ex);
                ShowRecognitionError(ex);
                if (RecognitionErrorMessageFormatter.ShouldReportToServer(ex))
                {
                    await ClientErrorReporter.SendClientErrorWithLogAsync(AppState.UserId,
                        "[RecognizeService.ReloadAudioSourcesFromConfigAsync] " + ex).ConfigureAwait(false);
                }
                // A failed switch ends the whole session instead of leaving it half-switched.
                await _sessionController.StopAsync(false, "Остановка сессии из-за ошибки распознавания голоса").ConfigureAwait(false);
                OnError?.Invoke(ex);
            }
        }

        // -------------------------------------------------------------
        //  Создание обработчика сообщений
        // -------------------------------------------------------------
        private AudioMessageProcessor CreatePrimaryMessageProcessor(AudioSourceType source)
        {
            // Each call creates a processor with a new RecognitionStreamId registered with the
            // chat handler; in source PCM mode it is told that one stream carries all sources.
            var processor = new AudioMessageProcessor(
                chatMessageHandler: _chatMessageHandler,
                recordingStatusUpdater: _recordingStatusUpdater,
                requestAnswerWithoutUpdatingTime: _requestAnswerWithoutUpdatingTime,
                source: source,
                singleRecognitionStream: _recognizeClient?.UsesSourcePcm == true);
            _chatMessageHandler.BeginRecognitionStream(processor.RecognitionStreamId);
            processor.SetSessionController(_sessionController);

            // Partial and final results are passed on through UiSafe.Do, and finals are always
            // sent with false as the second argument.
            processor.PartialMessageReceived += parsed =>
            {
                UiSafe.Do(() =>
                {
                    _chatMessageHandler.HandleSpeechRecognizePartial(parsed);
                }, default(DispatcherPriority));
            };
            processor.FinalMessageReceived += parsed =>
            {
                UiSafe.Do(() =>
                {
                    _chatMessageHandler.HandleSpeechRecognizeFinal(parsed, false);
                }, default(DispatcherPriority));
            };
            return processor;
        }

        private void AttachPrimaryMessageHandler(RecognizeClient recognizeClient)
        {
            // The processor is read from the field when each message arrives, so replacing
            // _primaryMessageProcessor redirects messages without resubscribing.
            recognizeClient.MessageReceived += message =>
            {
                var processor = _primaryMessageProcessor;
                // Messages from a client that has been replaced by a reconnect are dropped, since
                // its subscription is never removed.
                if (ReferenceEquals(recognizeClient, _recognizeClient))
                {
                    processor?.ProcessServerMessage(message);
                }
            };
        }

        /// <summary>
        /// Each call makes a new delegate with its own handled flag, so a fresh connection can
        /// trigger recovery again while repeated reports from the old one are ignored.
        /// </summary>
        private void CreateDisconnectedHandler()
        {
            var handled = 0;
            _disconnectedHandler = (client, reason) =>
            {
                if (Interlocked.Exchange(ref handled, 1) != 0)
                {
                    LogHelper.Log("[RecognizeService] Duplicate STT disconnect ignored.");
                    return;
                }

                // The URI is taken from the client that reported the failure, so the
                // alternate-host switch targets the host that actually failed.
                var failedServerUri = client.ServerUri;
                SafeTask.FireAndForget(() => RecoverAfterDisconnectAsync(failedServerUri, reason), nameof(RecognizeService) + ".RecoverAfterDisconnect");
            };
        }

        /// <summary>
        /// Only the chunk and failure events are wired here; chunks go both to local recording and
        /// to the send queue.
        /// </summary>
        private void StartPrimaryCaptureManager(
            RuntimeConfiguration config,
            AudioSourceType? overrideSource)
        {
            _audioCaptureManager = new AudioCaptureManager(
                config: config,
                overrideAudioSource: overrideSource);
            _audioCaptureManager.AudioChunkAvailable += OnPrimaryAudioChunkAvailable;
            _audioCaptureManager.Failed += OnAudioCaptureFailed;
            _audioCaptureManager.Start();
        }

        private void OnAutomaticAudioDeviceSelected(AudioDeviceSelection selection)
        {
            // Device notices are shown only during an active session that is not stopping.
            if (!IsRecognizing || _isStopping)
            {
                return;
            }

            string messageKey = selection.Source == AudioSourceType.SPEAKER
                ? "audio_speaker_device_switched"
                : "audio_microphone_device_switched";
            _chatMessageHandler.ShowSystemMessage(
                TranslationManager.FormatUi(messageKey, selection.Name),
                SystemMessageType.Info);
        }

        /// <summary>
        /// The error is shown and raised at once, and the session stop runs in the background with
        /// the formatted message as its reason.
        /// </summary>
        private void OnAudioCaptureFailed(Exception error)
        {
            ShowRecognitionError(error);
            OnError?.Invoke(error);
            SafeTask.FireAndForget(
                () => StopAsyncSafe(RecognitionErrorMessageFormatter.Format(error)),
                nameof(RecognizeService) + ".AudioCaptureFailed");
        }

        /// <summary>
        /// The send queue, primary capture and secondary pipeline are shut down first; the pipeline
        /// then gets the client, the shared disconnect delegate and the optional injected factory,
        /// and only its speaker audio is recorded locally.
        /// </summary>
        private void StartCombinedPipeline(RuntimeConfiguration config, RecognizeClient client)
        {
            CancelSendQueue(clearQueue: true);
            StopPrimaryCaptureManagerSafely();
            StopSecondaryPipelineSafely();

            var pipeline = new CombinedSttPipeline(
                client: client,
                transportFailed: _disconnectedHandler,
                sendQueueLagMonitor: _sendQueueLagMonitor,
                captureFactory: _captureFactory);
            _combinedPipeline = pipeline;

            pipeline.SpeakerAudioCaptured += RecordPrimaryAudio;
            // A runtime failure is always reported to the server and ends the session.
            pipeline.Failed += ex =>
            {
                OnError?.Invoke(ex);
                SafeTask.FireAndForget(
                    () => ClientErrorReporter.SendClientErrorWithLogAsync(
                        AppState.UserId,
                        "[CombinedSttPipeline.Runtime] " + ex),
                    nameof(CombinedSttPipeline) + ".ReportRuntimeError");
                SafeTask.FireAndForget(
                    () => StopAsyncSafe(RecognitionErrorMessageFormatter.Format(ex)),
                    nameof(CombinedSttPipeline) + ".StopSession");
            };
            // A microphone start failure is shown and reported only when the formatter allows it,
            // and the session keeps running.
            pipeline.FailedMicrophoneStartup += ex =>
            {
                ShowRecognitionError(ex);
                if (RecognitionErrorMessageFormatter.ShouldReportToServer(ex))
                {
                    SafeTask.FireAndForget(
                        () => ClientErrorReporter.SendClientErrorWithLogAsync(
                            AppState.UserId,
                            "[CombinedSttPipeline.MicrophoneStart] " + ex),
                        nameof(CombinedSttPipeline) + ".ReportMicrophoneError");
                }
            };
            pipeline.Start(config);
        }

        private async Task StopCombinedPipelineAsync()
        {
            // The field is cleared before awaiting, so a second caller during the await finds null
            // and does not stop the same pipeline twice.
            var pipeline = _combinedPipeline;
            _combinedPipeline = null;
            if (pipeline == null)
            {
                return;
            }

            await pipeline.StopAsync().ConfigureAwait(false);
            pipeline.Dispose();
        }

        /// <summary>
        /// Used on synchronous paths; it only disposes, without awaiting StopAsync, and logs
        /// instead of throwing.
        /// </summary>
        private void StopCombinedPipelineSafely()
        {
            var pipeline = _combinedPipeline;
            _combinedPipeline = null;
            try
            {
                pipeline?.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Log("[RecognizeService] Combined STT cleanup failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// An existing manager first reloads its source from configuration and is kept if it then
        /// captures the target; otherwise it is replaced. With useOverride the target is forced,
        /// for example SPEAKER in speaker-and-microphone mode; without it the manager takes its
        /// source from the configuration.
        /// </summary>
        private void EnsurePrimaryCaptureManager(
            RuntimeConfiguration config,
            AudioSourceType targetSource,
            bool useOverride)
        {
            if (_audioCaptureManager != null)
            {
                _audioCaptureManager.ReloadAudioSourceFromConfig();
                if (_audioCaptureManager.CurrentSource == targetSource)
                {
                    return;
                }

                StopPrimaryCaptureManagerSafely();
            }

            StartPrimaryCaptureManager(config, useOverride ? targetSource : null);
        }

        /// <summary>
        /// Unlike StopSecondaryPipelineSafely, this calls Stop only on a running pipeline and lets
        /// exceptions propagate.
        /// </summary>
        private void StopSecondaryPipeline()
        {
            if (_secondaryPipeline?.IsRunning == true)
            {
                _secondaryPipeline.Stop();
            }

            _secondaryPipeline = null;
        }

        /// <summary>
        /// The field is cleared before disposal so no other path reuses a manager that is being
        /// torn down; only the chunk handler is detached here.
        /// </summary>
        private void StopPrimaryCaptureManagerSafely()
        {
            var manager = _audioCaptureManager;
            _audioCaptureManager = null;
            if (manager == null)
            {
                return;
            }

            try
            {
                manager.AudioChunkAvailable -= OnPrimaryAudioChunkAvailable;
                manager.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Log("[RecognizeService] Primary audio cleanup after failed start failed: " + ex.Message, ex);
            }
        }

        private void StopSecondaryPipelineSafely()
        {
            var pipeline = _secondaryPipeline;
            _secondaryPipeline = null;
            if (pipeline == null)
            {
                return;
            }

            try
            {
                pipeline.Stop();
            }
            catch (Exception ex)
            {
                LogHelper.Log("[RecognizeService] Secondary audio cleanup after failed start failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Clears the disconnect delegate even when there is no client, so a later start always
        /// creates a fresh one.
        /// </summary>
        private void DisposeRecognizeClientSafely()
        {
            var client = _recognizeClient;
            _recognizeClient = null;
            if (client == null)
            {
                _disconnectedHandler = null;
                return;
            }

            if (_disconnectedHandler != null)
            {
                client.OnDisconnected -= _disconnectedHandler;
                _disconnectedHandler = null;
            }

            try
            {
                client.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Log("[RecognizeService] Recognize client cleanup after failed start failed: " + ex.Message, ex);
            }
        }

        // -------------------------------------------------------------
        //  Очередь отправки аудио
        // -------------------------------------------------------------
        private void StartSendQueueProcessor()
        {
            // The loop is handed to SafeTask.FireAndForget and not awaited; it runs until the
            // token is cancelled or the client is no longer connected.
            _sendQueueCts = new CancellationTokenSource();
            SafeTask.FireAndForget(
                ProcessSendQueueAsync(_sendQueueCts.Token),
                nameof(RecognizeService) + ".ProcessSendQueue");
        }

        /// <summary>
        /// The field is nulled in finally even if Cancel or Dispose throws, so
        /// StartSendQueueProcessor always creates a new source.
        /// </summary>
        private void CancelSendQueue(bool clearQueue = true)
        {
            try
            {
                _sendQueueCts?.Cancel();
                _sendQueueCts?.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Log("[RecognizeService] Send queue cancellation failed: " + ex.Message, ex);
            }
            finally
            {
                _sendQueueCts = null;
            }

            if (clearQueue)
            {
                ClearSendQueue();
            }
        }

        /// <summary>
        /// Recording happens before enqueueing, so the ring buffer and the saved file see the same
        /// chunk the server is sent.
        /// </summary>
        private void OnPrimaryAudioChunkAvailable(byte[] chunk)
        {
            RecordPrimaryAudio(chunk);
            EnqueueAudioChunk(chunk);
        }

        private void RecordPrimaryAudio(byte[] chunk)
        {
            // The ring buffer takes the original array.
            _ringBuffer?.AddSamples(chunk, 0, chunk.Length);
            if (AppState.RuntimeConfig.SaveAudioSessions)
            {
                lock (_audioChunksLock)
                {
                    // Cloned so the saved copy does not depend on the array passed in by the
                    // capture event.
                    _allAudioChunks.Add((byte[])chunk.Clone());
                }
            }
        }

        private async Task RecoverAfterDisconnectAsync(string? failedServerUri, string? reason)
        {
            // Checked once before waiting for the gate and again after it, because a stop can
            // happen while another recovery holds the gate.
            if (_isStopping || !IsRecognizing)
            {
                return;
            }

            await _reconnectGate.WaitAsync().ConfigureAwait(false);
            try
            {
                if (_isStopping || !IsRecognizing)
                {
                    return;
                }

                LogHelper.Log("[RecognizeService] STT disconnected. Starting failover reconnect. reason=" + (reason ?? "not specified"));
                // The failed host is swapped for an alternate before the new client connects, so
                // the reconnect can go to a different server.
                _sendQueueLagMonitor.WarnConnectionIssue(reason);
                if (failedServerUri != null)
                {
                    ServerUriManager.TryUseAlternateHost(failedServerUri, "STT WebSocket disconnected");
                }
                // Everything tied to the old connection is torn down before the new client is
                // built; queued audio is discarded.
                CancelSendQueue(clearQueue: true);
                await StopCombinedPipelineAsync().ConfigureAwait(false);
                StopSecondaryPipeline();
                DisposeCurrentRecognizeClient();

                var config = AppState.ReloadRuntimeConfig(true);
                // The configuration is reloaded, so a reconnect follows any setting changed since
                // the start.
                _sonioxTranslationLanguage = ResolveSonioxTranslationLanguage(config);
                var isCombined = config.AudioSourceType == AudioSourceType.SPEAKER_AND_MICROPHONE;
                var primarySource = isCombined ? AudioSourceType.SPEAKER : config.AudioSourceType;
                var client = new RecognizeClient(_chatMessageHandler, _templateProvider, _sonioxTranslationLanguage);
                // A new delegate with a fresh handled flag is used for the new connection, so it
                // can trigger recovery again.
                CreateDisconnectedHandler();
                client.OnDisconnected += _disconnectedHandler;

                var connected = await client.ConnectAsync(
                        config,
                        audioSourceOverride: isCombined ? AudioSourceType.SPEAKER : null,
                        requestSourcePcm: SourcePcmAudioProtocol.CanUse(config, AppState.ApplicationMode))
                    .ConfigureAwait(false);
                // If the reconnect fails, the session is stopped with the original disconnect
                // reason.
                if (!connected)
                {
                    client.Dispose();
                    LogHelper.Log("[RecognizeService] STT failover reconnect failed; stopping session");
                    await StopAsyncSafe(reason).ConfigureAwait(false);
                    return;
                }

                // A stop may have run while connecting, so the new client is dropped instead of
                // being installed.
                if (_isStopping || !IsRecognizing)
                {
                    client.Dispose();
                    return;
                }

                _recognizeClient = client;
                ReportSonioxTranslationAvailability(client);
                _primaryMessageProcessor = CreatePrimaryMessageProcessor(primarySource);
                AttachPrimaryMessageHandler(client);
                client.StartReceiving();

                if (client.UsesSourcePcm)
                {
                    StartCombinedPipeline(config, client);
                    LogHelper.Log("[RecognizeService] Combined STT failover reconnect completed");
                    return;
                }

                EnsurePrimaryCaptureManager(config, primarySource, useOverride: isCombined);
                if (isCombined)
                {
                    LogHelper.Log("[RecognizeService] Restarting secondary microphone pipeline after STT failover reconnect");
                    _secondaryPipeline = new SecondarySttPipeline(_chatMessageHandler, _recordingStatusUpdater, _requestAnswerWithoutUpdatingTime, _templateProvider);
                    var secondaryStarted = await _secondaryPipeline.StartAsync(config, _disconnectedHandler, _sessionController, _sonioxTranslationLanguage).ConfigureAwait(false);
                    if (!secondaryStarted)
                    {
                        LogHelper.Log("[RecognizeService] Failed to restart secondary microphone STT pipeline after failover reconnect");
                    }
                }

                // Cleared again before the consumer restarts, so chunks captured during the
                // reconnect are not sent on the new connection.
                ClearSendQueue();
                LogHelper.Log("[RecognizeService] Cleared primary audio send queue after STT failover reconnect");
                StartSendQueueProcessor();
                LogHelper.Log("[RecognizeService] STT failover reconnect completed. host=" + ServerUriManager.RestServerUri);
            }
            catch (Exception ex)
            {
                LogHelper.Log("[RecognizeService] STT failover reconnect error: " + ex.Message, ex);
                OnError?.Invoke(ex);
                await StopAsyncSafe(reason).ConfigureAwait(false);
            }
            finally
            {
                // Released on every path, including early returns, so a later disconnect can run
                // its own recovery.
                _reconnectGate.Release();
            }
        }

        /// <summary>
        /// Unlike DisposeRecognizeClientSafely it leaves _disconnectedHandler set; recovery
        /// replaces it right after this call.
        /// </summary>
        private void DisposeCurrentRecognizeClient()
        {
            var client = _recognizeClient;
            _recognizeClient = null;
            if (client == null)
            {
                return;
            }

            if (_disconnectedHandler != null)
            {
                client.OnDisconnected -= _disconnectedHandler;
            }

            try
            {
                client.Dispose();
            }
            catch (Exception ex)
            {
                LogHelper.Log("[RecognizeService] Recognize client cleanup before reconnect failed: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns at once if a stop is already in progress. Failures of the controller stop are
        /// only logged, and the reason, when given, is also shown as an error message.
        /// </summary>
        private async Task StopAsyncSafe(string? reason = null)
        {
            if (_isStopping) return;
            try
            {
                await _sessionController.StopAsync(false, string.IsNullOrWhiteSpace(reason)
                                           ? TranslationManager.TranslateUiText("Соединение с сервером было закрыто")
                                           : reason).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogHelper.Log("StopAsyncSafe error: " + ex.Message);
            }

            if (!string.IsNullOrWhiteSpace(reason))
            {
                _chatMessageHandler.ShowSystemMessage(reason, SystemMessageType.Error);
            }
        }

        /// <summary>
        /// Drains the semaphore with non-blocking waits until its count is zero, so the loop does
        /// not wake for chunks that were removed.
        /// </summary>
        private void ClearSendQueue()
        {
            lock (_sendQueue)
            {
                _sendQueue.Clear();
                _sendQueueEnqueuedAtTicks.Clear();
                _queuedAudioBytes = 0;
                while (_queueSignal.Wait(0)) { }
            }
        }

        private void EnqueueAudioChunk(byte[] data)
        {
            long queuedBytes;
            long oldestEnqueuedAtTicks;

            lock (_sendQueue)
            {
                // The timestamp is taken and queued under the same lock as the chunk, keeping both
                // queues in the same order.
                var enqueuedAtTicks = DateTime.UtcNow.Ticks;
                _sendQueue.Enqueue(data);
                _sendQueueEnqueuedAtTicks.Enqueue(enqueuedAtTicks);
                _queuedAudioBytes += data.Length;
                queuedBytes = _queuedAudioBytes;
                // The lag monitor gets the age of the oldest waiting chunk, found with Peek, not
                // of the one just added.
                oldestEnqueuedAtTicks = _sendQueueEnqueuedAtTicks.Count > 0
                    ? _sendQueueEnqueuedAtTicks.Peek()
                    : 0;
            }

            _sendQueueLagMonitor.CheckQueue(queuedBytes, oldestEnqueuedAtTicks);
            // One release per enqueued chunk; since it happens outside the lock, a clear can
            // remove the chunk before the signal arrives, which the loop handles by finding an
            // empty queue.
            _queueSignal.Release();
        }

        private async Task ProcessSendQueueAsync(CancellationToken token)
        {
            // The loop also ends once the client reports it is no longer connected, so a reconnect
            // must start a new processor.
            while (!token.IsCancellationRequested && _recognizeClient?.IsConnected == true)
            {
                try
                {
                    await _queueSignal.WaitAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                byte[]? chunk = null;
                long enqueuedAtTicks = 0;
                long remainingQueuedBytes = 0;
                lock (_sendQueue)
                {
                    // An empty queue after a signal means a clear ran in between; the iteration
                    // then sends nothing.
                    if (_sendQueue.Count > 0)
                    {
                        chunk = _sendQueue.Dequeue();
                        enqueuedAtTicks = _sendQueueEnqueuedAtTicks.Count > 0
                            ? _sendQueueEnqueuedAtTicks.Dequeue()
                            : 0;
                        // Clamped so the byte total never goes below zero.
                        _queuedAudioBytes = Math.Max(0, _queuedAudioBytes - chunk.Length);
                        remainingQueuedBytes = _queuedAudioBytes;
                    }
                }
                if (chunk != null)
                {
                    _sendQueueLagMonitor.CheckDequeuedChunk(enqueuedAtTicks, remainingQueuedBytes);
                    try
                    {
                        if (!_isStopping && _recognizeClient?.IsConnected == true)
                        {
                            if (_recognizeClient.UsesSourcePcm)
                            {
                                // In source PCM mode each chunk is tagged with the capture
                                // manager's current source, or SPEAKER when there is no manager.
                                await _recognizeClient.SendSourceAudioAsync(
                                    _audioCaptureManager?.CurrentSource ?? AudioSourceType.SPEAKER,
                                    chunk,
                                    finalizeAfter: false,
                                    cancellationToken: token).ConfigureAwait(false);
                            }
                            else
                            {
                                await _recognizeClient.SendAudioAsync(chunk, token).ConfigureAwait(false);
                            }
                        }
                        else if (!_isStopping)
                        {
                            // A chunk taken while disconnected is dropped with a warning rather
                            // than queued again.
                            _sendQueueLagMonitor.WarnConnectionIssue(
                                "STT WebSocket is not connected while sending audio.");
                        }
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        break;
                    }
                    catch (Exception ex) when (!_isStopping)
                    {
                        LogHelper.Log("Error sending audio: " + ex.Message);
                        _sendQueueLagMonitor.WarnConnectionIssue(ex.Message);
                        OnError?.Invoke(ex);
                    }
                }
            }
        }

        // -------------------------------------------------------------
        //  Сохранение всего аудио в WAV
        // -------------------------------------------------------------
        private async Task SaveAudioToFile()
        {
            // The saved list is used only when SaveAudioSessions is on, read again at stop time.
            if (!AppState.RuntimeConfig.SaveAudioSessions)
            {
                return;
            }

            try
            {
                List<byte[]> chunksCopy;
                lock (_audioChunksLock)
                {
                    if (_allAudioChunks.Count == 0)
                    {
                        return;
                    }

                    // The chunks are copied and the list emptied under the lock, so the file is
                    // built without holding it and a repeated save writes nothing.
                    chunksCopy = new List<byte[]>(_allAudioChunks);
                    _allAudioChunks.Clear();
                }

                // For example chunks of 3200 and 1600 bytes give 4800 bytes, which at 32000 bytes
                // per second of this format is 0.15 seconds of audio.
                int totalLength = chunksCopy.Sum(chunk => chunk.Length);
                byte[] allBytes = new byte[totalLength];
                int offset = 0;
                foreach (var chunk in chunksCopy)
                {
                    Buffer.BlockCopy(chunk, 0, allBytes, offset, chunk.Length);
                    offset += chunk.Length;
                }

                Directory.CreateDirectory("records");
                // The file goes under "records" relative to the current working directory, named
                // with the local time to the second, so two saves in the same second would target
                // the same name.
                string filePath = Path.Combine("records", $"recording_{DateTime.Now:yyyyMMdd_HHmmss}.wav");

                // The write runs on the thread pool with the same 16 kHz, 16-bit mono format used
                // for capture.
                await Task.Run(() =>
                {
                    using (var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    using (var writer = new WaveFileWriter(fs, _waveFormat))
                    {
                        writer.Write(allBytes, 0, allBytes.Length);
                    }
                }).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Save errors are logged and raised through OnError, and StopAsync still
                // completes.
                LogHelper.Log("Error saving WAV: " + ex.Message);
                OnError?.Invoke(ex);
            }
        }
    }
}
