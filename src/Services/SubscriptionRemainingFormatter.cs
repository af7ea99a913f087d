/*
 * Formats the time left until endDate as zero-padded days, hours and minutes, showing zero for
 * past dates. Example: 1 d 2 h 30 min 40 s gives "01д. 02ч. 30м."; seconds are dropped.
 */
using System.Globalization;

namespace Melvalin.Avalonia.Services;

internal static class SubscriptionRemainingFormatter
{
    public static string Format(DateTime endDate, DateTime now)
    {
        var remaining = endDate - now;
        if (remaining < TimeSpan.Zero)
            remaining = TimeSpan.Zero;

        return string.Format(
            CultureInfo.InvariantCulture,
            "{0:00}д. {1:00}ч. {2:00}м.",
            (int)Math.Floor(remaining.TotalDays),
            remaining.Hours,
            remaining.Minutes);
    }
}
