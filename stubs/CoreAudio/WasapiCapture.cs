// Stands in for NAudio's WASAPI capture classes (WasapiCapture, WasapiLoopbackCapture) as Melvalin
// calls them: a thread reads the device's stream (AudioClient.cs) every 10 ms and raises
// DataAvailable with each packet in the WaveFormat set before StartRecording.
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public class WasapiCapture : IDisposable
{
    private readonly MMDevice _device;
    private readonly bool _loopback;
    private AudioClient? _client;
    private Thread? _thread;
    private volatile bool _stopping;

    public WasapiCapture(MMDevice captureDevice) : this(captureDevice, false) { }

    protected WasapiCapture(MMDevice device, bool loopback)
    {
        _device = device;
        _loopback = loopback;
    }

    /// <summary>
    /// The default format here is 16 kHz, 16-bit mono, unlike NAudio, whose WasapiCapture starts
    /// with the device's mix format.
    /// </summary>
    public WaveFormat WaveFormat { get; set; } = new(16000, 16, 1);

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public void StartRecording()
    {
        if (_thread != null) throw new InvalidOperationException("Already recording");
        _client = _device.AudioClient;
        _client.Initialize(AudioClientShareMode.Shared, _loopback ? AudioClientStreamFlags.Loopback : AudioClientStreamFlags.None,
            1_000_000, 0, WaveFormat, Guid.Empty);
        _client.Start();
        _stopping = false;
        _thread = new Thread(() => Read(_client)) { IsBackground = true, Name = "WAV device capture " + _device.ID };
        _thread.Start();
    }

    private void Read(AudioClient client)
    {
        var capture = client.AudioCaptureClient;
        while (!_stopping)
        {
            while (!_stopping && capture.GetNextPacketSize() > 0)
            {
                var data = capture.GetBuffer(out var frames, out _, out _, out _);
                var bytes = new byte[frames * WaveFormat.BlockAlign];
                System.Runtime.InteropServices.Marshal.Copy(data, bytes, 0, bytes.Length);
                capture.ReleaseBuffer(frames);
                DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
            }
            Thread.Sleep(10);
        }
    }

    public void StopRecording()
    {
        // There is no RecordingStopped event here, unlike NAudio, so stopping is signalled to no
        // one.
        _stopping = true;
        if (_thread != null && _thread != Thread.CurrentThread) _thread.Join();
        _thread = null;
        _client?.Stop();
    }

    public void Dispose()
    {
        StopRecording();
        _client?.Dispose();
        _client = null;
    }
}

public class WasapiLoopbackCapture : WasapiCapture
{
    public WasapiLoopbackCapture(MMDevice captureDevice) : base(captureDevice, true) { }
}
