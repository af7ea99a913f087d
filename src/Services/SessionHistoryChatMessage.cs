/*
 * Encodes a date as a chat marker string (a fixed prefix followed by a yyyy-MM-dd date) and
 * recognizes such markers again.
 */
using System.Globalization;

namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryChatMessage
{
    private const string Prefix = "__SESSION_RESULTS_LINK__:";

    public static string Create(DateOnly date) =>
        Prefix + date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns true for any text that starts with the prefix, even when the date after it fails to
    /// parse. Date is then null, so callers can tell a marker with a bad date from ordinary text.
    /// </summary>
    public static bool TryParse(string? text, out DateOnly? date)
    {
        date = null;

        if (string.IsNullOrWhiteSpace(text) || !text.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        if (DateOnly.TryParseExact(
                text[Prefix.Length..].Trim(),
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
        {
            date = parsed;
        }

        return true;
    }
}
