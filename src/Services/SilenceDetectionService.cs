namespace Melvalin.Avalonia.Services;

/// <summary>
/// Lets through the first event of a burst and keeps silent for the rest: an event is handled only
/// after 300 ms without events, so one gesture that raises an action twice acts once.
/// </summary>
internal static class SilenceDetectionService
{
    private const long SilenceMs = 300;
    private static long _lastEventAt = long.MinValue / 2;

    public static bool CanHandleFirstEvent()
    {
        var now = Environment.TickCount64;
        return now - Interlocked.Exchange(ref _lastEventAt, now) >= SilenceMs;
    }
}
