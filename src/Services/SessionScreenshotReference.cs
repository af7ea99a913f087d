/*
 * Creates Markdown image links to local screenshot files and finds such links in text, either to
 * strip them or to read the stored file path back out. Lines may start with an optional timestamp
 * prefix, and two alt texts are recognized.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Melvalin.Avalonia.Services;

internal static partial class SessionScreenshotReference
{
    public static string MarkdownAltText => Const.APP_NAME + " screenshot";

    /// <summary>
    /// Multiline mode matches whole reference lines anywhere in the text. The line break at the end
    /// is matched too, so removing a link leaves no empty line behind.
    /// </summary>
    [GeneratedRegex(
        @"(?m)^\s*(?:\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2}\s+)?!\[(?:Melvalin|VelbeDex) screenshot\]\([^\r\n]+\)\s*(?:\r?\n|$)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReferenceLineRegex();

    [GeneratedRegex(
        @"^\s*(?:\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2}\s+)?!\[(?:Melvalin|VelbeDex) screenshot\]\((?<uri>file://[^)\r\n]+)\)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SingleReferenceLineRegex();

    public static string CreateLocalMarkdown(string filePath)
    {
        var fileUri = new Uri(Path.GetFullPath(filePath)).AbsoluteUri;
        // Parentheses are percent-encoded so that the link target cannot close the Markdown link
        // early. The [^)] pattern in the single-line regex depends on this.
        var safePath = fileUri
            .Replace("(", "%28", StringComparison.Ordinal)
            .Replace(")", "%29", StringComparison.Ordinal);
        return $"![{MarkdownAltText}]({safePath})";
    }

    public static bool ContainsReferences(string? text)
    {
        return !string.IsNullOrEmpty(text) && ReferenceLineRegex().IsMatch(text);
    }

    public static string RemoveReferenceLines(string? text)
    {
        // Null and empty input come back unchanged.
        return string.IsNullOrEmpty(text)
            ? text!
            : ReferenceLineRegex().Replace(text, string.Empty);
    }

    public static bool TryGetStoredScreenshotPath(string? line, out string filePath)
    {
        filePath = string.Empty;
        var match = SingleReferenceLineRegex().Match(line ?? string.Empty);
        if (!match.Success)
        {
            return false;
        }

        try
        {
            if (!Uri.TryCreate(match.Groups["uri"].Value, UriKind.Absolute, out var uri) ||
                !uri.IsFile)
            {
                return false;
            }

            var normalizedPath = Path.GetFullPath(uri.LocalPath);
            // A valid file URI is still rejected unless ScreenshotFileStore recognizes the path as
            // one of its stored screenshots.
            if (!ScreenshotFileStore.IsStoredScreenshot(normalizedPath))
            {
                return false;
            }

            filePath = normalizedPath;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
