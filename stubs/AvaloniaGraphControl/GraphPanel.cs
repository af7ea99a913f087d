// Stand-in for the AvaloniaGraphControl library's GraphPanel and Connection controls (not served here).
// The panel builds one child per vertex, edge and edge label from its DataTemplates, places the vertices
// in layers along the edges (top to bottom for a vertical graph) and lets each Connection draw its edge.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AvaloniaGraphControl;

public class GraphPanel : Panel
{
    public enum LayoutMethods
    {
        Absolute
    }

    private const double LayerSpacing = 56;
    private const double VertexSpacing = 32;

    private readonly Dictionary<object, Control> _vertexControls = new();
    private readonly List<(Edge Edge, Connection Line, Control? Label)> _edgeControls = new();
    private readonly Dictionary<object, Rect> _vertexRects = new();
    private Graph _graph = new();

    public LayoutMethods LayoutMethod { get; set; } = LayoutMethods.Absolute;

    public Graph Graph
    {
        get => _graph;
        set
        {
            _graph = value ?? new Graph();
            Rebuild();
        }
    }

    private Control? Build(object item)
    {
        foreach (var template in DataTemplates)
        {
            if (template.Match(item) && template.Build(item) is Control control)
            {
                control.DataContext = item;
                return control;
            }
        }
        return null;
    }

    private void Rebuild()
    {
        Children.Clear();
        _vertexControls.Clear();
        _edgeControls.Clear();
        foreach (var vertex in Vertices())
        {
            if (Build(vertex) is { } control)
            {
                _vertexControls[vertex] = control;
            }
        }
        foreach (var edge in _graph.Edges)
        {
            var line = Build(edge) as Connection ?? new Connection { DataContext = edge };
            line.Edge = edge;
            var label = edge.Label is null ? null : Build(edge.Label);
            _edgeControls.Add((edge, line, label));
            Children.Add(line);
        }
        // Vertices and labels are added after the connections so that they are drawn above the lines.
        Children.AddRange(_vertexControls.Values);
        Children.AddRange(_edgeControls.Where(e => e.Label != null).Select(e => e.Label!));
        InvalidateMeasure();
    }

    private List<object> Vertices()
    {
        var vertices = new List<object>();
        void Add(object vertex)
        {
            if (!vertices.Contains(vertex))
            {
                vertices.Add(vertex);
            }
        }
        foreach (var edge in _graph.Edges)
        {
            Add(edge.Tail);
            Add(edge.Head);
        }
        // Group parents from Parent are laid out as ordinary vertices, with nothing drawn around
        // their members, unlike the library, which draws a group around the vertices it contains.
        foreach (var (child, parent) in _graph.Parent)
        {
            Add(parent);
            Add(child);
        }
        return vertices;
    }

    /// <summary>Longest-path layering: a vertex sits one layer below its deepest predecessor; cycles are cut.</summary>
    private Dictionary<object, int> AssignLayers()
    {
        // Layers come from longest-path layering, and ArrangeOverride joins vertices with straight
        // lines, unlike the library, which computes layout and edge routes with MSAGL. Passes stop
        // at the vertex count and a layer never reaches it, so cycles end: for edges from A to B
        // and from B to A, pass one sets B to 1, the edge back to A would need layer 2 of 2 and is
        // skipped, and pass two changes nothing, leaving A at 0 and B at 1.
        var layers = _vertexControls.Keys.ToDictionary(v => v, _ => 0);
        var edges = _graph.Edges.Where(e => !ReferenceEquals(e.Tail, e.Head)).ToList();
        for (var pass = 0; pass < layers.Count; pass++)
        {
            var changed = false;
            foreach (var edge in edges)
            {
                if (layers.TryGetValue(edge.Tail, out var tail) && layers.TryGetValue(edge.Head, out var head)
                    && head <= tail && tail + 1 < layers.Count)
                {
                    layers[edge.Head] = tail + 1;
                    changed = true;
                }
            }
            if (!changed)
            {
                break;
            }
        }
        return layers;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        foreach (var child in Children)
        {
            child.Measure(infinite);
        }

        _vertexRects.Clear();
        var vertical = _graph.Orientation == Graph.Orientations.Vertical;
        var rows = AssignLayers().GroupBy(p => p.Value).OrderBy(g => g.Key).Select(g => g.Select(p => p.Key).ToList()).ToList();
        var rowExtents = rows.Select(row => row.Sum(v => Along(_vertexControls[v].DesiredSize, !vertical)) + VertexSpacing * (row.Count - 1)).ToList();
        var widest = rowExtents.Count == 0 ? 0 : rowExtents.Max();
        double depth = 0;
        for (var i = 0; i < rows.Count; i++)
        {
            var across = (widest - rowExtents[i]) / 2;
            var thickness = rows[i].Max(v => Along(_vertexControls[v].DesiredSize, vertical));
            foreach (var vertex in rows[i])
            {
                var size = _vertexControls[vertex].DesiredSize;
                var along = depth + (thickness - Along(size, vertical)) / 2;
                _vertexRects[vertex] = vertical
                    ? new Rect(new Point(across, along), size)
                    : new Rect(new Point(along, across), size);
                across += Along(size, !vertical) + VertexSpacing;
            }
            depth += thickness + LayerSpacing;
        }
        depth = Math.Max(0, depth - LayerSpacing);
        return vertical ? new Size(widest, depth) : new Size(depth, widest);
    }

    private static double Along(Size size, bool vertical) => vertical ? size.Height : size.Width;

    protected override Size ArrangeOverride(Size finalSize)
    {
        foreach (var (vertex, rect) in _vertexRects)
        {
            _vertexControls[vertex].Arrange(rect);
        }
        var vertical = _graph.Orientation == Graph.Orientations.Vertical;
        foreach (var (edge, line, label) in _edgeControls)
        {
            var visible = _vertexRects.TryGetValue(edge.Tail, out var tail) & _vertexRects.TryGetValue(edge.Head, out var head)
                && !ReferenceEquals(edge.Tail, edge.Head);
            line.Start = visible ? Exit(tail, head.Center, vertical) : default;
            line.End = visible ? Exit(head, tail.Center, vertical) : default;
            line.IsVisible = visible;
            line.Arrange(new Rect(finalSize));
            if (label != null)
            {
                var middle = (line.Start + line.End) / 2;
                label.Arrange(new Rect(middle - new Point(label.DesiredSize.Width / 2, label.DesiredSize.Height / 2), label.DesiredSize));
            }
        }
        return finalSize;
    }

    /// <summary>The middle of the side of <paramref name="rect"/> that faces <paramref name="toward"/>.</summary>
    private static Point Exit(Rect rect, Point toward, bool vertical)
    {
        if (vertical && Math.Abs(toward.Y - rect.Center.Y) > rect.Height / 2)
        {
            return new Point(rect.Center.X, toward.Y > rect.Center.Y ? rect.Bottom : rect.Top);
        }
        if (!vertical && Math.Abs(toward.X - rect.Center.X) > rect.Width / 2)
        {
            return new Point(toward.X > rect.Center.X ? rect.Right : rect.Left, rect.Center.Y);
        }
        return toward.X > rect.Center.X ? new Point(rect.Right, rect.Center.Y) : new Point(rect.Left, rect.Center.Y);
    }
}

/// <summary>Draws one edge as a line from its tail to its head, with an arrow where the edge asks for one.</summary>
public class Connection : Control
{
    private IBrush _brush = Brushes.Black;

    public IBrush Brush
    {
        get => _brush;
        set
        {
            _brush = value;
            InvalidateVisual();
        }
    }

    internal Edge? Edge { get; set; }
    internal Point Start { get; set; }
    internal Point End { get; set; }

    public override void Render(DrawingContext context)
    {
        if (Start == End)
        {
            return;
        }
        var pen = new Pen(Brush, 1.5);
        context.DrawLine(pen, Start, End);
        if (Edge?.HeadSymbol == Edge.Symbol.Arrow)
        {
            DrawArrow(context, Start, End);
        }
        if (Edge?.TailSymbol == Edge.Symbol.Arrow)
        {
            DrawArrow(context, End, Start);
        }
    }

    private void DrawArrow(DrawingContext context, Point from, Point tip)
    {
        var direction = tip - from;
        var length = Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y);
        var unit = direction / length;
        var normal = new Point(-unit.Y, unit.X);
        var baseCenter = tip - unit * 9;
        var geometry = new StreamGeometry();
        using (var figure = geometry.Open())
        {
            figure.BeginFigure(tip, true);
            figure.LineTo(baseCenter + normal * 4.5);
            figure.LineTo(baseCenter - normal * 4.5);
            figure.EndFigure(true);
        }
        context.DrawGeometry(Brush, null, geometry);
    }
}
