/*
 * Captures every active endpoint of one direction at once and hands the packets to a speech
 * selector, which decides which device's audio is passed on. Each per-device capture writes
 * packets and failures into one channel from its own thread. A background loop drains that channel
 * on a 16 ms timer, lets the selector evaluate at the current clock sample, and re-enumerates
 * devices about every two seconds. The device dictionary and the selector are only touched by
 * Start, that loop and Dispose, and Dispose waits for the loop to end first.
 */
using Melvalin.Avalonia.Models;
using Melvalin.Avalonia.Services;
using NAudio.CoreAudioApi;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Melvalin.Avalonia.Audio;

internal sealed class AutomaticAudioDeviceCapture : IAudioPacketCapture
{
    private readonly MMDevice             _selected;
    private readonly AudioSourceType      _source;
    private readonly AudioCaptureClock    _clock;
    private readonly AudioDeviceSpeechSelector _selector;
    private readonly CancellationTokenSource _stop = new();
    private readonly Channel<DevicePacket> _packets = Channel.CreateUnbounded<DevicePacket>(
        new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
    private readonly Dictionary<string, TimestampedWasapiCapture> _captures = new(StringComparer.OrdinalIgnoreCase);
    private Task? _processing;
    private bool  _disposed;

    public AutomaticAudioDeviceCapture(MMDevice selected, AudioSourceType source, AudioCaptureClock clock)
    {
        _selected = selected;
        _source   = source;
        _clock    = clock;
        // Whatever the selector emits is forwarded as this object's own packets, and a chosen
        // device is applied on the UI thread unless stopping has already begun.
        _selector = new AudioDeviceSpeechSelector(source, selected.ID);
        _selector.PacketAvailable  += packet => PacketAvailable?.Invoke(packet);
        _selector.DeviceSelected   += selection => UiSafe.Do(() =>
        {
            if (_stop.IsCancellationRequested)
                return;
            AudioDeviceSelectionService.ApplyAutomaticSelection(selection);
        }, default);
    }

    public event Action<CapturedAudioPacket>? PacketAvailable;
    public event Action<Exception>?           Failed;

    public void Start()
    {
        try
        {
            // The chosen device is added first, so a failure here aborts Start, while other
            // endpoints found by RefreshDevices are only logged when they fail.
            AddCapture(_selected);
            RefreshDevices();
            _processing = Task.Run(ProcessAsync);
        }
        catch
        {
            // Releases any captures already started before the exception is rethrown.
            Dispose();
            throw;
        }
    }

    private void AddCapture(MMDevice device)
    {
        var id = device.ID;
        var displayName = string.IsNullOrWhiteSpace(device.FriendlyName)
            ? id
            : device.FriendlyName;
        var capture = new TimestampedWasapiCapture(device, _source, _clock);
        SourceVoiceActivityDetector? detector = null;
        try
        {
            detector = new SourceVoiceActivityDetector(Path.Combine(AppContext.BaseDirectory, "onnx", "silero_vad_v6.onnx"));
            // These handlers run on the capture's threads, which is why the channel allows several
            // writers.
            capture.PacketAvailable += packet => _packets.Writer.TryWrite(new DevicePacket(id, packet));
            capture.Failed          += error  => _packets.Writer.TryWrite(new DevicePacket(id, null, error));
            capture.Start();
            _selector.AddDevice(id, displayName, detector);
            // The selector now owns the detector, so clearing the local keeps the catch block from
            // disposing it.
            detector = null;
            // The device is recorded only after its capture has started and the selector knows it,
            // so the catch never leaves a half-registered entry.
            _captures.Add(id, capture);
        }
        catch
        {
            detector?.Dispose();
            capture.Dispose();
            throw;
        }
    }

    private void RefreshDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var devices = enumerator.EnumerateAudioEndPoints(
            _source == AudioSourceType.SPEAKER ? DataFlow.Render : DataFlow.Capture,
            DeviceState.Active).ToList();

        var activeIds = devices
            .Select(device => device.ID)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Keys are copied with ToArray because RemoveCapture changes the dictionary during the
        // loop.
        foreach (var removedId in _captures.Keys
                     .Where(id => !activeIds.Contains(id))
                     .ToArray())
            RemoveCapture(removedId);

        foreach (var device in devices)
        {
            if (_captures.ContainsKey(device.ID))
            {
                // An endpoint that is already being captured keeps its existing MMDevice, so this
                // freshly enumerated duplicate is disposed.
                device.Dispose();
                continue;
            }
            try { AddCapture(device); }
            catch (Exception error)
            {
                LogHelper.Log($"[Audio] Cannot monitor {_source} endpoint: {error.Message}", error);
            }
        }
    }

    private void RemoveCapture(string id)
    {
        if (!_captures.Remove(id, out var capture))
            return;
        // The finally removes the device from the selector even when disposing its capture throws.
        try { capture.Dispose(); }
        finally { _selector.RemoveDevice(id); }
    }

    private async Task ProcessAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(16));
            // 32,000 samples at 16 kHz is two seconds between device refreshes.
            var refreshAt = _clock.NowSample + 32000;
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
            {
                // A failure packet drops that endpoint; the remaining packets still in the queue
                // are handled by the selector.
                while (_packets.Reader.TryRead(out var packet))
                {
                    if (packet.Error is not null)
                    {
                        LogHelper.Log("[Audio] Endpoint capture failed: " + packet.Id, packet.Error);
                        RemoveCapture(packet.Id);
                        continue;
                    }
                    if (packet.Packet is not null)
                        _selector.Add(packet.Id, packet.Packet);
                }
                _selector.Evaluate(_clock.NowSample);
                if (_clock.NowSample >= refreshAt)
                {
                    RefreshDevices();
                    refreshAt = _clock.NowSample + 32000;
                }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // The failure is reported on another task, and the check is repeated there because
            // Dispose may begin in between.
            if (!_stop.IsCancellationRequested)
                SafeTask.Run(() =>
                {
                    if (!_stop.IsCancellationRequested)
                        Failed?.Invoke(ex);
                }, "AutomaticAudioDeviceCapture.Failed");
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stop.Cancel();
        // Blocks until the loop has exited, so the loop no longer touches the captures or the
        // selector while they are torn down.
        _processing?.GetAwaiter().GetResult();
        foreach (var capture in _captures.Values)
        {
            try { capture.Dispose(); }
            catch (Exception error) { LogHelper.Log("[Audio] Endpoint cleanup failed", error); }
        }
        _captures.Clear();
        // Packets that arrived after the loop stopped are still given to the selector before it is
        // disposed.
        while (_packets.Reader.TryRead(out var packet))
            if (packet.Packet is not null)
                _selector.Add(packet.Id, packet.Packet);
        _selector.Dispose();
        _packets.Writer.TryComplete();
        _stop.Dispose();
    }

    private sealed record DevicePacket(string Id, CapturedAudioPacket? Packet, Exception? Error = null);
}
