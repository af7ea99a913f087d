namespace Melvalin.Avalonia;

internal static class StringExtensions
{
    /// <summary>
    /// The text itself unless it is null or blank, else the fallback: server messages that may be
    /// empty fall back to the app's own text.
    /// </summary>
    public static string? Or(this string? value, string? fallback) =>
        string.IsNullOrWhiteSpace(value) ? fallback : value;
}
