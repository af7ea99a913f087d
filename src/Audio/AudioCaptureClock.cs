/*
 * Converts Stopwatch time since construction into a 16 kHz sample index, so packets from different
 * sources share one timeline.
 */
using System;
using System.Diagnostics;

namespace Melvalin.Avalonia.Audio;

internal sealed class AudioCaptureClock
{
    private readonly long _startedAt = Stopwatch.GetTimestamp();

    public long NowSample =>
        (long)((Stopwatch.GetTimestamp() - _startedAt) * 16000d / Stopwatch.Frequency);

    public long ToSample(long qpcPosition)
    {
        // qpcPosition is taken in 100 ns units, so one second past the origin is 10,000,000 units,
        // which becomes 16,000 samples.
        var qpcOriginInHns = _startedAt * (10_000_000d / Stopwatch.Frequency); // 100 ns per tick
        return (long)Math.Round((qpcPosition - qpcOriginInHns) * 16000d / 10_000_000d);
    }
}
