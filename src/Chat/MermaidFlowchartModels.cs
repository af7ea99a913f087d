/*
 * Mutable data model for a flowchart, made of nodes, edges, subgraphs and their optional styles.
 * Nodes and subgraphs carry an Order number plus X, Y, Width and Height that can be set after
 * construction. Edges refer to nodes through From and To id strings and can hold route points, and
 * a subgraph lists its member node ids in a set that ignores case.
 */
namespace Melvalin.Avalonia.Chat;

internal sealed class FlowchartStyle
{
    public string? FillColor { get; set; }
    public string? StrokeColor { get; set; }
    public string? TextColor { get; set; }
    public double? StrokeWidth { get; set; }

    public bool HasAny =>
        !string.IsNullOrWhiteSpace(FillColor) ||
        !string.IsNullOrWhiteSpace(StrokeColor) ||
        !string.IsNullOrWhiteSpace(TextColor) ||
        StrokeWidth.HasValue;

    /// <summary>
    /// Copies over only the fields that style actually sets: null or whitespace colours and a
    /// missing width leave the current values in place, so when several styles are merged in turn,
    /// the later non-blank values win.
    /// </summary>
    public void MergeFrom(FlowchartStyle style)
    {
        if (!string.IsNullOrWhiteSpace(style.FillColor))
        {
            FillColor = style.FillColor;
        }

        if (!string.IsNullOrWhiteSpace(style.StrokeColor))
        {
            StrokeColor = style.StrokeColor;
        }

        if (!string.IsNullOrWhiteSpace(style.TextColor))
        {
            TextColor = style.TextColor;
        }

        if (style.StrokeWidth.HasValue)
        {
            StrokeWidth = style.StrokeWidth;
        }
    }
}

internal sealed class FlowchartNode
{
    public FlowchartNode(string id, int order)
    {
        Id = id;
        // Label starts as the id, so a node created without text still shows its id.
        Label = id;
        Order = order;
    }

    public string Id { get; }
    public string Label { get; set; }
    public FlowchartNodeShape Shape { get; set; }
    public int Order { get; }
    public string? SubgraphId { get; set; }
    public List<string> ClassNames { get; } = [];
    public FlowchartStyle Style { get; } = new();

    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}

internal sealed class FlowchartEdge
{
    public string From { get; init; } = string.Empty;
    public string To { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    /// <summary>
    /// Edges are arrowed unless HasArrow is initialised to false.
    /// </summary>
    public bool HasArrow { get; init; } = true;
    public bool IsDashed { get; init; }
    public bool IsThick { get; init; }
    public List<FlowchartRoutePoint> RoutePoints { get; } = [];
}

internal readonly record struct FlowchartRoutePoint(double X, double Y);

internal sealed class FlowchartSubgraph
{
    public FlowchartSubgraph(string id, string label, int order)
    {
        Id = id;
        Label = label;
        Order = order;
    }

    public string Id { get; }
    public string Label { get; set; }
    public int Order { get; }
    /// <summary>
    /// Member ids compare case-insensitively, so "A" and "a" count as the same node here.
    /// </summary>
    public HashSet<string> NodeIds { get; } = new(StringComparer.OrdinalIgnoreCase);
    public FlowchartStyle Style { get; } = new();
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
}
