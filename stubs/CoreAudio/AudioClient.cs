// Stands in for Windows Core Audio (WASAPI) capture streams: AudioClient and AudioCaptureClient as
// Melvalin calls them. A stream plays its device's WAV file in real time from Start(), converted to
// the 16-bit PCM format asked for in Initialize (channels mixed to mono, linear resampling, the mono
// signal copied to every asked channel), and gives silence after the file ends. Packets are 10 ms;
// positions are in frames and QPC times in 100 ns units, like the device's.
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public enum AudioClientShareMode { Shared, Exclusive }

[Flags]
public enum AudioClientStreamFlags : uint
{
    None = 0,
    Loopback = 0x00020000,
    SrcDefaultQuality = 0x08000000,
    AutoConvertPcm = 0x80000000
}

[Flags]
public enum AudioClientBufferFlags { None = 0, DataDiscontinuity = 1, Silent = 2, TimestampError = 4 }

public sealed class AudioClient : IDisposable
{
    private readonly MMDevice _device;
    private AudioCaptureClient? _captureClient;

    internal AudioClient(MMDevice device) => _device = device;

    internal WaveFormat? Format { get; private set; }
    internal float[] Samples { get; private set; } = [];
    internal int SourceRate { get; private set; } = 1;
    /// <summary>Stopwatch timestamp of Start; null while stopped.</summary>
    internal long? StartedAt { get; private set; }

    public AudioCaptureClient AudioCaptureClient =>
        _captureClient ??= new AudioCaptureClient(this);

    public void Initialize(AudioClientShareMode shareMode, AudioClientStreamFlags streamFlags, long bufferDuration,
        long periodicity, WaveFormat waveFormat, Guid audioSessionGuid)
    {
        if (_device.DataFlow == DataFlow.Render && (streamFlags & AudioClientStreamFlags.Loopback) == 0)
            throw new InvalidOperationException("A render endpoint is captured only in loopback mode: " + _device.ID);
        if (waveFormat.Encoding != WaveFormatEncoding.Pcm || waveFormat.BitsPerSample != 16)
            throw new NotSupportedException("The WAV device stand-in delivers 16-bit PCM only");
        using var reader = new WaveFileReader(_device.FilePath);
        var provider = reader.ToSampleProvider();
        var channels = provider.WaveFormat.Channels;
        var all = new List<float>();
        var buffer = new float[channels * 4096];
        int read;
        while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
            for (var i = 0; i + channels <= read; i += channels)
            {
                float sum = 0;
                for (var c = 0; c < channels; c++) sum += buffer[i + c];
                all.Add(sum / channels);
            }
        Samples = all.ToArray();
        SourceRate = provider.WaveFormat.SampleRate;
        Format = waveFormat;
    }

    public void Start()
    {
        if (Format is null) throw new InvalidOperationException("AudioClient is not initialized");
        StartedAt ??= Stopwatch.GetTimestamp();
    }

    public void Stop() => StartedAt = null;

    public void Dispose()
    {
        Stop();
        _captureClient?.Free();
    }
}

public sealed class AudioCaptureClient
{
    private readonly AudioClient _client;
    private IntPtr _buffer;
    private long _delivered;

    internal AudioCaptureClient(AudioClient client) => _client = client;

    private int PacketFrames => _client.Format!.SampleRate / 100;

    /// <summary>Frames of the next 10 ms packet once its time has passed, else 0.</summary>
    public int GetNextPacketSize()
    {
        if (_client.StartedAt is not long started) return 0;
        var due = (long)(Stopwatch.GetElapsedTime(started).TotalSeconds * _client.Format!.SampleRate);
        return due - _delivered >= PacketFrames ? PacketFrames : 0;
    }

    public IntPtr GetBuffer(out int numFramesToRead, out AudioClientBufferFlags bufferFlags, out long devicePosition, out long qpcPosition)
    {
        var format = _client.Format!;
        numFramesToRead = GetNextPacketSize();
        devicePosition = _delivered;
        // The QPC time of the packet's first frame: the stream start plus its position.
        qpcPosition = (long)((_client.StartedAt ?? 0) * (10_000_000d / Stopwatch.Frequency) + _delivered * 10_000_000d / format.SampleRate);
        if (_buffer == IntPtr.Zero) _buffer = Marshal.AllocHGlobal(PacketFrames * format.BlockAlign);
        var samples = new short[numFramesToRead * format.Channels];
        var audible = false;
        for (var frame = 0; frame < numFramesToRead; frame++)
        {
            // Linear interpolation between the two source samples around this frame's time.
            var position = (_delivered + frame) * (double)_client.SourceRate / format.SampleRate;
            var index = (long)position;
            if (index >= _client.Samples.Length) break;
            var next = index + 1 < _client.Samples.Length ? _client.Samples[index + 1] : 0f;
            var value = _client.Samples[index] + (next - _client.Samples[index]) * (float)(position - index);
            var pcm = (short)Math.Clamp(value * 32767f, short.MinValue, short.MaxValue);
            for (var c = 0; c < format.Channels; c++) samples[frame * format.Channels + c] = pcm;
            audible = true;
        }
        Marshal.Copy(samples, 0, _buffer, samples.Length);
        bufferFlags = audible ? AudioClientBufferFlags.None : AudioClientBufferFlags.Silent;
        return _buffer;
    }

    public void ReleaseBuffer(int numFramesWritten) => _delivered += numFramesWritten;

    internal void Free()
    {
        if (_buffer != IntPtr.Zero) Marshal.FreeHGlobal(_buffer);
        _buffer = IntPtr.Zero;
    }
}
