/*
 * Fills a TextBlock with step text in which the first marker placeholder is replaced by
 * highlighted text. The highlighted text is drawn in the given brush at semibold weight, while the
 * text around it keeps the block's own foreground and weight. Text without the marker is set as
 * plain text.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace Melvalin.Avalonia.Training;

internal static class TrainingStepTextFormatter
{
    internal const string HighlightMarker = "{QUESTION_DETECTION_HIGHLIGHT}";

    public static void SetText(
        TextBlock textBlock,
        string text,
        string highlightedText,
        IBrush highlightBrush)
    {
        // Only the first marker is replaced, and any later marker stays literal inside afterText.
        var highlightIndex = text.IndexOf(HighlightMarker, System.StringComparison.Ordinal);
        if (highlightIndex < 0)
        {
            textBlock.Inlines?.Clear();
            textBlock.Text = text;
            return;
        }

        var beforeText = text.Substring(0, highlightIndex);
        var afterText = text[(highlightIndex + HighlightMarker.Length)..];
        var inlines = textBlock.Inlines;
        // Without an inline collection, the parts are joined as plain text and the highlight
        // styling is lost.
        if (inlines is null)
        {
            textBlock.Text = beforeText + highlightedText + afterText;
            return;
        }

        // Both Text and the old inlines are cleared so that only the three new runs make up the
        // content.
        textBlock.Text = string.Empty;
        inlines.Clear();
        AddRun(inlines, beforeText, textBlock.Foreground, textBlock.FontWeight);
        AddRun(inlines, highlightedText, highlightBrush, FontWeight.SemiBold);
        AddRun(inlines, afterText, textBlock.Foreground, textBlock.FontWeight);
    }

    private static void AddRun(
        InlineCollection inlines,
        string text,
        IBrush? foreground,
        FontWeight fontWeight)
    {
        // Empty pieces add no run; for example, a marker at the very start produces no leading
        // run.
        if (text.Length == 0)
        {
            return;
        }

        inlines.Add(
            new Run(text)
            {
                Foreground = foreground,
                FontWeight = fontWeight
            });
    }
}
