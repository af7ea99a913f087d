/*
 * Captures one WASAPI endpoint on a background thread and turns its packets into
 * session-positioned PCM packets. Start sets up a shared-mode client, adding loopback for the
 * speaker source, and starts ReadPackets. That loop polls every 10 ms, drains all pending packets,
 * gives each a start sample from the shared clock, and raises PacketAvailable. It raises Failed
 * unless stop was requested. Dispose cancels the loop, waits for the thread, and then releases the
 * client and the device.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Melvalin.Avalonia.Models;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Melvalin.Avalonia.Audio;

/// <summary>
/// Captures WASAPI audio as 16 kHz mono 16-bit PCM and carries device QPC
/// timestamps.  NAudio's ready-made capture object discards DevicePosition
/// and QPC, so it cannot be used here.
/// </summary>
internal sealed class TimestampedWasapiCapture : IAudioPacketCapture
{
    private readonly MMDevice _device;
    private readonly AudioSourceType _source;
    private readonly AudioCaptureClock _clock;
    private AudioClient? _client;
    private Thread? _thread;
    private readonly CancellationTokenSource _stop = new();

    public TimestampedWasapiCapture(MMDevice device, AudioSourceType source,
                                    AudioCaptureClock clock)
    {
        _device = device;
        _source = source;
        _clock = clock;
    }

    public event Action<CapturedAudioPacket>? PacketAvailable;
    public event Action<Exception>? Failed;

    public void Start()
    {
        try
        {
            _client = _device.AudioClient;
            AudioClientStreamFlags flags =
                AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality;
            if (_source == AudioSourceType.SPEAKER)
            {
                flags |= AudioClientStreamFlags.Loopback;
            }

            // The buffer duration is in 100-nanosecond units, so 1,000,000 asks for a 100 ms
            // buffer. AutoConvertPcm lets the shared-mode engine deliver the requested 16 kHz mono
            // 16-bit format.
            _client.Initialize(AudioClientShareMode.Shared, flags, 1_000_000, 0,
                new WaveFormat(16_000, 16, 1), Guid.Empty);
            _client.Start();
            _thread = new Thread(ReadPackets) { IsBackground = true, Name =
                "STT capture " + _source.ToString() };
            _thread.Start();
        }
        catch (Exception ex) when (AudioDeviceAccessException.IsKnownAccessError(ex))
        {
            // Only errors that IsKnownAccessError recognises are wrapped; any other exception
            // propagates unchanged.
            throw new AudioDeviceAccessException(ex);
        }
    }

    private void ReadPackets()
    {
        // A null value means no earlier packet has been seen, so the first packet is always placed
        // by its QPC time alone.
        long? previousTimestamp = null;
        long previousSample = 0;
        try
        {
            var capture = _client!.AudioCaptureClient;
            while (!_stop.IsCancellationRequested)
            {
                while (!_stop.IsCancellationRequested && capture.GetNextPacketSize() > 0)
                {
                    IntPtr data = capture.GetBuffer(
                        out int frames, out AudioClientBufferFlags flags,
                        out long currentTimestamp, out long qpc);
                    CapturedAudioPacket? packet = null;
                    try
                    {
                        if (frames > 0)
                        {
                            if ((flags & AudioClientBufferFlags.TimestampError) != 0)
                            {
                                throw new InvalidOperationException(
                                    "Invalid WASAPI capture timestamp for " + _source);
                            }

                            long qpcSample = _clock.ToSample(qpc);
                            bool discontinuity = (flags & AudioClientBufferFlags.DataDiscontinuity) != 0;
                            long startSample = qpcSample;
                            if (!discontinuity && previousTimestamp is long lastTimestamp)
                            {
                                // The device position counts frames, so the previous start plus
                                // the position delta gives the expected start. For example, a
                                // start of 16000 at position 3200 and a current position of 3360
                                // gives 16160. A QPC sample of 16162 keeps 16160, while 16170 is
                                // used instead.
                                long deviceSample = previousSample + (currentTimestamp - lastTimestamp);
                                // A small difference is normal because two clocks are used.
                                if (Math.Abs(deviceSample - qpcSample) <= 4)
                                    startSample = deviceSample;
                            }
                            previousTimestamp = currentTimestamp;
                            previousSample = startSample;
                            packet = CopySessionPacket(_source, startSample, data, frames, flags);
                        }
                    }
                    finally
                    {
                        // The buffer must be released with the count GetBuffer returned, even when
                        // the timestamp check throws; otherwise the next GetBuffer cannot proceed.
                        capture.ReleaseBuffer(frames);
                    }

                    // Handlers run only after the buffer is released and receive a managed copy,
                    // so a slow handler never holds the WASAPI buffer.
                    if (packet != null) PacketAvailable?.Invoke(packet);
                }
                // Waits 10 ms between polls, but Cancel wakes the wait handle at once.
                _stop.Token.WaitHandle.WaitOne(10);
            }
        }
        catch (Exception ex)
        {
            // Exceptions raised once stopping has begun are treated as part of shutdown and are
            // not reported.
            if (!_stop.IsCancellationRequested) Failed?.Invoke(ex);
        }
        finally
        {
            try { _client?.Stop(); }
            catch (Exception ex) {
                Melvalin.Avalonia.Services.LogHelper.Log(
                    "[Combined STT] Capture stop failed: " + ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Clips a WASAPI packet to the part at or after session sample zero and copies
    /// only that part.  A packet that ends before sample zero is dropped.
    /// </summary>
    internal static CapturedAudioPacket? CopySessionPacket(
        AudioSourceType source, long startSample, IntPtr buffer, int frames,
        AudioClientBufferFlags flags)
    {
        // The packet's last sample is startSample + frames - 1. With frames = 160 and a start of
        // -160, that is -1, so nothing reaches session time.
        if (startSample <= -frames)
        {
            return null;
        }

        // With a start of -40 and 160 frames, 40 frames are clipped. That copies 120 samples (240
        // bytes) from byte offset 80, and the packet starts at sample 0.
        int clipped = (int)Math.Max(0, -startSample);
        var samples = new byte[checked((frames - clipped) * sizeof(short))];
        // For a silent packet the buffer is not read, and the new array stays all zeros.
        if ((flags & AudioClientBufferFlags.Silent) == 0)
        {
            int offset = checked(clipped * sizeof(short));
            Marshal.Copy(IntPtr.Add(buffer, offset), samples, 0, samples.Length);
        }
        return new CapturedAudioPacket(source, startSample + clipped, samples,
            (flags & AudioClientBufferFlags.DataDiscontinuity) != 0, false);
    }

    public void Dispose()
    {
        _stop.Cancel();
        // If the thread does not finish within two seconds, this throws before the client, device
        // and token source are disposed.
        if (_thread != null && !_thread.Join(TimeSpan.FromSeconds(2)))
        {
            throw new TimeoutException("STT capture did not stop: " + _source);
        }
        _thread = null;
        _client?.Dispose();
        _client = null;
        _device.Dispose();
        _stop.Dispose();
    }
}
