using System.IO;

namespace Melvalin.Avalonia.Models;

/// <summary>
/// Settings of one screen recording preset: which monitor, frame rate, x264 quality (CRF), audio
/// and where the files go.
/// </summary>
internal sealed class InterviewRecordingTemplateModel
{
    private static readonly int[] FrameRates = [60, 30, 20, 10];
    private static readonly int[] VideoCrfValues = [32, 28, 23, 18];
    private static readonly int[] AudioBitrates = [64, 96, 128, 160, 192, 256];

    public string Name { get; set; } = string.Empty;
    public bool AutoStartRecording { get; set; }
    public bool IncludeProgramWindow { get; set; }
    public int MonitorIndex { get; set; }
    public int FrameRate { get; set; } = 30;
    public int VideoCrf { get; set; } = 28;
    public int AudioBitrateKbps { get; set; } = 128;
    public int MicrophoneGainFactor { get; set; } = 8;
    public string OutputDirectory { get; set; } = string.Empty;

    public static InterviewRecordingTemplateModel CreateDefault(string name) => new()
    {
        Name = name,
        OutputDirectory = GetDefaultOutputDirectory()
    };

    /// <summary>
    /// "Recordings" under the user's videos folder, or under the home folder where there is none.
    /// </summary>
    public static string GetDefaultOutputDirectory()
    {
        var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        if (string.IsNullOrWhiteSpace(videos))
            videos = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(videos, Services.Const.APP_NAME, "Recordings");
    }

    /// <summary>
    /// Brings every value back to a choice the settings page offers: the nearest one for numbers,
    /// the default folder for a blank one.
    /// </summary>
    public void Normalize()
    {
        Name = Name?.Trim() ?? string.Empty;
        MonitorIndex = Math.Max(0, MonitorIndex);
        FrameRate = Nearest(FrameRates, FrameRate);
        VideoCrf = Nearest(VideoCrfValues, VideoCrf);
        AudioBitrateKbps = Nearest(AudioBitrates, AudioBitrateKbps);
        MicrophoneGainFactor = Math.Clamp(MicrophoneGainFactor, 1, 16);
        OutputDirectory = string.IsNullOrWhiteSpace(OutputDirectory) ? GetDefaultOutputDirectory() : OutputDirectory.Trim();
    }

    private static int Nearest(int[] choices, int value) => choices.MinBy(choice => Math.Abs(choice - value));

    public InterviewRecordingTemplateModel Clone() => (InterviewRecordingTemplateModel)MemberwiseClone();

    /// <summary>
    /// A rough x264 bitrate in bits per second: 0.1 bit per pixel and frame at CRF 23, halving for
    /// every 6 CRF steps up. 1920×1080 at 30 fps and CRF 23 gives about 6.2 Mbit/s.
    /// </summary>
    public static double EstimateVideoBitrate(int width, int height, int frameRate, int crf) =>
        Math.Max(0, width) * Math.Max(0, height) * Math.Max(0, frameRate) * 0.1 * Math.Pow(2, (23 - crf) / 6.0);
}
