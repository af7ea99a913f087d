/*
 * Draws one flowchart node as a standalone Avalonia control. Measuring wraps the label and sizes
 * the control for its shape. Rendering draws the shape outline, then centres the wrapped label
 * inside padded bounds. Hover enter and exit go to callbacks passed to the constructor, and
 * SetFocusState changes opacity and the border pen. MeasureOverride wraps against the fixed
 * MaxTextWidth and estimates width from character counts, while DrawCenteredText rewraps against
 * the real padded width, so line breaks can differ between the two.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Melvalin.Avalonia.Chat;

/// <summary>Вариант W/S/G: отдельный элемент внутри общего графового холста.</summary>
internal sealed class FlowchartNodeSticker : Control
{
    /// <summary>
    /// Horizontal and vertical insets applied to the control bounds before the label is laid out in
    /// Render.
    /// </summary>
    private const double TextPaddingX = 16;
    private const double TextPaddingY = 10;
    /// <summary>
    /// Wrap width used only while measuring; drawing wraps against the actual deflated bounds
    /// instead.
    /// </summary>
    private const double MaxTextWidth = 210;

    /// <summary>
    /// Static, so every sticker shares one brush per highlight colour.
    /// </summary>
    private static readonly IBrush SourceHighlightBrush = new SolidColorBrush(Color.Parse("#FF2563EB"));
    private static readonly IBrush TargetHighlightBrush = new SolidColorBrush(Color.Parse("#FF16A34A"));

    private readonly FlowchartGraphNode _node;
    private readonly double _fontSize;
    /// <summary>
    /// Read by CreateBorderPen on each render and by SetFocusState for opacity.
    /// </summary>
    private FlowchartNodeFocusState _focusState;

    public FlowchartNodeSticker(
        FlowchartGraphNode node,
        double fontSize,
        Action<FlowchartGraphNode> hoverStarted,
        Action<FlowchartGraphNode> hoverEnded)
    {
        _node = node;
        _fontSize = fontSize;
        // The lambdas capture the node, so callbacks receive the graph node rather than the
        // control.
        PointerEntered += (_, _) => hoverStarted(node);
        PointerExited += (_, _) => hoverEnded(node);
    }

    /// <summary>Возвращает идентификатор вершины тот же, что в Mermaid.</summary>
    public string NodeId => _node.Id;

    /// <summary>Включает или выключает подсветку источника/цели для навигации.</summary>
    public void SetFocusState(FlowchartNodeFocusState state)
    {
        // Skipping an unchanged state avoids a needless repaint.
        if (_focusState == state)
            return;
        _focusState = state;
        // Only Dimmed lowers opacity; Source and Target keep full opacity and differ only through
        // the border pen.
        Opacity = state == FlowchartNodeFocusState.Dimmed ? 0.28 : 1;
        // The pen is rebuilt at render time, so a repaint is what makes the new focus state
        // visible.
        InvalidateVisual();
    }

    /// <summary>Измеряет компактный размер под форму и текст.</summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        // Example at font size 14: "Load user data" gives maxChars 27, so one line; estimated
        // width 14*14*0.56 = 109.76, plus 32 is 141.76, inside the 104–242 clamp; height is
        // max(48, 19+20) = 48.
        var lines = WrapLabel(_node.Label, MaxTextWidth, _fontSize);
        var textWidth = Math.Clamp(
            (lines.Count == 0 ? 24 : lines.Max(line => EstimateTextWidth(line, _fontSize))) + 32,
            104,
            242);
        var textHeight = Math.Max(48, lines.Count * (_fontSize + 5) + 20);
        // Circle takes the larger side so it stays round; Diamond, Hexagon and Parallelogram get
        // extra room because their slanted edges cut into the rectangle.
        return _node.Shape switch
        {
            FlowchartNodeShape.Circle => new Size(Math.Max(textWidth, textHeight), Math.Max(textWidth, textHeight)),
            FlowchartNodeShape.Diamond => new Size(Math.Max(126, textWidth + 42), Math.Max(76, textHeight + 24)),
            FlowchartNodeShape.Database => new Size(textWidth, Math.Max(64, textHeight + 12)),
            FlowchartNodeShape.Hexagon or FlowchartNodeShape.Parallelogram => new Size(Math.Max(126, textWidth + 22), textHeight),
            _ => new Size(textWidth, textHeight)
        };
    }

    /// <summary>Рисует фигуру процесса без панели, контрола меню или иного UI-контейнера.</summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        // Drawing uses local coordinates with the origin at the control's top-left.
        var rect = new Rect(Bounds.Size);
        var style = _node.Style;
        var pen = CreateBorderPen(style);

        switch (_node.Shape)
        {
            case FlowchartNodeShape.Circle:
                context.DrawEllipse(style.Fill, pen, rect);
                break;
            case FlowchartNodeShape.Diamond:
                // Diamond vertices sit at the midpoints of the four edges.
                DrawPolygon(context, style.Fill, pen, [
                    new Point(rect.Center.X, rect.Top),
                    new Point(rect.Right, rect.Center.Y),
                    new Point(rect.Center.X, rect.Bottom),
                    new Point(rect.Left, rect.Center.Y)]);
                break;
            case FlowchartNodeShape.Database:
                DrawDatabase(context, rect, style.Fill, pen);
                break;
            case FlowchartNodeShape.Hexagon:
                // Hexagon points are inset 18 from the left and right edges; very narrow bounds
                // would make them cross.
                DrawPolygon(context, style.Fill, pen, [
                    new Point(rect.Left + 18, rect.Top),
                    new Point(rect.Right - 18, rect.Top),
                    new Point(rect.Right, rect.Center.Y),
                    new Point(rect.Right - 18, rect.Bottom),
                    new Point(rect.Left + 18, rect.Bottom),
                    new Point(rect.Left, rect.Center.Y)]);
                break;
            case FlowchartNodeShape.Parallelogram:
                // The top edge is shifted right and the bottom edge left by 18, giving the slant.
                DrawPolygon(context, style.Fill, pen, [
                    new Point(rect.Left + 18, rect.Top),
                    new Point(rect.Right, rect.Top),
                    new Point(rect.Right - 18, rect.Bottom),
                    new Point(rect.Left, rect.Bottom)]);
                break;
            case FlowchartNodeShape.Subroutine:
                // Two vertical bars 10 in from each side mark a subroutine.
                context.DrawRectangle(style.Fill, pen, rect, 4, 4);
                context.DrawLine(pen, new Point(rect.Left + 10, rect.Top), new Point(rect.Left + 10, rect.Bottom));
                context.DrawLine(pen, new Point(rect.Right - 10, rect.Top), new Point(rect.Right - 10, rect.Bottom));
                break;
            case FlowchartNodeShape.Rounded:
                context.DrawRectangle(style.Fill, pen, rect, 8, 8);
                break;
            default:
                context.DrawRectangle(style.Fill, pen, rect, 4, 4);
                break;
        }

        // Text padding is the same for every shape and is not adjusted to the shape's inner area.
        DrawCenteredText(context, rect.Deflate(new Thickness(TextPaddingX, TextPaddingY)), style.Text);
    }

    private void DrawCenteredText(DrawingContext context, Rect rect, IBrush brush)
    {
        // Width is floored at 24 so a tiny control still yields a usable character budget.
        var lines = WrapLabel(_node.Label, Math.Max(24, rect.Width), _fontSize)
            .Select(line => CreateText(line, _fontSize, brush, FontWeight.SemiBold))
            .ToList();
        if (lines.Count == 0)
            return;
        var total = lines.Sum(line => line.Height);
        // If the text is taller than the area, Max(0) pins it to the top and the overflow runs
        // past the bottom.
        var y = rect.Y + Math.Max(0, (rect.Height - total) / 2);
        foreach (var line in lines)
        {
            // Each line is centred on its own measured width.
            var x = rect.X + Math.Max(0, (rect.Width - line.Width) / 2);
            context.DrawText(line, new Point(x, y));
            y += line.Height;
        }
    }

    /// <summary>
    /// Highlight borders are at least 3 thick and always wider than the node's own stroke.
    /// </summary>
    private Pen CreateBorderPen(FlowchartGraphStyle style) => _focusState switch
    {
        FlowchartNodeFocusState.Source => new Pen(SourceHighlightBrush, Math.Max(3, style.StrokeWidth + 1.4), lineJoin: PenLineJoin.Miter),
        FlowchartNodeFocusState.Target => new Pen(TargetHighlightBrush, Math.Max(3, style.StrokeWidth + 1.2), lineJoin: PenLineJoin.Miter),
        _ => new Pen(style.Stroke, style.StrokeWidth, lineJoin: PenLineJoin.Miter)
    };

    /// <summary>
    /// The filled top ellipse covers the rectangle's top edge to form the lid; the bottom ellipse
    /// is outline only, so the body stays visible.
    /// </summary>
    private static void DrawDatabase(DrawingContext context, Rect rect, IBrush fill, Pen pen)
    {
        context.DrawRectangle(fill, pen, rect, 4, 4);
        context.DrawEllipse(fill, pen, new Rect(rect.X, rect.Y, rect.Width, 18));
        context.DrawEllipse(Brushes.Transparent, pen, new Rect(rect.X, rect.Bottom - 18, rect.Width, 18));
    }

    private static void DrawPolygon(DrawingContext context, IBrush fill, Pen pen, IReadOnlyList<Point> points)
    {
        // An empty point list draws nothing rather than opening an empty figure.
        if (points.Count == 0)
            return;
        var geometry = new StreamGeometry();
        using (var geometryContext = geometry.Open())
        {
            geometryContext.BeginFigure(points[0], isFilled: true);
            for (var i = 1; i < points.Count; i++)
                geometryContext.LineTo(points[i]);
            geometryContext.EndFigure(isClosed: true);
        }
        context.DrawGeometry(fill, pen, geometry);
    }

    private static IReadOnlyList<string> WrapLabel(string label, double maxWidth, double fontSize)
    {
        // Character budget from an average glyph of 0.55 em: 210 / (14*0.55) = 27; never below 8,
        // and Max(1) guards a zero font size.
        var maxChars = Math.Max(8, (int)(maxWidth / Math.Max(1, fontSize * 0.55)));
        var result = new List<string>();
        // CRLF and lone CR become LF, so each explicit break starts a new paragraph; blank
        // paragraphs are dropped.
        foreach (var paragraph in label.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var words = paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;

            var current = string.Empty;
            foreach (var word in words)
            {
                var token = word;
                // An overlong word is cut into maxChars pieces after the pending line is flushed;
                // with maxChars 8, "abcdefghijk" yields "abcdefgh" and leaves "ijk" to join the
                // next line.
                while (token.Length > maxChars)
                {
                    if (current.Length > 0)
                    {
                        result.Add(current);
                        current = string.Empty;
                    }
                    result.Add(token[..maxChars]);
                    token = token[maxChars..];
                }
                if (token.Length == 0)
                    continue;
                if (current.Length == 0)
                    current = token;
                else if (current.Length + 1 + token.Length <= maxChars)
                    current = current + " " + token;
                else
                {
                    result.Add(current);
                    current = token;
                }
            }
            if (current.Length > 0)
                result.Add(current);
        }
        // A label that yields no words is returned unchanged as one line, so callers always get at
        // least one entry.
        return result.Count == 0 ? [label] : result;
    }

    /// <summary>
    /// Uses the current culture, left-to-right flow and the default font family at the given
    /// weight.
    /// </summary>
    private static FormattedText CreateText(string text, double fontSize, IBrush brush, FontWeight weight) => new(
        text,
        CultureInfo.CurrentCulture,
        FlowDirection.LeftToRight,
        new Typeface(FontFamily.Default, FontStyle.Normal, weight),
        fontSize,
        brush);

    /// <summary>
    /// Width estimate uses 0.56 em per character, slightly wider than the wrap budget's 0.55, with
    /// a floor of 12.
    /// </summary>
    private static double EstimateTextWidth(string text, double fontSize) => Math.Max(12, text.Length * fontSize * 0.56);
}
