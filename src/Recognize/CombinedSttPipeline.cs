/*
 * Captures speaker and microphone audio on one shared sample clock, routes it through per-source
 * voice-activity detection, and streams the selected chunks over one source-PCM connection.
 * Capture callbacks push packets into a packet queue. A processing loop drains that queue whenever
 * data arrives or every 16 ms, feeds the router, and writes the chunks it emits into an unbounded
 * channel. A separate sending loop reads the channel and sends each chunk. A shared cancellation
 * source ends both loops on stop or on the first fault, and that fault is reported only once.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Avalonia.Threading;
using Melvalin.Avalonia.Audio;
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Rest;
using Melvalin.Avalonia.Services;
using NAudio.Wave;

namespace Melvalin.Avalonia.Recognize;

internal sealed class CombinedSttPipeline : IDisposable
{
    private readonly RecognizeClient _client;
    private readonly Action<RecognizeClient, string> _transportFailed;
    private readonly AudioSendQueueLagMonitor _sendQueueLagMonitor;
    private readonly IAudioPacketCaptureFactory _captureFactory;
    /// <summary>
    /// Cancelled by the first fault or at the end of StopCoreAsync. Once cancelled, Start throws,
    /// OnPacket drops packets and both loops exit.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    private readonly CapturedAudioPacketQueue _packets = new();
    /// <summary>
    /// One reader and one writer is correct here: Enqueue is only called from the processing loop,
    /// and only SendChunksAsync reads.
    /// </summary>
    private readonly Channel<QueuedAudio> _outgoing = Channel.CreateUnbounded<QueuedAudio>(new UnboundedChannelOptions
    {
        SingleReader = true,
        SingleWriter = true
    });
    /// <summary>
    /// Serialises Start and StopAsync so shutdown cannot interleave with capture setup.
    /// </summary>
    private readonly object _lifecycleGate = new();
    /// <summary>
    /// The clock, both detectors and the router are assigned in StartCore and stay null until Start
    /// runs.
    /// </summary>
    private AudioCaptureClock _clock = null!;
    private IAudioPacketCapture? _speakerCapture;
    private IAudioPacketCapture? _microphoneCapture;
    private SourceVoiceActivityDetector _speakerVad = null!;
    private SourceVoiceActivityDetector _microphoneVad = null!;
    private Task? _processingTask;
    private Task? _sendingTask;
    private CombinedAudioRouter _router = null!;
    /// <summary>
    /// Set to 1 by the first ReportFault; later faults are ignored.
    /// </summary>
    private int _faultReported;
    /// <summary>
    /// Samples waiting in _outgoing, counted as two bytes each. Enqueue adds to it and the sender
    /// subtracts on dequeue.
    /// </summary>
    private long _queuedSamples;
    private bool _disposed;
    /// <summary>
    /// Cached so repeated StopAsync calls share one shutdown.
    /// </summary>
    private Task? _stoppingTask;

    public CombinedSttPipeline(RecognizeClient client, Action<RecognizeClient, string> transportFailed,
        AudioSendQueueLagMonitor sendQueueLagMonitor, IAudioPacketCaptureFactory? captureFactory = null)
    {
        _client = client;
        _transportFailed = transportFailed;
        _sendQueueLagMonitor = sendQueueLagMonitor;
        _captureFactory = captureFactory ?? DeviceAudioPacketCaptureFactory.Instance;
    }

    public event Action<byte[]>? SpeakerAudioCaptured;
    public event Action<Exception>? Failed;

    public void Start(RuntimeConfiguration config)
    {
        lock (_lifecycleGate)
        {
            // A pipeline that has already stopped or faulted cannot be restarted.
            _stop.Token.ThrowIfCancellationRequested();
            StartCore(config);
        }
    }

    private void StartCore(RuntimeConfiguration config)
    {
        // Fails before any capture or task exists if the client did not negotiate source PCM.
        if (!_client.UsesSourcePcm) throw new InvalidOperationException("Combined STT requires a negotiated source PCM connection");
        var modelPath = Path.Combine(AppContext.BaseDirectory, "onnx", "silero_vad_v6.onnx");
        // Each source gets its own detector loaded from the same model file, so speech state is
        // tracked per source.
        _speakerVad = new SourceVoiceActivityDetector(modelPath);
        _microphoneVad = new SourceVoiceActivityDetector(modelPath);
        var preRollMs = GlobalServerConfig.Instance.GetCombinedSttPreRollMs();
        _router = new CombinedAudioRouter(_speakerVad, _microphoneVad, preRollMs);
        _clock = new AudioCaptureClock();
        // Both loops start before any capture so packets have consumers from the first callback.
        _sendingTask = Task.Run(SendChunksAsync);
        _processingTask = Task.Run(ProcessPacketsAsync);
        _speakerCapture = CreateCapture(config, AudioSourceType.SPEAKER);
        _speakerCapture.Start();
        // Starting the speaker capture can raise a fault; if that already cancelled, stop before
        // touching the microphone.
        _stop.Token.ThrowIfCancellationRequested();
        AppState.Stopwatch.Start();
        // Microphone failure is not fatal: the pipeline keeps running on speakers alone and
        // reports the error through FailedMicrophoneStartup.
        try
        {
            _microphoneCapture = CreateCapture(config, AudioSourceType.MICROPHONE);
            _microphoneCapture.Start();
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception micStartEx)
        {
            LogHelper.Log($"[Combined STT] Microphone startup failed; continuing with speakers: {micStartEx.Message}", micStartEx);
            DisposeCapture(ref _microphoneCapture);
            FailedMicrophoneStartup?.Invoke(micStartEx);
        }
        _stop.Token.ThrowIfCancellationRequested();
        LogHelper.Log("[Combined STT] Started two timestamped captures with one source PCM WebSocket");
    }

    public event Action<Exception>? FailedMicrophoneStartup;

    private IAudioPacketCapture CreateCapture(RuntimeConfiguration config, AudioSourceType source)
    {
        // Every capture shares _clock, so sample positions from both sources lie on one timeline.
        // Capture failures become non-transport faults.
        var capture = _captureFactory.Create(config, source, _clock);
        capture.PacketAvailable += OnPacket;
        capture.Failed += ex => ReportFault(ex, false);
        return capture;
    }

    /// <summary>
    /// Runs on capture threads. A packet starting more than 8000 samples ahead of the clock faults
    /// the pipeline. Otherwise it is queued, and a lag warning fires when its end is over 16000
    /// samples old or the queue reaches its warning count. Example: now=100000 and EndSample=80000
    /// give an age of 20000, logged as packetAgeMs=1250. Device-switch replays skip the age check.
    /// </summary>
    private void OnPacket(CapturedAudioPacket packet)
    {
        if (_stop.IsCancellationRequested) return;
        var currentSample = _clock.NowSample;
        var ageSamples = Math.Max(0L, currentSample - packet.EndSample);
        if (packet.StartSample > currentSample + 8000L)
            ReportFault(new InvalidOperationException($"STT capture timeline is invalid. source={packet.Source}, startSample={packet.StartSample}, nowSample={currentSample}"), false);
        else
        {
            if (!packet.IsDeviceSwitchReplay && ageSamples > 16000L)
                WarnCaptureProcessingLag(packet, ageSamples, _packets.Count);
            if (!_packets.TryWrite(packet, out var queuedPackets))
            {
                if (!_stop.IsCancellationRequested)
                    _sendQueueLagMonitor.WarnCaptureProcessingLag($"capture queue is unavailable; source={packet.Source}");
            }
            else if (queuedPackets >= CapturedAudioPacketQueue.WarningPacketCount)
                WarnCaptureProcessingLag(packet, ageSamples, queuedPackets);
        }
    }

    /// <summary>
    /// Wakes on whichever comes first, readable packets or a 16 ms tick, so the router advances
    /// even when no audio arrives. Each wait task is kept across iterations and replaced only after
    /// it completes.
    /// </summary>
    private async Task ProcessPacketsAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(16));
            var packetsReady = _packets.WaitToReadAsync(_stop.Token).AsTask();
            var timerReady = timer.WaitForNextTickAsync(_stop.Token).AsTask();
            while (!_stop.IsCancellationRequested)
            {
                await Task.WhenAny(packetsReady, timerReady).ConfigureAwait(false);
                // A false result from WaitToReadAsync, after StopCoreAsync completes the queue,
                // ends the loop once Complete has flushed the router's remaining audio through
                // Enqueue.
                if (packetsReady.IsCompleted && !await packetsReady.ConfigureAwait(false))
                {
                    _router.Complete(_clock.NowSample, Enqueue);
                    break;
                }
                if (timerReady.IsCompleted)
                {
                    // A false tick ends the loop.
                    if (!await timerReady.ConfigureAwait(false)) break;
                    timerReady = timer.WaitForNextTickAsync(_stop.Token).AsTask();
                }
                while (_packets.TryRead(out var packet))
                {
                    var queueAgeSamples = Math.Max(0L, _clock.NowSample - packet.EndSample);
                    if (!packet.IsDeviceSwitchReplay && queueAgeSamples > 16000L)
                        WarnCaptureProcessingLag(packet, queueAgeSamples, _packets.Count);
                    // Speaker PCM, replays included, is forwarded to subscribers on this loop's
                    // thread before routing.
                    if (packet.Source == AudioSourceType.SPEAKER) SpeakerAudioCaptured?.Invoke(packet.Pcm);
                    // Replays go through the router's replay path, which receives Enqueue and can
                    // emit chunks at once; live packets are only added until Advance.
                    if (packet.IsDeviceSwitchReplay) _router.ReplayDeviceAudio(packet, Enqueue);
                    else _router.Add(packet);
                }
                var now = _clock.NowSample;
                // Lets the router emit whatever buffered audio it has settled on up to the current
                // clock sample.
                _router.Advance(now, Enqueue);
                // Re-arm the packet wait only after it fired; otherwise the pending wait is
                // reused.
                if (packetsReady.IsCompleted) packetsReady = _packets.WaitToReadAsync(_stop.Token).AsTask();
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { ReportFault(ex, false); }
    }

    /// <summary>
    /// Converts samples to milliseconds at 16000 per second; 24000 samples become 1500 ms.
    /// </summary>
    private void WarnCaptureProcessingLag(CapturedAudioPacket packet, long ageSamples, int queuedPackets)
    {
        var detail =
            $"source={packet.Source}, packetAgeMs={ageSamples * 1000L / 16000L}, queuedPackets={queuedPackets}";
        _sendQueueLagMonitor.WarnCaptureProcessingLag(detail);
    }

    /// <summary>
    /// Called by the router on the processing loop. The counter is raised before writing so an
    /// immediate dequeue does not push it below zero, and it is rolled back if the write fails. The
    /// queued total, doubled to bytes, and the enqueue time go to the lag monitor.
    /// </summary>
    private void Enqueue(SelectedAudioChunk chunk)
    {
        // Throwing on cancellation unwinds the router call, and the processing loop ends quietly.
        _stop.Token.ThrowIfCancellationRequested();
        var queuedAudio = new QueuedAudio(chunk, DateTime.UtcNow.Ticks);
        var queuedSamples = Interlocked.Add(ref _queuedSamples, chunk.Pcm.Length / 2);
        if (!_outgoing.Writer.TryWrite(queuedAudio))
        {
            Interlocked.Add(ref _queuedSamples, -chunk.Pcm.Length / 2);
            _stop.Token.ThrowIfCancellationRequested();
            throw new InvalidOperationException("Combined STT send queue is unavailable");
        }
        _sendQueueLagMonitor.CheckQueue(queuedSamples * 2L, queuedAudio.EnqueuedAtUtcTicks);
    }

    /// <summary>
    /// Sends chunks in queue order, one at a time. Each send gets a one-second timeout linked to
    /// _stop. A timeout throws while _stop is not cancelled, so it reaches the general catch as a
    /// transport fault. The loop ends normally when the writer is completed and the channel is
    /// drained.
    /// </summary>
    private async Task SendChunksAsync()
    {
        try
        {
            await foreach (var queuedAudio in _outgoing.Reader.ReadAllAsync(_stop.Token).ConfigureAwait(false))
            {
                var chunk = queuedAudio.Chunk;
                var queuedSamples = Interlocked.Add(ref _queuedSamples, -chunk.Pcm.Length / 2);
                // Math.Max keeps the reported size from going negative.
                _sendQueueLagMonitor.CheckDequeuedChunk(queuedAudio.EnqueuedAtUtcTicks, Math.Max(0, queuedSamples) * 2L);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(1));
                await _client.SendSourceAudioAsync(chunk.Source, chunk.Pcm, chunk.FinalizeAfter, timeout.Token)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { ReportFault(ex, true); }
    }

    /// <summary>
    /// Reports at most one fault, and none after a stop. Cancelling _stop halts packet handling and
    /// both loops. The callback runs on a separate task so the faulting thread is not blocked.
    /// Transport faults go to the constructor's callback with the client; all others go to Failed.
    /// </summary>
    private void ReportFault(Exception ex, bool transport)
    {
        if (_stop.IsCancellationRequested || Interlocked.Exchange(ref _faultReported, 1) != 0) return;
        LogHelper.Log($"[Combined STT] Pipeline stopped: {ex.Message}", ex);
        _stop.Cancel();
        SafeTask.Run(() =>
        {
            if (transport) _transportFailed?.Invoke(_client, ex.Message);
            else Failed?.Invoke(ex);
        }, "CombinedSttPipeline.ReportFault");
    }

    public Task StopAsync()
    {
        // The first call starts shutdown; later calls return the same task.
        lock (_lifecycleGate) return _stoppingTask ??= StopCoreAsync();
    }

    /// <summary>
    /// Order matters. Captures are disposed first so no new packets arrive. The packet queue is
    /// completed next, so the processing loop flushes the router and exits. Then the channel is
    /// completed so the sender drains every chunk. _stop is cancelled only after that. Packets
    /// still queued are not routed, but their speaker PCM still reaches SpeakerAudioCaptured.
    /// </summary>
    private async Task StopCoreAsync()
    {
        DisposeCapture(ref _speakerCapture);
        DisposeCapture(ref _microphoneCapture);
        _packets.TryComplete();
        if (_processingTask is not null) await _processingTask.ConfigureAwait(false);
        _outgoing.Writer.TryComplete();
        if (_sendingTask is not null) await _sendingTask.ConfigureAwait(false);
        _stop.Cancel();
        while (_packets.TryRead(out var packet))
            if (packet.Source == AudioSourceType.SPEAKER) SpeakerAudioCaptured?.Invoke(packet.Pcm);
    }

    /// <summary>
    /// Clears the field before disposing so a second call does nothing; disposal errors are logged,
    /// not thrown.
    /// </summary>
    private static void DisposeCapture(ref IAudioPacketCapture? capture)
    {
        var value = capture;
        capture = null;
        try { value?.Dispose(); }
        catch (Exception ex) { LogHelper.Log($"[Combined STT] Capture cleanup failed: {ex.Message}", ex); }
    }

    /// <summary>
    /// Blocks until shutdown finishes, then releases the detectors and the cancellation source;
    /// repeat calls return at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        StopAsync().GetAwaiter().GetResult();
        _speakerVad?.Dispose();
        _microphoneVad?.Dispose();
        _stop.Dispose();
    }

    /// <summary>
    /// Pairs a chunk with its enqueue time in UTC ticks for queue-delay checks.
    /// </summary>
    private sealed record QueuedAudio(SelectedAudioChunk Chunk, long EnqueuedAtUtcTicks);
}
