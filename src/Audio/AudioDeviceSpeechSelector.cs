/*
 * Picks which of several capture devices of one endpoint type feeds the outgoing audio stream.
 * Every device's packets run through its own voice-activity detector, but only the selected
 * device's packets are forwarded. Evaluate, given the current sample position, switches to the
 * other device that spoke most recently once the selected one is quiet. On a switch it raises
 * DeviceSelected and then sends one replay packet of that device's buffered audio not forwarded
 * before.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Melvalin.Avalonia.Audio;

internal sealed class AudioDeviceSpeechSelector : IDisposable
{
    /// <summary>
    /// 1024 bytes is 512 PCM16 samples per detector frame.
    /// </summary>
    private const int FrameBytes = 1024;
    private const int HistorySamples = 16000;
    private const int CurrentSpeechSamples = 1536;

    private readonly Models.AudioSourceType _source;
    private readonly Dictionary<string, DeviceState> _devices = new(StringComparer.OrdinalIgnoreCase);
    private string _selectedId;

    /// <summary>
    /// Only MICROPHONE and SPEAKER are accepted; every packet must match the source given here.
    /// </summary>
    public AudioDeviceSpeechSelector(Models.AudioSourceType source, string selectedId)
    {
        if (source is not (Models.AudioSourceType.MICROPHONE or Models.AudioSourceType.SPEAKER))
            throw new ArgumentOutOfRangeException(nameof(source));
        _source = source;
        _selectedId = selectedId;
    }
    public event Action<CapturedAudioPacket> PacketAvailable;
    public event Action<AudioDeviceSelection> DeviceSelected;
    /// <summary>
    /// Throws on a duplicate id, compared case-insensitively. The device state keeps the detector
    /// and disposes it on removal if it is IDisposable.
    /// </summary>
    public void AddDevice(string id, string name, ISourceVoiceActivityDetector detector) => _devices.Add(id, new DeviceState(name, detector));
    public void RemoveDevice(string id) { if (_devices.Remove(id, out var device)) device.Dispose(); }
    public void Add(string id, CapturedAudioPacket packet)
    {
        // PCM16 needs two bytes per sample, so an odd length is rejected. This check runs even for
        // unknown ids, which are then ignored.
        if (packet.Source != _source || packet.StartSample < 0 || (packet.Pcm.Length & 1) != 0) throw new ArgumentException("Expected timestamped PCM16 for this endpoint type", nameof(packet));
        if (!_devices.TryGetValue(id, out var state)) return;
        // Every device is analysed whether selected or not, so a switch candidate already has
        // history and speech state.
        state.Add(packet);
        if (!string.Equals(id, _selectedId, StringComparison.OrdinalIgnoreCase)) return;
        state.ForwardedUntil = Math.Max(state.ForwardedUntil, packet.EndSample);
        PacketAvailable?.Invoke(packet);
    }
    public void Evaluate(long nowSample)
    {
        // The selected device keeps its place while it has current speech.
        if (_devices.TryGetValue(_selectedId, out var selected) && selected.HasCurrentSpeech(nowSample)) return;
        // Ties on LastFrameEnd keep dictionary enumeration order.
        var candidate = _devices.Where(pair => !string.Equals(pair.Key, _selectedId, StringComparison.OrdinalIgnoreCase) && pair.Value.HasCurrentSpeech(nowSample)).OrderByDescending(pair => pair.Value.LastFrameEnd).FirstOrDefault();
        if (candidate.Value is null) return;
        var replay = candidate.Value.CreateReplay(_source, nowSample);
        if (replay is null) return;
        _selectedId = candidate.Key;
        // A later switch back to this device then skips audio already sent.
        candidate.Value.ForwardedUntil = replay.EndSample;
        DeviceSelected?.Invoke(new AudioDeviceSelection(_source, candidate.Key, candidate.Value.Name));
        PacketAvailable?.Invoke(replay);
    }
    public void Dispose() { foreach (var device in _devices.Values) device.Dispose(); _devices.Clear(); }
    private sealed class DeviceState : IDisposable
    {
        public string Name { get; }
        public long LastFrameEnd { get; private set; }
        public long ForwardedUntil { get; set; }
        private ISourceVoiceActivityDetector _voice;
        private readonly Queue<CapturedAudioPacket> _history;
        private readonly byte[] _frame;
        private int _frameBytes;
        private long _receivedUntil;
        private bool _lastFrameSpeech;

        public DeviceState(string name, ISourceVoiceActivityDetector detector)
        {
            Name = name;
            _voice = detector;
            _history = new Queue<CapturedAudioPacket>();
            _frame = new byte[FrameBytes];
            _receivedUntil = -1;
        }

        /// <summary>
        /// Example: speech frame ended at 10000; nowSample 11536 is still current, 11537 is not.
        /// </summary>
        public bool HasCurrentSpeech(long nowSample) => _lastFrameSpeech && nowSample - LastFrameEnd <= CurrentSpeechSamples;
        public void Add(CapturedAudioPacket packet)
        {
            // A break in the timeline drops the partial frame and resets the detector, so no frame
            // mixes audio from both sides of it.
            if (packet.Discontinuity || (_receivedUntil >= 0 && packet.StartSample != _receivedUntil))
            {
                _frameBytes = 0;
                _lastFrameSpeech = false;
                _voice.Reset();
            }
            _receivedUntil = packet.EndSample;
            // Packets ending 16000 or more samples before this one are dropped, e.g. with end
            // 20000, anything ending at or before 4000.
            _history.Enqueue(packet);
            while (_history.Count > 0 && _history.Peek().EndSample <= packet.EndSample - HistorySamples) _history.Dequeue();
            int offset = 0;
            while (offset < packet.Pcm.Length)
            {
                int count = Math.Min(FrameBytes - _frameBytes, packet.Pcm.Length - offset);
                Buffer.BlockCopy(packet.Pcm, offset, _frame, _frameBytes, count);
                offset += count;
                _frameBytes += count;
                if (_frameBytes == FrameBytes)
                {
                    _lastFrameSpeech = _voice.HasSpeech(_frame);
                    // Example: start 1000 with 300 bytes carried over; the frame fills after 724
                    // bytes, so it ends at sample 1362.
                    LastFrameEnd = packet.StartSample + offset / sizeof(short);
                    _frameBytes = 0;
                }
            }
        }
        public CapturedAudioPacket CreateReplay(Models.AudioSourceType source, long nowSample)
        {
            if (_history.Count == 0) return null;
            // Example: now 30000, forwarded 0, history 12000 to 30500 gives samples 14000 to
            // 30500, 33000 bytes.
            long start = Math.Max(ForwardedUntil, Math.Max(0, nowSample - HistorySamples));
            start = Math.Max(start, _history.Peek().StartSample);
            long end = _history.Last().EndSample;
            if (end <= start) return null;
            // Each buffered packet's overlap with the range is copied to its sample offset; gaps
            // after discontinuities stay zero. In the checked block an oversize length throws
            // instead of wrapping.
            checked { byte[] pcm = new byte[(int)(end - start) * sizeof(short)]; foreach (var old in _history) { long s = Math.Max(start, old.StartSample), e = Math.Min(end, old.EndSample); if (e > s) Buffer.BlockCopy(old.Pcm, (int)(s - old.StartSample) * sizeof(short), pcm, (int)(s - start) * sizeof(short), (int)(e - s) * sizeof(short)); } return new CapturedAudioPacket(source, start, pcm, true, true); }
        }
        public void Dispose() { (_voice as IDisposable)?.Dispose(); }
    }
}
