/*
 * Draws class and sequence diagrams from a parsed model onto an Avalonia control and lets the user
 * pan and zoom them. Layout places nodes in diagram units and writes the positions into the
 * model's node objects. Every drawing call then goes through Map, which converts diagram units to
 * pixels using the shared _scale and _offset. Update replaces the model and refits the view unless
 * the user has panned or zoomed. Both the pointer handlers and the IDiagramPanZoomView methods
 * read and write the same pan state, so a pan runs begin, continue, end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Melvalin.Avalonia.Services;

namespace Melvalin.Avalonia.Chat;

internal sealed class UmlDiagramCanvas : Control, IDiagramPanZoomView
{
    /// <summary>
    /// Bounds for interactive zoom. FitToViewport uses a lower cap of 1.4 instead of MaxScale.
    /// </summary>
    private const double MinScale = 0.05;
    private const double MaxScale = 4;
    private const double DefaultFontSize = 12;

    /// <summary>
    /// Starts as Unsupported, so Render shows the placeholder text until Update supplies a model.
    /// </summary>
    private UmlDiagramModel _model = new() { Kind = UmlDiagramKind.Unsupported };
    /// <summary>
    /// Diagram extent in unscaled units, matching the minimum sizes EstimateDiagramSize returns.
    /// FitToViewport and MeasureOverride divide by it.
    /// </summary>
    private Size _diagramSize = new(360, 220);
    /// <summary>
    /// Pixel position in the viewport where the diagram origin (0,0) is drawn.
    /// </summary>
    private Vector _offset;
    private double _scale = 1;
    private bool _isPanning;
    private Point _lastPointerPoint;
    /// <summary>
    /// Set by panning, zooming and ResetZoom, and cleared by FitToViewport. While set, Update with
    /// the same diagram kind and size changes keep the current view instead of refitting.
    /// </summary>
    private bool _userAdjustedView;

    private ApplicationThemePalette _palette = ApplicationThemeService.GetPalette(ApplicationThemeService.LightTheme);
    private double _surfaceOpacity = 1;
    private IBrush _surfaceBrush = Brushes.White;
    private IBrush _nodeBrush = Brushes.White;
    private IBrush _noteBrush = Brushes.LightYellow;
    private IBrush _textBrush = Brushes.Black;
    private IBrush _mutedTextBrush = Brushes.Gray;
    private IBrush _lineBrush = Brushes.Black;
    private IBrush _borderBrush = Brushes.Black;
    private Pen _borderPen = new(Brushes.Black);
    private Pen _linePen = new(Brushes.Black);

    public bool HasRenderableDiagram => _model.Kind is not UmlDiagramKind.Unsupported and not UmlDiagramKind.Flowchart;

    public void ApplyTheme(ApplicationThemePalette palette, double surfaceOpacity = 1)
    {
        _palette = palette;
        _surfaceOpacity = ChatBackgroundOpacity.Normalize(surfaceOpacity);
        _surfaceBrush = ChatBackgroundOpacity.Apply(ApplicationThemeService.CreateBrush(_palette.ContentBackground, "#000000"), _surfaceOpacity);
        _nodeBrush = ChatBackgroundOpacity.Apply(ApplicationThemeService.CreateBrush(_palette.CardBackground, "#000000"), _surfaceOpacity);
        _noteBrush = ChatBackgroundOpacity.Apply(ApplicationThemeService.CreateBrush(_palette.WarningBackground, "#000000"), _surfaceOpacity);
        _textBrush = ApplicationThemeService.CreateBrush(_palette.Foreground, "#000000");
        _mutedTextBrush = ApplicationThemeService.CreateBrush(_palette.MutedForeground, "#000000");
        _lineBrush = ApplicationThemeService.CreateBrush(_palette.MutedForeground, "#000000");
        _borderBrush = ApplicationThemeService.CreateBrush(_palette.ButtonBorder, "#000000");
        _borderPen = new Pen(_borderBrush, 1);
        _linePen = new Pen(_lineBrush, 1.2);
        InvalidateVisual();
    }

    /// <summary>
    /// Reuses the current palette, so only the opacity of the background brushes changes.
    /// </summary>
    public void UpdateSurfaceOpacity(double surfaceOpacity)
    {
        ApplyTheme(_palette, surfaceOpacity);
    }

    public void Update(string source, string language)
    {
        Update(UmlDiagramParser.Parse(source, language));
    }

    /// <summary>
    /// The view is refitted when the diagram kind changes or the user has not adjusted it. So
    /// editing the source of the same kind keeps the user's pan and zoom. InvalidateMeasure is
    /// needed because the measured height depends on _diagramSize.
    /// </summary>
    public void Update(UmlDiagramModel model)
    {
        var previousKind = _model.Kind;
        _model = model;
        _diagramSize = EstimateDiagramSize(_model);
        if (previousKind != _model.Kind || !_userAdjustedView)
        {
            FitToViewport();
        }

        InvalidateMeasure();
        InvalidateVisual();
    }

    /// <summary>
    /// Zooms about the viewport centre in steps of 1.18, larger than the 1.12 wheel step.
    /// </summary>
    public void ZoomIn() => ZoomAt(1.18, new Point(Bounds.Width / 2, Bounds.Height / 2));

    public void ZoomOut() => ZoomAt(1 / 1.18, new Point(Bounds.Width / 2, Bounds.Height / 2));

    /// <summary>
    /// Marks the view as user-adjusted, so later updates and resizes keep scale 1 instead of
    /// refitting.
    /// </summary>
    public void ResetZoom()
    {
        _scale = 1;
        _offset = new Vector(DefaultFontSize, DefaultFontSize);
        _userAdjustedView = true;
        InvalidateVisual();
    }

    /// <summary>
    /// Returns false for an Unsupported model or a point outside the control. In that case no pan
    /// starts and ContinuePan does nothing.
    /// </summary>
    public bool TryBeginPan(Point point)
    {
        if (!CanPanAt(point))
        {
            return false;
        }

        BeginPan(point);
        return true;
    }

    public void ContinuePan(Point point)
    {
        if (_isPanning)
        {
            ContinuePanInternal(point);
        }
    }

    public void EndPan()
    {
        _isPanning = false;
    }

    /// <summary>
    /// Only the sign of delta is used, so each call zooms one 1.12 step. A zero delta returns false
    /// so the caller can leave the event unhandled.
    /// </summary>
    public bool TryHandleWheel(Point point, int delta)
    {
        if (delta == 0)
        {
            return false;
        }

        return TryZoomAt(point, delta > 0);
    }

    /// <summary>
    /// Example: bounds 600x400 and diagram 360x220 give available space 576x376 and ratios 1.6 and
    /// 1.71. The smaller ratio, 1.6, is capped to 1.4. The offset becomes ((600-504)/2,
    /// (400-308)/2) = (48, 46). With zero bounds, before the first layout pass, it falls back to
    /// scale 1 at a 12-pixel margin.
    /// </summary>
    public void FitToViewport()
    {
        if (Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            _scale = 1;
            _offset = new Vector(DefaultFontSize, DefaultFontSize);
            return;
        }

        var availableWidth = Math.Max(24, Bounds.Width - DefaultFontSize * 2);
        var availableHeight = Math.Max(24, Bounds.Height - DefaultFontSize * 2);
        // Fitting shrinks large diagrams down to MinScale but enlarges small ones at most to 1.4.
        _scale = Math.Clamp(Math.Min(availableWidth / _diagramSize.Width, availableHeight / _diagramSize.Height), MinScale, 1.4);
        _offset = new Vector(
            Math.Max(DefaultFontSize, (Bounds.Width - _diagramSize.Width * _scale) / 2),
            Math.Max(DefaultFontSize, (Bounds.Height - _diagramSize.Height * _scale) / 2));
        _userAdjustedView = false;
        InvalidateVisual();
    }

    /// <summary>
    /// Takes the full available width, or 320–640 when the width is unbounded. The height is the
    /// diagram height at a fit scale no larger than 1, plus margins, clamped between 180 and the
    /// available height (640 if unbounded). Example: width 500 and diagram 360x220 give scale
    /// min(476/360, 1) = 1 and height 220+24 = 244.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        var width = double.IsInfinity(availableSize.Width) || availableSize.Width <= 0
            ? Math.Min(640, Math.Max(320, _diagramSize.Width))
            : availableSize.Width;
        var scale = Math.Clamp((width - DefaultFontSize * 2) / Math.Max(1, _diagramSize.Width), MinScale, 1);
        var height = double.IsInfinity(availableSize.Height) || availableSize.Height <= 0
            ? 640
            : Math.Max(180, availableSize.Height);
        var fitHeight = Math.Clamp(_diagramSize.Height * scale + DefaultFontSize * 2, 180, height);
        return new Size(width, fitHeight);
    }

    /// <summary>
    /// Layout runs again on every render because positions live on the model's node objects. The
    /// clip keeps zoomed or panned content inside the control's bounds.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        base.Render(context);
        var rect = new Rect(Bounds.Size);
        context.DrawRectangle(_surfaceBrush, null, rect);

        if (_model.Kind is UmlDiagramKind.Unsupported)
        {
            DrawCenteredText(context, "UML source", _mutedTextBrush);
            return;
        }

        using (context.PushClip(rect))
        {
            if (_model.Kind is UmlDiagramKind.Sequence)
            {
                LayoutSequenceDiagram(_model);
                DrawSequenceDiagram(context, _model);
            }
            else
            {
                LayoutClassDiagram(_model);
                DrawClassDiagram(context, _model);
            }
        }
    }

    /// <summary>
    /// Zooms only while Ctrl is held. Otherwise the event is left unhandled for an enclosing
    /// scroller.
    /// </summary>
    private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            return;
        }

        if (TryZoomAt(e.GetPosition(this), e.Delta.Y > 0))
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// Only a left press inside a supported diagram starts a pan. Capturing the pointer keeps move
    /// and release events arriving while the cursor is outside the control.
    /// </summary>
    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (!point.Properties.IsLeftButtonPressed || !CanPanAt(point.Position))
        {
            return;
        }

        BeginPan(point.Position);
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isPanning)
        {
            return;
        }

        var point = e.GetPosition(this);
        ContinuePanInternal(point);
        e.Handled = true;
    }

    /// <summary>
    /// Releases the capture taken in OnPointerPressed, which ends the pan.
    /// </summary>
    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isPanning)
        {
            return;
        }

        _isPanning = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }

    private bool CanPanAt(Point point)
    {
        return _model.Kind is not UmlDiagramKind.Unsupported
            && new Rect(Bounds.Size).Contains(point);
    }

    private void BeginPan(Point point)
    {
        Focus(NavigationMethod.Pointer);
        _isPanning = true;
        _lastPointerPoint = point;
    }

    private void ContinuePanInternal(Point point)
    {
        // The offset moves by the raw pixel delta, so the diagram tracks the cursor at any scale.
        _offset += point - _lastPointerPoint;
        _lastPointerPoint = point;
        _userAdjustedView = true;
        InvalidateVisual();
    }

    private bool TryZoomAt(Point point, bool zoomIn)
    {
        if (_model.Kind is UmlDiagramKind.Unsupported
            || !new Rect(Bounds.Size).Contains(point))
        {
            return false;
        }

        ZoomAt(zoomIn ? 1.12 : 1 / 1.12, point);
        return true;
    }

    /// <summary>
    /// Keeps the diagram point under viewportPoint fixed while the scale changes. Example: offset
    /// (12,12), scale 1, point (112,112), factor 2 give graph point (100,100) and new offset
    /// 112-200 = -88. Map then gives 100*2-88 = 112 again. When the clamp leaves the scale
    /// unchanged, it returns early without marking the view as user-adjusted.
    /// </summary>
    private void ZoomAt(double factor, Point viewportPoint)
    {
        var oldScale = _scale;
        var newScale = Math.Clamp(_scale * factor, MinScale, MaxScale);
        if (Math.Abs(oldScale - newScale) < 0.001)
        {
            return;
        }

        var graphPoint = (viewportPoint - _offset) / oldScale;
        _scale = newScale;
        _offset = viewportPoint - graphPoint * newScale;
        _userAdjustedView = true;
        InvalidateVisual();
    }

    /// <summary>
    /// For class diagrams, runs the full layout and takes the farthest node edge plus a 30-unit
    /// margin, matching the 30-unit start in LayoutClassDiagram. Sequence diagrams use 180 units
    /// per participant and 54 per step. Example: 3 participants and 4 steps give 620x346. Every
    /// result is at least 360 wide.
    /// </summary>
    private static Size EstimateDiagramSize(UmlDiagramModel model)
    {
        if (model.Kind == UmlDiagramKind.Class)
        {
            LayoutClassDiagram(model);
            var width = model.Classes.Count == 0 ? 360 : model.Classes.Max(node => node.X + node.Width) + 30;
            var height = model.Classes.Count == 0 ? 220 : model.Classes.Max(node => node.Y + node.Height) + 30;
            return new Size(Math.Max(360, width), Math.Max(220, height));
        }

        return model.Kind switch
        {
            UmlDiagramKind.Sequence => new Size(Math.Max(360, model.Participants.Count * 180 + 80), Math.Max(220, model.SequenceSteps.Count * 54 + 130)),
            UmlDiagramKind.Flowchart => new Size(360, 220),
            _ => new Size(360, 200)
        };
    }

    /// <summary>
    /// Up to 2 classes sit in one row. Otherwise the column count is ceil(sqrt(n*1.3)), capped at
    /// 3: 3 classes give 2 columns, 5 classes give 3. Each column is as wide as its widest node and
    /// each row as tall as its tallest. Nodes are centred in their column with 80-unit gaps,
    /// starting at (30,30).
    /// </summary>
    private static void LayoutClassDiagram(UmlDiagramModel model)
    {
        if (model.Classes.Count == 0)
        {
            return;
        }

        var columns = model.Classes.Count <= 2
            ? model.Classes.Count
            : Math.Min(3, (int)Math.Ceiling(Math.Sqrt(model.Classes.Count * 1.3)));
        columns = Math.Max(1, columns);
        var columnWidths = new double[columns];
        var rowHeights = new List<double>();
        for (var index = 0; index < model.Classes.Count; index++)
        {
            var node = model.Classes[index];
            node.Width = EstimateClassWidth(node);
            node.Height = EstimateClassHeight(node);
            var column = index % columns;
            var row = index / columns;
            columnWidths[column] = Math.Max(columnWidths[column], node.Width);
            // Rows are added lazily as the index reaches them, so the list ends with exactly the
            // number of rows used.
            while (rowHeights.Count <= row)
            {
                rowHeights.Add(0);
            }

            rowHeights[row] = Math.Max(rowHeights[row], node.Height);
        }

        var y = 30.0;
        for (var row = 0; row < rowHeights.Count; row++)
        {
            var x = 30.0;
            for (var column = 0; column < columns; column++)
            {
                var index = row * columns + column;
                if (index >= model.Classes.Count)
                {
                    break;
                }

                var node = model.Classes[index];
                // Centres narrower nodes horizontally within the column; Y is the row's top edge.
                node.X = x + (columnWidths[column] - node.Width) / 2;
                node.Y = y;
                x += columnWidths[column] + 80;
            }

            y += rowHeights[row] + 80;
        }
    }

    /// <summary>
    /// Places participant centres 180 units apart from x=70, which matches the width formula in
    /// EstimateDiagramSize.
    /// </summary>
    private static void LayoutSequenceDiagram(UmlDiagramModel model)
    {
        for (var index = 0; index < model.Participants.Count; index++)
        {
            model.Participants[index].X = 70 + index * 180;
        }
    }

    private void DrawClassDiagram(DrawingContext context, UmlDiagramModel model)
    {
        // Class names must be unique ignoring case, because ToDictionary throws on a duplicate
        // key. Relations are drawn first so the node boxes paint over the line ends. Relations
        // naming an unknown class are skipped.
        var nodesByName = model.Classes.ToDictionary(node => node.Name, StringComparer.OrdinalIgnoreCase);
        foreach (var relation in model.Relations)
        {
            if (!nodesByName.TryGetValue(relation.From, out var from)
                || !nodesByName.TryGetValue(relation.To, out var to))
            {
                continue;
            }

            DrawRelation(context, from, to, relation);
        }

        foreach (var node in model.Classes)
        {
            DrawClassNode(context, node);
        }
    }

    private void DrawSequenceDiagram(DrawingContext context, UmlDiagramModel model)
    {
        // Participant ids must be unique ignoring case, for the same reason. Steps are spaced 54
        // units apart from y=92. Each lifeline runs from the bottom of its box (top+34) to just
        // below the last step.
        var participants = model.Participants.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        var top = 26.0;
        var lifelineBottom = 88 + model.SequenceSteps.Count * 54;
        foreach (var participant in model.Participants)
        {
            DrawParticipant(context, participant, top);
            DrawDashedLine(context, new Point(participant.X, top + 34), new Point(participant.X, lifelineBottom), _linePen);
        }

        for (var stepIndex = 0; stepIndex < model.SequenceSteps.Count; stepIndex++)
        {
            var step = model.SequenceSteps[stepIndex];
            var y = 92 + stepIndex * 54;
            // Notes are handled before the endpoint lookup because a note may name only one
            // participant.
            if (step.Kind == UmlSequenceStepKind.Note)
            {
                DrawNote(context, participants, step, y);
                continue;
            }

            if (!participants.TryGetValue(step.From, out var from)
                || !participants.TryGetValue(step.To, out var to))
            {
                continue;
            }

            DrawSequenceMessage(context, from.X, to.X, y, step);
        }
    }

    /// <summary>
    /// The vertical spacing here matches EstimateClassHeight: 10 units of top padding, 18 for the
    /// annotation, 27 for the name and 19 per member. Only the first 10 members are drawn, as the
    /// height estimate counts at most 10.
    /// </summary>
    private void DrawClassNode(DrawingContext context, UmlClassNode node)
    {
        var rect = Map(new Rect(node.X, node.Y, node.Width, node.Height));
        context.DrawRectangle(_nodeBrush, _borderPen, rect, 6 * _scale, 6 * _scale);

        var y = node.Y + 10;
        if (!string.IsNullOrEmpty(node.Annotation))
        {
            DrawText(context, $"<<{node.Annotation}>>", node.X + DefaultFontSize, y, 11, _mutedTextBrush);
            y += 18;
        }

        DrawText(context, node.Name, node.X + DefaultFontSize, y, 13, _textBrush, FontWeight.SemiBold);
        y += 27;
        // The separator sits 8 units above the first member row.
        DrawLine(context, new Point(node.X, y - 8), new Point(node.X + node.Width, y - 8), _borderPen);
        foreach (var member in node.Members.Take(10))
        {
            DrawText(context, member, node.X + DefaultFontSize, y, 11.5, _textBrush);
            y += 19;
        }
    }

    /// <summary>
    /// Both endpoints are pulled from the node centres to the box borders, each aimed at the other
    /// node's centre. With ArrowAtStart the head is drawn at start. Otherwise a head is drawn at
    /// end unless the arrow is exactly "--" or "..".
    /// </summary>
    private void DrawRelation(DrawingContext context, UmlClassNode from, UmlClassNode to, UmlRelation relation)
    {
        var fromCenter = new Point(from.X + from.Width / 2, from.Y + from.Height / 2);
        var toCenter = new Point(to.X + to.Width / 2, to.Y + to.Height / 2);
        var start = IntersectRect(from, toCenter);
        var end = IntersectRect(to, fromCenter);
        var pen = relation.IsDashed ? null : _linePen;
        if (relation.IsDashed)
        {
            DrawDashedLine(context, start, end, _linePen);
        }
        else
        {
            DrawLine(context, start, end, pen!);
        }

        if (relation.ArrowAtStart)
        {
            DrawArrowHead(context, end, start);
        }
        else if (!string.Equals(relation.Arrow, "--", StringComparison.Ordinal)
            && !string.Equals(relation.Arrow, "..", StringComparison.Ordinal))
        {
            DrawArrowHead(context, start, end);
        }

        if (!string.IsNullOrWhiteSpace(relation.Label))
        {
            // The label sits just right of and above the segment midpoint.
            DrawText(context, relation.Label, (start.X + end.X) / 2 + 4, (start.Y + end.Y) / 2 - 16, 11, _mutedTextBrush);
        }
    }

    /// <summary>
    /// Box width comes from the estimated label width plus padding, clamped to 90–150, and is
    /// centred on the lifeline X.
    /// </summary>
    private void DrawParticipant(DrawingContext context, UmlParticipant participant, double top)
    {
        var width = Math.Clamp(EstimateTextWidth(participant.Label, DefaultFontSize) + 26, 90, 150);
        var rect = Map(new Rect(participant.X - width / 2, top, width, 34));
        context.DrawRectangle(_nodeBrush, _borderPen, rect, 5 * _scale, 5 * _scale);
        DrawText(context, participant.Label, participant.X - width / 2 + DefaultFontSize, top + 9, DefaultFontSize, _textBrush, FontWeight.SemiBold);
    }

    /// <summary>
    /// A message from a lifeline to itself becomes a loop 70 units right and 24 units down, with
    /// the arrowhead pointing back at the lifeline.
    /// </summary>
    private void DrawSequenceMessage(DrawingContext context, double fromX, double toX, double y, UmlSequenceStep step)
    {
        if (Math.Abs(fromX - toX) < 0.1)
        {
            var selfLoopX = fromX + 70;
            DrawLine(context, new Point(fromX, y), new Point(selfLoopX, y), _linePen);
            DrawLine(context, new Point(selfLoopX, y), new Point(selfLoopX, y + 24), _linePen);
            DrawLine(context, new Point(selfLoopX, y + 24), new Point(fromX, y + 24), _linePen);
            DrawArrowHead(context, new Point(selfLoopX, y + 24), new Point(fromX, y + 24));
            DrawText(context, step.Text, fromX + 8, y - 18, 11, _textBrush);
            return;
        }

        var start = new Point(fromX, y);
        var end = new Point(toX, y);
        if (step.IsDashed)
        {
            DrawDashedLine(context, start, end, _linePen);
        }
        else
        {
            DrawLine(context, start, end, _linePen);
        }

        DrawArrowHead(context, start, end);
        // Centres the label between the two lifelines using the width estimate, since exact text
        // metrics are not measured here.
        var labelX = Math.Min(fromX, toX) + Math.Abs(toX - fromX) / 2 - EstimateTextWidth(step.Text, 11) / 2;
        DrawText(context, step.Text, labelX, y - 20, 11, _textBrush);
    }

    /// <summary>
    /// Nothing is drawn when From is unknown. With only one participant the note is a 120-wide box
    /// starting 55 units left of it. With two, the box spans both lifelines plus 60 units on each
    /// side.
    /// </summary>
    private void DrawNote(DrawingContext context, IReadOnlyDictionary<string, UmlParticipant> participants, UmlSequenceStep step, double y)
    {
        if (!participants.TryGetValue(step.From, out var participant))
        {
            return;
        }

        participants.TryGetValue(step.To, out var to);
        var left = to is null ? participant.X - 55 : Math.Min(participant.X, to.X) - 60;
        var width = to is null ? 120 : Math.Abs(participant.X - to.X) + 120;
        var rect = Map(new Rect(left, y - 20, width, 34));
        context.DrawRectangle(_noteBrush, _borderPen, rect, 4 * _scale, 4 * _scale);
        DrawText(context, step.Text, left + 10, y - 11, 11, _textBrush);
    }

    /// <summary>
    /// Draws two 10-unit strokes from the tip at end, angled 30 degrees either side of the line
    /// back toward start.
    /// </summary>
    private void DrawArrowHead(DrawingContext context, Point start, Point end)
    {
        var angle = Math.Atan2(end.Y - start.Y, end.X - start.X);
        const double size = 10;
        const double spread = Math.PI / 6;
        var p1 = new Point(end.X - size * Math.Cos(angle - spread), end.Y - size * Math.Sin(angle - spread));
        var p2 = new Point(end.X - size * Math.Cos(angle + spread), end.Y - size * Math.Sin(angle + spread));
        DrawLine(context, end, p1, _linePen);
        DrawLine(context, end, p2, _linePen);
    }

    /// <summary>
    /// The line is split into 8-unit dashes with 5-unit gaps, and the final dash is trimmed to the
    /// line's length. A zero-length line draws nothing. Each dash goes through DrawLine, so mapping
    /// and thickness scaling apply per dash.
    /// </summary>
    private void DrawDashedLine(DrawingContext context, Point start, Point end, Pen pen)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        var length = Math.Sqrt(dx * dx + dy * dy);
        if (length <= 0)
        {
            return;
        }

        const double dashLength = 8;
        const double gap = 5;
        var ux = dx / length;
        var uy = dy / length;
        var distance = 0.0;
        while (distance < length)
        {
            var dashEnd = Math.Min(length, distance + dashLength);
            DrawLine(
                context,
                new Point(start.X + ux * distance, start.Y + uy * distance),
                new Point(start.X + ux * dashEnd, start.Y + uy * dashEnd),
                pen);
            distance += dashLength + gap;
        }
    }

    private void DrawLine(DrawingContext context, Point start, Point end, Pen pen)
    {
        // The stroke thickness scales with zoom but never drops below 1 pixel, so lines stay
        // visible when zoomed far out.
        context.DrawLine(new Pen(pen.Brush, Math.Max(1, pen.Thickness * _scale)), Map(start), Map(end));
    }

    /// <summary>
    /// Coordinates and size are in diagram units. The font size scales with zoom but never drops
    /// below 8. Empty text is skipped.
    /// </summary>
    private void DrawText(DrawingContext context, string text, double x, double y, double size, IBrush brush, FontWeight weight = FontWeight.Normal)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        var point = Map(new Point(x, y));
        var formatted = CreateText(text, Math.Max(8, size * _scale), brush, weight);
        context.DrawText(formatted, point);
    }

    /// <summary>
    /// Uses pixel coordinates without Map, so the placeholder ignores pan and zoom. It is kept at
    /// least 12 pixels from the top-left corner.
    /// </summary>
    private void DrawCenteredText(DrawingContext context, string text, IBrush brush)
    {
        var formatted = CreateText(text, DefaultFontSize, brush, FontWeight.SemiBold);
        context.DrawText(formatted, new Point(
            Math.Max(DefaultFontSize, Bounds.Width / 2 - formatted.Width / 2),
            Math.Max(DefaultFontSize, Bounds.Height / 2 - formatted.Height / 2)));
    }

    /// <summary>
    /// Diagram units to viewport pixels: scale first, then offset.
    /// </summary>
    private Point Map(Point point) => new(point.X * _scale + _offset.X, point.Y * _scale + _offset.Y);

    private Rect Map(Rect rect) => new(Map(rect.Position), rect.Size * _scale);

    /// <summary>
    /// Finds where the ray from the node centre toward target crosses the box border. The smaller
    /// ratio picks the nearer edge. Example: a 100x60 box centred at (50,30) with target (250,30)
    /// gives dx 200 and dy 0. The ratios are 0.25 and infinity, so the result is (100,30) on the
    /// right edge.
    /// </summary>
    private static Point IntersectRect(UmlClassNode node, Point target)
    {
        var center = new Point(node.X + node.Width / 2, node.Y + node.Height / 2);
        var dx = target.X - center.X;
        var dy = target.Y - center.Y;
        if (Math.Abs(dx) < 0.001 && Math.Abs(dy) < 0.001)
        {
            return center;
        }

        var halfWidth = node.Width / 2;
        var halfHeight = node.Height / 2;
        var scale = Math.Min(Math.Abs(halfWidth / dx), Math.Abs(halfHeight / dy));
        return new Point(center.X + dx * scale, center.Y + dy * scale);
    }

    private static FormattedText CreateText(string text, double fontSize, IBrush brush, FontWeight weight)
    {
        return new FormattedText(
            text,
            System.Globalization.CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, weight: weight),
            fontSize,
            brush);
    }

    /// <summary>
    /// Uses the longest of the name, the members, and the annotation plus 4 for its angle brackets,
    /// with a floor of 8 characters. Only the string's length affects EstimateTextWidth. Example:
    /// 10 characters give 10*12*0.58+36 = 105.6, which is raised to the 130 minimum. The maximum is
    /// 300.
    /// </summary>
    private static double EstimateClassWidth(UmlClassNode node)
    {
        var longest = Math.Max(node.Name.Length, node.Members.Count == 0 ? 0 : node.Members.Max(member => member.Length));
        if (!string.IsNullOrEmpty(node.Annotation))
        {
            longest = Math.Max(longest, node.Annotation.Length + 4);
        }

        return Math.Clamp(EstimateTextWidth(new string('W', Math.Max(8, longest)), DefaultFontSize) + 36, 130, 300);
    }

    private static double EstimateClassHeight(UmlClassNode node)
    {
        // Base height 54, plus 18 for an annotation, plus 19 for each of up to 10 members.
        return 54 + (string.IsNullOrEmpty(node.Annotation) ? 0 : 18) + Math.Min(10, node.Members.Count) * 19;
    }

    private static double EstimateTextWidth(string text, double fontSize)
    {
        // Assumes an average character width of 0.58 of the font size, with a 12-unit minimum.
        return Math.Max(DefaultFontSize, text.Length * fontSize * 0.58);
    }

    /// <summary>
    /// Losing the capture, for example to another control, ends any pan in progress.
    /// </summary>
    private void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        _isPanning = false;
    }

    /// <summary>
    /// Refits on resize only while the user has not panned or zoomed.
    /// </summary>
    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (!_userAdjustedView)
        {
            FitToViewport();
        }
    }
}

/// <summary>
/// Holds the parsed content for every diagram kind in one object. The canvas writes layout
/// positions into its class and participant objects on each layout pass. The Unsupported factory
/// substitutes "UML" for a blank language.
/// </summary>
internal sealed class UmlDiagramModel
{
    public UmlDiagramKind Kind { get; init; }
    public string Language { get; init; } = "UML";
    public string Source { get; init; } = string.Empty;
    public List<UmlClassNode> Classes { get; } = [];
    public List<UmlRelation> Relations { get; } = [];
    public List<UmlParticipant> Participants { get; } = [];
    public List<UmlSequenceStep> SequenceSteps { get; } = [];
    public List<FlowchartNode> FlowchartNodes { get; } = [];
    public List<FlowchartEdge> FlowchartEdges { get; } = [];
    public List<FlowchartSubgraph> FlowchartSubgraphs { get; } = [];
    public FlowchartDirection FlowchartDirection { get; set; }

    public static UmlDiagramModel Unsupported(string language, string source)
        => new()
        {
            Kind = UmlDiagramKind.Unsupported,
            Language = string.IsNullOrWhiteSpace(language) ? "UML" : language,
            Source = source
        };
}

/// <summary>
/// X, Y, Width and Height are diagram units filled in by LayoutClassDiagram; Name is the key that
/// relations match ignoring case.
/// </summary>
internal sealed class UmlClassNode(string name)
{
    public string Name { get; } = name;
    public string? Annotation { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public List<string> Members { get; } = [];
}

/// <summary>
/// From and To are matched to class names ignoring case. Arrow is compared against "--" and ".." to
/// decide whether an arrowhead is drawn.
/// </summary>
internal sealed class UmlRelation
{
    public string From { get; init; } = string.Empty;
    public string To { get; init; } = string.Empty;
    public string Arrow { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public bool IsDashed { get; init; }
    public bool ArrowAtStart { get; init; }
}

/// <summary>
/// Id is what sequence steps refer to, Label is the text shown in the box, and X is the lifeline
/// centre set by LayoutSequenceDiagram.
/// </summary>
internal sealed class UmlParticipant(string id, string label)
{
    public string Id { get; } = id;
    public string Label { get; } = label;
    public double X { get; set; }
}

/// <summary>
/// From and To are participant ids. For the Note kind, From is required and To is optional.
/// </summary>
internal sealed class UmlSequenceStep
{
    public UmlSequenceStepKind Kind { get; init; }
    public string From { get; init; } = string.Empty;
    public string To { get; init; } = string.Empty;
    public string Text { get; init; } = string.Empty;
    public string Arrow { get; init; } = string.Empty;
    public bool IsDashed { get; init; }
}
