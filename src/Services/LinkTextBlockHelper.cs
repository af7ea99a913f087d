/*
 * Fills an Avalonia TextBlock with inline runs in which web addresses become clickable hyperlink
 * buttons and everything else stays plain text. SetTextWithLinks walks the regex matches in order
 * and emits text runs for the gaps between them. It trims trailing punctuation off each match and
 * turns the match into a link only if it forms an http or https URI. Optional bold lines are
 * matched line by line inside the text runs, and a click goes either to a caller-supplied handler
 * or to the shell.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using Avalonia.Media;
using AvaloniaHyperlinkButton = Avalonia.Controls.HyperlinkButton;
using AvaloniaInlineCollection = Avalonia.Controls.Documents.InlineCollection;
using AvaloniaRun = Avalonia.Controls.Documents.Run;
using AvaloniaTextBlock = Avalonia.Controls.TextBlock;

namespace Melvalin.Avalonia.Services;

internal static class LinkTextBlockHelper
{
    private static readonly Regex UrlRegex = new(
        @"\b(?:https?://|www\.)[^\s<>()]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool ContainsLink(string? text)
    {
        return !string.IsNullOrWhiteSpace(text) && UrlRegex.IsMatch(text);
    }

    public static void SetTextWithLinks(
        AvaloniaTextBlock? textBlock,
        string? text,
        bool useHandCursor = true,
        IReadOnlyCollection<string>? boldLines = null,
        Func<Uri, Task>? openLinkAsync = null)
    {
        if (textBlock is null)
        {
            return;
        }

        // Tag keeps the original string, because Text is cleared and the content lives only in the
        // inline collection.
        textBlock.Tag = text ?? string.Empty;
        textBlock.Text = string.Empty;

        var source = text ?? string.Empty;
        var inlines = new AvaloniaInlineCollection();
        var boldLineSet = CreateBoldLineSet(boldLines);
        var index = 0;
        foreach (Match match in UrlRegex.Matches(source))
        {
            // Text between the previous match end and this match becomes runs, so nothing between
            // links is lost.
            if (match.Index > index)
            {
                AddTextRuns(inlines, source[index..match.Index], textBlock.Foreground, boldLineSet);
            }

            var value = TrimTrailingUrlPunctuation(match.Value, out var trailingText);
            if (TryCreateLinkUri(value, out var uri))
            {
                inlines.Add(CreateLinkButton(value, uri!, textBlock.FontSize, useHandCursor, openLinkAsync));
            }
            else
            {
                AddTextRuns(inlines, value, textBlock.Foreground, boldLineSet);
            }

            if (!string.IsNullOrEmpty(trailingText))
            {
                AddTextRuns(inlines, trailingText, textBlock.Foreground, boldLineSet);
            }

            index = match.Index + match.Length;
        }

        if (index < source.Length)
        {
            AddTextRuns(inlines, source[index..], textBlock.Foreground, boldLineSet);
        }

        textBlock.Inlines = inlines;
    }

    /// <summary>
    /// Returns null when there is nothing to bold, which sends AddTextRuns down its single-run
    /// path; entries are trimmed and blank ones dropped.
    /// </summary>
    private static IReadOnlySet<string>? CreateBoldLineSet(IReadOnlyCollection<string>? boldLines)
    {
        if (boldLines is null || boldLines.Count == 0)
        {
            return null;
        }

        var result = new HashSet<string>(StringComparer.Ordinal);
        foreach (var boldLine in boldLines.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            result.Add(boldLine.Trim());
        }

        return result.Count > 0 ? result : null;
    }

    private static void AddTextRuns(
        AvaloniaInlineCollection inlines,
        string text,
        IBrush? foreground,
        IReadOnlySet<string>? boldLines)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Without bold lines, the whole fragment, line breaks included, goes into one run.
        if (boldLines is null)
        {
            inlines.Add(new AvaloniaRun(text) { Foreground = foreground });
            return;
        }

        // The fragment is split on CR, LF or CRLF, and a line is bold only if the whole trimmed
        // line is in the set; because fragments are cut at links, the text on a line that holds a
        // link is compared in pieces.
        var lineStart = 0;
        while (lineStart < text.Length)
        {
            var lineEnd = lineStart;
            while (lineEnd < text.Length && text[lineEnd] is not '\r' and not '\n')
            {
                lineEnd++;
            }

            if (lineEnd > lineStart)
            {
                var textLine = text[lineStart..lineEnd];
                var run = new AvaloniaRun(textLine) { Foreground = foreground };
                if (boldLines.Contains(textLine.Trim()))
                {
                    run.FontWeight = global::Avalonia.Media.FontWeight.Bold;
                }

                inlines.Add(run);
            }

            if (lineEnd == text.Length)
            {
                break;
            }

            var lineBreakEnd = lineEnd + 1;
            // A CR directly followed by LF counts as one break, so "a\r\nb" gives the runs "a",
            // "\r\n" and "b".
            if (text[lineEnd] == '\r' && lineBreakEnd < text.Length && text[lineBreakEnd] == '\n')
            {
                lineBreakEnd++;
            }

            inlines.Add(new AvaloniaRun(text[lineEnd..lineBreakEnd]) { Foreground = foreground });
            lineStart = lineBreakEnd;
        }
    }

    private static AvaloniaHyperlinkButton CreateLinkButton(
        string text,
        Uri uri,
        double fontSize,
        bool useHandCursor,
        Func<Uri, Task>? openLinkAsync)
    {
        // Link colour is the accent of the palette chosen by the "Theme" config value, which is
        // read with "Light" as its default.
        var palette = ApplicationThemeService.GetPalette(AppState.Config.GetString("Theme", "Light"));
        var button = new AvaloniaHyperlinkButton
        {
            Content = new AvaloniaTextBlock
            {
                Text = text,
                FontSize = fontSize,
                TextDecorations = global::Avalonia.Media.TextDecorations.Underline,
                Foreground = ApplicationThemeService.CreateBrush(palette.Accent, "#000000"),
            },
            Padding = new global::Avalonia.Thickness(0),
            Margin = new global::Avalonia.Thickness(0),
            BorderThickness = new global::Avalonia.Thickness(0),
            Background = global::Avalonia.Media.Brushes.Transparent,
            Cursor = useHandCursor ? VelbedexThemeService.InteractionCursor : global::Avalonia.Input.Cursor.Default,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        };
        // Marking the event handled stops it from routing further; when a caller's handler is
        // given, it replaces the shell open.
        button.Click += async (_, e) =>
        {
            e.Handled = true;
            if (openLinkAsync is not null)
            {
                await openLinkAsync(uri);
            }
            else
            {
                OpenLink(uri);
            }
        };
        return button;
    }

    private static string TrimTrailingUrlPunctuation(string value, out string trailingText)
    {
        var end = value.Length;
        while (end > 0 && IsTrailingUrlPunctuation(value[end - 1]))
        {
            end--;
        }

        trailingText = value[end..];
        return value[..end];
    }

    private static bool IsTrailingUrlPunctuation(char value)
    {
        return value is '.' or ',' or ';' or ':' or ')' or ']' or '}' or '?' or '!';
    }

    private static bool TryCreateLinkUri(string text, out Uri? uri)
    {
        string candidate = text.StartsWith("www.", StringComparison.OrdinalIgnoreCase)
            ? "https://" + text
            : text;
        return Uri.TryCreate(candidate, UriKind.Absolute, out uri)
            && (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
    }

    private static void OpenLink(Uri uri)
    {
        try
        {
            // UseShellExecute hands the address to the system's default handler; errors are logged
            // and caught, so OpenLink itself does not throw.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            LogHelper.Log("Error opening link.", ex);
        }
    }
}
