/*
 * Pairs a playback position with the total length and derives a 0–1 fraction, which is zero when
 * the length is not positive.
 */
using System;

namespace Melvalin.Avalonia.Training;

internal readonly record struct VideoPlaybackProgress(
    TimeSpan Position,
    TimeSpan Duration)
{
    public double NormalizedPosition =>
        Duration > TimeSpan.Zero
            ? Math.Clamp(Position.TotalSeconds / Duration.TotalSeconds, 0d, 1d)
            : 0d;
}
