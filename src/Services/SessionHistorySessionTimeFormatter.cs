/*
 * Turns a session's free-form `Start`/`End` strings into a `DateTime` for sorting and display. It
 * tries full date-time formats first, then a time-only value placed on the session's day, then a
 * lenient invariant parse. When neither `Start` nor `End` parses, the timestamp falls back to
 * midnight of the day.
 */
using System.Globalization;
using Melvalin.Avalonia.Models;

namespace Melvalin.Avalonia.Services;

internal static class SessionHistorySessionTimeFormatter
{
    /// <summary>
    /// The formats are tried together. The last one accepts an optional fraction of up to seven
    /// digits and an optional offset or `Z`.
    /// </summary>
    private static readonly string[] DateTimeFormats =
    [
        "yyyy-MM-dd HH:mm:ss",
        "yyyy-MM-dd H:mm:ss",
        "yyyy-MM-dd'T'HH:mm:ss",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"
    ];

    private static readonly string[] TimeFormats =
    [
        "HH:mm:ss",
        "H:mm:ss"
    ];

    public static string Format(SessionHistorySessionReference reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        return GetTimestamp(reference)
            .ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
    }

    public static DateTime GetTimestamp(SessionHistorySessionReference reference)
    {
        ArgumentNullException.ThrowIfNull(reference);

        // `Start` is preferred; `End` is used only when `Start` does not parse.
        return TryParse(reference.Date, reference.Session.Start, out var timestamp) ||
               TryParse(reference.Date, reference.Session.End, out timestamp)
            ? timestamp
            : reference.Date.ToDateTime(TimeOnly.MinValue);
    }

    /// <summary>
    /// A value that does not parse is shown unchanged; a blank value shows a dash.
    /// </summary>
    public static string FormatClock(DateOnly date, string value)
    {
        return TryParse(date, value, out var timestamp)
            ? timestamp.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
            : string.IsNullOrWhiteSpace(value) ? "—" : value;
    }

    private static bool TryParse(DateOnly date, string value, out DateTime timestamp)
    {
        timestamp = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var normalized = value.Trim();
        if (DateTime.TryParseExact(
                normalized,
                DateTimeFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out timestamp))
        {
            return true;
        }

        if (TimeOnly.TryParseExact(
                normalized,
                TimeFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var time))
        {
            // A time-only value such as `9:05:00` is placed on the session's day at 09:05:00.
            timestamp = date.ToDateTime(time);
            return true;
        }

        // This last-resort parse may accept shapes beyond the listed formats.
        return DateTime.TryParse(
            normalized,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces,
            out timestamp);
    }
}
