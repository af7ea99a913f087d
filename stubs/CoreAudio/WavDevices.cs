// Stands in for Windows Core Audio (WASAPI) device enumeration: the NAudio.CoreAudioApi types that
// Melvalin calls. Devices are the WAV files of the folder named by the environment variable
// MELVALIN_AUDIO_DEVICES (no variable or no folder: no devices):
//   speaker*.wav  render endpoints (speakers, captured through loopback)
//   mic*.wav      capture endpoints (microphones)
// A device's ID is its file name (e.g. "mic-1.wav"), its FriendlyName the name without ".wav"; the
// default endpoint of each flow is the first file by ordinal name order. Every device is Active.
// Capturing a device plays its file in real time, then silence (AudioClient.cs).
namespace NAudio.CoreAudioApi;

public enum DataFlow { Render, Capture, All }

[Flags]
public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

public enum Role { Console, Multimedia, Communications }

public sealed class MMDeviceEnumerator : IDisposable
{
    public const string FolderVariable = "MELVALIN_AUDIO_DEVICES";

    public IReadOnlyList<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
    {
        var folder = Environment.GetEnvironmentVariable(FolderVariable);
        if ((stateMask & DeviceState.Active) == 0 || string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return [];
        return Directory.EnumerateFiles(folder, "*.wav")
            .Select(path => (path, flow: FlowOf(Path.GetFileName(path))))
            .Where(x => x.flow is { } flow && (dataFlow == DataFlow.All || flow == dataFlow))
            .Select(x => new MMDevice(x.path, x.flow!.Value))
            .OrderBy(d => d.ID, StringComparer.Ordinal)
            .ToList();
    }

    private static DataFlow? FlowOf(string fileName) =>
        fileName.StartsWith("mic", StringComparison.OrdinalIgnoreCase) ? DataFlow.Capture
        : fileName.StartsWith("speaker", StringComparison.OrdinalIgnoreCase) ? DataFlow.Render : null;

    public bool HasDefaultAudioEndpoint(DataFlow dataFlow, Role role) => EnumerateAudioEndPoints(dataFlow, DeviceState.Active).Count > 0;

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
        EnumerateAudioEndPoints(dataFlow, DeviceState.Active).FirstOrDefault()
        ?? throw new InvalidOperationException($"No default {dataFlow} audio endpoint (set {FolderVariable} to a folder of speaker*.wav / mic*.wav files)");

    public void Dispose() { }
}

public sealed class MMDevice : IDisposable
{
    internal MMDevice(string path, DataFlow dataFlow)
    {
        FilePath = path;
        DataFlow = dataFlow;
    }

    internal string FilePath { get; }
    internal DataFlow DataFlow { get; }
    public string ID => Path.GetFileName(FilePath);
    public string FriendlyName => Path.GetFileNameWithoutExtension(FilePath);

    /// <summary>A new client on each read, as each capture opens its own stream.</summary>
    public AudioClient AudioClient => new(this);

    public void Dispose() { }
}
