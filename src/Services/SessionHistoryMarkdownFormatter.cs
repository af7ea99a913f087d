/*
 * Returns the given text unchanged, with null becoming an empty string.
 */
namespace Melvalin.Avalonia.Services;

internal static class SessionHistoryMarkdownFormatter
{
    public static string PrepareText(string text) => text ?? string.Empty;
}
