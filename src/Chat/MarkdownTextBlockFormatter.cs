/*
 * Shows a string in an Avalonia TextBlock, rendering text between paired ** markers as bold runs.
 * SetText keeps the raw input in Tag and then either assigns it as plain Text or builds Run
 * inlines from ParseBoldSegments; GetRawText reads Tag back, markers included.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Melvalin.Avalonia.Chat;

internal static class MarkdownTextBlockFormatter
{
    public static void SetText(TextBlock textBlock, string text)
    {
        string safe = text ?? string.Empty;
        // Tag keeps the unrendered markup so GetRawText can return it after the text has been
        // split into runs.
        textBlock.Tag = safe;

        // Without any ** the text is shown as-is; inlines are cleared first so runs from an
        // earlier bold call don't linger.
        if (string.IsNullOrEmpty(safe) || !safe.Contains("**", StringComparison.Ordinal))
        {
            textBlock.Inlines?.Clear();
            textBlock.Text = safe;
            return;
        }

        var segments = ParseBoldSegments(safe, out bool hasBold);
        // Markers can be present yet form no bold span, as with an unmatched "**", and then they
        // stay visible as literal text.
        if (!hasBold || textBlock.Inlines == null)
        {
            textBlock.Inlines?.Clear();
            textBlock.Text = safe;
            return;
        }

        // Runs take the block's current weight and brush, captured before the inlines are rebuilt.
        FontWeight normalWeight = textBlock.FontWeight;
        IBrush foreground = textBlock.Foreground;

        textBlock.Text = string.Empty;
        textBlock.Inlines.Clear();

        foreach (var segment in segments)
        {
            if (segment.Text.Length == 0)
            {
                continue;
            }

            textBlock.Inlines.Add(new Run(segment.Text)
            {
                Foreground = foreground,
                FontWeight = segment.IsBold ? FontWeight.Bold : normalWeight
            });
        }
    }

    public static string GetRawText(TextBlock textBlock)
    {
        return (textBlock.Tag as string) ?? textBlock.Text ?? string.Empty;
    }

    /// <summary>
    /// Pairs ** markers left to right; e.g. "x **y** z" yields "x " plain, "y" bold and " z" plain.
    /// </summary>
    private static List<TextSegment> ParseBoldSegments(string text, out bool hasBold)
    {
        var segments = new List<TextSegment>();
        hasBold = false;

        int i = 0;
        while (i < text.Length)
        {
            int start = text.IndexOf("**", i, StringComparison.Ordinal);
            if (start < 0)
            {
                AddSegment(segments, text[i..], false);
                break;
            }

            int end = text.IndexOf("**", start + 2, StringComparison.Ordinal);
            if (end < 0)
            {
                AddSegment(segments, text[i..], false);
                break;
            }

            // For an empty pair such as "a****b", "a**" is kept plain and the scan resumes at the
            // second marker, which finds no closer, so everything stays plain.
            if (end == start + 2)
            {
                AddSegment(segments, text[i..(start + 2)], false);
                i = end;
                continue;
            }

            AddSegment(segments, text[i..start], false);
            AddSegment(segments, text[(start + 2)..end], true);
            hasBold = true;
            i = end + 2;
        }

        return segments;
    }

    /// <summary>
    /// Skips empty pieces and joins a piece onto the previous segment of the same weight.
    /// </summary>
    private static void AddSegment(List<TextSegment> segments, string text, bool isBold)
    {
        if (text.Length == 0)
        {
            return;
        }

        if (segments.Count > 0)
        {
            var last = segments[^1];
            if (last.IsBold == isBold)
            {
                segments[^1] = last with { Text = last.Text + text };
                return;
            }
        }

        segments.Add(new TextSegment(text, isBold));
    }

    private readonly record struct TextSegment(string Text, bool IsBold);
}
