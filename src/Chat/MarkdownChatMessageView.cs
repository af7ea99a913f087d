/*
 * Renders a chat message as Markdown through a LiveMarkdown renderer hosted as this border's
 * child. Before the text reaches the renderer, it is rewritten so that \[...\], \(...\) and bare
 * bracket blocks become dollar-delimited math. Static helpers decide from the raw text whether a
 * message needs this view at all, based on a table header followed by a separator row, or on math.
 * Every update pushes colour and font-size resources, refills the markdown, then walks the
 * rendered visual tree to restyle text and math views and to cap table and cell widths to the
 * available width. Because rendered visuals can appear after the content changes, a versioned
 * countdown of dispatcher-posted passes keeps re-applying that styling and invalidating layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CSharpMath.Avalonia;
using LiveMarkdown.Avalonia;
using System.Text;
using System.Text.RegularExpressions;

namespace Melvalin.Avalonia.Chat;

/// <summary>
/// Renders chat text with Markdown and LaTeX through LiveMarkdown.
/// </summary>
internal sealed class MarkdownChatMessageView : Border
{
    /// <summary>
    /// Matches a separator row of at least two cells, each of three or more dashes with optional
    /// alignment colons, with outer pipes optional. For example, "|---|:---:|" matches, but "---"
    /// alone does not, because the repeated group needs at least one more cell.
    /// </summary>
    private static readonly Regex TableSeparatorRegex = new(
        @"^\s*\|?\s*:?-{3,}:?\s*(\|\s*:?-{3,}:?\s*)+\|?\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a single-dollar span on one line that touches no other dollar and whose content
    /// neither starts nor ends with whitespace. For example, "$x$" matches, while "$ x$" and
    /// "$$x$$" do not.
    /// </summary>
    private static readonly Regex InlineMathRegex = new(
        @"(?<!\$)\$(?<content>[^\s$\n](?:[^$\n]*?[^\s$])?)\$(?!\$)",
        RegexOptions.Compiled);

    /// <summary>
    /// Lazy and able to span lines, so each \[ pairs with the nearest following \].
    /// </summary>
    private static readonly Regex EscapedDisplayMathRegex = new(
        @"\\\[(?<content>[\s\S]*?)\\\]",
        RegexOptions.Compiled);

    /// <summary>
    /// Lazy and able to span lines, so each \( pairs with the nearest following \).
    /// </summary>
    private static readonly Regex EscapedInlineMathRegex = new(
        @"\\\((?<content>[\s\S]*?)\\\)",
        RegexOptions.Compiled);

    /// <summary>
    /// Multiline mode lets ^ and $ anchor at lines: a line holding only "[", the content lines,
    /// then a line holding only "]".
    /// </summary>
    private static readonly Regex BareBracketDisplayMathRegex = new(
        @"(?m)^[ \t]*\[[ \t]*\r?\n(?<content>[\s\S]*?)\r?\n[ \t]*\][ \t]*$",
        RegexOptions.Compiled);

    /// <summary>
    /// The \b keeps whole commands only, so "\frac{" matches but a longer word such as "\fracture"
    /// does not.
    /// </summary>
    private static readonly Regex ComplexInlineMathRegex = new(
        @"\\(frac|sqrt|sum|int|lim|begin|matrix|cases)\b",
        RegexOptions.Compiled);

    /// <summary>
    /// Matches a fenced code block, or an unclosed one running to the end of the text.
    /// </summary>
    private static readonly Regex FencedCodeBlockRegex = new(
        @"(?ms)^[ \t]*(?<fence>`{3,}|~{3,}).*?(?:^[ \t]*\k<fence>[ \t]*\r?$|\z)",
        RegexOptions.Compiled);

    /// <summary>
    /// Assigned as the renderer's MarkdownBuilder in the constructor. RefreshMarkdown clears and
    /// refills this same instance rather than replacing it.
    /// </summary>
    private readonly ObservableStringBuilder _markdownBuilder = new();
    private readonly MarkdownRenderer _renderer = new();

    private IBrush _foreground;
    private FontFamily _fontFamily = new("Segoe UI");
    private double _fontSize;
    /// <summary>
    /// A change of more than half a pixel here reports a layout change even when no MaxWidth moved.
    /// </summary>
    private double _lastAppliedTableWidth;
    /// <summary>
    /// Scales the card background alphas through ScaleAlpha.
    /// </summary>
    private double _surfaceOpacity;
    /// <summary>
    /// Bumped by every refresh request. A posted pass that sees a different value re-posts instead
    /// of consuming a pass.
    /// </summary>
    private int _layoutRefreshVersion;
    /// <summary>
    /// Number of restyle-and-invalidate passes still to run after requests stop.
    /// </summary>
    private int _layoutRefreshPassesRemaining;
    /// <summary>
    /// Keeps at most one refresh pass posted to the dispatcher at a time.
    /// </summary>
    private bool _layoutRefreshQueued;

    public string RawText { get; private set; } = string.Empty;

    public MarkdownChatMessageView(
        string text,
        IBrush foreground,
        double fontSize,
        double surfaceOpacity = 1,
        string? fontFamily = null)
    {
        _foreground = foreground;
        _fontFamily = CreateFontFamily(fontFamily);
        _fontSize = fontSize;
        _surfaceOpacity = ChatBackgroundOpacity.Normalize(surfaceOpacity);

        HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
        ClipToBounds = true;
        Child = _renderer;
        // The builder must be attached before Update fills it.
        _renderer.MarkdownBuilder = _markdownBuilder;
        // Every renderer layout pass restyles whatever visuals the renderer has created since the
        // last walk.
        _renderer.LayoutUpdated += (_, _) => OnRendererLayoutUpdated();
        UpdateResources();
        // Stores the text and runs the full refresh, including posting the first layout pass.
        Update(text, foreground, fontSize);
    }

    /// <summary>
    /// Blank or null text returns false. Otherwise the result is true when a table or any math is
    /// detected.
    /// </summary>
    public static bool ShouldUseAdvancedRenderer(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        return ContainsMarkdownTable(text) || ContainsMath(text);
    }

    /// <summary>
    /// Null or blank input gives an empty string. Otherwise the trimmed LaTeX is wrapped in $$
    /// lines with surrounding newlines, so " x^2 " becomes "\n$$\nx^2\n$$\n" and stands as its own
    /// block even when appended to other text.
    /// </summary>
    public static string CreateMathBlockMarkdown(string latex)
    {
        var value = (latex ?? string.Empty).Trim();
        return string.IsNullOrEmpty(value)
            ? string.Empty
            : "\n$$\n" + value + "\n$$\n";
    }

    public void Update(string text, IBrush foreground, double fontSize, double? surfaceOpacity = null, string? fontFamily = null)
    {
        // Null text is stored as empty. Null fontFamily or surfaceOpacity keeps the current value.
        RawText = text ?? string.Empty;
        _foreground = foreground;
        _fontSize = fontSize;
        if (fontFamily is not null)
        {
            _fontFamily = CreateFontFamily(fontFamily);
        }

        if (surfaceOpacity.HasValue)
        {
            _surfaceOpacity = ChatBackgroundOpacity.Normalize(surfaceOpacity.Value);
        }

        UpdateResources();
        RefreshMarkdown();
        InvalidateMeasure();
    }

    /// <summary>
    /// Re-renders the same RawText so the new size resources take effect.
    /// </summary>
    public void UpdateFontSize(double fontSize)
    {
        _fontSize = fontSize;
        UpdateResources();
        RefreshMarkdown();
        InvalidateMeasure();
    }

    /// <summary>
    /// Font family is not a resource; it is applied directly to rendered text, so no rebuild is
    /// needed and one layout pass suffices.
    /// </summary>
    public void UpdateFontFamily(string fontFamily)
    {
        _fontFamily = CreateFontFamily(fontFamily);
        ApplyForegroundToRenderedText();
        RequestRenderedLayoutRefresh(passCount: 1);
    }

    /// <summary>
    /// Opacity only changes card background alphas, so the resources are refreshed without
    /// rebuilding the markdown.
    /// </summary>
    public void UpdateSurfaceOpacity(double surfaceOpacity)
    {
        _surfaceOpacity = ChatBackgroundOpacity.Normalize(surfaceOpacity);
        UpdateResources();
        ApplyForegroundToRenderedText();
        RequestRenderedLayoutRefresh(passCount: 1);
        InvalidateVisual();
    }

    private static bool ContainsMarkdownTable(string text)
    {
        // Line endings are unified so CRLF, CR and LF split alike.
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        for (var i = 0; i < lines.Length - 1; i++)
        {
            // A row needs at least two pipes, so "| a | b |" followed by "|---|---|" counts, but
            // "a | b" over "---|---" does not.
            if (LooksLikeTableRow(lines[i]) && TableSeparatorRegex.IsMatch(lines[i + 1]))
            {
                return true;
            }
        }

        return false;
    }

    private static bool ContainsMath(string text)
    {
        // The paired checks only need an opener followed somewhere later by a closer. The
        // single-dollar check is stricter.
        return HasDelimitedPair(text, "$$") ||
               HasDelimitedPair(text, @"\(", @"\)") ||
               HasDelimitedPair(text, @"\[", @"\]") ||
               ContainsInlineMath(text);
    }

    private static bool ContainsInlineMath(string text)
    {
        foreach (Match match in InlineMathRegex.Matches(text))
        {
            // Only spans whose content looks like math count. For example, "$100$" matches the
            // pattern but is rejected.
            if (LooksLikeMathContent(match.Groups["content"].Value))
            {
                return true;
            }
        }

        return false;
    }

    private static bool LooksLikeTableRow(string line)
    {
        var value = line.Trim();
        if (value.Length == 0 || !value.Contains('|', StringComparison.Ordinal))
        {
            return false;
        }

        var pipeCount = 0;
        foreach (var ch in value)
        {
            if (ch == '|')
            {
                pipeCount++;
            }
        }

        // Example: "| a |" has two pipes and counts; "a | b" has one and does not.
        return pipeCount >= 2;
    }

    private static bool HasDelimitedPair(string text, string delimiter)
    {
        // The second occurrence must start after the first one ends, so "$$$" has no pair.
        var first = text.IndexOf(delimiter, StringComparison.Ordinal);
        return first >= 0 && text.IndexOf(delimiter, first + delimiter.Length, StringComparison.Ordinal) >= 0;
    }

    private static bool HasDelimitedPair(string text, string open, string close)
    {
        var first = text.IndexOf(open, StringComparison.Ordinal);
        // The closer is searched only after the end of the first opener.
        return first >= 0 && text.IndexOf(close, first + open.Length, StringComparison.Ordinal) >= 0;
    }

    private static bool LooksLikeMathContent(string content)
    {
        // Empty content, or content longer than 120 characters, is never treated as math.
        if (content.Length == 0 || content.Length > 120)
        {
            return false;
        }

        // Any backslash, script mark, brace, equals sign or angle bracket is enough.
        if (content.IndexOfAny(['\\', '^', '_', '{', '}', '=', '<', '>']) >= 0)
        {
            return true;
        }

        // Otherwise the content must look like a call such as "f(x)", digit arithmetic such as
        // "2+3", or a short expression starting with a letter: one letter plus at most 40
        // characters from the listed set.
        return Regex.IsMatch(content, @"[A-Za-z]\s*[\(\[]") ||
               Regex.IsMatch(content, @"\d\s*[+\-*/]\s*\d") ||
               Regex.IsMatch(content, @"^[A-Za-z](?:[A-Za-z0-9,+\-*/(). ]{0,40})$");
    }

    private void UpdateResources()
    {
        // Non-solid brushes fall back to black.
        var foregroundColor = GetBrushColor(_foreground, Colors.Black);
        // The border alpha is fixed at 96. The two card alphas, 18 and 28, are scaled by surface
        // opacity; at 0.5 they become 9 and 14.
        var borderColor = Color.FromArgb(96, foregroundColor.R, foregroundColor.G, foregroundColor.B);
        var cardColor = Color.FromArgb(ScaleAlpha(18), foregroundColor.R, foregroundColor.G, foregroundColor.B);
        var secondaryColor = Color.FromArgb(ScaleAlpha(28), foregroundColor.R, foregroundColor.G, foregroundColor.B);

        SetMarkdownResource("ForegroundColor", foregroundColor);
        SetMarkdownResource("BorderColor", borderColor);
        SetMarkdownResource("CardBackgroundColor", cardColor);
        SetMarkdownResource("SecondaryCardBackgroundColor", secondaryColor);
        SetMarkdownResource("CodeInlineColor", foregroundColor);
        SetMarkdownResource("QuoteBorderColor", borderColor);
        // With a base size of 14, the scale runs S 12, M 14, L 15 up to 3Xl 18. S never drops
        // below 10, so a base of 11 gives 10.
        SetMarkdownResource("FontSizeS", Math.Max(10, _fontSize - 2));
        SetMarkdownResource("FontSizeM", _fontSize);
        SetMarkdownResource("FontSizeL", _fontSize + 1);
        SetMarkdownResource("FontSizeXl", _fontSize + 2);
        SetMarkdownResource("FontSize2Xl", _fontSize + 3);
        SetMarkdownResource("FontSize3Xl", _fontSize + 4);
    }

    private byte ScaleAlpha(byte alpha)
    {
        // Rounds and clamps into the byte range. For example, 28 at opacity 0.5 gives 14.
        return (byte)Math.Clamp((int)Math.Round(alpha * _surfaceOpacity), 0, 255);
    }

    private void SetMarkdownResource(string key, object value)
    {
        // Written to both this control's and the renderer's resource dictionaries.
        Resources[key] = value;
        _renderer.Resources[key] = value;
    }

    private void RefreshMarkdown()
    {
        _markdownBuilder.Clear();
        // The renderer only ever sees the math-normalized form of RawText.
        _markdownBuilder.Append(NormalizeMathDelimiters(RawText));
        ApplyForegroundToRenderedText();
        // Asks for three passes after this rebuild, giving the rendered content repeated chances
        // to be restyled and re-measured.
        RequestRenderedLayoutRefresh(passCount: 3);
        QueueRenderedLayoutRefresh(DispatcherPriority.Render);
        QueueRenderedLayoutRefresh(DispatcherPriority.Loaded);
        QueueRenderedLayoutRefresh(DispatcherPriority.Background);
    }

    private void OnRendererLayoutUpdated()
    {
        // Restyles any newly created visuals, and posts another pass if any remain.
        ApplyForegroundToRenderedText();
        QueueRenderedLayoutRefresh(DispatcherPriority.Loaded);
    }

    private void RequestRenderedLayoutRefresh(int passCount)
    {
        // Bumping the version makes any pass that is already posted defer instead of running.
        _layoutRefreshVersion++;
        // Keeps the larger count, so a request for 1 while 3 remain leaves 3.
        _layoutRefreshPassesRemaining = Math.Max(_layoutRefreshPassesRemaining, passCount);
        InvalidateRenderedLayout();
        QueueRenderedLayoutRefresh(DispatcherPriority.Loaded);
    }

    private void QueueRenderedLayoutRefresh(DispatcherPriority priority)
    {
        // Nothing is posted when no passes remain or one is already pending.
        if (_layoutRefreshPassesRemaining <= 0 || _layoutRefreshQueued)
        {
            return;
        }

        _layoutRefreshQueued = true;
        var version = _layoutRefreshVersion;
        Dispatcher.UIThread.Post(
            () =>
            {
                _layoutRefreshQueued = false;
                // A request arrived after this pass was posted, so it consumes nothing and
                // re-posts. Passes therefore run only once requests stop.
                if (version != _layoutRefreshVersion)
                {
                    QueueRenderedLayoutRefresh(DispatcherPriority.Loaded);
                    return;
                }

                if (_layoutRefreshPassesRemaining <= 0)
                {
                    return;
                }

                // Each pass decrements the count, restyles and invalidates. The chain continues
                // through OnRendererLayoutUpdated while any passes remain.
                _layoutRefreshPassesRemaining--;
                ApplyForegroundToRenderedText();
                InvalidateRenderedLayout();
            },
            priority);
    }

    private void InvalidateRenderedLayout()
    {
        // Invalidates the renderer, this control and up to four nearest ancestor controls, so
        // enclosing containers re-measure when the message size changes.
        _renderer.InvalidateMeasure();
        _renderer.InvalidateArrange();
        InvalidateMeasure();
        InvalidateArrange();

        foreach (var ancestor in this.GetVisualAncestors().OfType<Control>().Take(4))
        {
            ancestor.InvalidateMeasure();
            ancestor.InvalidateArrange();
        }
    }

    private void ApplyForegroundToRenderedText()
    {
        var foregroundColor = GetBrushColor(_foreground, Colors.Black);
        // The width is read once before the walk and shared by every table.
        var availableWidth = GetAvailableContentWidth();
        var layoutConstraintsChanged = false;

        foreach (var descendant in _renderer.GetVisualDescendants())
        {
            // Every descendant of the renderer is visited on each call. SelectableTextBlock is
            // tested before TextBlock because it derives from it.
            if (descendant is StackPanel panel && panel.Classes.Contains("MarkdownDocument"))
            {
                layoutConstraintsChanged |= ApplyDocumentBlockSpacing(panel);
            }
            else if (descendant is SelectableTextBlock selectableTextBlock)
            {
                ApplyTextProperties(selectableTextBlock);
            }
            else if (descendant is TextBlock textBlock)
            {
                ApplyTextProperties(textBlock);
            }
            else if (descendant is MathView mathView)
            {
                ApplyMathProperties(mathView, foregroundColor);
            }
            else if (descendant is TextView textView)
            {
                ApplyMathProperties(textView, foregroundColor);
            }
            else if (descendant is MarkdownTableGrid tableGrid)
            {
                layoutConstraintsChanged |= ApplyTableLayoutConstraints(tableGrid, availableWidth);
            }
        }

        // The renderer is re-measured only when spacing or a width constraint actually changed,
        // which limits repeated layout.
        if (layoutConstraintsChanged)
        {
            _renderer.InvalidateMeasure();
        }
    }

    private bool ApplyDocumentBlockSpacing(StackPanel documentPanel)
    {
        // Spacing follows the font size but is never below 8. For example, 14 gives 14 and 6 gives
        // 8. A difference within half a pixel is left alone.
        var targetSpacing = Math.Max(8, _fontSize);
        if (Math.Abs(documentPanel.Spacing - targetSpacing) <= 0.5)
        {
            return false;
        }

        documentPanel.Spacing = targetSpacing;
        return true;
    }

    private void ApplyTextProperties(TextBlock textBlock)
    {
        textBlock.Foreground = _foreground;
        textBlock.FontFamily = _fontFamily;
        // Wrapping is on and trimming is off, so long text wraps instead of being cut off.
        textBlock.TextWrapping = TextWrapping.Wrap;
        textBlock.TextTrimming = TextTrimming.None;
        ApplyForegroundToInlines(textBlock.Inlines);
    }

    private void ApplyTextProperties(SelectableTextBlock textBlock)
    {
        textBlock.Foreground = _foreground;
        textBlock.FontFamily = _fontFamily;
        textBlock.TextWrapping = TextWrapping.Wrap;
        textBlock.TextTrimming = TextTrimming.None;
        ApplyForegroundToInlines(textBlock.Inlines);
    }

    private void ApplyMathProperties(MathView mathView, Color foregroundColor)
    {
        mathView.TextColor = foregroundColor;
        // CSharpMath views take a float size and a Color rather than a brush.
        mathView.FontSize = (float)_fontSize;
    }

    private void ApplyMathProperties(TextView textView, Color foregroundColor)
    {
        textView.TextColor = foregroundColor;
        textView.FontSize = (float)_fontSize;
    }

    private double GetAvailableContentWidth()
    {
        // Falls back from this control's width, to the renderer's width, to MaxWidth. It returns 0
        // when none is finite and positive, and table constraints treat 0 as "skip".
        var width = Bounds.Width;
        if (!IsUsableWidth(width))
        {
            width = _renderer.Bounds.Width;
        }

        if (!IsUsableWidth(width))
        {
            width = MaxWidth;
        }

        return IsUsableWidth(width) ? width : 0;
    }

    private bool ApplyTableLayoutConstraints(MarkdownTableGrid tableGrid, double availableWidth)
    {
        if (!IsUsableWidth(availableWidth))
        {
            return false;
        }

        var columnCount = GetTableColumnCount(tableGrid);
        if (columnCount <= 0)
        {
            return false;
        }

        // Two pixels are kept back, so an available width of 600 gives a table width of 598.
        var tableWidth = Math.Max(0, availableWidth - 2);
        var spacing = Math.Max(0, tableGrid.ColumnSpacing);
        var columnWidths = CalculateTableColumnWidths(tableGrid, columnCount, tableWidth, spacing);
        var changed = SetMaxWidthIfNeeded(tableGrid, tableWidth);

        foreach (var cell in tableGrid.Children.OfType<Control>())
        {
            // Grid positions are clamped into the computed column range so that the width lookups
            // stay in bounds.
            var column = Math.Clamp(Grid.GetColumn(cell), 0, columnCount - 1);
            var columnSpan = Math.Clamp(Grid.GetColumnSpan(cell), 1, columnCount - column);
            var cellWidth = GetSpannedColumnWidth(columnWidths, column, columnSpan, spacing);

            changed |= SetMaxWidthIfNeeded(cell, cellWidth);
            changed |= ApplyCellTextWidth(cell, cellWidth);
        }

        // A table-width change also counts as a change even when every cell's MaxWidth stayed
        // within tolerance.
        if (Math.Abs(_lastAppliedTableWidth - tableWidth) > 0.5)
        {
            _lastAppliedTableWidth = tableWidth;
            changed = true;
        }

        return changed;
    }

    private double[] CalculateTableColumnWidths(MarkdownTableGrid tableGrid, int columnCount, double tableWidth, double spacing)
    {
        // Example: a table width of 598, 3 columns and spacing 8 leave 582 for the columns.
        var availableForColumns = Math.Max(0, tableWidth - spacing * Math.Max(0, columnCount - 1));
        if (availableForColumns <= 0)
        {
            return Enumerable.Repeat(0d, columnCount).ToArray();
        }

        // The minimum is the font size times five, clamped to 48–96, but never more than an equal
        // share. At font 14 that is 70, so each column starts at 70.
        var minimumColumnWidth = Math.Min(Math.Clamp(_fontSize * 5, 48, 96), availableForColumns / columnCount);
        var columnWidths = Enumerable.Repeat(minimumColumnWidth, columnCount).ToArray();
        // Continuing the example: 582 − 210 leaves 372 extra. With weights 10, 20 and 30, the
        // columns become 132, 194 and 256.
        var extraWidth = Math.Max(0, availableForColumns - minimumColumnWidth * columnCount);
        if (extraWidth <= 0)
        {
            return columnWidths;
        }

        var weights = GetTableColumnWeights(tableGrid, columnCount);
        var totalWeight = weights.Sum();
        if (totalWeight <= 0)
        {
            totalWeight = columnCount;
            Array.Fill(weights, 1);
        }

        for (var i = 0; i < columnWidths.Length; i++)
        {
            columnWidths[i] += extraWidth * weights[i] / totalWeight;
        }

        return columnWidths;
    }

    private static double[] GetTableColumnWeights(MarkdownTableGrid tableGrid, int columnCount)
    {
        // Each column starts at weight 1. Each cell's text weight is split across its span, and
        // the column keeps the largest value. For example, a cell of weight 40 spanning 2 columns
        // offers 20 to each.
        var weights = Enumerable.Repeat(1d, columnCount).ToArray();

        foreach (var cell in tableGrid.Children.OfType<Control>())
        {
            var column = Math.Clamp(Grid.GetColumn(cell), 0, columnCount - 1);
            var columnSpan = Math.Clamp(Grid.GetColumnSpan(cell), 1, columnCount - column);
            var cellWeight = Math.Max(1, GetControlTextWeight(cell) / columnSpan);

            for (var i = column; i < column + columnSpan; i++)
            {
                weights[i] = Math.Max(weights[i], cellWeight);
            }
        }

        return weights;
    }

    private static double GetControlTextWeight(Control control)
    {
        // The result is the largest text weight among the cell's text blocks, and never less than
        // 1.
        var weight = 1d;

        foreach (var descendant in control.GetVisualDescendants())
        {
            if (descendant is SelectableTextBlock selectableTextBlock)
            {
                weight = Math.Max(weight, GetTextWeight(GetSelectableTextBlockText(selectableTextBlock)));
            }
            else if (descendant is TextBlock textBlock)
            {
                weight = Math.Max(weight, GetTextWeight(GetTextBlockText(textBlock)));
            }
        }

        return weight;
    }

    private static double GetTextWeight(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 1;
        }

        // The weight is the text length plus 1.3 times the longest run of non-whitespace, so long
        // unbreakable words pull width. For example, "hello world" gives 11 + 5 × 1.3 = 17.5.
        var longestWord = 0;
        var currentWord = 0;

        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch))
            {
                longestWord = Math.Max(longestWord, currentWord);
                currentWord = 0;
            }
            else
            {
                currentWord++;
            }
        }

        longestWord = Math.Max(longestWord, currentWord);
        return text.Length + longestWord * 1.3;
    }

    private static string GetTextBlockText(TextBlock textBlock)
    {
        // Inlines are preferred whenever any exist; otherwise the Text property is used.
        return textBlock.Inlines is { Count: > 0 } inlines
            ? GetInlineText(inlines)
            : textBlock.Text ?? string.Empty;
    }

    private static string GetSelectableTextBlockText(SelectableTextBlock textBlock)
    {
        return textBlock.Inlines is { Count: > 0 } inlines
            ? GetInlineText(inlines)
            : textBlock.Text ?? string.Empty;
    }

    private static string GetInlineText(InlineCollection inlines)
    {
        return string.Concat(inlines.Select(GetInlineText));
    }

    private static string GetInlineText(Inline inline)
    {
        // Runs give their text, spans recurse, and any other inline contributes nothing.
        return inline switch
        {
            Run run => run.Text ?? string.Empty,
            Span span when span.Inlines is not null => GetInlineText(span.Inlines),
            _ => string.Empty
        };
    }

    private static double GetSpannedColumnWidth(double[] columnWidths, int column, int columnSpan, double spacing)
    {
        // Sums the spanned columns plus the spacing between them, stopping at the array end. For
        // example, 132 and 194 with spacing 8 give 334.
        var width = 0d;
        for (var i = column; i < column + columnSpan && i < columnWidths.Length; i++)
        {
            width += columnWidths[i];
        }

        return width + spacing * Math.Max(0, columnSpan - 1);
    }

    private static int GetTableColumnCount(MarkdownTableGrid tableGrid)
    {
        var columnCount = 0;
        foreach (var child in tableGrid.Children.OfType<Control>())
        {
            // The column count is the furthest column reached by any child, with each span counted
            // as at least 1.
            columnCount = Math.Max(columnCount, Grid.GetColumn(child) + Math.Max(1, Grid.GetColumnSpan(child)));
        }

        return columnCount;
    }

    private bool ApplyCellTextWidth(Control control, double maxWidth)
    {
        var changed = false;

        // Caps and restyles every text block inside the cell, but only MaxWidth changes are
        // reported.
        foreach (var descendant in control.GetVisualDescendants())
        {
            if (descendant is SelectableTextBlock selectableTextBlock)
            {
                changed |= SetMaxWidthIfNeeded(selectableTextBlock, maxWidth);
                ApplyTextProperties(selectableTextBlock);
            }
            else if (descendant is TextBlock textBlock)
            {
                changed |= SetMaxWidthIfNeeded(textBlock, maxWidth);
                ApplyTextProperties(textBlock);
            }
        }

        return changed;
    }

    private static bool SetMaxWidthIfNeeded(Control control, double maxWidth)
    {
        // Unusable widths are ignored, and a half-pixel tolerance avoids needless re-measures.
        if (!IsUsableWidth(maxWidth) || Math.Abs(control.MaxWidth - maxWidth) <= 0.5)
        {
            return false;
        }

        control.MaxWidth = maxWidth;
        return true;
    }

    private static bool IsUsableWidth(double width)
    {
        return !double.IsNaN(width) && !double.IsInfinity(width) && width > 0;
    }

    private void ApplyForegroundToInlines(InlineCollection? inlines)
    {
        // Runs get both brush and family, and spans get the family and recurse. Other inline types
        // are left untouched.
        if (inlines is null)
        {
            return;
        }

        foreach (var inline in inlines)
        {
            if (inline is Run run)
            {
                run.Foreground = _foreground;
                run.FontFamily = _fontFamily;
            }
            else if (inline is Span span)
            {
                span.FontFamily = _fontFamily;
                ApplyForegroundToInlines(span.Inlines);
            }
        }
    }

    private static FontFamily CreateFontFamily(string? fontFamily)
    {
        // Null or blank input falls back to "Segoe UI"; other names are trimmed.
        return new FontFamily(string.IsNullOrWhiteSpace(fontFamily)
            ? "Segoe UI"
            : fontFamily.Trim());
    }

    /// <summary>
    /// Converts \[...\], \(...\) and bare bracket blocks into dollar-delimited math.
    /// </summary>
    internal static string NormalizeMathDelimiters(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        // Fenced code is copied as written; only the text around it is normalized.
        var builder = new StringBuilder(text.Length);
        // Marks the end of the last copied code block.
        var last = 0;
        // An unclosed fence matches to the end of the text, so nothing after it is converted.
        foreach (Match match in FencedCodeBlockRegex.Matches(text))
        {
            builder.Append(NormalizeMathDelimitersOutsideCode(text[last..match.Index]));
            builder.Append(match.Value);
            last = match.Index + match.Length;
        }

        builder.Append(NormalizeMathDelimitersOutsideCode(text[last..]));
        return builder.ToString();
    }

    private static string NormalizeMathDelimitersOutsideCode(string text)
    {
        // Display brackets are converted before inline parentheses, and bare bracket blocks last.
        // Escaped parentheses that no pattern consumed are then reduced to plain parentheses.
        var normalized = EscapedDisplayMathRegex.Replace(
            text,
            match => "\n$$\n" + match.Groups["content"].Value.Trim() + "\n$$\n");

        // "\(x^2\)" becomes "$x^2$", but long or complex content such as "\(\frac{a}{b}\)" becomes
        // a display block.
        normalized = EscapedInlineMathRegex.Replace(
            normalized,
            match =>
            {
                var raw = match.Groups["content"].Value.Trim();
                return ShouldPromoteInlineMathToBlock(raw)
                    ? "\n$$\n" + raw + "\n$$\n"
                    : "$" + raw + "$";
            });

        // A bracket block whose content does not look like math stays as written. For example, "1.
        // first item" is rejected because it starts with a digit and has no operators.
        normalized = BareBracketDisplayMathRegex.Replace(
            normalized,
            match =>
            {
                var raw = match.Groups["content"].Value.Trim();
                return LooksLikeMathContent(raw)
                    ? "\n$$\n" + raw + "\n$$\n"
                    : match.Value;
            });

        return NormalizeUnmatchedEscapedMathDelimiters(normalized);
    }

    private static string NormalizeUnmatchedEscapedMathDelimiters(string text)
    {
        // Only parentheses are unescaped; leftover \[ and \] stay as written.
        return text
            .Replace(@"\(", "(", StringComparison.Ordinal)
            .Replace(@"\)", ")", StringComparison.Ordinal);
    }

    private static bool ShouldPromoteInlineMathToBlock(string content)
    {
        // Content is promoted to a block when it is longer than 36 characters, uses a listed
        // command, or contains \pm or \cdot.
        return content.Length > 36 ||
               ComplexInlineMathRegex.IsMatch(content) ||
               content.Contains(@"\pm", StringComparison.Ordinal) ||
               content.Contains(@"\cdot", StringComparison.Ordinal);
    }

    private static Color GetBrushColor(IBrush? brush, Color fallback)
    {
        // Only solid brushes carry a single colour; anything else yields the fallback.
        return brush is ISolidColorBrush solidBrush
            ? solidBrush.Color
            : fallback;
    }
}
