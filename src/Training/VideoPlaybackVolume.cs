using System;

namespace Melvalin.Avalonia.Training;

/// <summary>
/// Video volume as a fraction from 0 (muted) to 1 (full).
/// </summary>
internal static class VideoPlaybackVolume
{
    public const double Default = 1d;

    /// <summary>
    /// Clamps to 0..1; NaN gives the default.
    /// </summary>
    public static double Normalize(double volume) =>
        double.IsNaN(volume) ? Default : Math.Clamp(volume, 0d, 1d);

    /// <summary>
    /// Whole percent of the normalized volume, e.g. 0.456 gives 46.
    /// </summary>
    public static int ToPercentage(double volume) =>
        (int)Math.Round(Normalize(volume) * 100d, MidpointRounding.AwayFromZero);
}
